using System;
using System.Diagnostics;
using System.Threading;

namespace CyleMex.Server;

/// <summary>
///     The fixed-timestep loop used by the background runner.
/// </summary>
public static class ServerLoop
{
    /// <summary>Server sim and lockstep tick rate, both 60 Hz.</summary>
    public const int TickRate = 60;

    /// <summary>
    ///     Runs ticks on the fixed schedule until <paramref name="stop"/> requests shutdown and the
    ///     drain finishes, or the abort is signalled (hard stop, no draining). Returns when done.
    /// </summary>
    public static void Run(
        ServerHost host,
        IServerClock clock,
        int drainSeconds,
        CancellationToken stop,
        CancellationToken abort = default,
        IServerLog? log = null)
    {
        // A null log becomes the null log, so the loop needs no checks on it.
        log ??= NullServerLog.Instance;
        var schedule = new TickSchedule(clock.Now);
        var stopwatch = new Stopwatch();

        while (true)
        {
            // Abort is checked first each pass, so it wins even during a drain.
            if (abort.IsCancellationRequested)
            {
                host.StopNow();
                return;
            }

            // The stop token stays cancelled, so the Draining check keeps BeginDrain to one call.
            if (stop.IsCancellationRequested && !host.Draining)
            {
                host.BeginDrain(drainSeconds);
            }

            // The Drained check comes before Step, so no tick runs after the drain finishes.
            if (host.Drained)
            {
                return;
            }

            stopwatch.Restart();
            host.Step();
            // The time recorded is the work done in Step only; time spent waiting for the next
            // tick is not included.
            host.Stats.RecordTick(stopwatch.Elapsed.TotalMilliseconds);

            if (schedule.Advance(clock.Now))
            {
                host.Stats.Behind++;
                if (schedule.ShouldReportBehind(clock.Now))
                {
                    log.Warn("server behind: the tick schedule was reset");
                }
            }

            // The sleep stops early on abort, so the abort is seen on the next pass.
            WaitUntil(clock, schedule.Next, abort);
        }
    }

    private static void WaitUntil(IServerClock clock, double due, CancellationToken abort)
    {
        // Coarse sleep first so idle CPU stays low, then a short spin for the last millisecond or so.
        while (due - clock.Now > 0.0015)
        {
            if (abort.IsCancellationRequested)
            {
                return;
            }

            Thread.Sleep(1);
        }

        // The spin has no abort check, but it lasts only about the last 1.5 ms before the tick is
        // due.
        while (clock.Now < due)
        {
            Thread.SpinWait(50);
        }
    }
}

/// <summary>
///     A fixed schedule with back-to-back catch-up that gives up beyond a quarter second of lag,
///     plus the throttle on the "server behind" line. Pulled out so the behaviour is
///     unit-testable without owning a thread.
/// </summary>
public sealed class TickSchedule
{
    public const double Interval = 1.0 / ServerLoop.TickRate;
    public const double MaxLagSeconds = 0.25;
    public const double BehindReportSeconds = 60;

    /// <summary>
    /// Starting at negative infinity makes the first report always pass.
    /// </summary>
    private double lastBehindReport = double.NegativeInfinity;

    public TickSchedule(double now)
    {
        Next = now;
    }

    /// <summary>When the next tick is due.</summary>
    public double Next { get; private set; }

    /// <summary>
    ///     Advances to the next fixed step. Returns true when the schedule reset itself because the
    ///     loop had fallen more than a quarter second behind.
    /// </summary>
    public bool Advance(double now)
    {
        Next += Interval;
        // Catch-up ticks run back to back while the lag is at most 0.25 s; beyond that the skipped
        // ticks are dropped, not replayed.
        if (now - Next > MaxLagSeconds)
        {
            Next = now;
            return true;
        }

        return false;
    }

    /// <summary>True at most once per <see cref="BehindReportSeconds"/>.</summary>
    public bool ShouldReportBehind(double now)
    {
        if (now - lastBehindReport < BehindReportSeconds)
        {
            return false;
        }

        lastBehindReport = now;
        return true;
    }
}

/// <summary>
///     Runs a <see cref="ServerHost"/> on its own thread at 60 Hz, for the Wire and the client's
///     listen-server path.
/// </summary>
public sealed class ServerRunner : IDisposable
{
    private readonly Thread thread;
    private readonly CancellationTokenSource stop = new();
    private readonly CancellationTokenSource abort = new();

    private ServerRunner(ServerHost host, IServerClock clock, int drainSeconds, IServerLog? log, string name)
    {
        // The thread gets a 16 MB stack.
        thread = new Thread(() => Run(host, clock, drainSeconds, log), 16 * 1024 * 1024)
        {
            IsBackground = true,
            Name = name,
        };
    }

    public static ServerRunner Start(
        ServerHost host,
        IServerClock clock,
        int drainSeconds = 0,
        IServerLog? log = null,
        string threadName = "NQ server")
    {
        if (host == null)
        {
            throw new System.ArgumentNullException(nameof(host));
        }

        var runner = new ServerRunner(host, clock, drainSeconds, log, threadName);
        runner.thread.Start();
        return runner;
    }

    /// <summary>The exception that ended the loop, if it ended abnormally.</summary>
    public System.Exception? Crash { get; private set; }

    public bool IsRunning => thread.IsAlive;

    /// <summary>Status panel button: draining countdown then a clean stop.</summary>
    public void RequestStop() => stop.Cancel();

    /// <summary>Hard stop used when the game is closing.</summary>
    public void Abort() => abort.Cancel();

    public bool Join(System.TimeSpan timeout) => thread.Join(timeout);

    public void Dispose()
    {
        Abort();
        // If the thread doesn't stop within 2 s, the token sources are kept, because the loop
        // still reads them.
        if (!Join(System.TimeSpan.FromSeconds(2)))
        {
            return;
        }

        stop.Dispose();
        abort.Dispose();
    }

    private void Run(ServerHost host, IServerClock clock, int drainSeconds, IServerLog? log)
    {
        try
        {
            ServerLoop.Run(host, clock, drainSeconds, stop.Token, abort.Token, log);
        }
        catch (System.Exception ex)
        {
            // The crash is kept for the caller to read; the thread then ends quietly instead of
            // taking the process down.
            Crash = ex;
            log?.Error("server thread crashed: " + LogText.Clean(ex.ToString(), 2000));
        }
    }
}
