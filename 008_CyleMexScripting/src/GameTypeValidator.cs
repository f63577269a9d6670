# nullable enable
namespace CyleMex.Scripting
{
    using GameCommons.Lua;
    using MoonSharp.Interpreter;
    using Newtonsoft.Json.Linq;
    using CyleMex.Model;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using static GameCommons.CustomContent.PackageArchive;

    /// <summary>
    /// The checks a game type package has to pass before it is offered for play.
    /// </summary>
    public static class GameTypeValidator
    {
        /// <summary>
        /// The most hud() values a HUD layout may read.
        /// </summary>
        public const int MaxHudKeys = 32;

        /// <summary>
        /// The most hud(mode, team) values a mode's HUD may read.
        /// </summary>
        public const int MaxModeHudKeys = 64;

        /// <summary>
        /// The most screens a mode may have.
        /// </summary>
        public const int MaxModeScreens = 4;

        /// <summary>
        /// The controls one screen may hold.
        /// </summary>
        public const int MaxScreenWidgets = 240;

        /// <summary>
        /// The largest width or height of an arena's bounds.
        /// </summary>
        public const float MaxArenaSpan = 16384f;

        /// <summary>
        /// A mode's screens: each with an id that is a command word and unique, a key of its own, a size and
        /// position in range, a known anchor, and buttons whose command and arg are well formed.
        /// </summary>
        public static void CheckScreens(string path, ModeScreenJson[]? screens, List<string> errors)
        {
            if (screens == null) { return; }
            if (screens.Length > GameTypeValidator.MaxModeScreens)
                errors.Add($"{path}: at most {GameTypeValidator.MaxModeScreens} screens");
            // Ids are compared ordinally, but keys ignore case, so a screen keyed "b" clashes with
            // one keyed "B".
            HashSet<string> ids = new HashSet<string>(StringComparer.Ordinal), keys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (ModeScreenJson screen in screens)
            {
                if (screen == null) { continue; }
                string where = path + ": screen '" + screen.id + "'";
                // A malformed id is reported under the bare path, because the id itself may be
                // unprintable or empty. The else keeps a bad id out of the duplicate set, so it is
                // reported once.
                if (!ModeCommands.IsCommand(screen.id)) { errors.Add(path + ": a screen's id is 1-24 letters, digits or '_'"); }
                else if (!ids.Add(screen.id)) { errors.Add(where + " is there twice"); }
                // As with ids, an invalid key is not added to the set, so two bad keys give two
                // format errors and no clash error.
                if (!IsScreenKey(screen.key)) { errors.Add(where + ": its key must be one letter or digit (\"I\", \"B\")"); }
                else if (!keys.Add(screen.key)) { errors.Add(where + ": another screen has the key " + screen.key); }
                // Each range test is written negated so that a NaN width, height or position fails
                // it: every comparison with NaN is false, so !(NaN >= 200f) is true and the error
                // is added.
                if (!(screen.width >= 200f) || !(screen.width <= 1800f) || !(screen.height >= 120f) || !(screen.height <= 1000f))
                    errors.Add(where + ": width 200-1800 and height 120-1000");
                if (screen.anchor != null && !GameTypeValidator.ScreenAnchors.Contains(screen.anchor))
                    errors.Add(where + ": its anchor is one of center, top, bottom, left, right ('" + screen.anchor + "')");
                // Negated for the same reason: Abs(NaN) <= 1000f is false, so a NaN x or y is
                // reported rather than let through.
                if (!(System.Math.Abs(screen.x) <= 1000f) || !(System.Math.Abs(screen.y) <= 1000f))
                    errors.Add(where + ": x and y within -1000..1000");
                // A null widget list counts as zero, and the loop below walks an empty array in
                // its place.
                int controls = screen.widgets?.Length ?? 0;
                if (controls > GameTypeValidator.MaxScreenWidgets)
                    errors.Add($"{where}: at most {GameTypeValidator.MaxScreenWidgets} widgets");
                foreach (HudWidgetJson widget in screen.widgets ?? System.Array.Empty<HudWidgetJson>())
                {
                    // A null widget gives a null type, which is not "button", so null entries are
                    // skipped here. Only buttons carry a command and an arg to check.
                    if (widget?.type != "button") { continue; }
                    if (!ModeCommands.IsCommand(widget.command)) { errors.Add(where + ": a button's command is 1-24 letters, digits or '_' ('" + widget.command + "')"); }
                    // A missing arg is checked as the empty string, so IsArg alone decides whether
                    // a button may omit it.
                    if (!ModeCommands.IsArg(widget.arg ?? "")) { errors.Add(where + ": a button's arg is at most 48 letters, digits, '_', '-', '.', ':' ('" + widget.arg + "')"); }
                }
            }
        }

        /// <summary>
        /// Checks a mode's lock: it names no mode, and each setting it locks is one of the mode's settings.
        /// </summary>
        public static void CheckModeLock(string path, ModeJson? mode, List<string> errors)
        {
            if (mode?.@lock == null) { return; }
            SettingLocks locks = SettingLocks.Parse(mode.@lock, path, errors);
            // A mode file is itself the mode, so any mode named in its lock is an error; locking a
            // mode belongs in gametype.json.
            if (locks.Mode != null) { errors.Add(path + ": a mode's lock can't name a mode (it is the mode); lock the mode in gametype.json"); }
            foreach (string id in locks.Settings.Keys)
                if (mode.settings == null || !System.Linq.Enumerable.Any(mode.settings, s => s?.id == id))
                    errors.Add(path + ": lock 'settings." + id + "' is not one of the mode's settings");
        }

        /// <summary>
        /// A gametype.json's lock, against the type's own files and base content: the mode it names exists
        /// (a built-in mode needs no file), the arena it names exists and offers the locked mode, and each
        /// locked setting is a setting of the locked mode or, with none named, of some mode of the type.
        /// </summary>
        private static void CheckTypeLock(PackageSnapshot package, IContentSource baseSource, List<string> errors)
        {
            if (package.Manifest.Locks is not SettingLocks locks || locks.IsEmpty) { return; }
            // A built-in mode has no modes/ file, so the file check and the arena's "modes" check
            // are both skipped for it.
            bool builtIn = locks.Mode != null && SettingLocks.BuiltInMode(locks.Mode) != null;
            if (locks.Mode != null && !builtIn && !Has("modes/" + locks.Mode + ".json"))
                errors.Add("gametype.json: lock 'mode' names '" + locks.Mode + "', which is no mode of the type's");
            // A named arena, found in the package or in base content, must offer a named mode in its "modes".
            if (locks.Arena != null)
            {
                JObject? arenaDoc = Json("arenas/" + locks.Arena + ".json");
                if (arenaDoc == null)
                    errors.Add("gametype.json: lock 'arena' names '" + locks.Arena + "', which is no arena of the type's");
                else if (locks.Mode != null && !builtIn && arenaDoc["modes"] is JArray arenaModes
                    && !System.Linq.Enumerable.Any(arenaModes, (JToken t) => (string)t == locks.Mode))
                    errors.Add("gametype.json: the locked arena '" + locks.Arena + "' doesn't offer the locked mode '" + locks.Mode + "' (its \"modes\")");
            }
            // With no settings locked, there is nothing left to check against the mode documents.
            if (locks.Settings.Count == 0) { return; }
            var docs = new List<JObject>();
            // The locked mode's document alone, when it names a file; otherwise every mode file in
            // the package. Missing or unparseable documents come back null and are tolerated by
            // the m? below, where they match nothing.
            if (locks.Mode != null && !builtIn) { docs.Add(Json("modes/" + locks.Mode + ".json")!); }
            else foreach (string p in package.Paths)
                if (p.StartsWith("modes/", System.StringComparison.Ordinal) && p.EndsWith(".json", System.StringComparison.Ordinal))
                    docs.Add(Json(p)!);
            foreach (string id in locks.Settings.Keys)
                if (!System.Linq.Enumerable.Any(docs, m =>
                    (object?)m?["settings"] is JArray list
                    && System.Linq.Enumerable.Any(list, (JToken s) => (string)s["id"] == id)))
                    errors.Add("gametype.json: lock 'settings." + id + "' is not a setting of "
                        + (locks.Mode != null ? "the locked mode" : "any of the type's modes"));

            // The package's paths are looked at before base content, so a package file stands in
            // for the base file at the same path.
            bool Has(string path) => System.Linq.Enumerable.Contains(package.Paths, path) || baseSource.Exists(path);
            JObject? Json(string path)
            {
                // Any read or parse failure counts as absent, so a broken file shows up as "no
                // mode" or "no arena" rather than as an exception.
                try
                {
                    return System.Linq.Enumerable.Contains(package.Paths, path) ? JObject.Parse(package.GetText(path))
                        : baseSource.Exists(path) ? JObject.Parse(baseSource.ReadText(path)) : null;
                }
                catch (System.Exception) { return null; }
            }
        }

        /// <summary>
        /// A screen's key: one letter or digit.
        /// </summary>
        public static bool IsScreenKey(string? key)
        {
            // Only ASCII letters and digits pass; a single 'é' or a full-width digit is rejected,
            // and so is a two-character key.
            return key != null && key.Length == 1
                && ((key[0] >= 'A' && key[0] <= 'Z') || (key[0] >= 'a' && key[0] <= 'z') || (key[0] >= '0' && key[0] <= '9'));
        }

        /// <summary>
        /// Validates a package: its limits, its manifest, its files and references against base content, and,
        /// up to the level asked, its loaded content and scripts, smoke-tested as a game.
        /// </summary>
        public static ValidationReport Validate(PackageSnapshot package, IContentSource baseSource,
            ValidationLevel level, ValidationOptions? options = null)
        {
            options ??= new ValidationOptions();
            var report = new ValidationReport { Level = level };
            try
            {
                report.Summary = package.Summarize(baseSource);
                Static(package, baseSource, options, report);
                // Scripts are loaded and run only when the static checks produced no errors and
                // the level asks for Lua or more.
                if (level >= ValidationLevel.Lua && report.Accepted) { LoadAndSmoke(package, baseSource, level, options, report); }
            }
            catch (System.Exception ex)
            {
                // Any exception becomes an error in the report, so callers always get a report
                // back and never a throw.
                report.Error("the validator failed: " + ex.GetType().Name + ": " + ex.Message);
            }
            return report;
        }

        private static void Static(PackageSnapshot package, IContentSource baseSource,
            ValidationOptions options, ValidationReport report)
        {
            var limits = options.Limits ?? PackageLimits.Protocol;
            var errors = new List<string>();
            var warnings = new List<string>();
            // Both stay at 1 when base content has no system/content.json or it cannot be parsed.
            int luaApi = 1, baseVersion = 1;
            if (baseSource.Exists("system/content.json"))
            {
                try
                {
                    JObject content = JObject.Parse(baseSource.ReadText("system/content.json"));
                    luaApi = content.Value<int?>("luaApi") ?? 1;
                    baseVersion = content.Value<int?>("baseVersion") ?? 1;
                }
                catch (System.Exception) { /* an unparseable content.json keeps the defaults */ }
            }
            package.Manifest.Check(luaApi, errors, warnings);
            // A base version mismatch is only a warning; the package is still checked.
            if (package.Manifest.TargetBase != baseVersion)
                warnings.Add($"made for base content version {package.Manifest.TargetBase}; this CyleMex has {baseVersion}");

            if (package.Paths.Count > limits.MaxFiles) errors.Add($"{package.Paths.Count} files, over the {limits.MaxFiles} limit");
            if (package.TotalBytes > limits.MaxTotalBytes) errors.Add(Kb(package.TotalBytes) + " in all, over the " + Kb(limits.MaxTotalBytes) + " limit");
            // The archive is built here only to measure its size against the limit.
            int archiveBytes = package.ToArchive().Length;
            if (archiveBytes > limits.MaxArchiveBytes)
                errors.Add("the archive is " + Kb(archiveBytes) + ", over the " + Kb(limits.MaxArchiveBytes) + " limit");

            long totalPixels = 0;
            var imageKeys = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
            foreach (string path in package.Paths)
            {
                string? problem = PackageRules.PathProblem(path);
                // A path with a problem gets no size, image or JSON checks, so it yields one error
                // only.
                if (problem != null) { errors.Add(problem); continue; }
                byte[] bytes = package.GetBytes(path);
                if (bytes.Length > limits.MaxBytesFor(path)) errors.Add("'" + path + "' is " + Kb(bytes.Length) + ", over the "
                    + Kb(limits.MaxBytesFor(path)) + " a file like it may have");

                if (PackageRules.IsImage(path))
                {
                    imageKeys.Add(PackageRules.ImageKey(path));
                    // An image whose header fails adds no pixels to the total; its key is still
                    // recorded for texture references.
                    totalPixels += CheckImage(path, bytes, limits, options.DecodeImages, errors);
                }
                else if (path.EndsWith(".json", System.StringComparison.Ordinal) && !PackageRules.IsModel(path))
                {
                    CheckJson(package, path, limits, errors);
                }
                else if (path.EndsWith(".lua", System.StringComparison.Ordinal) && options.ParseLua)
                {
                    // Parses only; nothing is run here.
                    string? parse = LuaHost.CompileCheck(package.GetText(path), path);
                    if (parse != null) errors.Add(path + ": " + parse);
                }
                // model files are checked with the content below, where the documents are all in hand
            }
            if (totalPixels > limits.MaxTotalPixels)
                errors.Add($"the images have {totalPixels / 1e6:0.#} million pixels in all, over the {limits.MaxTotalPixels / 1e6:0.#} million limit");

            // A removal must name a file base content actually has.
            foreach (string removed in package.Manifest.Remove)
                if (!baseSource.Exists(removed))
                    errors.Add("gametype.json: 'remove' names '" + removed + "', which base content doesn't have");

            // These run even when earlier errors were found, so one pass reports everything.
            CheckIdReuse(package, baseSource, errors);
            CheckTypeLock(package, baseSource, errors);
            CheckTuningPatch(package, baseSource, errors, warnings);
            CheckTextureReferences(package, imageKeys, options.KnownBaseTextures, errors);
            CheckModels(package, baseSource, limits, errors, warnings);

            // Errors and warnings are collected first and flushed at the end, errors before
            // warnings.
            foreach (string e in errors) { report.Error(e); }
            foreach (string w in warnings) { report.Warning(w); }
        }

        private static long CheckImage(string path, byte[] png, PackageLimits limits, bool decode, List<string> errors)
        {
            PngDecoder.Header? header = PngDecoder.ReadHeader(png, limits.MaxImageWidth, limits.MaxImageHeight, out string why);
            if (header == null) { errors.Add("'" + path + "': " + why); return 0; }
            // Colour type 3 is the PNG indexed-colour type.
            if (limits.IndexedColorOnly && header.Value.ColorType != 3)
                errors.Add("'" + path + "': this server takes only indexed-colour (256-colour) PNGs");
            // The full decode is optional. The header has already been checked, so only decode
            // failures are added here.
            if (decode && PngDecoder.Decode(png, limits.MaxImageWidth, limits.MaxImageHeight, out why) == null)
                errors.Add("'" + path + "': " + why);
            // Widened to long before multiplying so that large headers cannot overflow int. For
            // example, 50000 × 50000 is 2.5e9, which is past int's maximum.
            return (long)header.Value.Width * header.Value.Height;
        }

        private static void CheckJson(PackageSnapshot package, string path, PackageLimits limits, List<string> errors)
        {
            JObject document;
            // Nesting beyond the limit's JSON depth throws and is reported as invalid JSON.
            try { document = GameTypeManifest.ParseObject(package.GetText(path), limits.MaxJsonDepth); }
            catch (System.Exception ex) { errors.Add(path + " is not valid JSON: " + ex.Message); return; }

            // A file's structural caps, by folder: a HUD layout's hud() values, a mode's HUD values, screens
            // and lock, an arena's bounds.
            if (path.StartsWith("huds/", System.StringComparison.Ordinal))
            {
                try
                {
                    // A document that cannot be read as a HUD layout is reported here instead of
                    // failing the whole validation.
                    int hudKeys = HudKeys.Referenced(document.ToObject<ClassHudJson>()).Count;
                    if (hudKeys > GameTypeValidator.MaxHudKeys)
                        errors.Add($"{path} uses {hudKeys} hud() values; at most {GameTypeValidator.MaxHudKeys}");
                }
                catch (System.Exception ex) { errors.Add(path + " is not a HUD layout: " + ex.Message); }
            }
            else if (path.StartsWith("modes/", System.StringComparison.Ordinal))
            {
                try
                {
                    ModeJson? mode = document.ToObject<ModeJson>();
                    // A mode with no HUD reads zero values.
                    int modeHudKeys = mode?.hud != null ? HudKeys.Referenced(mode.hud).Count : 0;
                    if (modeHudKeys > GameTypeValidator.MaxModeHudKeys)
                        errors.Add($"{path}: its HUD uses {modeHudKeys} hud(mode, team) values; at most {GameTypeValidator.MaxModeHudKeys}");
                    GameTypeValidator.CheckScreens(path, mode?.screens, errors);
                    GameTypeValidator.CheckModeLock(path, mode, errors);
                }
                catch (System.Exception ex) { errors.Add(path + " is not a mode: " + ex.Message); }
            }
            else if (path.StartsWith("arenas/", System.StringComparison.Ordinal))
            {
                // Bounds that are missing, not four numbers, or of another type are not checked
                // here.
                if (document["bounds"] is JArray b && b.Count == 4 && System.Linq.Enumerable.All(b, t => t.Type == JTokenType.Float || t.Type == JTokenType.Integer))
                {
                    float x1 = b[0].Value<float>(), y1 = b[1].Value<float>(), x2 = b[2].Value<float>(), y2 = b[3].Value<float>();
                    // !(x2 > x1) also rejects NaN and a zero or reversed span. The 1e6 cap on the
                    // first corner keeps the box near the origin even when its size is within
                    // MaxArenaSpan. For example, [0, 0, 16384, 100] passes and [0, 0, 16385, 100]
                    // does not.
                    if (!(x2 > x1) || !(y2 > y1) || x2 - x1 > GameTypeValidator.MaxArenaSpan || y2 - y1 > GameTypeValidator.MaxArenaSpan
                        || System.Math.Abs(x1) > 1e6 || System.Math.Abs(y1) > 1e6)
                        errors.Add($"{path}: the arena bounds must be a box at most {GameTypeValidator.MaxArenaSpan:0} px wide and tall");
                }
            }
        }

        /// <summary>
        /// A file at a new path in classes, statuses, actors or arenas that reuses the id (the file name) of
        /// one of base content's files there is an error, unless that base file is removed. A file at the same
        /// path is an override.
        /// </summary>
        private static void CheckIdReuse(PackageSnapshot package, IContentSource baseSource, List<string> errors)
        {
            foreach (string folder in new[] { "classes", "statuses", "actors", "arenas" })
            {
                // Ids ignore case, so "Knight" in the package collides with base content's
                // "knight".
                var baseIds = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);
                foreach (string path in baseSource.List(folder, ".json", true))
                    baseIds[System.IO.Path.GetFileNameWithoutExtension(path)] = path;

                foreach (string path in package.Paths)
                {
                    if (!path.StartsWith(folder + "/", System.StringComparison.Ordinal) || !path.EndsWith(".json", System.StringComparison.Ordinal)) { continue; }
                    string id = System.IO.Path.GetFileNameWithoutExtension(path);
                    // A package file at the base file's exact path is an override and passes. The
                    // clash is also allowed when that base file is listed in "remove".
                    if (baseIds.TryGetValue(id, out string? existing) && existing != path && !package.Manifest.Remove.Contains(existing))
                        errors.Add("'" + path + "' reuses the id '" + id + "' of base content's '" + id + "' (override that path, or pick another name)".Replace("'" + id + "' (override", "'" + existing + "' (override"));
                }
            }
        }

        /// <summary>
        /// A package's tuning patch is applied to base content's tuning, against base content's tuning limits
        /// when it has them, and what doesn't fit is reported.
        /// </summary>
        private static void CheckTuningPatch(PackageSnapshot package, IContentSource baseSource, List<string> errors, List<string> warnings)
        {
            if (!package.Contains("system/tuning.patch.json")) { return; }
            JObject patch;
            JObject baseTuning;
            // The patch's nesting depth is capped at MaxModeHudKeys, 64.
            try { patch = GameTypeManifest.ParseObject(package.GetText("system/tuning.patch.json"), GameTypeValidator.MaxModeHudKeys); }
            catch (System.Exception ex) { errors.Add("system/tuning.patch.json is not valid JSON: " + ex.Message); return; }
            try { baseTuning = JObject.Parse(baseSource.ReadText("system/tuning.json")); }
            catch (System.Exception) { errors.Add("base content has no readable system/tuning.json"); return; }
            // Without a limits file the patch is applied with no limits.
            TuningLimits limits = baseSource.Exists("system/tuning.limits.json")
                ? TuningLimits.Parse(baseSource.ReadText("system/tuning.limits.json"), null)
                : TuningLimits.None;
            TuningPatch.Apply(baseTuning, patch, limits, errors, warnings);
        }

        /// <summary>
        /// A content file may name a texture by an image in the package or a key base content already has.
        /// A name that is neither is an error. When knownBase is null the check is skipped.
        /// </summary>
        private static void CheckTextureReferences(PackageSnapshot package, HashSet<string> own, System.Collections.Generic.ICollection<string>? knownBase, List<string> errors)
        {
            foreach (string path in package.Paths)
            {
                if (!path.EndsWith(".json", System.StringComparison.Ordinal) || PackageRules.KindOf(path) != PackageFileKind.Content) { continue; }
                JObject doc;
                try { doc = GameTypeManifest.ParseObject(package.GetText(path), GameTypeValidator.MaxModeHudKeys); }
                catch (System.Exception) { continue; }   // an unparseable file is reported where files are decoded
                foreach (string key in GameTypeValidator.TextureKeys(doc))
                    if (!own.Contains(key) && knownBase != null && !knownBase.Contains(key))
                        errors.Add(path + " names the texture '" + key + "', which is neither one of the game type's images (sprites/" + key.ToLowerInvariant() + ".png) nor base art");
            }
        }

        /// <summary>
        /// The texture keys a content document names: the "texture" string of its "sprite" and "overlay"
        /// objects, and its "background", "foreground" and "filler" strings.
        /// </summary>
        public static IEnumerable<string> TextureKeys(JObject doc)
        {
            // Only string values are taken; a non-string "texture" or "background" is passed over.
            foreach (string over in new[] { "sprite", "overlay" })
                if (doc[over] is JObject inner && inner["texture"]?.Type == JTokenType.String)
                    yield return inner.Value<string>("texture")!;
            foreach (string field in new[] { "background", "foreground", "filler" })
                if (doc[field]?.Type == JTokenType.String)
                    yield return doc.Value<string>(field)!;
        }

        /// <summary>
        /// A package's model files are checked for shape, and each should name something in base content or
        /// the game type: a class (fighters, poses), an actor or a model an arena dressing names, a status,
        /// an effect or an arena. A model that names nothing gets a warning.
        /// </summary>
        private static void CheckModels(PackageSnapshot package, IContentSource baseSource, PackageLimits limits, List<string> errors, List<string> warnings)
        {
            if (package.ModelPaths.Count == 0) { return; }
            var docs = new Dictionary<string, JObject>(System.StringComparer.Ordinal);
            foreach (string path in package.ModelPaths)
            {
                if (!ModelFiles.TrySplit(path, out string? kind, out string? id)) { continue; }
                JObject doc;
                try { doc = GameTypeManifest.ParseObject(package.GetText(path), limits.MaxJsonDepth); }
                catch (System.Exception ex) { errors.Add(path + " is not valid JSON: " + ex.Message); continue; }
                List<string> problems = ModelFiles.Check(kind, doc);
                foreach (string p in problems) { errors.Add(path + ": " + p); }
                // Only model files with no shape problems go on to feed the dressing names below.
                if (problems.Count == 0) { docs[path] = doc; }
            }

            // What a model might name: the game type's own files over base's, read once here.
            IContentSource layered = ContentSources.ForGameType(baseSource, package);
            HashSet<string> classes = FileIds(layered, "classes");
            HashSet<string> actors = FileIds(layered, "actors");
            HashSet<string> statuses = FileIds(layered, "statuses");
            HashSet<string> arenas = FileIds(layered, "arenas");
            // An effect's id is a top-level key of an effects/*.json.
            var effectIds = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
            foreach (string path in layered.List("effects", ".json", true))
            {
                try
                {
                    JObject doc = GameTypeManifest.ParseObject(layered.ReadText(path), limits.MaxJsonDepth);
                    // Every top-level key of each effects file counts as an effect id.
                    foreach (var entry in doc.Properties()) effectIds.Add(entry.Name);
                }
                catch (System.Exception) { /* an unreadable effects file names no effects */ }
            }
            // The models the package's arena dressings name in their "objects" and "decor".
            var dressed = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
            foreach (KeyValuePair<string, JObject> pair in docs)
            {
                if (!pair.Key.StartsWith("view3d/arenas/", System.StringComparison.Ordinal)) { continue; }
                foreach (string field in new[] { "objects", "decor" })
                    if (pair.Value[field] is JArray list)
                        foreach (JToken t in list)
                            if (t is JObject o && o["model"]?.Type == JTokenType.String)
                                dressed.Add(o.Value<string>("model")!);
            }

            foreach (string path in package.ModelPaths)
            {
                if (!ModelFiles.TrySplit(path, out string? kind, out string? id)) { continue; }
                switch (kind)
                {
                    case "fighters":
                        // A fighter model is kept only for an existing class; otherwise it gets a
                        // warning, never an error.
                        if (classes.Contains(id!)) { break; }
                        warnings.Add(path + ": there is no class '" + id + "' in base content or the game type, so the model never shows");
                        break;
                    // A pose needs its class and a fighter model: the package's own, or that of a base class.
                    case "poses":
                        string? fighterPath = ModelFiles.PathOf("fighters", id!);
                        // This is true when the package has the fighter model or base content has
                        // the class file.
                        bool own = (fighterPath != null && package.Contains(fighterPath)) || baseSource.Exists("classes/" + id + ".json");
                        if (!classes.Contains(id!))
                        {
                            warnings.Add(path + ": there is no class '" + id + "' in base content or the game type, so the poses are never used");
                        }
                        else if (!own)
                        {
                            warnings.Add(path + ": there is no fighter model for '" + id + "' (view3d/fighters/" + id + ".json), so the poses are never used");
                        }
                        break;
                    case "actors":
                        // An actor model named by one of the package's arena dressings is not
                        // warned about, even without an actor file.
                        if (!actors.Contains(id!) && !dressed.Contains(id!))
                            warnings.Add(path + ": there is no actor '" + id + "' in base content or the game type, and none of its arena dressings names it (fine if it replaces one of the game's own scenery models)");
                        break;
                    case "statuses":
                        if (!statuses.Contains(id!)) { warnings.Add(path + ": there is no status '" + id + "' in base content or the game type, so the model never shows"); }
                        break;
                    case "effects":
                        if (!effectIds.Contains(id!)) { warnings.Add(path + ": there is no effect '" + id + "' in base content or the game type (effects/*.json), so the model never shows"); }
                        break;
                    case "arenas":
                        if (!arenas.Contains(id!)) { warnings.Add(path + ": there is no arena '" + id + "' in base content or the game type, so the dressing is never used"); }
                        break;
                }
            }
        }

        /// <summary>
        /// Each file's id — its name before .json — among the .json files a folder holds.
        /// </summary>
        private static HashSet<string> FileIds(IContentSource source, string folder)
        {
            var ids = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
            foreach (string path in source.List(folder, ".json", true))
                ids.Add(System.IO.Path.GetFileNameWithoutExtension(path));
            return ids;
        }
        private static void LoadAndSmoke(PackageSnapshot package, IContentSource baseSource,
            ValidationLevel level, ValidationOptions options, ValidationReport report)
        {
            IContentSource layered = ContentSources.ForGameType(baseSource, package);
            ILuaLog log = options.Log ?? new CollectingLuaLog();

            // Core: the shapes.
            var core = ContentDatabase.Load(new ContentLoadOptions { Source = layered, Mode = ContentLoadMode.Presentation, Log = log });
            // Only errors are taken from this first load; warnings are gathered from the full load
            // below.
            foreach (ContentIssue issue in core.Report.Issues.Where(i => i.Severity == IssueSeverity.Error)) { report.Error(issue.Message); }

            // The full load, scripts included.
            var database = ContentDatabase.Load(new ContentLoadOptions
            {
                Source = layered,
                Mode = ContentLoadMode.Full,
                Limits = options.LuaLimits ?? LuaLimits.Default,
                Log = log,
            });
            foreach (ContentIssue issue in database.Report.Issues)
                if (issue.Severity == IssueSeverity.Error) { report.Error(issue.Message); } else { report.Warning(issue.Message); }
            if (database.Lua.Health.Faulted)
                report.Error("the scripts were stopped while loading: " + database.Lua.Health.Fault);
            // The class, arena and tuning checks below need a cleanly loaded database, so they
            // stop at the first load errors.
            if (!report.Accepted) { return; }

            // An offered class must read as something: a picture, or a sentence of what it is.
            foreach (ClassJson c in database.Fighters.AllJson.Where(c => c.playable && !c.nonCombatant))
                if (!database.Huds.ContainsKey(c.id) && string.IsNullOrEmpty(c.description))
                    report.Error("class '" + c.id + "' has neither a HUD layout (huds/" + c.id + ".json) nor a description");

            foreach (ArenaJson arena in database.Arenas.All)
                foreach (ArenaObjectJson o in arena.objects ?? System.Array.Empty<ArenaObjectJson>())
                    if (string.IsNullOrEmpty(o.actor) || database.GetActor(o.actor) == null)
                        report.Error("arena '" + arena.id + "' places '" + o.actor + "', which is not an actor");

            // At least one playable combatant class and one selectable arena are required.
            if (!database.Fighters.AllJson.Any(c => c.playable && !c.nonCombatant)) { report.Error("no class can be played"); }
            if (!database.Arenas.All.Any(a => a.selectable)) { report.Error("no arena can be picked"); }
            foreach (string problem in database.TuningLimits.Violations(database.Tuning)) { report.Error("tuning: " + problem); }
            if (options.ExtraChecks != null)
                foreach (string problem in options.ExtraChecks(database)) { report.Error(problem); }
            // The smoke test runs only at Simulation level and only when nothing above failed.
            if (!report.Accepted || level < ValidationLevel.Simulation) { return; }

            // Simulation: run the smoke test.
            report.Smoke = ContentSmokeTest.Run(database, options.Smoke);
            foreach (string problem in report.Smoke.Problems) { report.Error("smoke test: " + problem); }
        }

        /// <summary>
        /// A content screen's panel anchors: where its box sits around its x and y.
        /// </summary>
        public static readonly IReadOnlyList<string> ScreenAnchors = new[] { "center", "top", "bottom", "left", "right" };
    }
}
