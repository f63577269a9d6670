using System;
using System.Diagnostics;
using System.Threading;
using GameCommons.CustomContent;

namespace CyleMex.Server
{
    /// <summary>
    /// The process-isolation factory: a match with scripts is
    /// played by its own worker process, up to a configured number at a
    /// time; CanStart tells the caller whether a slot is free. A match
    /// without scripts is played in-process.
    ///
    /// The count is the operator's to choose.
    /// </summary>
    public sealed class WorkerRunnerFactory : IMatchRunnerFactory
    {
        readonly Func<IMatchRunner> inProcess;
        readonly Func<ProcessStartInfo> workerCommand;
        readonly MatchRunnerOptions options;
        readonly Hash32 baseHash;
        int liveWorkers;

        public WorkerRunnerFactory(
            Func<IMatchRunner> inProcess, Func<ProcessStartInfo> workerCommand,
            MatchRunnerOptions options, Hash32 baseHash, int maxWorkers)
        {
            this.inProcess = inProcess;
            this.workerCommand = workerCommand;
            this.options = options;
            this.baseHash = baseHash;
            // Fewer than one worker is raised to one, so scripted matches can always start at some
            // point.
            MaxWorkers = Math.Max(1, maxWorkers);
        }

        public int MaxWorkers { get; }

        public int LiveWorkers => Volatile.Read(ref liveWorkers);

        // One core left to the game loop, and four workers at most.
        public static int DefaultMaxWorkers =>
            Math.Max(1, Math.Min(4, Environment.ProcessorCount - 1));

        /// <summary>
        /// Matches without scripts never use a slot, so they can always start.
        /// </summary>
        public bool CanStart(bool hasScripts) =>
            !hasScripts || LiveWorkers < MaxWorkers;

        public IMatchRunner Create(Hash32 packageHash, bool hasScripts)
        {
            if (!hasScripts)
                return inProcess();
            if (!CanStart(true))
                throw new InvalidOperationException("no match worker is free");
            // The count only goes back down through the exited callback, which ReportExit calls
            // once per runner.
            Interlocked.Increment(ref liveWorkers);
            return new ProcessMatchRunner(workerCommand(), options, baseHash,
                () => Interlocked.Decrement(ref liveWorkers));
        }
    }
}
