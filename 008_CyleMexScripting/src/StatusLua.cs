using MoonSharp.Interpreter;
using CyleMex.Model;

namespace CyleMex.Scripting
{
    /// Lua view of a StatusInstance, handed to a status's callbacks.
    /// `value` reads and writes through to the instance.
    public sealed class StatusLua
    {
        private readonly StatusInstance status;
        private StatusLua(StatusInstance status) { this.status = status; }

        [MoonSharp.Interpreter.MoonSharpHidden]
        public static DynValue Box(StatusInstance s)
        {
            // One userdata per instance, cached on it, so Lua sees the same object in every
            // callback.
            if (!(s.ScriptHandle is DynValue v))
            {
                v = UserData.Create(new StatusLua(s));
                s.ScriptHandle = v;
            }

            return v;
        }

        public string id => status.Def.Id;
        public DynValue target => EntityLua.Box(status.Target);
        public DynValue source => EntityLua.Box(status.Source);

        /// Ticks remaining; write to add time.
        public int time
        {
            get => status.TicksLeft;
            // Written as given with no check, so a negative value is stored too.
            set => status.TicksLeft = value;
        }

        public float value
        {
            get => status.Value;
            set => status.Value = value;
        }

        public bool expired => status.Expired;

        /// A table of this instance's own script state, created on first use.
        public Table vars
        {
            get
            {
                Table t = status.ScriptState as Table;
                // Built with the target's world host on first read and then reused; another object
                // in ScriptState is replaced.
                return t ?? (Table) (status.ScriptState = LuaHost.Of(status.Target.World).NewTable());
            }
        }
    }
}
