using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MoonSharp.Interpreter;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using CyleMex.Model;

namespace CyleMex.Scripting
{
    // The bot substrate, loaded from bots/*.lua and bots/threats.json. Files are named by class id
    // (bots/default.lua is the fallback for classes without a module of their own).
    public sealed class BotLibrary : IBotKnowledge
    {
        public const string DefaultModule = "default";

        internal readonly BotScriptHost Host;

        private readonly ContentLoadReport report;
        private readonly Dictionary<string, LuaBotTactics> byClass =
            new Dictionary<string, LuaBotTactics>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Stays null when no default.lua loads, and Tactics then returns null for classes without
        /// a module of their own.
        /// </summary>
        private LuaBotTactics fallback;
        private readonly Dictionary<string, BotThreatHint> hints =
            new Dictionary<string, BotThreatHint>(StringComparer.OrdinalIgnoreCase);

        private BotLibrary(ContentDatabase content)
        {
            Host = new BotScriptHost(content);
            report = content.Report;
        }

        /// <summary>
        /// This is the only way to build a library, so callers always receive one with modules and
        /// hints already read.
        /// </summary>
        public static BotLibrary Load(ContentDatabase content)
        {
            var lib = new BotLibrary(content);
            lib.LoadModules();
            lib.LoadHints();
            return lib;
        }

        /// <summary>
        /// A null skill falls back to BotSkill.Default, and the seed goes to PlayerBot unchanged.
        /// </summary>
        public BotBrain Create(BotSkill skill, int seed)
        {
            return new PlayerBot(this, skill ?? BotSkill.Default, seed);
        }

        public IEnumerable<string> Classes => byClass.Keys;
        public int Count  => byClass.Count;
        public bool HasPlaybook(string classId) { return classId != null && byClass.ContainsKey(classId); }

        public IBotTactics Tactics(string classId)
        {
            LuaBotTactics p;
            return classId != null && byClass.TryGetValue(classId, out p) ? p : fallback;
        }

        public BotThreatHint Hint(string actorId)
        {
            BotThreatHint h;
            return actorId != null && hints.TryGetValue(actorId, out h) ? h : BotThreatHint.Default;
        }

        private void LoadModules()
        {
            bool any = false;
            // Listed paths are assumed to be unique by file name, because a later module with the
            // same id (compared ignoring case) replaces an earlier one in byClass.
            foreach (string path in Host.Source.List("bots", ".lua", false))
            {
                any = true;
                string id = Path.GetFileNameWithoutExtension(path);
                string error;
                Table module = Host.LoadModule(path, out error);
                if (module == null)
                {
                    // A module that fails to load is reported and skipped, so its class then uses
                    // the fallback tactics.
                    report.Error(path, path + ": " + error);
                }
                else
                {
                    var p = new LuaBotTactics(this, Host, id, module);
                    // The == test is ordinal and case-sensitive, unlike byClass, so "Default.lua"
                    // is stored as a class named "Default" and not as the fallback.
                    if (id == DefaultModule) fallback = p;
                    else byClass[id] = p;
                }
            }
            // Warns only when no files are listed at all. A folder whose modules all fail gets
            // errors but no warning.
            if (!any) report.Warning("bots", "No bots/*.lua files: bots will only move and dodge");
        }

        private void LoadHints()
        {
            const string path = "bots/threats.json";
            LayeredSource layered = Host.Source as LayeredSource;
            if (layered != null)
            {
                // The stock file is read first and the overlay second, so an overlay entry
                // replaces the stock hint for the same actor id while stock ids the overlay leaves
                // out survive. A path the layer marks as removed suppresses the stock file.
                bool stock = !layered.Removed.Contains(path) && layered.Base.Exists(path);
                if (stock) LoadHints(layered.Base, path);
                if (layered.Overlay.Exists(path)) LoadHints(layered.Overlay, path);
            }
            else if (Host.Source.Exists(path))
            {
                LoadHints(Host.Source, path);
            }
        }

        private void LoadHints(IContentSource source, string path)
        {
            try
            {
                var root = JObject.Parse(source.ReadText(path));
                // Ignore-list ids get Ignore = true with every other field at its default. A later
                // "actors" entry for the same id replaces that hint outright.
                if (root["ignore"] is JArray ignore)
                {
                    foreach (JToken id in ignore)
                        hints[(string)id] = new BotThreatHint { Ignore = true };
                }
                if (root["actors"] is JObject actors)
                {
                    foreach (JProperty p in actors.Properties())
                    {
                        // Actor values that are not JSON objects are skipped without any report.
                        if (!(p.Value is JObject o)) continue;
                        // Each entry replaces the whole hint for that id, with no merging of
                        // fields. Missing keys fall back to Weight 1 and zero or false for
                        // everything else.
                        hints[p.Name] = new BotThreatHint
                        {
                            Ignore   = o.Value<bool?>("ignore") ?? false,
                            Blast    = o.Value<float?>("blast") ?? 0f,
                            Zone     = o.Value<bool?>("zone") ?? false,
                            FaceAway = o.Value<bool?>("faceAway") ?? false,
                            Weight   = o.Value<float?>("weight") ?? 1f,
                            MinSpeed = o.Value<float?>("minSpeed") ?? 0f,
                            FuseMs   = o.Value<bool?>("fuseMs") ?? false,
                            Lasting  = o.Value<bool?>("lasting") ?? false,
                            Owner    = o.Value<bool?>("owner") ?? false,
                        };
                    }
                }
            }
            catch (Exception e)
            {
                // Not fatal: hints are an override, and everything else still plays. A half-parsed
                // file keeps the entries it got through.
                report.Error(path, "Bad " + path + ": " + e.Message);
            }
        }
    }
}
