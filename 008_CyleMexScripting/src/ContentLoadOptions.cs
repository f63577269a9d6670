using System;
using GameCommons.Lua;
using MoonSharp.Interpreter;
using Newtonsoft.Json;
using CyleMex.Model;

namespace CyleMex.Scripting
{
    public sealed class ContentLoadOptions
    {
        public IContentSource Source;

        /// <summary>
        /// How far the load runs.
        /// </summary>
        public ContentLoadMode Mode;

        public bool IncludeMenus;

        public bool MenusOnly;

        // Optional; null when no one watches the load.
        public ContentLoadProgress Progress;

        /// <summary>
        /// Limits and Log come prefilled, so options built without them still carry a limit set and
        /// a DebugLuaLog.
        /// </summary>
        public LuaLimits Limits = LuaLimits.Default;
        public ILuaLog Log = new DebugLuaLog();
    }
}
