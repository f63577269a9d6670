/*
 * One status entry: definition id, source id, ticks left, a float value and LuaData variables.
 */
namespace CyleMex.Scripting
{
    public struct OwnStatus
    {
        public string DefId;
        public int SourceId;
        public int TicksLeft;
        public float Value;
        public LuaData Vars;
    }
}
