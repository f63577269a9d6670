/*
 * Counters that the host and its loop bump as sessions, rooms, matches and relays come and go,
 * plus a buffer of tick durations. ServerLoop feeds each tick's time to RecordTick, and the status
 * line calls TakeTickPercentiles, which summarises and empties that buffer.
 */
using System;

namespace CyleMex.Server;

/// <summary>
///     Counters and the once-per-minute snapshot source. Only the server thread touches this,
///     so plain fields.
/// </summary>
public sealed class ServerStats
{
    public int Sessions;
    public int PeakSessions;
    public long SessionsOpened;
    public long Denied;
    public long ChatLines;
    public long ChatRejected;
    public long MessagesDropped;
    public long ProtocolErrors;
    public long HandlerErrors;
    public long Floods;

    public int Rooms;
    public int PeakRooms;
    public long RoomsCreated;
    public long MatchesStarted;
    public long MatchesEnded;
    public long SavesRefused;

    // The match-load pipeline.
    public long MatchLoadsStarted;
    public int MatchLoadsRunning;
    public int PeakMatchLoads;
    public int MatchLoadsWaiting;
    public long MatchLoadsAbandoned;
    public long StartsTooSoon;

    public long EngineErrors;
    public long StaleInputs;

    public long ContentIgnored;
    public long ClientFaultsReported;

    // Hosted games and relays.
    public int HostLinks;
    public int HostedRooms;
    public long HostLinksOpened;
    public long Introductions;
    public int Relays;
    public long RelaysMade;
    public long RelaysRefused;
    public long RelayOverBudget;

    /// <summary>
    /// Counted each time the tick schedule resets after falling over a quarter second behind.
    /// </summary>
    public long Behind;

    /// <summary>
    /// Room for one minute of ticks at 60 Hz; ticks past 3600 before the next snapshot are not
    /// recorded.
    /// </summary>
    private readonly float[] tickMs = new float[3600];
    private int tickCount;

    public void RecordTick(double milliseconds)
    {
        if (tickCount < tickMs.Length)
        {
            tickMs[tickCount++] = (float)milliseconds;
        }
    }

    /// <summary>Median and p99 of the ticks recorded since the last snapshot.</summary>
    public (double Median, double P99) TakeTickPercentiles()
    {
        if (tickCount == 0)
        {
            return (0, 0);
        }

        Array.Sort(tickMs, 0, tickCount);
        // Lower middle for even counts: 4 ticks give index 1, 5 give index 2.
        var median = tickMs[(tickCount - 1) / 2];
        // 100 ticks give index 98; a single tick gives index 0.
        var p99 = tickMs[(int)Math.Min(tickCount - 1, Math.Ceiling(tickCount * 0.99) - 1)];
        tickCount = 0;
        return (median, p99);
    }
}
