using System;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;

namespace CyleMex.Game;

/// <summary>Measures how long this game takes to come up.
///
/// Everything stamps the same monotonic clock, and anchors it to when the *process* started
/// rather than to our first line of code, so native start-up counts.</summary>
public static class StartupClock
{
    private static readonly List<(string Stage, double At)> marks = new List<(string, double)>();
    public static IReadOnlyList<(string Stage, double At)> Marks => marks;

    public static bool Finished { get; private set; }

    /// <summary>Milliseconds since the process started.</summary>
    public static double NowMs => OriginMs + clock.Elapsed.TotalMilliseconds;

    /// <summary>How long the process had already been running when our clock started.</summary>
    private static double OriginMs;
    private static readonly Stopwatch clock = new Stopwatch();

    private static double lastMs;

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void Begin()
    {
        marks.Clear();
        Finished = false;
        // Offsetting by process age makes every mark read as time since the process started; it
        // falls back to 0 when the start time cannot be read.
        OriginMs = ProcessOriginMs();
        clock.Restart();
        lastMs = 0;
        Mark("first script (Unity's own boot before this)");
    }

    /// <summary>How long ago the process started, or zero when that cannot be read.</summary>
    private static double ProcessOriginMs()
    {
        try { return Math.Max(0, (DateTime.Now - Process.GetCurrentProcess().StartTime).TotalMilliseconds); }
        catch (Exception) { return 0; }
    }

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSplashScreen)]
    private static void BeforeSplash()
    {
        Mark("before Unity's splash screen");
    }

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
    private static void BeforeScene()
    {
        Mark("before the first scene loads");
    }

    public static void Mark(string stage)
    {
        // Marks after Finish are ignored, so the logged list ends at the stage Finish named.
        if (Finished) return;
        double now = NowMs;
        marks.Add((stage, now));
        // The bracketed figure is the gap since the previous mark; the first gap counts from zero,
        // the process start.
        UnityEngine.Debug.Log($"[Startup] {stage} at {now:0} ms (+{now - lastMs:0})");
        lastMs = now;
    }

    public static void Finish(string stage)
    {
        Mark(stage);
        Finished = true;
    }

    /// <summary>Marks with the gap back to the previous one, for reading off one run.</summary>
    public static IEnumerable<string> Lines()
    {
        double previous = 0;
        foreach (var (stage, at) in marks)
        {
            yield return $"{at,7:0} ms {at - previous,7:+0;-0} {stage}";
            previous = at;
        }
    }
}
