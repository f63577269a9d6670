using UnityEngine;

namespace CyleMex.Model
{
    /// <summary>
    /// One tick's input for a fighter: the move axes (-1..1), the held action code, the aim point
    /// in world space and the facing to turn to (radians).
    /// </summary>
    public struct InputFrame
    {
        public float MoveX;
        public float MoveY;
        public int Action;
        public Vector2 Aim;
        public float Facing;
        /// <summary>The fighter (its index) and the tick a stamped frame is for; 0 on a frame built
        /// from its fields.</summary>
        public int Index;
        public int Tick;

        /// <summary>
        /// A frame stamped for a fighter and a tick: the stick in full-stick units (127 is all the
        /// way), the aim point and the buttons held. The fighter keeps its facing.
        /// </summary>
        public InputFrame(int index, int tick, Vector2 stick, Vector2 aim, FighterButtons buttons)
        {
            Index = index;
            Tick = tick;
            MoveX = Mathf.Clamp(stick.x / 127f, -1f, 1f);
            MoveY = Mathf.Clamp(stick.y / 127f, -1f, 1f);
            Action = (buttons & FighterButtons.Mobility) != 0 ? ActionCodes.Mobility : ActionCodes.None;
            Aim = aim;
            Facing = float.NaN;
        }

        /// <summary>No move and no action, aiming at a point with a facing.</summary>
        public static InputFrame Idle(Vector2 aim, float facing) =>
            new InputFrame { Aim = aim, Facing = facing };

        /// <summary>
        /// Resolves a wire input against its fighter: axes clamped to -1..1, an action above
        /// maxAction dropped, a missing aim kept at the fighter's cursor and clamped to aimBounds,
        /// and a missing facing taken from the aim.
        /// </summary>
        public static InputFrame FromWire(int moveX, int moveY, int action, int maxAction, Vector2 aim,
            float facing, Fighter fighter, Rect aimBounds)
        {
            var frame = new InputFrame
            {
                MoveX = Mathf.Clamp(moveX, -1, 1),
                MoveY = Mathf.Clamp(moveY, -1, 1),
                Action = action < 0 || action > maxAction ? 0 : action,
            };
            if (!SimLimits.IsFinite(aim.x) || !SimLimits.IsFinite(aim.y))
                aim = fighter != null ? fighter.Cursor : Vector2.zero;
            frame.Aim = new Vector2(Mathf.Clamp(aim.x, aimBounds.xMin, aimBounds.xMax),
                Mathf.Clamp(aim.y, aimBounds.yMin, aimBounds.yMax));
            if (SimLimits.IsFinite(facing)) frame.Facing = SimMath.WrapAngle(facing);
            else if (fighter != null)
                frame.Facing = frame.Aim != fighter.Position ? SimMath.Angle(frame.Aim - fighter.Position) : fighter.Rotation;
            return frame;
        }
    }

    /// <summary>The buttons a stamped <see cref="InputFrame"/> holds.</summary>
    [System.Flags]
    public enum FighterButtons
    {
        Mobility = 1,
    }
}
