using MoonSharp.Interpreter;
using CyleMex.Model;

namespace CyleMex.Scripting
{
    /// An InputFrame as a plain Lua object with the same six fields, read from
    /// and written back to the frame.
    public sealed class InputLua
    {
        public float moveX;
        public float moveY;
        public int action;
        public float aimX;
        public float aimY;
        public float facing;

        [MoonSharpHidden]
        public static InputLua From(in InputFrame f) => new InputLua
        {
            moveX = f.MoveX,
            moveY = f.MoveY,
            action = f.Action,
            aimX = f.Aim.x,
            aimY = f.Aim.y,
            facing = f.Facing
        };

        [MoonSharpHidden]
        public void WriteTo(ref InputFrame f)
        {
            f.MoveX = moveX;
            f.MoveY = moveY;
            f.Action = action;
            // Aim is rebuilt from the two fields, so every field overwrites the frame, unchanged
            // ones included.
            f.Aim = new UnityEngine.Vector2(aimX, aimY);
            f.Facing = facing;
        }
    }
}
