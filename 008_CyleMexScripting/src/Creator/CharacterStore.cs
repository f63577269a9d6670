using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using GameCommons.CustomContent;
using PngDecoder = CyleMex.Scripting.PngDecoder;
using PngEncoder = CyleMex.Scripting.PngEncoder;

namespace CyleMex.Scripting.Creator
{
    /// <summary>A creator fighter, where it lives, and its saved recipe.</summary>
    public sealed class CreatedCharacter
    {
        public GameTypeEntry Type;
        public string Id;
        public CharacterRecipe Recipe;

        /// <summary>It replaces one of the game's own fighters.</summary>
        public bool IsGameFighter { get { return Recipe != null && Recipe.ReplacesBase; } }
    }

    /// <summary>The characters saved in the game types, read back out of their own files.</summary>
    public sealed class CharacterStore
    {
        /// <summary>The game type that holds characters made from scratch.</summary>
        public const string DefaultTypeName = "My Characters";
        public const string DefaultTypeDescription =
            "Fighters made in the Fighter Editor, playable beside the game's own "
            + "(and the game's own fighters as this type changes them). Pick this game type "
            + "when you create a custom game to play them with friends.";

        private readonly GameTypeLibrary library;
        private readonly CreatorCatalog catalog;
        private readonly Func<string, PngDecoder.Image> parts;
        private readonly Func<string, JObject> fragments;
        private readonly Func<string, bool> baseHasId;
        private readonly Func<string, string> gamePoses;

        public CharacterStore(GameTypeLibrary library, CreatorCatalog catalog, GameFighters fighters,
            Func<string, PngDecoder.Image> parts, Func<string, JObject> fragments,
            Func<string, bool> baseHasId, Func<string, string> gamePoses = null)
        {
            this.library = library;
            this.catalog = catalog;
            this.gamePoses = gamePoses ?? (_ => null);
            Fighters = fighters ?? new GameFighters();
            this.parts = parts;
            this.fragments = fragments ?? (_ => null);
            this.baseHasId = baseHasId ?? (_ => false);
        }

        public CreatorCatalog Catalog { get { return catalog; } }
        public GameFighters Fighters { get; private set; }

        /// <summary>Every character saved in a game type you can write to, new or a game's own.</summary>
        public List<CreatedCharacter> List()
        {
            return library.Mine.Where(e => e.IsEditable)
                .SelectMany(InType)
                .OrderBy(c => c.Type.Name, StringComparer.OrdinalIgnoreCase)
                .ThenBy(c => c.Recipe.Name, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>One game type's characters, the game's own first, in the game's own order.</summary>
        public List<CreatedCharacter> InType(GameTypeEntry entry)
        {
            var found = new List<CreatedCharacter>();
            if (entry == null) return found;
            string dir = Path.Combine(entry.Folder, "classes");
            if (!Directory.Exists(dir)) return found;
            foreach (string file in Directory.GetFiles(dir, "*.json").OrderBy(f => f, StringComparer.Ordinal))
            {
                string id = Path.GetFileNameWithoutExtension(file);
                // Only creator ids and ids of the game's own fighters are read; any other JSON
                // file in "classes" is skipped.
                if (!CharacterFiles.IsCreatorId(id) && !Fighters.Has(id)) continue;
                CharacterRecipe recipe = Read(entry, id);
                if (recipe != null) found.Add(new CreatedCharacter { Type = entry, Id = id, Recipe = recipe });
            }
            // Game fighters come first, in the order of Fighters.All; creator fighters all get 0
            // here, so they fall through to sorting by name.
            return found.OrderBy(c => c.IsGameFighter ? 0 : 1)
                .ThenBy(c => c.IsGameFighter ? Fighters.All.ToList().FindIndex(f => f.Id == c.Id) : 0)
                .ThenBy(c => c.Recipe.Name, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>One character's settings, read back out of the game type's files.</summary>
        public CharacterRecipe Read(GameTypeEntry type, string id)
        {
            if (type == null) return null;
            byte[] raw = library.ReadFile(type, CharacterFiles.ClassPath(id));
            if (raw == null) return null;
            try
            {
                // The parse is capped at a nesting depth of 32.
                JObject json = GameTypeManifest.ParseObject(CanonicalText.Decode(raw, true), 32);
                CharacterRecipe recipe = CharacterRecipe.FromClassJson(catalog, id, json);
                if (recipe == null) return null;
                GameFighter based = Fighters.Get(recipe.BaseClass);
                // A base the game no longer has is cleared, so the recipe reads back as built from
                // scratch.
                if (recipe.HasBase && based == null) recipe.BaseClass = "";
                // A fighter that is the game's own but names a different base stays a creator
                // one: the Rule shown and the Id saved must never disagree.
                if (recipe.ReplacesBase && id != recipe.BaseClass) recipe.ReplacesBase = false;
                // A non-creator id is only kept while it still replaces its own base fighter;
                // otherwise it is not listed.
                if (!recipe.ReplacesBase && !CharacterFiles.IsCreatorId(id)) return null;
                recipe.Normalize(catalog);

                // A fighter built on a game one reads back its changed numbers and its base script.
                if (recipe.HasBase) ReadNumbers(type, recipe, based);
                recipe.CustomScript = OwnScript(type, id);
                if (recipe.HasBase) ReadBaseScript(type, recipe, id);
                if (recipe.Art != "builtin")
                {
                    // A converted picture, or for a sheet the sprite sheet itself.
                    byte[] art = library.ReadFile(type, CharacterArt.ImportPath(id))
                        ?? (recipe.Art == "sheet" ? library.ReadFile(type, CharacterFiles.SpritePath(id)) : null);
                    string artProblem;
                    recipe.ArtImage = art == null ? null
                        : PngDecoder.Decode(art, 2048, 2048, out artProblem);
                }

                // A 3D model is read back only when the type already carries it.
                if (recipe.Model3D == "file")
                {
                    byte[] model = library.ReadFile(type, CharacterFiles.ModelPath(id));
                    byte[] poses = library.ReadFile(type, CharacterFiles.PosesPath(id));
                    recipe.ModelJson = model == null ? null : CanonicalText.Decode(model, true);
                    recipe.PosesJson = poses == null ? null : CanonicalText.Decode(poses, true);
                    // The game's own poses come back on a copy, never as the model's own.
                    if (recipe.PosesJson != null && recipe.HasBase && SameText(recipe.PosesJson, gamePoses(recipe.BaseClass)))
                        recipe.PosesJson = null;
                }
                return recipe;
            }
            catch (Exception) { return null; }
        }

        /// <summary>The recipe a game fighter opens as; its own saved recipe when the Type changed it.</summary>
        public CharacterRecipe GameFighter(GameTypeEntry type, string id)
        {
            GameFighter fighter = Fighters.Get(id);
            if (fighter == null) return null;
            // A recipe saved in the type wins over the game fighter's defaults.
            CharacterRecipe changed = type != null ? Read(type, id) : null;
            if (changed != null) return changed;
            CharacterRecipe recipe = CharacterRecipe.FromBase(catalog, fighter, true);
            if (type != null)
            {
                ReadNumbers(type, recipe, fighter);
                recipe.CustomScript = OwnScript(type, id);
                ReadBaseScript(type, recipe, id);
            }
            return recipe;
        }

        /// <summary>The fighter's base script as the Type saved it, and the id it was written for.</summary>
        private void ReadBaseScript(GameTypeEntry type, CharacterRecipe recipe, string id)
        {
            byte[] raw = library.ReadFile(type, CharacterFiles.BaseScriptPath(id));
            recipe.BaseScript = raw == null ? null : CanonicalText.Decode(raw, true);
            // The id is recorded with the script so Save can rename its tuning references if the
            // character later saves under another id.
            recipe.BaseScriptId = recipe.BaseScript == null ? null : id;
        }

        /// <summary>The game's own moves and rules, as it has them.</summary>
        public string GameScript(string id)
        {
            GameFighter fighter = Fighters.Get(id);
            return fighter == null ? null : fighter.Script;
        }

        /// <summary>The moves the Type gives the character, whoever it is, or nothing.</summary>
        public string OwnScript(GameTypeEntry type, string id)
        {
            byte[] raw = type != null ? library.ReadFile(type, CharacterFiles.ScriptPath(id)) : null;
            if (raw == null) return null;
            string lua = CanonicalText.Decode(raw, true);
            // The creator's own joined script is written from the recipe with every edit.
            return lua.Contains("return require(\"creatormoves\").") || lua.Contains("return require(\"creatorkit\").class(")
                ? null : lua;
        }

        /// <summary>The game's own fighter's numbers, as the Type leaves them, into the recipe.</summary>
        private void ReadNumbers(GameTypeEntry type, CharacterRecipe r, GameFighter b)
        {
            r.Numbers.Clear();
            JObject patch = library.ReadTuningPatch(type) ?? new JObject();
            // A replacing fighter's numbers live in the game fighter's own section; a fighter
            // built on it has a section named after its own id.
            string own = r.ReplacesBase ? b.TuningSection : r.Id;
            if (!string.IsNullOrEmpty(own)
                && patch[own] is JObject ownSection)
            {
                foreach (KeyValuePair<string, double> leaf in TuningPatch.Leaves(ownSection))
                {
                    string path = b.TuningSection + "." + leaf.Key;
                    // Stat keys are skipped here; they are kept on the recipe by other means.
                    if (CharacterFiles.IsStatKey(catalog, b, path)) continue;
                    double? basis = TuningPatch.GetLeaf(b.Tuning, leaf.Key);
                    // Only values that differ from the game's by more than 1e-9 count as changes;
                    // a leaf with no game value is ignored.
                    if (basis.HasValue && Math.Abs(basis.Value - leaf.Value) > 1e-9)
                        r.Numbers[path] = leaf.Value;
                }
            }
            foreach (string actorSection in b.ActorSections)
            {
                // Actor sections are shared sections named as the game names them, not under the
                // fighter's id.
                if (!(patch[actorSection] is JObject section)) continue;
                foreach (KeyValuePair<string, double> leaf in TuningPatch.Leaves(section))
                {
                    string path = actorSection + "." + leaf.Key;
                    double? basis = Fighters.BaseNumber(path);
                    if (basis.HasValue && Math.Abs(basis.Value - leaf.Value) > 1e-9)
                        r.Numbers[path] = leaf.Value;
                }
            }
        }

        private static bool SameText(string a, string b)
        {
            // Line endings are unified and trailing whitespace trimmed; a null on either side is
            // never equal.
            return a != null && b != null && a.Replace("\r\n", "\n").TrimEnd() == b.Replace("\r\n", "\n").TrimEnd();
        }

        public bool HandWrittenScript(GameTypeEntry type, string id) { return OwnScript(type, id) != null; }

        /// <summary>The game type that holds the characters made from scratch, created on first use.</summary>
        public GameTypeEntry DefaultType(string author)
        {
            GameTypeEntry existing = library.Mine
                .FirstOrDefault(e => e.IsEditable && string.Equals(e.Name, DefaultTypeName, StringComparison.OrdinalIgnoreCase));
            if (existing != null) return existing;
            GameTypeEntry created = library.CreateNew(DefaultTypeName, author, null);
            GameTypeManifest manifest = library.ReadManifest(created) ?? new GameTypeManifest();
            manifest.Description = DefaultTypeDescription;
            // The type is raised to Lua API 9 at least, never lowered.
            manifest.LuaApi = Math.Max(manifest.LuaApi, 9);
            library.SaveManifest(created, manifest);
            library.Refresh();
            // After Refresh the entry is found again by folder so callers get the library's own
            // instance; the new entry is the fallback.
            return library.Mine.FirstOrDefault(e => string.Equals(e.Folder, created.Folder, StringComparison.OrdinalIgnoreCase))
                ?? created;
        }

        /// <summary>The Id a character saves under: its own, the fighter's, or a fresh one.</summary>
        public string IdFor(GameTypeEntry type, CharacterRecipe recipe)
        {
            // A replacing fighter always saves under the id of the game fighter it replaces.
            if (recipe.ReplacesBase) return recipe.BaseClass;
            if (CharacterFiles.IsCreatorId(recipe.Id)
                && (Read(type, recipe.Id) != null || !Taken(type, recipe.Id)))
                return recipe.Id;
            // Otherwise a fresh id is made from the name, retried until Taken says no.
            return CharacterFiles.NewId(recipe.Name, id => Taken(type, id));
        }

        /// <summary>Another fighter, its class file, or its script file is in the way.</summary>
        private bool Taken(GameTypeEntry type, string id)
        {
            // The game's fighters keep their ids, so a new character never shares theirs.
            return baseHasId(id)
                || library.ReadFile(type, CharacterFiles.ClassPath(id)) != null
                || library.ReadFile(type, CharacterFiles.ScriptPath(id)) != null;
        }

        /// <summary>Saves a character into a game type this person created: keeps its art, adds the writing and the picture.</summary>
        public string Save(GameTypeEntry type, CharacterRecipe recipe)
        {
            // Normalize runs first so the base, numbers and art flags below see the cleaned
            // recipe.
            recipe.Normalize(catalog);
            GameFighter based = Fighters.Get(recipe.BaseClass);
            if (recipe.HasBase && based == null)
                throw new InvalidOperationException("The game has no fighter '" + recipe.BaseClass + "' to build on.");
            // Only numbers the game has a base value for are kept.
            foreach (string key in recipe.Numbers.Keys.Where(k => !Fighters.BaseNumber(k).HasValue).ToList())
                recipe.Numbers.Remove(key);
            // The id is fixed before any file is written, since every path below depends on it.
            string id = IdFor(type, recipe);
            recipe.Id = id;
            library.WriteTextFile(type, CharacterFiles.ClassPath(id),
                based != null
                    ? CharacterFiles.BaseClassJson(catalog, recipe, id, based)
                    : CharacterFiles.ClassJson(catalog, recipe, id));
            if (based != null && recipe.BaseScript != null)
            {
                // The script follows the id its class file carries.
                if (!string.IsNullOrEmpty(recipe.BaseScriptId) && recipe.BaseScriptId != id)
                    recipe.BaseScript = CharacterFiles.RenameTuning(recipe.BaseScript, recipe.BaseScriptId, id);
                recipe.BaseScriptId = id;
                library.WriteTextFile(type, CharacterFiles.BaseScriptPath(id), recipe.BaseScript);
            }
            else
                library.DeleteFile(type, CharacterFiles.BaseScriptPath(id));
            // The character's own script when it has one, otherwise the one made from the recipe;
            // the bot script is rewritten only while it is still a generated one.
            library.WriteTextFile(type, CharacterFiles.ScriptPath(id),
                recipe.CustomScript ?? CharacterFiles.ClassLua(catalog, recipe, id));
            library.WriteTextFile(type, CharacterFiles.HudPath(id),
                StableJson.Write(CharacterFiles.Hud(catalog, recipe, based != null ? based.Hud : null)));
            // A missing bot file counts as generated, so it is written; a hand-written bot is left
            // untouched.
            if (Generated(type, CharacterFiles.BotPath(id),
                    "return require(\"creatormovesbot\").", "return require(\"creatorbot\").playbook("))
                library.WriteTextFile(type, CharacterFiles.BotPath(id),
                    CharacterFiles.BotLua(catalog, recipe, id, based != null ? based.Playbook : null));

            // The sprite sheet: the character's own, one drawn from its parts, or one made from
            // the game fighter's, removed when none could be made.
            if (CharacterFiles.OwnSheet(recipe))
                library.WriteFile(type, CharacterFiles.SpritePath(id), Sheet(recipe));
            else if (based == null)
                library.WriteFile(type, CharacterFiles.SpritePath(id), Sheet(recipe));
            else
            {
                var fighted = CharacterArt.BasedSheet(catalog, recipe, based);
                // BasedSheet can give no sheet; the old sprite file is then removed rather than
                // left stale.
                if (fighted.HasValue)
                {
                    var (width, height, rgba) = fighted.Value;
                    library.WriteFile(type, CharacterFiles.SpritePath(id),
                        PngEncoder.Encode(width, height, rgba));
                }
                else
                    library.DeleteFile(type, CharacterFiles.SpritePath(id));
            }
            // The picture itself, kept so it can be loaded for changing again.
            if (recipe.UsesOwnArt && recipe.Art == "picture")
            {
                PngDecoder.Image kept = CharacterArt.ForKeeping(recipe.ArtImage);
                library.WriteFile(type, CharacterArt.ImportPath(id), PngEncoder.Encode(kept.Width, kept.Height, kept.Rgba));
            }
            else
                library.DeleteFile(type, CharacterArt.ImportPath(id));
            if (recipe.UsesOwnModel)
            {
                // The chosen model, written back as it was chosen.
                library.WriteTextFile(type, CharacterFiles.ModelPath(id), recipe.ModelJson);
                // Its own poses, else the game fighter's when they are valid.
                string poses = recipe.PosesJson;
                // An empty PosesJson means the poses come from the game fighter, and only when
                // they parse as poses.
                if (string.IsNullOrEmpty(poses) && based != null)
                {
                    string shared = gamePoses(based.Id);
                    string ignored;
                    if (shared != null && ModelImport.PosesFromJson(shared, out ignored) != null)
                        poses = shared;
                }
                // A character with no game fighter beneath it takes the poses joined from its parts.
                if (string.IsNullOrEmpty(poses) && based == null)
                    poses = CharacterModel.Poses(recipe, id, fragments) is JObject carried
                        ? StableJson.Write(carried) : null;
                if (!string.IsNullOrEmpty(poses))
                    library.WriteTextFile(type, CharacterFiles.PosesPath(id), poses);
                else
                    library.DeleteFile(type, CharacterFiles.PosesPath(id));
            }
            else
            {
                // Own art gets a flat model from its idle picture; a fighter from scratch gets one
                // joined from its parts; a fighter on a game base gets none.
                JObject model = recipe.UsesOwnArt
                    ? CharacterArt.Model(id, CharacterArt.IdlePicture(catalog, recipe))
                    : based == null ? CharacterModel.Join(catalog, recipe, id, fragments) : null;
                // Poses are only made for models joined from parts, never for picture models.
                JObject poses = model != null && !recipe.UsesOwnArt ? CharacterModel.Poses(recipe, id, fragments) : null;
                if (model != null)
                    library.WriteTextFile(type, CharacterFiles.ModelPath(id),
                        JsonConvert.SerializeObject(model, Formatting.None) + "\n");
                else
                    library.DeleteFile(type, CharacterFiles.ModelPath(id));
                if (poses != null)
                    library.WriteTextFile(type, CharacterFiles.PosesPath(id), StableJson.Write(poses));
                else
                    library.DeleteFile(type, CharacterFiles.PosesPath(id));
            }

            // The numbers that are this character's own, each where the fighter reads them.
            JObject patch = library.ReadTuningPatch(type) ?? new JObject();
            // A fighter from scratch owns a whole section under its id, replaced wholesale on each
            // save.
            if (based == null)
                patch[id] = CharacterFiles.TuningSection(catalog, recipe);
            else
            {
                var edits = CharacterFiles.BaseEdits(catalog, recipe, based);
                // The game's own fighter rewrites its section; any other gets a section of its own.
                if (recipe.ReplacesBase)
                    Rewrite(patch, based.TuningSection, based.Tuning, edits, based.TuningSection);
                else
                    patch[id] = CharacterFiles.NewFighterSection(based, edits);
                foreach (string actorSection in based.ActorSections)
                {
                    JObject src = Fighters.Tuning[actorSection] as JObject;
                    if (src != null)
                        Rewrite(patch, actorSection, src, edits, actorSection);
                }
            }
            library.SaveTuningPatch(type, patch);
            var manifest = library.ReadManifest(type);
            // Saving a character needs Lua API 9; the manifest is only written when it has to
            // rise.
            if (manifest != null && manifest.LuaApi < 9)
            {
                manifest.LuaApi = 9;
                library.SaveManifest(type, manifest);
            }
            return id;
        }

        /// <summary>Rewrites one tuning section: drops the game's numbers, then sets the edits under the prefix.</summary>
        private static void Rewrite(JObject patch, string section, JObject game,
            IReadOnlyDictionary<string, double> edits, string prefix)
        {
            // Keys of the section that the game has no value for are kept; only the game's leaves
            // are cleared.
            JObject old = patch[section] as JObject ?? new JObject();
            // Clear the old set exactly, so a number set back to the game's own leaves the section.
            foreach (KeyValuePair<string, double> leaf in TuningPatch.Leaves(game))
                RemoveLeaf(old, leaf.Key);
            foreach (KeyValuePair<string, double> kv in edits)
                if (kv.Key.StartsWith(prefix + ".", StringComparison.Ordinal))
                    TuningPatch.SetLeaf(old, kv.Key.Substring(prefix.Length + 1), kv.Value);
            // An emptied section is removed from the patch instead of being saved as {}.
            if (old.HasValues) patch[section] = old; else patch.Remove(section);
        }

        /// <summary>Removes one dotted tuning leaf, then any section object it has left empty.</summary>
        private static void RemoveLeaf(JObject root, string dottedKey)
        {
            // For "x.y.z" the chain becomes root, x, y, then z is removed from y.
            string[] parts = dottedKey.Split('.');
            var chain = new List<JObject> { root };
            for (int i = 0; i < parts.Length - 1; i++)
            {
                var child = chain[chain.Count - 1][parts[i]] as JObject;
                // A missing step means the leaf is absent, so nothing changes.
                if (child == null) return;
                chain.Add(child);
            }
            chain[chain.Count - 1].Remove(parts[parts.Length - 1]);
            // Bottom up: an empty y is removed from x, then an empty x from root, stopping at
            // root.
            for (int i = chain.Count - 1; i > 0; i--)
                if (!chain[i].HasValues) chain[i - 1].Remove(parts[i - 1]);
        }

        private bool Generated(GameTypeEntry type, string path, params string[] markers)
        {
            byte[] raw = library.ReadFile(type, path);
            // A missing file counts as generated so the caller writes it.
            if (raw == null) return true;
            string lua = CanonicalText.Decode(raw, true);
            return markers.Any(lua.Contains);
        }

        public byte[] Sheet(CharacterRecipe recipe)
        {
            PngDecoder.Image image = CharacterArt.SheetImage(catalog, recipe, parts);
            return PngEncoder.Encode(image.Width, image.Height, image.Rgba);
        }

        /// <summary>Why this character's pictures cannot be saved, or nothing: they are sent to other
        /// players' games as the fighter itself, inside the server's own limits.</summary>
        public string ArtProblem(CharacterRecipe recipe)
        {
            if (CharacterFiles.OwnSheet(recipe))
            {
                string problem = CharacterArt.SheetProblem(catalog, recipe.ArtImage);
                if (problem != null) return problem;
                string layout = CharacterArt.LayoutProblem(recipe);
                if (layout != null) return layout;
                int coded = Sheet(recipe).Length;
                // 524288 bytes is 512 KB, the size checked against the encoded PNG rather than the
                // raw pixels.
                if (coded > 524288)
                    return "The sprite sheet is " + coded / 1024 + " KB as a PNG; a server takes at most "
                        + 512
                        + " KB. Use fewer colours (or a smaller sheet) and pick it again.";
            }
            // The model's size is counted in UTF-8 bytes, as it is sent.
            if (recipe.UsesOwnModel
                && System.Text.Encoding.UTF8.GetByteCount(recipe.ModelJson) > PackageLimits.ServerDefault.MaxModelBytes)
                return "The 3D model is bigger than a server takes ("
                    + PackageLimits.ServerDefault.MaxModelBytes / 1024 + " KB). Simplify it and pick it again.";
            return null;
        }

        /// <summary>Deletes one saved fighter's files and its numbers; a creator removes only its own.</summary>
        public bool Delete(GameTypeEntry type, string id)
        {
            GameFighter g = Fighters.Get(id);
            // An id that is neither a creator id nor a game fighter is refused without touching
            // any file.
            if (!CharacterFiles.IsCreatorId(id) && g == null) return false;   // nothing to remove
            bool changed = false;
            foreach (string path in CharacterFiles.PathsOf(id))
                if (g == null // a character's own files go with it; the fighter's script and bot only when generated
                    || (path != CharacterFiles.ScriptPath(id) && path != CharacterFiles.BotPath(id))
                    || Generated(type, path,
                        "return require(\"creatormoves\").", "return require(\"creatorkit\").class(",
                        "return require(\"creatormovesbot\").", "return require(\"creatorbot\").playbook("))
                    changed |= library.DeleteFile(type, path);

            JObject patch = library.ReadTuningPatch(type) ?? new JObject();
            // The patch is compared as text before and after so it is only saved when something
            // changed.
            string before = patch.ToString(Formatting.None);
            if (g == null)
                patch.Remove(id);                                  // its own section
            else
            {
                var noEdits = new Dictionary<string, double>();
                // Rewriting with no edits clears every change to the game fighter's section and
                // actor sections, returning them to the game's numbers.
                Rewrite(patch, g.TuningSection, g.Tuning, noEdits, g.TuningSection);
                foreach (string name in g.ActorSections)
                {
                    JObject src = Fighters.Tuning[name] as JObject;
                    if (src != null)
                        Rewrite(patch, name, src, noEdits, name);
                }
            }
            if (patch.ToString(Formatting.None) != before)
            {
                library.SaveTuningPatch(type, patch);
                changed = true;
            }
            return changed;
        }
    }
}
