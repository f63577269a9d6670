using CyleMex.Net;

namespace CyleMex.Client
{
    /// <summary>
    /// Fixed-size ring of decoded authoritative worlds, indexed by the embedded tick.
    /// </summary>
    public sealed class FrameBuffer
    {
        public const int Size = 64;

        /// <summary>
        /// Staging record for the next arrival: the transport hands the decoder a long-lived object,
        /// so steady state allocates no frames (each ring insertion recycles a displaced one).
        /// </summary>
        public WorldFrame Staging { get; private set; } = new WorldFrame();

        private readonly WorldFrame[] frames = new WorldFrame[Size];
        private readonly int[] tickOf = new int[Size];

        public FrameBuffer()
        {
            for (int i = 0; i < Size; i++) { frames[i] = new WorldFrame(); tickOf[i] = -1; }
        }

        /// <summary>Highest tick ever stored, -1 while empty.</summary>
        public int Latest { get; private set; } = -1;

        /// <summary>Highest full-kind tick ever stored, -1 while none.</summary>
        public int LatestFull { get; private set; } = -1;

        public long Inserted { get; private set; }
        public long Duplicates { get; private set; }
        public long TooOld { get; private set; }

        /// <summary>
        /// Insert the staged record. The displaced record becomes the new staging record, so ring
        /// turnover allocates nothing. Returns false for a zero, too old or duplicate tick. The
        /// caller must not keep a reference to the inserted record after a later insertion — the
        /// ring owns that slot once the record lands.
        /// </summary>
        public bool InsertStaging(int oldestWanted)
        {
            // Tick 0 is never stored, and ticks above int.MaxValue are rejected before the cast so
            // they cannot wrap.
            if (Staging.Tick == 0 || Staging.Tick > int.MaxValue || Staging.Tick < oldestWanted) return RejectOld();
            var tick = (int)Staging.Tick;
            int idx = tick % Size;
            // A slot already holding a newer tick means the arrival is more than Size ticks behind
            // it.
            if (tickOf[idx] > tick) return RejectOld();
            if (tickOf[idx] == tick) { Duplicates++; return false; }
            WorldFrame displaced = frames[idx];
            frames[idx] = Staging;
            tickOf[idx] = tick;
            // The displaced record is reused as staging, so the next decode overwrites the frame
            // that was just evicted.
            Staging = displaced;
            Inserted++;
            if (tick > Latest) Latest = tick;
            if (frames[idx].Kind == FrameKind.Full && tick > LatestFull) LatestFull = tick;
            return true;
        }

        private bool RejectOld() { TooOld++; return false; }

        public WorldFrame At(int tick)
        {
            if (tick < 0) return null;
            int idx = tick % Size;
            // The tick check stops a stale record in this slot from being returned for an aliased
            // tick, for example 5 versus 69.
            return tickOf[idx] == tick ? frames[idx] : null;
        }

        /// <summary>Nearest stored Full frame at or before <paramref name="tick"/>, or null.</summary>
        public WorldFrame LatestFullAtOrBefore(int tick)
        {
            // This looks back at most Size ticks, which is as far as the ring can hold.
            for (int t = tick; t > tick - Size && t >= 0; t--)
            {
                WorldFrame f = At(t);
                if (f != null && f.Kind == FrameKind.Full) return f;
            }
            return null;
        }

        /// <summary>Pose of <paramref name="id"/> at the stored frame for this tick.</summary>
        public bool TryPose(int tick, int id, out PoseSample pose)
        {
            pose = default;
            WorldFrame f = At(tick);
            if (f == null) return false;
            if (f.Kind == FrameKind.Full)
            {
                int i = f.IndexOfEntity(id);
                if (i < 0) return false;
                EntityRecord e = f.Entities[i];
                pose = new PoseSample { X = e.X, Y = e.Y, Rotation = e.Rotation, FrameCol = e.FrameCol, FrameRow = e.FrameRow };
                return true;
            }
            // A frame that is not Full carries only poses, which are searched by binary search.
            int p = IndexOfPose(f, id);
            if (p < 0) return false;
            PoseRecord r = f.Poses[p];
            pose = new PoseSample { X = r.X, Y = r.Y, Rotation = r.Rotation, FrameCol = r.FrameCol, FrameRow = r.FrameRow };
            return true;
        }

        private static int IndexOfPose(WorldFrame f, int id)
        {
            // poses are sorted by id
            int lo = 0, hi = f.Poses.Count - 1;
            while (lo <= hi)
            {
                int m = (lo + hi) / 2;
                int cur = f.Poses[m].Id;
                if (cur == id) return m;
                if (cur < id) lo = m + 1; else hi = m - 1;
            }
            return -1;
        }
    }
}
