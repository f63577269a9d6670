using System;

namespace CyleMex.Model
{
    /// <summary>
    /// The three lock facilities a writer may take — which of position integration, action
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
        All = Move | Act | Rotate,
        AI = 1 << 3,
        Chatter = 1 << 4,

        // Names the callers use.
        Input = Move,
        Movement = Move,
        NoMovement = Move,
        Actions = Act,
        Fire = Act,
        Dash = Act,
        NoAttack = Act,
        NoAbilities = Act,
        Turn = Rotate,
        Aim = Rotate,
        Inputs = All,
        Sim = All
    }
}
