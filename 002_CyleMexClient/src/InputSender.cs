using System;
using CyleMex.Net;

namespace CyleMex.Client
{
    /// <summary>
    /// Client input clock. Sixty simulation ticks per second are the default; under a set
    /// prediction mode a queue-depth servo nudges the rate. Each instruction carries the newest
    /// sample plus up to three older ones, so one lost datagram costs no buttons.
    /// </summary>
    public sealed class InputSender
    {
        public const int MaxStepsPerFrame = 5;
        private const float SecondsPerTick = 1f / 60f;

        /// <summary>Servo setpoint: the queue depth the client steers toward.</summary>
        public const float TargetDepth = 1.5f;
        /// <summary>Rate correction per tick of depth error.</summary>
        public const float RateGain = 0.02f;
        /// <summary>Magnitude bound on the correction.</summary>
        public const float MaxRateChange = 0.05f;
        /// <summary>Smoothing factor of the observed depth.</summary>
        public const float DepthSmoothing = 0.1f;

        private readonly MatchWire wire;
        private float accumulator;
        private readonly InputSample[] recent = new InputSample[4];
        private float depthEwma = TargetDepth;

        public InputSender(MatchWire wire) { this.wire = wire ?? throw new ArgumentNullException(nameof(wire)); }

        public uint Seq { get; private set; }

        /// <summary>Prediction mode carried in every instruction; Off keeps the nominal rate.</summary>
        public PredMode Mode { get; set; }

        public long MessagesSent { get; private set; }

        /// <summary>Current rate factor: the servo under a set mode, nominal when off.</summary>
        public float Rate => Mode == PredMode.Off ? 1f : 1f + Math.Max(-MaxRateChange, Math.Min(MaxRateChange, RateGain * (TargetDepth - depthEwma)));

        /// <summary>Fraction of the current tick the accumulator has stored — the fixed-frame
        /// interpolation alpha between predicted states.</summary>
        public float Alpha => Math.Max(0f, Math.Min(1f, accumulator / SecondsPerTick));

        /// <summary>
        /// Smooth the observed queue depth (ticks) with an exponential moving average.
        /// </summary>
        public void ObserveQueueDepth(int depth) => depthEwma += DepthSmoothing * (depth - depthEwma);

        /// <summary>
        /// Advance by <paramref name="dt"/>; <paramref name="predict"/> turns each sample into the
        /// one sent for the next sequence number. Returns steps taken.
        /// </summary>
        public int Advance(float dt, Func<InputSample> sample, Action<byte[]> send, Func<uint, InputSample, InputSample> predict)
        {
            // A single frame counts for at most 0.25 s, so a long stall does not cause a burst of
            // steps.
            accumulator += dt > 0f ? Math.Min(dt, 0.25f) * Rate : 0f;
            int steps = 0;
            while (accumulator >= SecondsPerTick && steps < MaxStepsPerFrame)
            {
                accumulator -= SecondsPerTick;
                InputSample raw = sample();
                // The predict callback sees the sequence number this sample is about to get,
                // because Step increments Seq first.
                InputSample stamped = predict(Seq + 1, raw);
                send(Step(in stamped));
                steps++;
            }
            // Surplus time is dropped so that the clock does not try to catch up on later frames.
            if (steps == MaxStepsPerFrame)
            {
                // A loop that hit the cap drops the surplus time.
                accumulator = 0f;
            }
            return steps;
        }

        /// <summary>
        /// Plain form: the samples are sent as they are. <paramref name="stepped"/> reports Seq
        /// and the sample after each step, for callers that keep a replay history.
        /// </summary>
        public int Advance(float dt, Func<InputSample> sample, Action<byte[]> send, Action<uint, InputSample> stepped = null)
        {
            accumulator += dt > 0f ? Math.Min(dt, 0.25f) * Rate : 0f;
            int steps = 0;
            while (accumulator >= SecondsPerTick && steps < MaxStepsPerFrame)
            {
                accumulator -= SecondsPerTick;
                InputSample s = sample();
                send(Step(in s));
                stepped?.Invoke(Seq, s);
                steps++;
            }
            if (steps == MaxStepsPerFrame) accumulator = 0f;
            return steps;
        }

        /// <summary>One step: record the sample and produce the instruction bytes to send.</summary>
        public byte[] Step(in InputSample sample)
        {
            Seq++;
            // The history shifts so that recent[0] is always the newest sample.
            for (int i = recent.Length - 1; i > 0; i--) recent[i] = recent[i - 1];
            recent[0] = sample;
            // The first instructions carry fewer than four samples, because older ones do not
            // exist yet.
            var count = (int)Math.Min(Seq, (ulong)recent.Length);
            var msg = new Input
            {
                NewestSeq = Seq,
                PredMode = Mode,
                Frames = recent[..count],
            };
            MessagesSent++;
            return MessageCodec.Encode(ref msg, wire);
        }
    }
}
