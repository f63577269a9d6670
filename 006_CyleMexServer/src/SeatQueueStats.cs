using CyleMex.Net;

namespace CyleMex.Server
{
    /// <summary>
    /// A seat's input-queue bookkeeping the prediction block needs to
    /// build: how its current fill was reached and how full it is.
    /// </summary>
    public readonly struct SeatQueueStats
    {
        public static readonly SeatQueueStats None;

        public readonly InputRepeat Repeat;
        public readonly int Depth;
        /// <summary>
        /// A running total that only the builder subtracts against its watermark to find the drops
        /// since the last block.
        /// </summary>
        public readonly long Trimmed;

        public SeatQueueStats(InputRepeat repeat, int depth, long trimmed)
        {
            Repeat = repeat;
            Depth = depth;
            Trimmed = trimmed;
        }

        public static SeatQueueStats Of(InputQueue queue) =>
            new(queue.LastRepeat, queue.Depth, queue.Stats.Trimmed);
    }
}
