using System;

namespace CyleMex.Model
{
    /// <summary>
    /// The three lock facilities a writer may take (DESIGN §6g) — which of position integration, action
    /// and facing can be refused while the write lands.
    /// </summary>
    [Flags]
    public enum LockFlags
    {
        /// <summary>
        /// Flags combine; All takes all three locks, None takes none.
        /// </summary>
        None = 0,
        Move = 1 << 0,
        Act = 1 << 1,
        Rotate = 1 << 2,
        All = Move | Act | Rotate
    }
}
