using System;

namespace CyleMex.Model
{
    /// <summary>
    /// Why a send carries facts beyond the frame float stream. A flags mask — one send can carry
    /// several causes at once (a force landing that also clears the track).
    /// </summary>
    [Flags]
    public enum ExtCause : ushort
    {
        /// <summary>
        /// Combine with bitwise OR; None means the send carries only frame floats. The mask is a
        /// ushort, so at most sixteen causes fit.
        /// </summary>
        None = 0,
        Status = 1 << 0,
        Force = 1 << 1,
        Interrupt = 1 << 2,
        HardInterrupt = 1 << 3,
        TimeScale = 1 << 4,
        VarAccess = 1 << 5,
        FrameWrite = 1 << 6,
        Pos = 1 << 7,
        Ownership = 1 << 8,
        Looks = 1 << 9,
        Lifecycle = 1 << 10,
        InputRepeat = 1 << 11,
        InputDrop = 1 << 12,
        NoMuzzle = 1 << 13,
        RingOut = 1 << 14,
        Solid = 1 << 15,

        // Names the callers use.
        Team = Ownership,
        Moved = Pos,
        Forces = Force,
        Statuses = Status,
        InputDropped = InputDrop,
    }
}
