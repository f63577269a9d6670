/*
 * Starts the online server, then blocks until its runner stops, disposes the host, and returns 1
 * if the runner recorded a crash or 0 otherwise.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using CyleMex.Server;

namespace CyleMex.ServerStart
{
    /// <summary>Runs the online server until SIGINT (Ctrl+C) or SIGTERM, which drain it: matches may finish, players are told.</summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            var log = new ConsoleLog();
            var server = OnlineServer.Start(args, log);
            // Setting Cancel stops the runtime from ending the process at once, so RequestStop can
            // drain the server and Main can return normally.
            Action<PosixSignalContext> stop = signal => { signal.Cancel = true; server.Runner.RequestStop(); };
            // The using declarations keep both handlers registered until Main returns.
            using var interrupt = PosixSignalRegistration.Create(PosixSignal.SIGINT, stop);
            using var terminate = PosixSignalRegistration.Create(PosixSignal.SIGTERM, stop);
            server.Runner.Join(Timeout.InfiniteTimeSpan);
            server.Host.Dispose();
            return server.Runner.Crash == null ? 0 : 1;
        }

        private sealed class ConsoleLog : IServerLog
        {
            public void Info(string message) => Write("info", message);
            public void Warn(string message) => Write("warn", message);
            public void Error(string message) => Write("error", message);

            private static void Write(string level, string message)
                => Console.Out.WriteLine($"{DateTime.UtcNow:yyyy-MM-dd HH:mm:ss} {level}: {message}");
        }
    }
}
