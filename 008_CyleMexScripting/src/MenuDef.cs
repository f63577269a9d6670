using MoonSharp.Interpreter;
using Newtonsoft.Json;

namespace CyleMex.Scripting
{
    /// <summary>
    /// A loaded menu: its layout file, its Lua module and the host that runs it.
    /// </summary>
    public sealed class MenuDef
    {
        public readonly MenuJson Json;
        public readonly Table Module;
        public readonly LuaHost Lua;

        public MenuDef(MenuJson json, Table module, LuaHost lua)
        {
            Json = json;
            Module = module;
            Lua = lua;
        }

        /// <summary>
        /// The file stem set by the loader, not a JSON field.
        /// </summary>
        public string Id { get { return Json.id; } }
    }

    /// <summary>
    /// One entry in a menu's list: enough to draw a row, hover text, and an id back for
    /// Lua to act on.
    /// </summary>
    public sealed class MenuItemJson
    {
        /// <summary>
        /// Unlike BaseJson.id, this is read from the JSON; it is the value handed back for Lua to
        /// act on.
        /// </summary>
        public string id;
        public string label;
        public string hint;      // tooltip text
        public string style;     // absent = default
    }

    /// <summary>
    /// A menu's layout file. Absent kind = plain list.
    /// </summary>
    public sealed class MenuJson : BaseJson
    {
        /// <summary>
        /// Text fields stay null when absent.
        /// </summary>
        public string title;
        public string subtitle;
        public string footer;
        public MenuItemJson[] items;
        public string kind = "list";
    }
}
