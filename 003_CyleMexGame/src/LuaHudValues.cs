/*
 * Adapts a Lua table into hud values. Of stores the table and returns the same instance so calls
 * can chain, and TryGet looks up a key and converts the Lua value it finds. Booleans, numbers and
 * strings become tagged values; any other Lua type, a null key or no stored table yields Absent
 * and false.
 */
namespace CyleMex.Game
{
    // Exposes a Lua hud table to the engine as an IHudValues source.
    public sealed class LuaHudValues : IHudValues
    {
        private MoonSharp.Interpreter.Table table;

        public LuaHudValues Of(MoonSharp.Interpreter.Table values)
        {
            table = values;
            return this;
        }

        public bool TryGet(string key, out CyleMex.Net.HudValue value)
        {
            value = key == null || table == null ? CyleMex.Net.HudValue.Absent : ValueOf(table.Get(key));
            return value.Tag != CyleMex.Net.HudTag.Absent;
        }

        private static CyleMex.Net.HudValue ValueOf(MoonSharp.Interpreter.DynValue v)
        {
            switch (v.Type)
            {
                case MoonSharp.Interpreter.DataType.Boolean:
                    return CyleMex.Net.HudValue.Of(v.Boolean);
                case MoonSharp.Interpreter.DataType.Number:
                    // Lua numbers are doubles, so this cast to float can lose precision.
                    return CyleMex.Net.HudValue.Of((float)v.Number);
                case MoonSharp.Interpreter.DataType.String:
                    return new CyleMex.Net.HudValue {Tag = CyleMex.Net.HudTag.String, Text = v.String};
            }
            return CyleMex.Net.HudValue.Absent;
        }
    }
}
