using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using MoonSharp.Interpreter;
using GameCommons.CustomContent;
using GameCommons.Lua;
using CyleMex.Model;
using MatchType = CyleMex.Model.MatchType;

namespace CyleMex.Scripting
{
    /// <summary>
    /// The content database: loads a content source into typed read only definitions and
    /// keeps the Lua sandbox that implements some of them.
    ///
    /// Load order: system files first (tuning, the fighter base), then statuses, actors,
    /// classes, modes and arenas. Every definition holds a <see cref="ILuaBehaviour"/> that
    /// calls its Lua functions.
    /// </summary>
    public sealed class ContentDatabase : IContent
    {
        public ContentLoadMode Mode { get; }

        public LuaHost Lua { get; }

        /// <summary>
        /// False in Presentation mode (see <see cref="ContentLoadMode"/>): the database can
        /// show every class, actor, status and arena, and play none of them.
        /// </summary>
        public bool RunsLua => Lua != null;

        public ContentLoadReport Report { get; }

        /// <summary>
        /// The content base: the reference a replay and the browser trust compares, always
        /// without the package (see <see cref="ContentHash"/>).
        /// </summary>
        public Hash32 BaseHash { get; private set; }

        /// <summary>
        /// What this database actually runs: which package it was opened with. Presentation
        /// mode does not deploy Lua, so it keeps the package for the advertisement but runs
        /// no scripts.
        /// </summary>
        public PackageSnapshot Package { get; }

        public Hash32 PackageHash => Package?.Hash ?? Hash32.Zero;

        /// <inheritdoc />
        public Hash32 ContentKey { get; private set; }

        /// <summary>
        /// Content's own AI libraries: <c>content/bots/&lt;name&gt;.lua</c> files. Only a Full
        /// database loads them (Presentation mode runs no bots at all).
        /// </summary>
        public BotLibrary Bots { get; private set; }

        /// <summary>The api version of this content (system/content.json).</summary>
        public int LuaApi { get; private set; } = 1;

        /// <summary>The base version of this content (system/content.json).</summary>
        public int BaseVersion { get; private set; } = 1;

        /// <summary>The per section, per key bounds the tuning patch must keep (system/tuning.limits.json).</summary>
        public TuningLimits TuningLimits { get; private set; } = TuningLimits.None;

        /// <summary>
        /// The whole base tuning.json as the content ships it. Play reads
        /// <see cref="Tuning"/>, which applies a package's tuning.patch.json over this.
        /// </summary>
        public JObject BaseTuning { get; private set; } = new JObject();

        /// <summary>
        /// The master content tuning: system/tuning.json with the package's
        /// system/tuning.patch.json (when there is one) applied over it. Every reader of a
        /// number, here in C# and through the tuning proxy in Lua, reads this one tree.
        /// </summary>
        public JObject Tuning { get; private set; } = new JObject();

        /// <summary>
        /// The base's size multiplier (1.333 unless the tuning's entity section says
        /// otherwise), read from the tuning with the package's tuning.patch.json (when there
        /// is one) already applied over the base tuning.
        /// </summary>
        public float BaseSizeMultiplier { get; private set; } = 1.333f;

        public readonly FighterLoader Fighters;
        public readonly ActorLoader Actors;
        public readonly StatusLoader Statuses;
        public readonly ArenaLoader Arenas;
        public readonly MenuLoader Menus;
        public readonly Dictionary<string, EffectJson> Effects = new(StringComparer.OrdinalIgnoreCase);
        public readonly Dictionary<string, ClassHudJson> Huds = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>The HUD a mode ships with content (modes/&lt;id&gt;.hud.json): the hud proxy shows it in place of the class's.</summary>
        public readonly Dictionary<string, ClassHudJson> ModeHuds = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>A mode's own screens (modes/&lt;id&gt;.screens.json): the result screen's extra rows and the scoreboard's per-player columns.</summary>
        public readonly Dictionary<string, ModeScreenJson[]> ModeScreens = new(StringComparer.OrdinalIgnoreCase);

        public readonly ModeLoader Modes;

        public readonly Dictionary<string, SoundJson> Sounds = new(StringComparer.OrdinalIgnoreCase);
        public float SoundBaseVolumeMin { get; private set; } = 0.3f;
        public float SoundBaseVolumeMax { get; private set; } = 0.4f;

        internal readonly IContentSource Source;
        private readonly ILuaLog log;
        private CollisionJson fighterBaseCollision;

        private ContentDatabase(ContentLoadOptions options)
        {
            Source = options.Source;
            // The package this database was opened with (null for a plain source): what
            // Browse keeps even in Presentation mode, where nothing is deployed from it.
            Package = (options.Source as LayeredSource)?.Package;
            Mode = options.Mode;
            // DebugLuaLog: in Presentation mode no LuaHost ever writes through it.
            log = options.Log ?? new DebugLuaLog();
            Report = new ContentLoadReport(log);
            // Only Full mode gets a LuaHost; every RunsLua check and every null Behaviour below
            // follows from this.
            Lua = Mode == ContentLoadMode.Full
                ? new LuaHost(Source, options.Limits ?? LuaLimits.Default, log, Source.Label)
                : null;
            if (Lua != null)
                Lua.LoadProgress = options.Progress;
            Fighters = new FighterLoader(this);
            Actors = new ActorLoader(this);
            Statuses = new StatusLoader(this);
            Arenas = new ArenaLoader(this);
            Menus = new MenuLoader(this);
            Modes = new ModeLoader(this);
        }

        /// <summary>
        /// Loads a whole source: system files, actors, classes and their handlers. Per
        /// file problems go to the report and loading continues.
        /// </summary>
        public static ContentDatabase Load(ContentLoadOptions options)
        {
            CheckOptions(options);
            var sw = System.Diagnostics.Stopwatch.StartNew();
            var db = new ContentDatabase(options);
            try
            {
                // The bar fills against a count worked out from the source itself, before a
                // single chunk is parsed.
                if (options.Progress != null && db.RunsLua)
                    options.Progress.Expect(db.LuaFilesExpected(options));
                // Hashed before LoadSystem reads any file, so the hash covers the source as
                // shipped. A hashing failure leaves Hash32.Zero and loading goes on.
                db.BaseHash = db.HashSource();
                // Before any behaviour binds: the identity a room advertises and a replay
                // carries, the base without the package and both together (ContentHash).
                db.ContentKey = ContentHash.KeyOf(db.BaseHash, db.PackageHash);
                // The system files must load first: GetTuning, TuningLimits and the fighter base
                // collision are read by every loader below.
                db.LoadSystem();
                if (!options.MenusOnly)
                {
                    // Statuses load before fighters, and modes before arenas. ArenaLoader checks
                    // each named mode against Db.Modes, and StatusLoader and CheckSettings check
                    // paths against the tuning.
                    db.Statuses.LoadAll();
                    db.Actors.LoadAll();
                    db.Fighters.LoadAll();
                    db.Modes.LoadAll();
                    db.Arenas.LoadAll();
                }
                if (options.IncludeMenus) db.Menus.LoadAll();
                if (!options.MenusOnly)
                {
                    // Defines and HUDs are data, not Lua: Presentation mode loads them too.
                    db.LoadEffects();
                    db.LoadHuds();
                    db.LoadSounds();
                    if (db.RunsLua) db.Bots = BotLibrary.Load(db);
                }
                db.LogSummary(sw.ElapsedMilliseconds);
                return db;
            }
            finally
            {
                // Runs even when loading throws, so the progress bar always finishes.
                options.Progress?.Finish();
            }
        }

        /// <summary>
        /// The Lua chunks this load will actually run, for the progress bar. The menu VMs
        /// count only when the load brings them. Knowing the total up front is what lets the
        /// loading screen show a fill rather than an open ended wait.
        /// </summary>
        private int LuaFilesExpected(ContentLoadOptions options)
        {
            var n = 0;
            foreach (var path in Source.List("", ".lua", true))
            {
                var isMenu = path.StartsWith("menus/", StringComparison.Ordinal);
                // With MenusOnly only files under menus/ count. Otherwise menu files count only
                // when IncludeMenus brings them, and every other .lua file always counts.
                if (options.MenusOnly ? isMenu
                    : options.IncludeMenus || !isMenu) n++;
            }
            return n;
        }

        private static void CheckOptions(ContentLoadOptions options)
        {
            if (options == null) throw new ArgumentNullException(nameof(options));
            if (options.Source == null) throw new ArgumentException("ContentLoadOptions.Source is required", nameof(options));
            if (options.Mode != ContentLoadMode.Full && options.Mode != ContentLoadMode.Presentation)
                throw new ArgumentException($"unknown content load mode {options.Mode}", nameof(options));
            // Menus need Lua, which only Full mode creates, so Presentation mode cannot load them.
            if (options.Mode == ContentLoadMode.Presentation && options.IncludeMenus)
                throw new ArgumentException(
                    "menus run Lua: only a Full (shell) database loads them", nameof(options));
            // MenusOnly without IncludeMenus would load nothing at all.
            if (options.MenusOnly && !options.IncludeMenus)
                throw new ArgumentException(
                    "MenusOnly loads the menus and nothing else: it needs IncludeMenus", nameof(options));
        }

        /// <summary>Pins what this database is, before any file is read: the content base, the running package.</summary>
        private Hash32 HashSource()
        {
            try
            {
                // BaseHash hashes the source before the package's files: the same base
                // under a package ID and without one keeps hashes you can compare.
                return ContentHash.OfBase(
                    (Source as LayeredSource)?.Base ?? Source);
            }
            catch (Exception e)
            {
                Report.Error(null, $"Could not hash the content of {Source.Label}: {e.Message}");
                return Hash32.Zero;
            }
        }

        private void LogSummary(long elapsedMs)
        {
            // Full mode saying "0 with Lua run, 0 menus" would read as broken content; the
            // client is an application, not a tool, so its log states what mode it is in.
            string modules = !RunsLua ? "Presentation mode, no Lua"
                : Bots == null ? $"{Menus.Count} menus only"
                : $"{Menus.Count} menus, {Bots.Count} bot playbooks";
            log.Info($"[Content] Loaded {Fighters.Count} classes, {Actors.Count} actors, " +
                     $"{Statuses.Count} statuses, {Arenas.Count} arenas, {modules}; base hash " +
                     $"{BaseHash.Short}; {elapsedMs} ms.");
        }

        // ---- simulation and world factories ----

        public Simulation CreateSimulation(WorldConfig config, MatchRules rules, int seed)
        {
            if (!RunsLua)
                throw new InvalidOperationException(
                    $"[{Source.Label}] a Presentation database runs no Lua, so it cannot simulate; " +
                    "load it in Full mode");
            // One LuaHost binds one world at a time. EndSimulation must unbind it before another
            // match is created on this database.
            if (Lua.BoundWorld != null)
                throw new InvalidOperationException(
                    $"[{Lua.Label}] this content database already runs a simulation; end it before creating another");

            // The Mode settings' offsets reach the behaviours (mounts) before anything
            // enters the world.
            ApplyModeTuning(rules?.Mode ?? default,
                rules is { Type: MatchType.Custom } ? rules.Custom : null);
            // The match world's tuning defaults and the mode's offsets onto the config.
            ApplyWorldTuning(config, rules?.Mode ?? default);
            var sim = new Simulation(this, config, rules, seed);
            sim.Cache<PayloadState>().Rule.InteractOnMobility =
                rules is { Type: MatchType.Custom } && Modes.GetJson(rules.Custom?.Id)?.interactOnMobility == true;
            var spectator = GetFighter(SpectatorClassId);
            // A spectator class is only used when it is non-combatant; otherwise the match has
            // none.
            sim.Match.SpectatorClass = spectator is { NonCombatant: true } ? spectator : null;
            Lua.BindWorld(sim.World);
            return sim;
        }

        public void EndSimulation(Simulation sim)
        {
            if (RunsLua)
                Lua.Unbind(sim.World);
        }

        /// <summary>
        /// Applies the mode's settings, always from the tuning's defaults (previous
        /// values are cleared first): the mounts' values the natures read.
        /// </summary>
        public void ApplyModeTuning(in ModeTuning mode, ModeDef custom = null)
        {
            if (!RunsLua) return;
            // A percentage becomes a multiplier: 150 gives 1.5. A value of 0 passes null, which
            // restores the tuning's own number.
            SetLuaTuning("mount", "speed_multiplier", mode.MountSpeedPercent > 0
                ? mode.MountSpeedPercent / 100.0 : (double?)null);
            SetLuaTuning("mount", "cast_time", mode.MountCastTicks > 0
                ? mode.MountCastTicks : (double?)null);
            // Every custom mode's paths are cleared to the tuning first (the last losing
            // mode's offsets do not reach the next match), again from defaults.
            foreach (var m in Modes.AllJson)
                foreach (var s in m.settings ?? Array.Empty<ModeSettingJson>())
                    foreach (var path in Targets(s))
                        if (SplitPath(path, out var section, out var key))
                            SetLuaTuning(section, key, null);
            var settings = custom != null ? Modes.GetJson(custom.Id)?.settings : null;
            if (settings == null) return;
            // Only the first 8 settings are read, the most a mode may declare (CheckSettings), and
            // the slots mode.Setting(i) is read from.
            for (var i = 0; i < settings.Length && i < 8; i++)
            {
                var value = mode.Setting(i);
                // A value of 0 or below means the player left the setting unset; the clearing pass
                // above has already restored the tuning default for its paths.
                if (value <= 0) continue;                // unset: the tuning default reads untouched
                foreach (var path in Targets(settings[i]))
                    if (SplitPath(path, out var section, out var key))
                        SetLuaTuning(section, key, SettingNumber(settings[i], path, value));
            }
        }

        /// <summary>A mode setting's effective number for a tuning path: the raw value for a Set target, value times factor for a Scale target (null where the setting does not touch the path).</summary>
        public double? EffectiveTuning(string path, in ModeTuning mode, string customMode)
        {
            if (!SplitPath(path, out _, out _)) return null;
            var settings = Modes.GetJson(customMode)?.settings;
            if (settings != null)
                for (var i = 0; i < settings.Length && i < 8; i++)
                {
                    var value = mode.Setting(i);
                    if (value <= 0) continue;
                    foreach (var p in Targets(settings[i]))
                        if (p == path) return SettingNumber(settings[i], path, value);
                }
            // Only reached when SplitPath succeeded, so the path holds exactly one dot with text
            // on both sides.
            return TuningNumber(path.Substring(0, path.IndexOf('.')), path.Substring(path.IndexOf('.') + 1));
        }

        private double? SettingNumber(ModeSettingJson setting, string path, int value)
        {
            // For a Set target the number is value times factor, e.g. value 30 with factor 0.1
            // gives 3. For a Scale target that product multiplies the baseline, e.g. 3 times a
            // base of 5 gives 15.
            var scaled = value * setting.factor;
            // A path listed under set takes the product as is. Any other target is a Scale target
            // and needs a numeric baseline, otherwise the result is null.
            if (setting.set != null && Array.IndexOf(setting.set, path) >= 0) return scaled;
            return SplitPath(path, out var s, out var k) && TuningNumber(s, k) is { } baseline
                ? baseline * scaled : null;
        }

        /// <summary>A setting's out-of-the-box value for the editor: the raw value that lands on its tuning's base number, 0 where nothing anchors it.</summary>
        public int SettingDefault(ModeSettingJson setting) => SettingDefault(setting, TuningNumber);

        /// <summary>SettingDefault against any tuning tree: the wire carries the defaults out of a replay's own tuning, off the host.</summary>
        public static int SettingDefault(ModeSettingJson setting,
            Func<string, string, double?> tuning)
        {
            // A factor of 0 would divide by zero below, so such a setting has no default.
            if (setting == null || setting.factor == 0) return 0;
            // A Set setting's default is the raw value that reproduces the base number: a base of
            // 5 with factor 0.1 gives 50. A missing base gives 0.
            if (setting.set is { Length: > 0 } && SplitPath(setting.set[0], out var section, out var key))
                return tuning(section, key) is { } baseline ? (int)Math.Round(baseline / setting.factor) : 0;
            // A Scale setting's default is the value whose product is 1, leaving the baseline
            // unchanged: factor 0.01 gives 100.
            return (int)Math.Round(1 / setting.factor);
        }

        /// <summary>A tuning path's effective number (the client's hud reads what the match runs with).</summary>
        public double? TunedNumber(string section, string key) => TuningNumber(section, key);

        /// <summary>Every tuning path a setting touches.</summary>
        private static IEnumerable<string> Targets(ModeSettingJson s)
        {
            if (s.set != null) foreach (var p in s.set) yield return p;
            if (s.scale != null) foreach (var p in s.scale) yield return p;
        }

        /// <summary>"section.key", split at its only dot.</summary>
        internal static bool SplitPath(string path, out string section, out string key)
        {
            section = key = null;
            if (string.IsNullOrEmpty(path)) return false;
            var dot = path.IndexOf('.');
            // Rejects a leading dot, a trailing dot and a second dot.
            // "entity.basic.size_multiplier" fails here even though GetTuning can walk it.
            if (dot <= 0 || dot == path.Length - 1 || path.IndexOf('.', dot + 1) >= 0) return false;
            section = path[..dot];
            key = path[(dot + 1)..];
            return true;
        }

        /// <summary>A tuning.json number by section.key, null where absent or not a number.</summary>
        internal double? TuningNumber(string section, string key)
        {
            // Only a direct key of the section is read; nested keys are not walked here, unlike
            // GetTuning.
            JToken t = Tuning[section] is JObject o ? o[key] : null;
            return t is { Type: JTokenType.Float or JTokenType.Integer } ? t.Value<double>() : null;
        }

        /// <summary>
        /// Writes one tuning number through to the Lua side too: the proxy reads its own
        /// copy of the tuning (LuaHost.ToLua), so a C# knob alone is invisible there.
        /// With no value, restores the tuning's own.
        /// </summary>
        private void SetLuaTuning(string section, string key, double? value)
        {
            // A null value falls back to the tuning tree's own number, which is how a setting is
            // reset to its default.
            var v = value ?? TuningNumber(section, key);
            var tuning = Lua.Script.Globals.Get("tuning");
            // Nothing is written when the path has no number to restore, or when no tuning table
            // was published to Lua (for example when system/tuning.json was missing).
            if (v == null || tuning.Type != DataType.Table) return;
            var sub = tuning.Table.Get(section);
            if (sub.Type != DataType.Table) return;
            sub.Table.Set(key, DynValue.NewNumber(v.Value));
        }

        /// <summary>
        /// A replica world: the match world's tuning defaults (stealth shadow, death ring)
        /// with no mode offsets over them.
        /// </summary>
        public World CreateReplicaWorld(WorldConfig config)
        {
            if (config == null) throw new ArgumentNullException(nameof(config));
            // Uses default mode tuning, so only the tuning's own numbers apply, with no mode
            // offsets.
            ApplyWorldTuning(config, default);
            // A replica: spawn entities are IDed by the host and written in (NetClient), and
            // nothing reads the positional draw but the world's own Random.
            return new World(this, config, 0, WorldMode.Replica);
        }

        /// <summary>
        /// The match world's tuning defaults and the mode's own offsets onto a config:
        /// singleplayer, a hosted server and a replaying client all read exactly this. Mode
        /// numbers of 0 are the tuning defaults; a ring start past 600 seconds means never.
        /// </summary>
        private void ApplyWorldTuning(WorldConfig config, in ModeTuning mode)
        {
            config.StealthShadowRadius = GetTuning("stealth", "shadow_radius") ?? 0f;
            config.DeathRing = new DeathRingTuning
            {
                StartTicks = mode.RingAfterSeconds switch
                {
                    >= 601 => -1,
                    > 0 => mode.RingAfterSeconds * 60,
                    _ => (int)(GetTuning("death_ring", "start_time") ?? -1f),
                },
                CloseTicks = mode.RingCloseSeconds > 0
                    ? mode.RingCloseSeconds * 60 : (int)(GetTuning("death_ring", "close_time") ?? 0f),
                MinRadius = GetTuning("death_ring", "min_radius") ?? 0f,
                DamagePerSecond = mode.RingDamagePerSecond > 0
                    ? mode.RingDamagePerSecond : GetTuning("death_ring", "damage_per_second") ?? 0f,
                DamageEveryTicks = (int)(GetTuning("death_ring", "damage_every") ?? 30f),
            };
        }

        // ---- loading ----

        private JObject ReadJson(string path)
        {
            try { return JObject.Parse(Source.ReadText(path)); }
            catch (Exception e) { Report.Error(path, $"Bad JSON {path}: {e.Message}"); return null; }
        }

        private void LoadSystem()
        {
            if (Source.Exists("system/content.json"))
            {
                var c = ReadJson("system/content.json");
                // A missing file or key keeps the default version of 1.
                LuaApi = c?.Value<int?>("luaApi") ?? LuaApi;
                BaseVersion = c?.Value<int?>("baseVersion") ?? BaseVersion;
            }
            if (Source.Exists("system/tuning.limits.json"))
            {
                // The deploy gate (Mods/PackageDeploy) refuses a package whose tuning patch
                // breaks these bounds; here they bound what a loaded tuning tree may say.
                var problems = new List<string>();
                TuningLimits = TuningLimits.Parse(Source.ReadText("system/tuning.limits.json"), problems);
                foreach (var p in problems)
                    Report.Error("system/tuning.limits.json", p);
            }
            if (Source.Exists("system/tuning.json"))
            {
                // The base tuning numbers: one tree,
                // every consumer reads it. Loaded for Presentation mode too.
                var json = ReadJson("system/tuning.json");
                if (json != null)
                {
                    BaseTuning = json;
                    // The package's tuning patch (system/tuning.patch.json):
                    // the JSON master tuning package changes through, and
                    // from which the Lua proxy re-reads every number. Its deploy gate already
                    // refused a broken patch, so a problem here only keeps the base.
                    Tuning = ApplyTuningPatch(json);
                    // Lua gets its own converted copy, so later C# knobs must go through
                    // SetLuaTuning to be seen there.
                    if (RunsLua) Lua.SetGlobal("tuning", Lua.ToLua(Tuning));
                    // The size multiplier is read from the patched tree under
                    // entity.basic.size_multiplier; without one it stays at 1.333.
                    BaseSizeMultiplier = GetTuning("entity", "basic.size_multiplier") ?? BaseSizeMultiplier;
                }
            }
            else Report.Error("system/tuning.json", "Missing system/tuning.json");
            if (Source.Exists("system/fighter_base.json"))
                fighterBaseCollision = ReadJson("system/fighter_base.json")?
                    ["collision"]?.ToObject<CollisionJson>();
        }

        /// <summary>
        /// The base tuning with the package's patch applied (system/tuning.patch.json):
        /// validated and bounds checked the same way a deploy
        /// gate does (<see cref="TuningPatch"/>). A broken patch keeps the base and is reported
        /// (the gate has already refused the package it rode in on).
        /// </summary>
        private JObject ApplyTuningPatch(JObject baseTuning)
        {
            if (!Source.Exists("system/tuning.patch.json"))
                return baseTuning;
            JObject patch;
            // The patch is parsed with a limit of 32 passed to GameTypeManifest.ParseObject; any
            // parse failure keeps the base tuning.
            try { patch = GameTypeManifest.ParseObject(Source.ReadText("system/tuning.patch.json"), 32); }
            catch (Exception e)
            {
                Report.Error("system/tuning.patch.json", $"Bad JSON system/tuning.patch.json: {e.Message}");
                return baseTuning;
            }
            var problems = new List<string>();
            var warnings = new List<string>();
            var merged = TuningPatch.Apply(baseTuning, patch, TuningLimits, problems, warnings);
            foreach (var w in warnings) Report.Warning("system/tuning.patch.json", w);
            foreach (var p in problems) Report.Error("system/tuning.patch.json", p);
            // Any problem discards the whole patch rather than applying part of it; warnings alone
            // still let the merged tree through.
            return problems.Count > 0 ? baseTuning : merged;
        }

        /// <summary>`effects/*.json`: objects with their own id keys. The last definition wins; a repeat is a warning.</summary>
        private void LoadEffects()
        {
            foreach (var path in Source.List("effects", ".json", true))
            {
                var json = ReadJson(path);
                if (json == null) continue;
                try
                {
                    foreach (var prop in json.Properties())
                    {
                        // Properties that are not objects are skipped silently.
                        if (prop.Value.Type != JTokenType.Object) continue;
                        // A later file, or a later key, overrides an earlier one with a warning.
                        // The order follows Source.List.
                        if (Effects.ContainsKey(prop.Name))
                            Report.Warning(path, $"Effect '{prop.Name}' redefined in {path}");
                        Effects[prop.Name] = prop.Value.ToObject<EffectJson>();
                    }
                }
                catch (Exception e) { Report.Error(path, $"Bad effects file {path}: {e.Message}"); }
            }
        }

        /// <summary>
        /// `huds/*.json`: the per class HUD (value assertions, cooldown bars).
        /// Data, not Lua: Presentation mode loads them too.
        /// </summary>
        private void LoadHuds()
        {
            foreach (var path in Source.List("huds", ".json", false))
            {
                try
                {
                    var hud = JsonConvert.DeserializeObject<ClassHudJson>(Source.ReadText(path));
                    // The HUD's id comes from its file name, overriding any id in the JSON.
                    hud.id = Path.GetFileNameWithoutExtension(path);
                    hud.path = path;
                    ResolveTooltips(hud, path);
                    Huds[hud.id] = hud;
                }
                catch (Exception e) { Report.Error(path, $"Bad HUD file {path}: {e.Message}"); }
            }
        }

        /// <summary>Placeholders replaced by their tuning bases at load: every client shows final numbers.</summary>
        internal void ResolveTooltips(ClassHudJson hud, string path)
        {
            if (hud.tooltips == null) return;
            var unknown = new List<string>();
            foreach (var tooltip in hud.tooltips.Values)
                if (tooltip != null) TooltipText.ResolveInPlace(tooltip, this, unknown);
            foreach (var name in unknown.Distinct())
                Report.Warning(path, path + ": tooltip placeholder " + name + " names no tuning number");
        }

        /// <summary>`sounds/*.json`: the ids a script names with SOUND. Lets last one count, like the rest.</summary>
        private void LoadSounds()
        {
            foreach (var path in Source.List("sounds", ".json", false))
            {
                var json = ReadJson(path);
                if (json == null) continue;
                try
                {
                    // Volume bounds from any sounds file overwrite earlier ones, so the last file
                    // that sets them wins.
                    SoundBaseVolumeMin = json.Value<float?>("baseVolumeMin") ?? SoundBaseVolumeMin;
                    SoundBaseVolumeMax = json.Value<float?>("baseVolumeMax") ?? SoundBaseVolumeMax;
                    if (json["sounds"] is not JObject sounds) continue;
                    foreach (var prop in sounds.Properties())
                    {
                        if (Sounds.ContainsKey(prop.Name))
                            Report.Warning(path, $"Sound '{prop.Name}' redefined in {path}");
                        Sounds[prop.Name] = prop.Value.ToObject<SoundJson>();
                    }
                }
                catch (Exception e) { Report.Error(path, $"Bad sounds file {path}: {e.Message}"); }
            }
        }

        /// <summary>Reads a number from tuning.json: section "ninja", key "basic.run_speed".</summary>
        public float? GetTuning(string section, string dottedKey)
        {
            if (string.IsNullOrEmpty(section)) return null;
            // The section is lower-cased before lookup, but the key parts are not, and JObject
            // lookup is case sensitive.
            JToken t = Tuning[section.ToLowerInvariant()];
            // The dotted key walks nested objects: section "ninja", key "basic.run_speed" reads
            // Tuning["ninja"]["basic"]["run_speed"]. Any step that is not an object gives null.
            foreach (var part in dottedKey.Split('.'))
            {
                if (t is not JObject o) return null;
                t = o[part];
            }
            return t is { Type: JTokenType.Float or JTokenType.Integer } ? t.Value<float>() : null;
        }

        // ---- lookups ----

        public FighterDef GetFighter(string id) => Fighters.Get(id);
        public ModeDef GetMode(string id) => Modes.Get(id);

        /// <summary>
        /// The rules carrying the player's own mode: a custom rules resolves its
        /// mode here, where the ruleset lives; null where this content has no such mode.
        /// </summary>
        public MatchRules WithMode(MatchRules rules, string customMode)
        {
            if (rules == null || rules.Type != MatchType.Custom) return rules;
            rules.Custom = GetMode(customMode);
            // Custom rules naming a mode this content lacks return null instead of rules without a
            // mode. Note that rules.Custom has already been overwritten on the passed object.
            return rules.Custom == null ? null : rules;
        }
        public ActorDef GetActor(string id) => Actors.Get(id);
        public StatusDef GetStatus(string id) => Statuses.Get(id);

        /// <summary>Lets Lua read another class's JSON so its class HUD can override Ninja's (ui/hud/player.lua).</summary>
        public ClassJson GetClassJson(string id) => Fighters.GetJson(id);

        /// <summary>The engine player's id.</summary>
        public string SpectatorClassId =>
            Fighters.AllJson.FirstOrDefault(c => c.playable && c.nonCombatant)?.id ?? "spectator";

        internal static SpriteSheetDef BuildSprite(SpriteJson s)
        {
            if (s == null || string.IsNullOrEmpty(s.texture)) return null;
            return new SpriteSheetDef
            {
                Texture = s.texture,
                FrameWidth = s.frameWidth,
                FrameHeight = s.frameHeight,
                Columns = Math.Max(1, s.columns),
                Rows = Math.Max(1, s.rows),
                Origin = s.origin is { Length: >= 2 } ? new Vector2(s.origin[0], s.origin[1]) : null,
                Layer = s.layer
            };
        }

        internal static CollisionProfile BuildCollision(CollisionJson own, CollisionJson inherited,
            IEnumerable<string> implicitTags)
        {
            // The class's own entries come first, then the inherited ones; duplicates are kept.
            IEnumerable<string> Merge(string[] a, string[] b) =>
                (a ?? Array.Empty<string>()).Concat(b ?? Array.Empty<string>());
            return new CollisionProfile(
                Merge(own?.tags, inherited?.tags).Concat(implicitTags),
                Merge(own?.neutral, inherited?.neutral),
                Merge(own?.foe, inherited?.foe),
                Merge(own?.friend, inherited?.friend));
        }

        /// <summary>Entity fields shared by classes and actors.</summary>
        internal static void FillEntityDef(EntityDef def, EntityJson json, float? tunedSize)
        {
            def.Id = json.id;
            def.DisplayName = json.displayName ?? json.id;
            if (json.size is { Length: >= 2 }) def.BaseSize = new Vector2(json.size[0], json.size[1]);
            def.Shape = string.Equals(json.shape, "circle", StringComparison.OrdinalIgnoreCase)
                ? ShapeKind.Circle : ShapeKind.Rect;
            // An explicit JSON multiplier wins over the tuning one, which wins over 1.
            def.SizeMultiplier = json.sizeMultiplier ?? tunedSize ?? 1f;
            def.Sprite = BuildSprite(json.sprite);
            def.Shadow = json.shadow;
            if (json.view != null) def.ViewHints = new Dictionary<string, object>(json.view);
        }

        // ---- loaders ----

        /// <summary>
        /// Fighters: a json per class (system/fighter_base.json merged first) plus a Lua
        /// behaviour. A class with no behaviour is that entry's error.
        /// </summary>
        public sealed class FighterLoader : LuaAssetLoader<ClassJson, FighterDef>
        {
            private readonly Dictionary<string, ClassJson> jsonById = new(StringComparer.OrdinalIgnoreCase);

            internal FighterLoader(ContentDatabase db) : base(db) { }

            protected override string Folder => "classes";
            protected override bool RequireLua => true;

            public ClassJson GetJson(string id) => id != null && jsonById.TryGetValue(id, out var j) ? j : null;
            public IEnumerable<ClassJson> AllJson => jsonById.Values;

            protected override FighterDef Build(ClassJson json, Table module)
            {
                var db = Db;
                // Tuning is read from the section the class names, or from its own id.
                var key = json.tuning ?? json.id;
                var def = new FighterDef
                {
                    RunSpeed = json.runSpeed ?? db.GetTuning(key, "basic.run_speed") ?? 5f,
                    MaxHealth = json.maxHealth ?? db.GetTuning(key, "basic.max_health") ?? 350f,
                    MaxEnergy = json.maxEnergy ?? 60f,
                    MaxCharge = json.chargeTime ?? db.GetTuning(key, "basic.charge_time") ?? 60f,
                    DamageMultiplier = json.damageMultiplier ?? db.GetTuning(key, "basic.damage_multiplier") ?? 1f,
                    StunRow = json.stunRow,
                    NonCombatant = json.nonCombatant,
                    BothButtons = json.bothButtons,
                    DeathEffect = json.deathEffect ?? "bloodsplat",
                    Hud = json.id
                };
                FillEntityDef(def, json, db.GetTuning(key, "basic.size_multiplier"));
                // A class with no size, or a size of 0,0, gets 27 by 27.
                if (def.BaseSize == Vector2.zero) def.BaseSize = new Vector2(27, 27);
                // Only an absent shape defaults to a circle; an explicit shape other than "circle"
                // still gives a rectangle.
                if (json.shape == null) def.Shape = ShapeKind.Circle;          // classes are circles
                // A spectator touches the world like projectiles (it does not block its
                // own shots), so it never inherits the fighter base's contacts.
                def.Collision = BuildCollision(json.collision,
                    json.inheritBaseCollision && !json.nonCombatant ? db.fighterBaseCollision : null,
                    json.nonCombatant ? Array.Empty<string>() : new[] { "fighter", json.id });
                // No script behaviour without Lua (Presentation mode): the
                // class still loads whole for sprites, sizes, collision and its HUD; it simply
                // never acts.
                def.Behaviour = db.RunsLua ? new LuaFighterBehaviour(json.id, module, db.Lua) : null;
                jsonById[json.id] = json;
                return def;
            }
        }

        public sealed class ActorLoader : LuaAssetLoader<ActorJson, ActorDef>
        {
            internal ActorLoader(ContentDatabase db) : base(db) { }

            protected override string Folder => "actors";

            protected override ActorDef Build(ActorJson json, Table module)
            {
                var db = Db;
                var t = json.tuning;
                var isProjectile = string.Equals(json.movement, "projectile", StringComparison.OrdinalIgnoreCase);
                var def = new ActorDef
                {
                    Damage = json.damage ?? db.GetTuning(t, "damage") ?? 0f,
                    Energy = json.energy ?? db.GetTuning(t, "energy") ?? 0f,
                    Force = json.force ?? db.GetTuning(t, "force") ?? 0f,
                    ForceDecay = json.forceDecay ?? db.GetTuning(t, "force_decay") ?? 0f,
                    Time = json.time ?? db.GetTuning(t, "time") ?? 0f,
                    Speed = json.speed ?? db.GetTuning(t, "speed") ?? 0f,
                    ImmunityTime = json.immunityTime ?? (int?)db.GetTuning(t, "immunity_time") ?? 0,
                    Guardable = json.guardable,
                    Reflectable = json.reflectable,
                    Movement = isProjectile ? MovementMode.Projectile : MovementMode.Scripted,
                    OwnerSize = ParseOwnerSize(json.ownerSize, isProjectile),
                    BoundsCheck = json.boundsCheck,
                    PersistentImmunity = json.persistentImmunity,
                    SingleSidedSelfHit = json.singleSidedSelfHit,
                    AbsoluteSize = json.absoluteSize,
                    Solid = json.solid,
                    GhostVisible = json.ghostVisible,
                    Static = json.@static,
                    PredictContact = json.predictContact,
                    TouchesInvulnerable = json.touchesInvulnerable,
                    TuningSection = t
                };
                FillEntityDef(def, json, db.GetTuning(t, "size_multiplier"));
                var selfTags = new List<string> { json.id };
                if (isProjectile) selfTags.Add("projectile");
                def.Collision = BuildCollision(json.collision, null, selfTags);
                // No script behaviour without Lua (Presentation mode): the visual rolls
                // in place and its actor job never fires.
                def.Behaviour = db.RunsLua ? new LuaActorBehaviour(json.id, module, db.Lua) : null;
                return def;
            }

            private static OwnerSizeMode ParseOwnerSize(string s, bool projectile)
            {
                // With no ownerSize given, a projectile defaults to Spawn and any other actor to
                // Live.
                if (string.IsNullOrEmpty(s)) return projectile ? OwnerSizeMode.Spawn : OwnerSizeMode.Live;
                return Enum.TryParse<OwnerSizeMode>(s, true, out var mode)
                    ? mode
                    : throw new InvalidDataException($"ownerSize '{s}' must be live, spawn or none");
            }
        }

        /// <summary>
        /// `statuses/*.json`: the effects on characters, each with its
        /// Lua behaviour.
        /// </summary>
        public sealed class StatusLoader : LuaAssetLoader<StatusJson, StatusDef>
        {
            private string CastPath(string path)
            {
                // A string tick count must be a one-dot path to a numeric tuning value; otherwise
                // the status fails to load.
                if (!SplitPath(path, out var s, out var k) || Db.TuningNumber(s, k) == null)
                    throw new InvalidDataException(
                        $"castBar.ticks '{path}' is neither a number of ticks nor a tuning number (\"section.key\")");
                return path;
            }

            internal StatusLoader(ContentDatabase db) : base(db) { }

            protected override string Folder => "statuses";
            protected override bool RequireLua => true;

            protected override StatusDef Build(StatusJson json, Table module)
            {
                var stacking = StatusStacking.Stack;
                if (!string.IsNullOrEmpty(json.stacking) &&
                    !Enum.TryParse(json.stacking, true, out stacking))
                    throw new InvalidDataException($"stacking '{json.stacking}' must be stack, longest or replace");

                bool onBody;
                if (string.IsNullOrEmpty(json.overlayAt) || string.Equals(json.overlayAt, "head", StringComparison.OrdinalIgnoreCase))
                    onBody = false;
                else if (string.Equals(json.overlayAt, "body", StringComparison.OrdinalIgnoreCase))
                    onBody = true;
                else
                    throw new InvalidDataException($"overlayAt '{json.overlayAt}' must be head or body");

                // How the overlay's heading relates to the fighter:
                // facing: the direction the fighter faces, the default for a drawn head;
                // movement: the momentum the stoneform addon pointed its eyes along.
                bool followsMovement;
                if (string.IsNullOrEmpty(json.overlayTurn) || string.Equals(json.overlayTurn, "facing", StringComparison.OrdinalIgnoreCase))
                    followsMovement = false;
                else if (string.Equals(json.overlayTurn, "movement", StringComparison.OrdinalIgnoreCase))
                    followsMovement = true;
                else
                    throw new InvalidDataException($"overlayTurn '{json.overlayTurn}' must be facing or movement");

                var def = new StatusDef
                {
                    Id = json.id,
                    Stacking = stacking,
                    IsBuff = json.buff,
                    Overlay = BuildSprite(json.overlay),
                    OverlayOnBody = onBody,
                    // A body overlay defaults to full scale, a head overlay to half.
                    OverlayScale = json.overlayScale ?? (onBody ? 1f : 0.5f),
                    // A body overlay defaults to opaque, a head overlay to half alpha.
                    OverlayAlpha = Mathf.Clamp01(json.overlayAlpha ?? (onBody ? 1f : 0.5f)),
                    OverlayFollowsMovement = followsMovement,
                    TakesMountKey = json.mountKey,
                    CastBarTicks = json.castBar?.ticks?.Type is JTokenType.Integer or JTokenType.Float
                        ? Math.Max(1f, json.castBar.ticks.Value<float>()) : 0f,
                    CastBarTuning = json.castBar?.ticks?.Type == JTokenType.String
                        ? CastPath(json.castBar.ticks.Value<string>()) : null,
                    CastBarColor = json.castBar?.color is { Length: >= 3 } ? json.castBar.color : null,
                    Replicated = json.replicate,
                    Behaviour = Db.RunsLua ? new LuaStatusBehaviour(json.id, module, Db.Lua) : null,
                };
                return def;
            }
        }

        /// <summary>Arenas: the data files other ids name (`{"id":"ninja"}`).</summary>
        public sealed class ArenaLoader : LuaAssetLoader<ArenaJson, ArenaJson>
        {
            internal ArenaLoader(ContentDatabase db) : base(db) { }

            protected override string Folder => "arenas";

            protected override ArenaJson Build(ArenaJson json, Table module)
            {
                // A list gate a room could never open reads as broken content: reject it at
                // load, naming the arena.
                if (json.modes != null)
                    foreach (var key in json.modes)
                        if (!MatchModes.FromKey(key).HasValue && Db.Modes.Get(key) == null)
                            throw new InvalidDataException($"modes: '{key}' is not a mode (rounds, stock, deathmatch, ctf, koth, domination, payload, bomb, or a modes/<id>.json of this content)");
                return json;
            }
        }

        /// <summary>
        /// `modes/*.json`: game modes the content ships custom logic for. Validated at
        /// load like the rest.
        /// </summary>
        public sealed class ModeLoader : LuaAssetLoader<ModeJson, ModeDef>
        {
            public const int MaxIdChars = 24;
            public const int MaxNameChars = 24;
            private const int MaxScore = 3000;
            public const int MaxSettingValue = 100000;

            private readonly Dictionary<string, ModeJson> jsonById = new(StringComparer.OrdinalIgnoreCase);
            internal ModeLoader(ContentDatabase db) : base(db) { }

            protected override string Folder => "modes";
            protected override bool WarnWhenEmpty => false;
            /// <summary>Every loaded mode's own json (the editor offers these additions).</summary>
            public IEnumerable<ModeJson> AllJson => jsonById.Values;
            /// <summary>One mode's own json by id (null for built-ins).</summary>
            public ModeJson GetJson(string id) => id != null && jsonById.TryGetValue(id, out var j) ? j : null;

            protected override ModeDef Build(ModeJson json, Table module)
            {
                // Build validates against this database's tuning. Describe passes null, so only
                // the syntax is checked.
                var def = DefOf(json, Db);
                // No script behaviour without Lua (Presentation mode): the mode still
                // loads whole for its definition, menu settings and HUD.
                def.Behaviour = Db.RunsLua ? new LuaModeBehaviour(json.id, module, Db.Lua) : null;
                if (json.hud != null)
                {
                    json.hud.id = json.id;
                    json.hud.path = json.path;
                    // A mode's HUD is strip shaped by default: an unanchored HUD at 0,0
                    // renders nothing.
                    if (string.IsNullOrEmpty(json.hud.anchor)) json.hud.anchor = "top";
                    Db.ResolveTooltips(json.hud, json.path);
                    Db.ModeHuds[json.id] = json.hud;
                }
                if (json.screens is { Length: > 0 }) Db.ModeScreens[json.id] = json.screens;
                jsonById[json.id] = json;
                return def;
            }

            /// <summary>The definition a mode json describes, null where invalid (the editor's list shows only rooms the game opens; load-time validation is the gate).</summary>
            public static ModeDef Describe(ModeJson json)
            {
                // Any validation failure becomes null rather than an exception.
                try { return json != null && !string.IsNullOrEmpty(json.id) ? DefOf(json, null) : null; }
                catch (Exception) { return null; }
            }

            private static ModeDef DefOf(ModeJson json, ContentDatabase db)
            {
                // A custom mode cannot reuse a built-in key, or it would shadow the built-in mode.
                if (MatchModes.IsReservedKey(json.id))
                    throw new InvalidDataException($"'{json.id}' is a built-in mode's key: name the mode something else");
                if (json.id.Length > MaxIdChars)
                    throw new InvalidDataException($"the mode's id '{json.id}' is longer than {MaxIdChars} characters (rooms carry it)");
                if (json.displayName?.Trim() is { Length: > MaxNameChars } name)
                    throw new InvalidDataException($"displayName is {name.Length} characters; at most {MaxNameChars} (the room list shows it)");

                // Only 0, 1 or 2 teams are allowed; "sides" further requires 2.
                if (json.teams is < 0 or > 2)
                    throw new InvalidDataException($"teams {json.teams} must be 0 (any number), 1 (co-op) or 2 (Red against Blue)");
                ModeRespawn respawn;
                if (string.IsNullOrEmpty(json.respawn) || string.Equals(json.respawn, "timer", StringComparison.OrdinalIgnoreCase))
                    respawn = ModeRespawn.Timer;
                else if (string.Equals(json.respawn, "waves", StringComparison.OrdinalIgnoreCase))
                    respawn = ModeRespawn.Waves;
                else
                    throw new InvalidDataException($"respawn '{json.respawn}' must be timer or waves");
                if (json.score is < 1 or > MaxScore)
                    throw new InvalidDataException($"score {json.score} must be 1..{MaxScore}");
                ModeEnding standing;
                if (string.IsNullOrEmpty(json.lastStanding) || string.Equals(json.lastStanding, "none", StringComparison.OrdinalIgnoreCase))
                    standing = ModeEnding.None;
                else if (string.Equals(json.lastStanding, "round", StringComparison.OrdinalIgnoreCase))
                    standing = ModeEnding.Round;
                else if (string.Equals(json.lastStanding, "match", StringComparison.OrdinalIgnoreCase))
                    standing = ModeEnding.Match;
                else
                    throw new InvalidDataException($"lastStanding '{json.lastStanding}' must be none, round or match");
                if (json.roundLives is < 0 or > 10)
                    throw new InvalidDataException($"roundLives {json.roundLives} must be 0..10");
                if (json.sides && json.teams != 2)
                    throw new InvalidDataException("sides needs teams 2 (Red against Blue)");

                CheckSettings(json, db);

                return new ModeDef
                {
                    Id = json.id,
                    DisplayName = string.IsNullOrWhiteSpace(json.displayName) ? json.id : json.displayName.Trim(),
                    Description = json.description ?? "",
                    MenuOrder = json.menuOrder,
                    Teams = json.teams,
                    KillsScore = json.killsScore,
                    UsesLives = json.lives,
                    RoundLives = json.roundLives,
                    LastStanding = standing,
                    ScoreEndsRound = json.scoreEndsRound,
                    Sides = json.sides,
                    ShuffleSpawns = json.shuffleSpawns,
                    Respawn = respawn,
                    WaitAtBase = json.waitAtBase,
                    DeathRing = json.deathRing,
                    MountsByDefault = json.mounts,
                    AllowsBots = json.bots,
                    UsualScore = json.score,
                };
            }

            /// <summary>
            /// A mode's settings are checked where they are read: a settings list with
            /// distinct ids, labels and clamps a picker can show, and scale targets that name
            /// real tuning numbers (db null = syntax only; the headless reader has no tuning).
            /// </summary>
            private static void CheckSettings(ModeJson json, ContentDatabase db)
            {
                if (json.settings == null) return;
                if (json.settings.Length > 8)
                    throw new InvalidDataException("at most 8 settings");
                var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var s in json.settings)
                {
                    if (s == null || string.IsNullOrWhiteSpace(s.id) || !ids.Add(s.id))
                        throw new InvalidDataException("every setting needs its own id");
                    var where = $"setting '{s.id}'";
                    if (string.IsNullOrWhiteSpace(s.label) || s.label.Length > 24)
                        throw new InvalidDataException($"{where}: a label of 1-24 characters");
                    // Min must be between 1 and MaxSettingValue. Max may be 0 or less only if min
                    // is not above it, and since min is at least 1 that fails the min > max test.
                    if (s.min is < 1 or > MaxSettingValue || s.max > MaxSettingValue || s.min > s.max)
                        throw new InvalidDataException($"{where}: min and max must be within 1..{MaxSettingValue}, min no more than max (0 means unset)");
                    if (s.step < 1)
                        throw new InvalidDataException($"{where}: step must be 1 or more");
                    // Written as !(factor > 0) so that NaN is rejected along with 0 and negative
                    // values.
                    if (!(s.factor > 0) || double.IsInfinity(s.factor))
                        throw new InvalidDataException($"{where}: factor must be above 0");
                    var targets = 0;
                    foreach (var path in Targets(s))
                    {
                        targets++;
                        // With a null db only the path syntax can be checked; with a db, every
                        // path must name a numeric tuning value.
                        if (!SplitPath(path, out var section, out var key) ||
                            (db != null && db.TuningNumber(section, key) == null))
                            throw new InvalidDataException($"{where}: '{path}' is not a tuning number (\"section.key\")");
                    }
                    if (targets == 0)
                        throw new InvalidDataException($"{where}: name the tuning numbers it sets or scales");
                    if (s.format is not (null or "number" or "tenths" or "clock"))
                        throw new InvalidDataException($"{where}: format must be number, tenths or clock");
                }
            }
        }

        /// <summary>`menus`: the shell's menus, each with its Lua module.</summary>
        public sealed class MenuLoader : LuaAssetLoader<MenuJson, MenuDef>
        {
            internal MenuLoader(ContentDatabase db) : base(db) { }

            protected override string Folder => "menus";
            protected override bool RequireLua => true;

            protected override MenuDef Build(MenuJson json, Table module) =>
                new MenuDef(json, module, Db.Lua);
        }
    }
}
