using System.Collections.Generic;
using CyleMex.Model;
using CyleMex.Net;

namespace CyleMex.Server
{
    /// <summary>Counters for one seat's input queue.</summary>
    public sealed class InputQueueStats
    {
        /// <summary>Frames presented by the link, before duplicates and strays are thrown away.</summary>
        public long Received;

        /// <summary>Frames this seat had already offered.</summary>
        public long Duplicates;

        /// <summary>Frames at or behind the newest consumed or skipped one.</summary>
        public long Old;

        /// <summary>Frames further ahead than the accepted limit.</summary>
        public long FarFuture;

        /// <summary>Times the frame taken was not the one directly after the previous one.</summary>
        public long Gaps;

        /// <summary>Ticks with nothing queued for the seat, on which the last input was repeated.</summary>
        public long Starved;

        /// <summary>Ticks on which a repeated input had its action zeroed after
        /// <see cref="InputQueue.ClearActionAfter"/> starved ticks.</summary>
        public long Cleared;

        /// <summary>Queued frames dropped because the buffer was too deep.</summary>
        public long Trimmed;

        /// <summary>The deepest the buffer has been.</summary>
        public int DeepestQueue;
    }

    /// <summary>
    /// Decides which input a seat's tick consumes: which frame to take out of the seat's buffer, what is
    /// assumed while the buffer is empty, and when a seat that keeps sending out-of-range frames is refused.
    /// </summary>
    public sealed class InputQueue
    {
        /// <summary>The most frames the buffer holds.</summary>
        public const int Capacity = 8;

        /// <summary>The most frames left queued after a tick has taken its own.</summary>
        public const int MaxDepth = 3;

        /// <summary>How far ahead of the consumption point a frame is accepted, in ticks, on top of the ticks
        /// since the last fresh frame.</summary>
        public const int MaxAhead = 30;

        /// <summary>Starved ticks after which a repeated action is zeroed instead of repeated.</summary>
        public const int ClearActionAfter = 6;

        /// <summary>By how much a seat's frames may outrun the time since the queue began.</summary>
        public const double RateTolerance = 1.1;

        /// <summary>Strikes within the window before a seat is refused.</summary>
        public const int BadSeqStrikes = 3;

        /// <summary>How recent strikes have to be to count, in seconds.</summary>
        public const double BadSeqWindowSeconds = 10.0;

        /// <summary>Why <see cref="InputQueue.Receive"/> said <see cref="InputVerdict.BadSeq"/>.</summary>
        public static readonly string BadSeqReason = Reasons.Make("protocol", "input seq");

        /// <summary>One frame as the seat's buffer holds it: the wire frame, with the prediction the
        /// client carried alongside it.</summary>
        private struct Queued
        {
            /// <summary>
            /// Seq is the ordering key: the buffer is kept sorted ascending by it and holds no two
            /// frames with the same seq.
            /// </summary>
            public WireInputFrame Frame;
            public PredictedInput Prediction;
        }

        private readonly List<Queued> queued = new List<Queued>(Capacity);
        private readonly Queue<double> strikes = new Queue<double>();
        /// <summary>
        /// Starts with a NaN aim so a seat that never sent input is recognisable downstream as not
        /// aiming, not as aiming at the origin.
        /// </summary>
        private WireInputFrame last = Idle();
        private PredictedInput lastPrediction;
        private uint consumed;
        /// <summary>
        /// Seqs thrown away for depth; anything at or below the larger of this and consumed counts
        /// as old.
        /// </summary>
        private uint skippedTo;
        private int starved;
        private int ticksSinceFresh;
        /// <summary>
        /// NaN until the first packet when built without a start time; the rate limit is measured
        /// from here.
        /// </summary>
        private double startedAt;

        public InputQueueStats Stats { get; } = new InputQueueStats();

        /// <summary>How the most recently consumed tick sourced its input: a fresh frame, a repeat, or a
        /// repeat with its action cleared.</summary>
        public InputRepeat LastRepeat { get; private set; } = InputRepeat.Starved;

        /// <summary>Opens the rate clock on the first received input.</summary>
        public InputQueue() : this(double.NaN)
        {
        }

        public InputQueue(double startedAt)
        {
            this.startedAt = startedAt;
        }

        /// <summary>The newest seq consumed.</summary>
        public uint AckSeq => consumed;

        /// <summary>Frames held but not yet taken.</summary>
        public int Depth => queued.Count;

        /// <summary>The prediction the most recently consumed frame carried; see
        /// <see cref="PredictedInput"/>.</summary>
        public PredictedInput LastPrediction => lastPrediction;

        /// <summary>
        /// Offers every frame of a packet, newest first, to the buffer. A frame further ahead than the
        /// current limit is refused; a packet with any refused frame counts as a strike, and enough strikes
        /// within <see cref="BadSeqWindowSeconds"/> make the verdict <see cref="InputVerdict.BadSeq"/>.
        /// </summary>
        public InputVerdict Receive(in CyleMex.Net.Input input, double now)
        {
            // A packet without frames offers nothing, so it can neither strike nor start the rate
            // clock.
            if (input.Frames == null)
            {
                return InputVerdict.Accepted;
            }

            // Opens the rate clock lazily, so idle time before the first packet does not widen the
            // limit.
            if (double.IsNaN(startedAt))
            {
                startedAt = now;
            }

            // Computed once per packet so every frame in it is held to the same limit.
            uint limit = FarFutureLimit(now);
            var refused = false;
            for (var i = 0; i < input.Frames.Length; i++)
            {
                // Frames arrive newest first, so frame i is NewestSeq - i; with NewestSeq below i
                // the unsigned subtraction wraps to a huge seq and is refused as far future.
                var seq = input.NewestSeq - (uint)i;
                // Every frame is offered even after a refusal, so valid frames in a bad packet
                // still land.
                refused |= !Offer(seq, input.Frames[i], input.PredMode, limit);
            }

            if (!refused)
            {
                return InputVerdict.Accepted;
            }

            // Only the packet as a whole strikes, never each refused frame, so one bad packet adds
            // one strike.
            return Strike(now);
        }

        private bool Offer(uint seq, in CyleMex.Net.InputSample sample, Net.PredMode mode, uint limit)
        {
            Stats.Received++;

            // Old and already-skipped frames are dropped silently and do not count as
            // misbehaviour.
            if (seq <= System.Math.Max(consumed, skippedTo))
            {
                Stats.Old++;
                return true;
            }

            if (seq > limit)
            {
                Stats.FarFuture++;
                return false;
            }

            // Inserted in seq order, searching from the newest end.
            var at = queued.Count;
            // Resends are mostly at or near the newest end, so the scan from the back is usually
            // short.
            while (at > 0 && queued[at - 1].Frame.Seq >= seq)
            {
                at--;
            }

            if (at < queued.Count && queued[at].Frame.Seq == seq)
            {
                Stats.Duplicates++;
                return true;
            }

            queued.Insert(at, new Queued { Frame = ToFrame(seq, in sample), Prediction = ToPrediction(mode, in sample) });
            // Over Capacity the oldest frame is dropped, which also moves the skip point forward.
            if (queued.Count > Capacity)
            {
                Skip();
            }

            Stats.DeepestQueue = System.Math.Max(Stats.DeepestQueue, queued.Count);
            return true;
        }

        private uint FarFutureLimit(double now)
        {
            // The larger of the distance past the consumption point and what the time since start allows.
            int ahead = (int)System.Math.Max(this.consumed, this.skippedTo) + (InputQueue.MaxAhead + ticksSinceFresh);
            double seconds = System.Math.Max(0.0, now - startedAt);
            // At 60 ticks a second with 10% tolerance: 10 s since start allows ceil(10*60*1.1) =
            // 660, plus 30 gives 690. The Min keeps the cast to uint in range.
            uint fromClock = (uint)System.Math.Min(4.294967265E+9, System.Math.Ceiling(seconds * 60.0 * RateTolerance));
            uint fromRate = fromClock + 30;
            return System.Math.Max((uint)ahead, fromRate);
        }

        private InputVerdict Strike(double now)
        {
            strikes.Enqueue(now);
            // Strikes older than the window expire; the newest one is always kept since now - now
            // is zero.
            while (strikes.Count > 0 && now - strikes.Peek() > BadSeqWindowSeconds)
            {
                strikes.Dequeue();
            }

            // Three strikes inside ten seconds refuse the seat; fewer still count as accepted.
            if (strikes.Count < BadSeqStrikes)
            {
                return InputVerdict.Accepted;
            }

            return InputVerdict.BadSeq;
        }

        private static WireInputFrame ToFrame(uint seq, in CyleMex.Net.InputSample s) => new WireInputFrame
        {
            Seq = seq,
            MoveX = (sbyte)System.Math.Sign(s.MoveX),
            MoveY = (sbyte)System.Math.Sign(s.MoveY),
            Action = (byte)UnityEngine.Mathf.Clamp(s.Action, 0, 11),
            Aim = new UnityEngine.Vector2(s.AimX, s.AimY),
        };

        private static PredictedInput ToPrediction(Net.PredMode mode, in CyleMex.Net.InputSample s)
        {
            if (mode == Net.PredMode.None)
            {
                return PredictedInput.None;
            }

            return new PredictedInput(mode, s.Facing, s.ViewLag, 0, s.HasPos,
                new UnityEngine.Vector2(s.PosX, s.PosY));
        }

        /// <summary>Takes the next frame this seat's simulation is to consume.</summary>
        /// <remarks>
        /// The oldest queued frame is taken, or the last one repeated when nothing is queued; frames beyond
        /// <see cref="MaxDepth"/> are then skipped.
        /// </remarks>
        public WireInputFrame Next()
        {
            if (queued.Count > 0)
            {
                TakeOldest();
            }
            else
            {
                RepeatLast();
            }

            // The trim runs after taking, so a deep buffer is cut back to MaxDepth and latency
            // cannot keep building up.
            while (queued.Count > InputQueue.MaxDepth)
            {
                Skip();
            }

            return last;
        }

        private void TakeOldest()
        {
            var next = this.queued[0];
            this.queued.RemoveAt(0);
            var newest = System.Math.Max(this.consumed, this.skippedTo);
            // Skipped seqs count toward newest, so a frame right after a skip is no gap. The very
            // first frame never counts as one.
            if (newest > 0 && next.Frame.Seq != newest + 1)
            {
                this.Stats.Gaps++;
            }

            this.last = next.Frame;
            this.lastPrediction = next.Prediction;
            this.consumed = next.Frame.Seq;
            this.starved = 0;
            this.ticksSinceFresh = 0;
            this.LastRepeat = InputRepeat.Fresh;
        }

        private void RepeatLast()
        {
            this.starved++;
            this.ticksSinceFresh++;
            this.Stats.Starved++;
            this.LastRepeat = InputRepeat.Starved;
            // The repeat keeps moving and aiming; only the action is zeroed, and only from the
            // sixth starved tick on, so a held button is not fired forever.
            if (this.starved < InputQueue.ClearActionAfter || this.last.Action == 0)
            {
                return;
            }

            // Writes into last, so later repeats stay cleared until a fresh frame arrives.
            this.last.Action = 0;
            this.Stats.Cleared++;
            this.LastRepeat = InputRepeat.Cleared;
        }

        private void Skip()
        {
            // Only forward, so an older frame never moves the skip point back.
            this.skippedTo = System.Math.Max(this.skippedTo, this.queued[0].Frame.Seq);
            this.queued.RemoveAt(0);
            this.Stats.Trimmed++;
        }

        /// <summary>The frame used before anything has been received.</summary>
        private static WireInputFrame Idle() => new WireInputFrame { Aim = new UnityEngine.Vector2(float.NaN, float.NaN) };
    }
}
