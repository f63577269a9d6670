using System;
using System.Collections.Generic;
using System.IO;
using MoonSharp.Interpreter;
using Newtonsoft.Json;

namespace CyleMex.Scripting
{
    /// <summary>
    /// Base for a folder of paired files (x.json + x.lua): enumerates *.json, keys
    /// everything by file name stem, and loads the matching .lua. The stem is the id.
    /// Subclasses supply the schema.
    /// </summary>
    public abstract class LuaAssetLoader<TJson, TDef> where TJson : BaseJson
    {
        protected readonly ContentDatabase Db;
        /// <summary>
        /// Case-insensitive, so "Foo" and "foo" collide; the first one loaded keeps the id.
        /// </summary>
        private readonly Dictionary<string, TDef> registry = new Dictionary<string, TDef>(StringComparer.OrdinalIgnoreCase);

        protected LuaAssetLoader(ContentDatabase db) { Db = db; }

        protected abstract string Folder { get; }
        protected virtual bool RequireLua { get { return false; } }
        protected virtual bool WarnWhenEmpty { get { return true; } }

        /// <summary>The lua file's module table, or null when Lua does not run.</summary>
        protected abstract TDef Build(TJson json, Table module);

        public IEnumerable<TDef> All { get { return registry.Values; } }
        public int Count { get { return registry.Count; } }

        public TDef Get(string id)
        {
            TDef def;
            // A null id returns default instead of the exception Dictionary would throw.
            return id != null && registry.TryGetValue(id, out def) ? def : default(TDef);
        }

        internal void LoadAll()
        {
            bool any = false;
            foreach (string jsonPath in Db.Source.List(Folder, ".json", true))
            {
                any = true;
                LoadOne(jsonPath);
            }
            // Warns only when no JSON file exists at all, not when every file failed.
            if (!any && WarnWhenEmpty)
                Db.Report.Warning(Folder, "No " + Folder + "/*.json files in " + Db.Source.Label);
        }

        private void LoadOne(string jsonPath)
        {
            // The folder is dropped, so equal stems in different listed subpaths collide too.
            string id = Path.GetFileNameWithoutExtension(jsonPath);

            // Ids are case-insensitive; a second file with the same stem is an error.
            if (registry.ContainsKey(id))
            {
                Db.Report.Error(jsonPath, "Duplicate " + typeof(TJson).Name + " id '" + id
                    + "' at " + jsonPath);
                return;
            }

            TJson json = ReadJson(jsonPath, id);
            // The parse failure is already reported; the asset is skipped.
            if (json == null) return;

            Table module = null;
            // When Lua does not run, module stays null and Build receives null.
            if (Db.RunsLua && !TryLoadModule(jsonPath, id, out module)) return;

            try
            {
                // A throwing Build is reported and leaves the id unregistered, so a later file
                // with the same stem loads without a duplicate error.
                registry[id] = Build(json, module);
            }
            catch (Exception e)
            {
                Db.Report.Error(jsonPath, string.Format("Failed to build '{0}' ({1}): {2}", id, jsonPath, e));
            }
        }

        private TJson ReadJson(string jsonPath, string id)
        {
            try
            {
                // DeserializeObject returns null for empty text, so the next line throws and the
                // failure is reported as Bad JSON.
                TJson json = JsonConvert.DeserializeObject<TJson>(Db.Source.ReadText(jsonPath));
                json.id = id;
                json.path = jsonPath + " (" + Db.Source.OriginOf(jsonPath) + ")";
                return json;
            }
            catch (Exception e)
            {
                Db.Report.Error(jsonPath, "Bad JSON " + jsonPath + ": " + e.Message);
                return null;
            }
        }

        // A read error inside a present .lua must not be swallowed: silently degrading
        // to a module-less asset would mask a broken file as a working one.
        private bool TryLoadModule(string jsonPath, string id, out Table module)
        {
            // Paths come from a ".json" listing, so cutting those five characters leaves the path
            // stem.
            string luaPath = jsonPath.Substring(0, jsonPath.Length - ".json".Length) + ".lua";
            if (Db.Source.Exists(luaPath))
            {
                string error;
                module = Db.Lua.LoadModule(luaPath, out error);
                if (module != null) return true;

                Db.Report.Error(luaPath, luaPath + ": " + error);
                return false;
            }
            if (RequireLua)
            {
                module = null;
                Db.Report.Error(luaPath, "Missing Lua for '" + id + "' at " + luaPath);
                return false;
            }
            // json-only assets are allowed and get an empty module.
            module = Db.Lua.NewTable();
            return true;
        }
    }
}
