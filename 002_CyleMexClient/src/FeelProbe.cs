using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace CyleMex.Client
{
    /// <summary>
    /// Measures what the player sees rather than what the game believes:
    /// how long own input takes to change the drawn body, and how steadily any body's drawn
    /// motion advances. Both are computed from frame polls of drawn geometry — the deltas a
    /// frame actually applies, never a frame-count estimate — so missed frames and smoothing
    /// read as wobble. Pure logic: callers supply cues and polls.
    /// </summary>
    public sealed class FeelProbe
    {
        public const float ReactionPixels = 1f;
        public const double ReactionTimeout = 1.0;
        /// <summary>A drawn step counts toward a body's pace only when the body is genuinely moving:
        /// a resting body draws zero motion every frame and must not register as wobble.</summary>
        public const float MovingPixelsPerTick = 0.5f;
        public const float HoleRatio = 0.4f;
        public const float SpikeRatio = 1.6f;
        public const float TeleportPixels = 150f;

        private readonly List<Pending> pending = new();
        private readonly Dictionary<string, List<double>> reactions = new();
        private readonly Dictionary<string, int> missed = new();
        private readonly Track own = new();
        private readonly Dictionary<int, Track> others = new();
        private Vector2 ownDrawn;
        private bool ownSeen;

        /// <summary>The player acted at <paramref name="now"/>; <paramref name="dir"/> is the
        /// movement a stationary body would show. A second cue of the same kind replaces the first.</summary>
        public void Cue(string kind, double now, Vector2 dir)
        {
            // Before the first own draw there is no starting point to measure from, and a zero
            // direction cannot be projected onto.
            if (!ownSeen || dir.sqrMagnitude < 1e-6f) return;
            pending.RemoveAll(p => p.Kind == kind);
            pending.Add(new Pending { Kind = kind, At = now, From = ownDrawn, Dir = dir.normalized });
        }

        /// <summary>One own-fighter draw; call exactly once per frame with the drawn position.</summary>
        public void Own(double now, Vector2 drawn)
        {
            ownDrawn = drawn;
            ownSeen = true;
            // The loop runs backwards because entries are removed inside it.
            for (int i = pending.Count - 1; i >= 0; i--)
            {
                Pending p = pending[i];
                // Only movement along the cue direction counts, so drift sideways or backwards
                // never reads as a reaction.
                if (Vector2.Dot(drawn - p.From, p.Dir) >= ReactionPixels)
                {
                    // The result is in milliseconds, so its resolution depends on how often frames
                    // are polled.
                    Record(p.Kind, (now - p.At) * 1000.0);
                }
                else if (now - p.At > ReactionTimeout)
                {
                    Count(missed, p.Kind);
                }
                else
                {
                    // The cue is still waiting, so it stays in the list.
                    continue;
                }
                pending.RemoveAt(i);
            }
            Step(own, now, drawn);
        }

        public void Other(int id, double now, Vector2 drawn)
        {
            if (!others.TryGetValue(id, out Track track)) others[id] = track = new Track();
            Step(track, now, drawn);
        }

        /// <summary>A body left the view: its history must not poison a later body reusing the id.</summary>
        public void Lost(int id) => others.Remove(id);

        private void Record(string kind, double ms)
        {
            if (!reactions.TryGetValue(kind, out List<double> list)) reactions[kind] = list = new List<double>();
            list.Add(ms);
        }

        private static void Count(Dictionary<string, int> counts, string kind)
        {
            counts[kind] = counts.TryGetValue(kind, out int n) ? n + 1 : 1;
        }

        /// <summary>Records one drawn position and, while the body keeps moving, the ratio of the
        /// previous frame's speed to the mean of its neighbours.</summary>
        private static void Step(Track t, double now, Vector2 drawn)
        {
            if (!double.IsNaN(t.LastAt))
            {
                double dt = now - t.LastAt;
                // Without this check dt would be zero or near zero and the speed would blow up.
                if (dt <= 1e-6) return; // same draw state (scene paused, duplicate poll)
                float motion = (drawn - t.LastPos).magnitude;
                // A jump over TeleportPixels is stored as NaN, which drops every ratio whose
                // window includes it.
                float speed = motion > TeleportPixels ? float.NaN : (float)(motion / (dt * 60.0));
                if (!float.IsNaN(t.PrevSpeed) && !float.IsNaN(t.LastSpeed) && !float.IsNaN(speed)
                    && t.PrevSpeed >= MovingPixelsPerTick && speed >= MovingPixelsPerTick)
                {
                    // This compares the middle of three speeds with the mean of its neighbours;
                    // for example, speeds 2, 1, 2 give 0.5.
                    float ratio = t.LastSpeed / ((t.PrevSpeed + speed) * 0.5f);
                    t.Ratios.Add(ratio);
                    t.Frames++;
                    if (ratio < HoleRatio) t.Holes++;
                    else if (ratio > SpikeRatio) t.Spikes++;
                }
                // The speeds shift even when no ratio was recorded, so the three-frame window
                // always stays consecutive.
                t.PrevSpeed = t.LastSpeed;
                t.LastSpeed = speed;
            }
            t.LastAt = now;
            t.LastPos = drawn;
        }

        public sealed class ReactionStats { public string Kind; public int Count; public int Missed; public double P50; public double P95; public double Max; }

        public sealed class HitchStats { public long Frames; public long Holes; public long Spikes; public double SpreadPercent; }

        public IEnumerable<ReactionStats> Reactions()
        {
            foreach (string kind in reactions.Keys.Concat(missed.Keys).Distinct().OrderBy(k => k, StringComparer.Ordinal))
            {
                // A kind that only has misses gets an empty sample, so its percentiles and max are
                // NaN.
                List<double> samples = reactions.TryGetValue(kind, out List<double> list) ? list.OrderBy(x => x).ToList() : new List<double>();
                int miss = missed.TryGetValue(kind, out int m) ? m : 0;
                yield return new ReactionStats
                {
                    Kind = kind,
                    Count = samples.Count,
                    Missed = miss,
                    P50 = Percentile(samples, 0.5),
                    P95 = Percentile(samples, 0.95),
                    Max = samples.Count > 0 ? samples[samples.Count - 1] : double.NaN,
                };
            }
        }

        public HitchStats OwnHitches => Hitches(new[] { own });

        public HitchStats OtherHitches => Hitches(others.Values);

        private static HitchStats Hitches(IEnumerable<Track> tracks)
        {
            var stats = new HitchStats();
            var ratios = new List<float>();
            foreach (Track t in tracks)
            {
                stats.Frames += t.Frames;
                stats.Holes += t.Holes;
                stats.Spikes += t.Spikes;
                ratios.AddRange(t.Ratios);
            }
            // Sample spread needs at least two ratios; with fewer, SpreadPercent stays 0.
            if (ratios.Count > 1)
            {
                double mean = ratios.Average();
                stats.SpreadPercent = 100 * Math.Sqrt(ratios.Sum(r => (r - mean) * (r - mean)) / (ratios.Count - 1));
            }
            return stats;
        }

        private sealed class Track
        {
            public Vector2 LastPos;
            public double LastAt = double.NaN;
            public float PrevSpeed = float.NaN;
            public float LastSpeed = float.NaN;
            public readonly List<float> Ratios = new();
            public long Frames;
            public long Holes;
            public long Spikes;
        }

        private struct Pending { public string Kind; public double At; public Vector2 From; public Vector2 Dir; }

        /// <summary>Nearest-rank fractile; NaN for an empty sample.</summary>
        public static double Percentile(IReadOnlyList<double> sorted, double q)
        {
            if (sorted.Count == 0) return double.NaN;
            // For example, with q of 0.95 and 10 samples the rank is 10, which is index 9; the
            // clamp keeps q of 0 at index 0.
            int rank = (int)Math.Ceiling(q * sorted.Count);
            return sorted[Math.Max(0, Math.Min(sorted.Count - 1, rank - 1))];
        }

        /// <summary>
        /// The verdict as text: reaction percentiles per cue kind, then hitch counts
        /// for the own fighter and for others together. Safe to call mid-session — nothing resets.
        /// </summary>
        public string Summary()
        {
            var text = new System.Text.StringBuilder();
            foreach (ReactionStats r in Reactions())
            {
                text.AppendLine($"reaction {r.Kind}: {r.Count} seen, {r.Missed} missed, p50 {r.P50:0} ms, p95 {r.P95:0} ms, max {r.Max:0} ms");
            }
            HitchStats own = OwnHitches;
            text.AppendLine($"own motion: {own.Frames} frames, {own.Holes} holes, {own.Spikes} spikes, spread {own.SpreadPercent:0.0}%");
            HitchStats others = OtherHitches;
            text.Append($"others' motion: {others.Frames} frames, {others.Holes} holes, {others.Spikes} spikes, spread {others.SpreadPercent:0.0}%");
            return text.ToString();
        }
    }
}
