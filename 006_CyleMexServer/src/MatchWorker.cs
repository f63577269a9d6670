using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using GameCommons.CustomContent;
using CyleMex.Net;
using CyleMex.Scripting;

namespace CyleMex.Server
{
    /// <summary>
    /// The whole worker process: one MatchRunner over an
    /// anonymous stdin/stdout pipe, driven by one thread. It opens no
    /// socket: the Setup frame starts the match, and Stop, a closed pipe
    /// or a fault ends it.
    /// </summary>
    public static class MatchWorker
    {
        /// <summary>
        /// Returns 0 on Stop or a closed input pipe, 1 when the match or the worker faulted, and 2
        /// when the opening handshake was refused before any match started.
        /// </summary>
        public static int Run(Stream input, Stream output, IContentSource baseSource)
        {
            var log = new PipeLog(output);
            try
            {
                // The very first frame must be Setup; an empty pipe or any other kind ends the
                // worker at once, with no Fault frame sent.
                if (!MatchPipe.ReadFrame(input, out var first, out var firstPayload)
                    || first != MatchPipe.Kind.Setup)
                    return 2;
                var setup = MatchPipe.DecodeSetup(firstPayload);
                // Both ends must agree on the wire version exactly, since every frame after this
                // one is decoded by that version's layout.
                if (setup.WireVersion != 25)
                {
                    Send(output, MatchPipe.Kind.Fault, MatchPipe.EncodeFault(RunnerFault.EngineError,
                        $"the worker speaks wire version 25, not {setup.WireVersion}"));
                    return 2;
                }
                // An all-zero hash from the server skips the content comparison; any other hash
                // must match this worker's own base content.
                if (!setup.BaseHash.IsZero && ContentHash.OfBase(baseSource) != setup.BaseHash)
                {
                    Send(output, MatchPipe.Kind.Fault, MatchPipe.EncodeFault(RunnerFault.EngineError,
                        "the worker's base content is not the server's"));
                    return 2;
                }

                var options = new MatchRunnerOptions
                {
                    LagComp = setup.LagComp,
                    AllowPrediction = setup.AllowPrediction,
                    // The process boundary already keeps this mode's load
                    // slowness off the game loop; the thread inside the
                    // runner would add a hand-off and a second copy at the
                    // switch with no benefit once the memory lives apart.
                    LoadOnThread = false,
                    // Without a log the worker tells its parent nothing:
                    // its lines go back as Log frames.
                    Log = log
                };
                var runner = new MatchRunner(baseSource, options);
                // Start runs on this thread, so a failed load shows up in Status as soon as it
                // returns, before Ready is ever sent.
                runner.Start(setup.Setup);
                if (runner.Status.IsFaulted)
                    return Fault(output, runner.Status);
                // Ready goes out only after a clean start, and the parent treats it as the first
                // frame it may receive.
                Send(output, MatchPipe.Kind.Ready, MatchPipe.EncodeReady(runner.Info));

                // A false from ReadFrame means the parent closed the pipe cleanly; that ends the
                // match the same way Stop does.
                while (MatchPipe.ReadFrame(input, out var kind, out var payload))
                {
                    switch (kind)
                    {
                        case MatchPipe.Kind.Tick:
                            TickInput tick = MatchPipe.DecodeTick(payload);
                            runner.Tick(in tick);
                            // Every pending output is drained before the fault check, so frames
                            // produced earlier in a faulting tick still reach the parent.
                            while (runner.TryTakeOutput(out TickOutput frames))
                                Send(output, MatchPipe.Kind.Frames, MatchPipe.EncodeFrames(in frames));
                            // A fault inside Tick is reported after the
                            // tick's own output is already sent.
                            if (runner.Status.IsFaulted)
                                return Fault(output, runner.Status);
                            break;
                        case MatchPipe.Kind.Remove:
                            runner.RemovePlayer(MatchPipe.DecodeRemove(payload));
                            break;
                        case MatchPipe.Kind.AddSpectator:
                            (ushort seat, string name) = MatchPipe.DecodeAddSpectator(payload);
                            runner.AddSpectator(seat, name);
                            break;
                        case MatchPipe.Kind.Stop:
                            runner.Dispose();
                            return 0;
                        default:
                            // An unknown frame kind lands in the general catch below and is
                            // reported as an EngineError fault, with exit code 1.
                            throw new InvalidDataException($"unexpected {kind} frame");
                    }
                }
                runner.Dispose();
                return 0;
            }
            catch (IOException)
            {
                // The parent went away without Stop: the match and this
                // worker are over with it. The same answer as Stop - a
                // crash inside the match is not this - and swallowing it
                // keeps the path below from reading a closed stdout as a
                // second fault.
                return 0;
            }
            catch (Exception e)
            {
                // The match itself faults through its Status and the Fault
                // frame above; this is what is left - a frame that made no
                // sense, or a bug outside the runner.
                try
                {
                    Send(output, MatchPipe.Kind.Fault, MatchPipe.EncodeFault(RunnerFault.EngineError,
                        $"{e.GetType().Name}: {e.Message}"));
                }
                catch (Exception)
                {
                    // Nobody left to tell.
                }
                return 1;
            }
        }

        /// <summary>
        /// A faulted status that carries no fault kind is still reported as EngineError, so the
        /// parent never sees None on a Fault frame.
        /// </summary>
        private static int Fault(Stream output, RunnerStatus status)
        {
            Send(output, MatchPipe.Kind.Fault, MatchPipe.EncodeFault(
                status.Fault == RunnerFault.None ? RunnerFault.EngineError : status.Fault, status.Text));
            return 1;
        }

        // Whole frames under one lock: the runner's thread writes too, and
        // an interleaved half-frame corrupts the stream every later reader
        // trusts.
        private static readonly object WriteGate = new();

        /// <summary>
        /// Every pipe write must go through here; a direct WriteFrame call would skip the lock.
        /// </summary>
        private static void Send(Stream output, MatchPipe.Kind kind, byte[] payload)
        {
            lock (WriteGate)
                MatchPipe.WriteFrame(output, kind, payload);
        }

        private sealed class PipeLog : IServerLog
        {
            private readonly Stream output;
            private int lines;
            private readonly Stopwatch clock = Stopwatch.StartNew();
            /// <summary>
            /// Starts at -1 so the first line always opens a fresh one-second window.
            /// </summary>
            private long second = -1;

            public PipeLog(Stream output) => this.output = output;

            public void Info(string message) => Write(0, message);
            public void Warn(string message) => Write(1, message);
            public void Error(string message) => Write(2, message);

            /// <summary>
            /// The counters are not locked, so lines written at the same moment from different
            /// threads may be counted a little loosely; the frame writes themselves are still
            /// serialized by Send.
            /// </summary>
            private void Write(int level, string message)
            {
                // The worker's own rate cap: twenty lines a
                // second; a flood past that is dropped.
                long now = (long)clock.Elapsed.TotalSeconds;
                // The window is a whole elapsed second, not a sliding second, so up to forty lines
                // can pass around a second boundary.
                if (now != second)
                {
                    second = now;
                    lines = 0;
                }
                // The counter goes on rising past 20 until the window turns, so the cap holds for
                // the rest of that second.
                if (++lines > 20)
                    return;
                try
                {
                    Send(output, MatchPipe.Kind.Log, MatchPipe.EncodeLog(level, message));
                }
                catch (Exception)
                {
                    // A log line that could not be sent must not become a
                    // second fault for the match that produced it.
                }
            }
        }

        /// <summary>
        /// Tell the kernel this process may be killed first under memory
        /// pressure, so a worker goes before the server does.
        ///
        /// Linux-only and best-effort: on every other platform, or where
        /// the write is refused, nothing happens.
        /// </summary>
        public static void VolunteerForOom()
        {
            try
            {
                // A score of 1000 is the top of the kernel's range, which marks this process as
                // the first to be killed.
                if (File.Exists("/proc/self/oom_score_adj"))
                    File.WriteAllText("/proc/self/oom_score_adj", "1000");
            }
            catch (Exception)
            {
            }
        }
    }
}
