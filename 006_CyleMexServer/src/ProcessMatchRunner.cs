using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using GameCommons.CustomContent;
using CyleMex.Net;

namespace CyleMex.Server
{
    /// <summary>
    /// A match in its own process: every scripted match is its
    /// own Lua world, and a Lua world can exhaust its heap - a runaway the
    /// engine's limits miss, or a program whose live memory simply is that
    /// large - so the allocation happens where only the match pays (or
    /// bleeds) for it.
    ///
    /// The worker is started from the given command and spoken to over
    /// anonymous pipes. Nothing below crosses that boundary except the
    /// MatchPipe codec, so a worker dying - killed by us on a timeout, or
    /// by the platform - can fault this match and no other.
    /// </summary>
    public sealed class ProcessMatchRunner : IMatchRunner, IDisposable
    {
        /// <summary>
        /// Ticks owed beyond which the status reads Slow rather than Running.
        /// </summary>
        public const int BehindSlowTicks = 30;

        // Ticks the worker can owe before the match is given up on: a
        // worker that never answers holds its memory and its share of a
        // server that accepts only that many processes.
        public const int BehindFaultTicks = 180;

        /// <summary>
        /// Seconds after Start that the worker has to send Ready before the match fails with a
        /// Timeout.
        /// </summary>
        public const double ReadySeconds = 10;
        public const double StopSeconds = 2;

        // The worker's managed heap ceiling (256 MiB), enforced by its
        // runtime.
        public const string HeapHardLimit = "0x10000000";

        readonly ProcessStartInfo startInfo;
        readonly IServerLog log;
        readonly MatchRunnerOptions options;
        readonly Hash32 baseHash;
        readonly Action exited;

        Process process;
        RunnerStatus status = RunnerStatus.Loading;
        double readyDeadline;
        long ticksSent;
        long framesReceived;
        volatile string pipeError;
        bool disposed;
        /// <summary>
        /// Set to 1 by whichever of the reader or the stop thread reports the exit first.
        /// </summary>
        int exitReported;

        int errorLines;

        readonly ConcurrentQueue<(MatchPipe.Kind Kind, byte[] Payload)> incoming = new();

        // Bounded, because a worker that stops reading its input is a
        // deadlocked worker, and an unbounded queue would hide that behind
        // growing memory until the server dies instead.
        readonly BlockingCollection<(MatchPipe.Kind Kind, byte[] Payload)> outgoing =
            new(188);

        readonly Queue<TickOutput> outputs = new();

        readonly System.Diagnostics.Stopwatch clock = System.Diagnostics.Stopwatch.StartNew();

        public ProcessMatchRunner(
            ProcessStartInfo startInfo, MatchRunnerOptions options, Hash32 baseHash, Action exited = null)
        {
            this.startInfo = startInfo ?? throw new ArgumentNullException(nameof(startInfo));
            this.options = options ?? new MatchRunnerOptions();
            log = this.options.Log ?? NullServerLog.Instance;
            this.baseHash = baseHash;
            this.exited = exited;
        }

        public RunnerStatus Status
        {
            get
            {
                // Reading the status also processes any frames already received, so it never
                // reports a state older than what the worker has sent.
                Drain();
                return status;
            }
        }

        public MatchInfo Info { get; private set; }

        // The worker's pid, named in the log lines; 0 before Start.
        public int ProcessId => process?.Id ?? 0;

        public void Start(MatchSetup setup)
        {
            if (process != null)
                throw new InvalidOperationException("a runner plays one match; make a new one for the next");

            startInfo.UseShellExecute = false;
            startInfo.RedirectStandardInput = true;
            startInfo.RedirectStandardOutput = true;
            startInfo.RedirectStandardError = true;
            startInfo.CreateNoWindow = true;
            // These variables are read by the worker's .NET runtime at startup, so they must be
            // set before Process.Start.
            startInfo.Environment["DOTNET_GCHeapHardLimit"] = HeapHardLimit;
            // Workstation GC: these processes are many and small.
            startInfo.Environment["DOTNET_gcServer"] = "0";

            process = Process.Start(startInfo)
                ?? throw new InvalidOperationException("the match worker did not start");
            readyDeadline = Now + ReadySeconds;
            Stream stdout = process.StandardOutput.BaseStream;
            Stream stdin = process.StandardInput.BaseStream;
            new Thread(() => ReadLoop(stdout)) { IsBackground = true, Name = "NQ worker reader" }.Start();
            new Thread(() => WriteLoop(stdin)) { IsBackground = true, Name = "NQ worker writer" }.Start();
            // Stderr is read asynchronously, so a chatty worker cannot fill its stderr pipe and
            // block.
            process.ErrorDataReceived += (_, e) => ErrorLine(e.Data);
            process.BeginErrorReadLine();

            // Goes into the same bounded queue as every later frame, so Setup is always written
            // first.
            Enqueue(MatchPipe.Kind.Setup, MatchPipe.EncodeSetup(new MatchPipe.SetupMessage
            {
                WireVersion = 25,
                BaseHash = baseHash,
                LagComp = options.LagComp,
                AllowPrediction = options.AllowPrediction,
                Setup = setup
            }));
        }

        public void Tick(in TickInput input)
        {
            Drain();
            // Ticks before Ready are dropped rather than queued, so ticksSent counts only ticks
            // the worker can answer.
            if (status.IsFaulted || Info == null)
                return;
            if (!Enqueue(MatchPipe.Kind.Tick, MatchPipe.EncodeTick(in input)))
                return;
            ticksSent++;

            // One Frames message is expected per tick sent, so the difference is the number of
            // ticks the worker still owes.
            long behind = ticksSent - framesReceived;
            if (behind > BehindFaultTicks)
            {
                Fail(RunnerFault.Timeout, $"the match worker fell {behind} ticks behind");
                return;
            }
            // Fail inside Enqueue could have faulted the runner in the meantime; this guard keeps
            // a fault from being overwritten.
            if (status.State != RunnerState.Faulted)
                status = behind > BehindSlowTicks ? RunnerStatus.Slow : RunnerStatus.Running;
        }

        public void RemovePlayer(ushort playerId)
        {
            if (!status.IsFaulted)
                Enqueue(MatchPipe.Kind.Remove, MatchPipe.EncodeRemove(playerId));
        }

        public void AddSpectator(ushort playerId, string name)
        {
            if (!status.IsFaulted)
                Enqueue(MatchPipe.Kind.AddSpectator, MatchPipe.EncodeAddSpectator(playerId, name));
        }

        public bool TryTakeOutput(out TickOutput output)
        {
            Drain();
            if (outputs.Count > 0)
            {
                output = outputs.Dequeue();
                return true;
            }
            output = default;
            return false;
        }

        public void Dispose()
        {
            if (disposed)
                return;
            disposed = true;
            Process p = process;
            if (p == null)
                return;

            // Best effort and bounded: a worker that died already is the
            // common case here on the timeout path.
            try
            {
                // TryAdd without a timeout: if the queue is full, Stop is skipped and the timed
                // kill takes care of the worker.
                outgoing.TryAdd((MatchPipe.Kind.Stop, Array.Empty<byte>()));
                outgoing.CompleteAdding();
            }
            catch (InvalidOperationException)
            {
                // Already completed: the worker is gone or going.
            }

            // This never blocks the game loop: the wait gets its own
            // thread, the kill follows only if the worker does not stop in
            // time, and the exit report after it lets the host count the
            // worker free.
            new Thread(() =>
            {
                try
                {
                    // Waits StopSeconds, that is 2000 ms, then kills the worker.
                    if (!p.WaitForExit((int)(StopSeconds * 1000)))
                        p.Kill();
                }
                catch (Exception)
                {
                    // The process is out of reach either way; the exit is
                    // still reported.
                }
                finally
                {
                    ReportExit();
                    p.Dispose();
                }
            })
            { IsBackground = true, Name = "NQ worker stop" }.Start();
        }

        double Now => clock.Elapsed.TotalSeconds;

        void Drain()
        {
            if (process == null)
                return;
            while (incoming.TryDequeue(out var item))
            {
                // Once faulted, the rest of the queue is discarded, including any later Frames.
                if (status.IsFaulted)
                    continue;
                try
                {
                    switch (item.Kind)
                    {
                        case MatchPipe.Kind.Ready:
                            if (Info != null)
                                throw new InvalidDataException("a second Ready");
                            Info = MatchPipe.DecodeReady(item.Payload);
                            status = RunnerStatus.Ready;
                            break;
                        case MatchPipe.Kind.Frames:
                            if (Info == null)
                                throw new InvalidDataException("Frames before Ready");
                            outputs.Enqueue(MatchPipe.DecodeFrames(item.Payload));
                            framesReceived++;
                            break;
                        case MatchPipe.Kind.Fault:
                            RunnerStatus worker = MatchPipe.DecodeFault(item.Payload);
                            // The worker reports every engine-side fault as EngineError, and that
                            // is recorded here as Lua; other kinds pass through as they are.
                            Fail(worker.Fault == RunnerFault.EngineError ? RunnerFault.Lua : worker.Fault,
                                 worker.Text);
                            break;
                        case MatchPipe.Kind.Log:
                            (int level, string text) = MatchPipe.DecodeLog(item.Payload);
                            string line = "[worker] " + LogText.Clean(text, 400);
                            if (level >= 2)
                                log.Error(line);
                            else if (level == 1)
                                log.Warn(line);
                            else
                                log.Info(line);
                            break;
                        default:
                            throw new InvalidDataException($"a {item.Kind} frame from the worker");
                    }
                }
                catch (Exception e) when (e is InvalidDataException or ArgumentException)
                {
                    Fail(RunnerFault.WorkerExited,
                        "the match worker sent a bad frame: " + e.Message);
                }
            }
            if (status.IsFaulted)
                return;

            // Read once into a local, because the reader and writer threads can set the field at
            // any time.
            string brokePipe = pipeError;
            if (brokePipe != null)
            {
                Fail(RunnerFault.WorkerExited, brokePipe);
            }
            else if (Info == null && Now > readyDeadline)
            {
                Fail(RunnerFault.Timeout,
                    $"the match worker was not ready within {ReadySeconds:0} s");
            }
            else if (HasExited())
            {
                // The wording names only that the worker stopped, with its
                // own code when it left one.
                Fail(RunnerFault.WorkerExited,
                    "the match worker stopped" + ExitCodeText());
            }
        }

        bool HasExited()
        {
            try
            {
                return process.HasExited;
            }
            catch (Exception)
            {
                // An unqueryable process is a dead one.
                return true;
            }
        }

        string ExitCodeText()
        {
            try
            {
                return $" (exit code {process.ExitCode})";
            }
            catch (Exception)
            {
                return "";
            }
        }

        void Fail(RunnerFault fault, string text)
        {
            if (status.IsFaulted)
                return;
            status = RunnerStatus.Faulted(fault, text);

            // One line: the worker's stderr carries the
            // detail, this carries the fact.
            log.Warn($"match worker {ProcessId}: {status}");
            try
            {
                // Killing here makes the reader thread see the pipe break, which in turn reports
                // the exit.
                if (!process.HasExited)
                    process.Kill();
            }
            catch (Exception)
            {
                // The process can be gone between the check and the kill.
            }
        }

        // False when the match can go no further: the worker stopped taking
        // its input, so the runner faults rather than block the game loop.
        bool Enqueue(MatchPipe.Kind kind, byte[] payload)
        {
            try
            {
                // With no timeout, this fails at once when the queue is full; the game loop never
                // waits on a stuck worker.
                if (outgoing.TryAdd((kind, payload)))
                    return true;
            }
            catch (InvalidOperationException)
            {
                // Completed adding: the runner is disposed.
                return false;
            }
            Fail(RunnerFault.Timeout, "the match worker stopped reading its input");
            return false;
        }

        void ReadLoop(Stream stdout)
        {
            try
            {
                while (MatchPipe.ReadFrame(stdout, out MatchPipe.Kind kind, out byte[] payload))
                    incoming.Enqueue((kind, payload));
                // Set only when the field is still null, so the first cause of a broken pipe is
                // the one kept.
                if (!disposed && pipeError == null)
                    pipeError = "the match worker closed its output";
            }
            catch (Exception e)
            {
                if (!disposed && pipeError == null)
                    pipeError = "the match worker's output broke: " + e.Message;
            }
            finally
            {
                // A worker that dies without a Fault frame - killed, or
                // crashed - must free its slot too.
                if (disposed || pipeError != null)
                    ReportExit();
            }
        }

        void WriteLoop(Stream stdin)
        {
            try
            {
                foreach (var item in outgoing.GetConsumingEnumerable())
                {
                    MatchPipe.WriteFrame(stdin, item.Kind, item.Payload);
                    // Stops consuming after Stop, so the worker's input closes just behind it.
                    if (item.Kind == MatchPipe.Kind.Stop)
                        break;
                }
                stdin.Close();
            }
            catch (Exception e)
            {
                // A worker that stopped reading breaks the write once its
                // pipe is closed behind it.
                if (!disposed && pipeError == null)
                    pipeError = "the match worker's input broke: " + e.Message;
            }
        }

        // The worker's stderr is ours to keep but not ours to flood: twenty
        // lines a second, so one worker's own noise cannot bury another
        // match's warning.
        readonly Stopwatch errorClock = Stopwatch.StartNew();
        long errorSecond = -1;

        void ErrorLine(string line)
        {
            if (string.IsNullOrEmpty(line))
                return;
            // The time is taken before the lock, so a caller that waited on the lock can count
            // against a window that has already passed.
            long now = (long)errorClock.Elapsed.TotalSeconds;
            // The event can arrive on more than one thread.
            lock (errorClock)
            {
                if (now != errorSecond)
                {
                    errorSecond = now;
                    errorLines = 0;
                }
                if (++errorLines > 20)
                    return;
            }
            log.Warn("[worker stderr] " + LogText.Clean(line, 400));
        }

        // Idempotent: the stopping thread and the pipe reader can both
        // race to report, and the event is raised once.
        void ReportExit()
        {
            if (Interlocked.Exchange(ref exitReported, 1) == 0)
                exited?.Invoke();
        }

        // The interface's Tick, forwarded to the public one.
        void IMatchRunner.Tick(in TickInput input) => Tick(in input);
    }
}
