using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using CyleMex.Scripting;
using CyleMex.Scripting.Creator;
using CyleMex.Net;
using UnityEngine;
using Png = CyleMex.Scripting.PngDecoder;
using Random = System.Random;

namespace CyleMex.Game
{
	// The page's brain: the recipe being built, the files it comes from and returns to, and what the
	// page may say about it.
	public sealed partial class CharacterCreator
	{
		public CreatorCatalog Catalog { get; }
		public MoveCatalog Moves => Catalog.Moves;
		public CharacterStore Store { get; }
		public GameFighters Fighters => Store.Fighters;
		public string Problem { get; }
		public const string FolderName = "Creator";
		readonly GameTypeWorkspace workspace;
		readonly Func<string> author;
		readonly BadWords badWords;
		readonly string root;
		readonly Dictionary<string, Png.Image> parts = new Dictionary<string, Png.Image>();
		readonly Dictionary<string, JObject> fragments = new Dictionary<string, JObject>();
		readonly Random random = new Random();
		readonly Dictionary<string, (DateTime stamp, Png.Image image)> thumbs = new Dictionary<string, (DateTime stamp, Png.Image image)>();
		readonly Dictionary<string, (Png.Image image, string file)> artByMode = new Dictionary<string, (Png.Image image, string file)>();

		// --- What is being built ---------------------------------------------
		public CharacterRecipe Recipe { get; private set; }
		public CreatedCharacter Editing { get; private set; }
		public GameFighter Base => Recipe == null ? null : Fighters.Get(Recipe.BaseClass);
		// The character type the fighter is filed under.
		public GameTypeEntry Target { get; private set; }
		public bool Dirty { get; private set; }
		public event Action Changed;
		// Marks the recipe changed (when asked) and tells the page to redraw.
		public void Touch(bool markDirty = true)
		{
			if (markDirty && Recipe != null) Dirty = true;
			Version++;
			Changed?.Invoke();
		}
		public int Version { get; private set; }
		public int ListVersion { get; private set; }
		public const string MovesPage = "moves";
		public const string StatsPage = "stats";
		public const string LookPage = "look";
		public const string NumbersPage = "numbers";
		public const string TextPage = "text";
		public const string ScriptPage = "script";
		public string Page { get; private set; } = MovesPage;
		public string Button { get; private set; } = "primary";

		public enum Slot { Empty, Original, Off, New }

		public CharacterCreator(GameTypeWorkspace workspace, Func<string> author, BadWords badWords, Func<string, bool> baseHasId)
		{
			this.workspace = workspace;
			this.author = author;
			this.badWords = badWords ?? BadWords.None;
			root = Path.Combine(Application.streamingAssetsPath, FolderName);
			var problems = new List<string>();
			var creator = ReadText("creator.json");
			var palettes = ReadText("palettes.json");
			var moves = ReadText("moves.json");
			if (creator == null) problems.Add("StreamingAssets/Creator/creator.json is missing");
			if (palettes == null) problems.Add("StreamingAssets/Creator/palettes.json is missing");
			if (moves == null) problems.Add("StreamingAssets/Creator/moves.json is missing");
			Catalog = CreatorCatalog.Parse(creator, palettes, problems, moves);
			var fighterProblems = new List<string>();
			var fighters = GameFighters.Load(workspace.BaseSource, fighterProblems);
			if (fighterProblems.Count > 0) UnityEngine.Debug.LogWarning("[Creator] " + string.Join("; ", fighterProblems));
			// Only the first catalog problem is shown on the page. All of them go to the log.
			// Fighter problems are only logged.
			if (problems.Count > 0) { Problem = problems[0]; UnityEngine.Debug.LogWarning("[Creator] " + string.Join("; ", problems)); }
			Store = new CharacterStore(workspace.Library, Catalog, fighters, Part, Fragment, baseHasId, GamePoses);
			Target = DefaultTarget();
		}

		public List<CreatedCharacter> InTarget() => Store.InType(Target);
		// The fighters of the open target that go beyond the game: what its Game Types entry shows.
		public List<CreatedCharacter> NewFighters() => InTarget().Where(c => !c.IsGameFighter).ToList();
		// Every created character the store holds.
		public List<CreatedCharacter> Characters() => Store.List();
		// Has the open type its own version of this game fighter?
		public bool Changes(string gameFighterId) => Target != null && Store.Read(Target, gameFighterId) != null;

		public List<GameTypeEntry> Targets()
			=> workspace.Library.Mine.Where(e => e.IsEditable)
				.OrderBy(e => string.Equals(e.Name, "My Characters", StringComparison.OrdinalIgnoreCase) ? 0 : 1)
				.ThenBy(e => e.Name, StringComparer.OrdinalIgnoreCase).ToList();
		GameTypeEntry DefaultTarget()
			=> workspace.Library.Mine.FirstOrDefault(e => e.IsEditable
				&& string.Equals(e.Name, "My Characters", StringComparison.OrdinalIgnoreCase));
		public string TargetLabel => Target == null ? "My Characters (new)" : Target.Name;
		public void SetTarget(GameTypeEntry entry)
		{
			// Null is allowed and means no target: saving then picks the default type.
			if (entry != null && !entry.IsEditable) return;
			Target = entry;
			ListVersion++;
			Close();
		}

		public const long MaxModelFileBytes = 16L * 1024 * 1024;

		// --- Opening and closing ---------------------------------------------
		// One of the game's own fighters, opened for taking apart.
		public void OpenGameFighter(string id)
		{
			var from = Store.GameFighter(Target, id);
			if (from == null) return;
			// Editing is set only when the open type already holds its own version of this
			// fighter. Otherwise saving files it as a new change.
			var editing = Target == null || Store.Read(Target, id) == null
				? null
				: new CreatedCharacter { Type = Target, Id = id, Recipe = from.Clone() };
			Begin(from, editing, false);
		}

		public void Edit(CreatedCharacter character)
		{
			if (character == null) return;
			// Opening a character from another type switches the target to that type first, so
			// saving goes back where it came from. Folders are matched ignoring case.
			if (character.Type != null && (Target == null || !string.Equals(character.Type.Folder, Target.Folder, StringComparison.OrdinalIgnoreCase)))
				Target = character.Type;
			// The copy on disk wins over the one in the list. Either way the recipe is a fresh
			// one, so closing without saving leaves the stored one untouched.
			var from = Store.Read(character.Type, character.Id) ?? character.Recipe?.Clone();
			if (from == null) return;
			Begin(from, character, false);
		}

		public void StartNew(string baseId = null)
		{
			CharacterRecipe recipe;
			var game = Fighters.Get(baseId);
			if (game != null) recipe = CharacterRecipe.FromBase(Catalog, game, false);
			else
			{
				recipe = CharacterRecipe.New(Catalog);
				recipe.Name = CharacterRecipe.RandomName(Catalog, random);
				recipe.RandomizeLook(Catalog, random);
				recipe.WeaponChosen = false;
				recipe.AddPreset(Catalog, "sword_slash", "primary");
			}
			Begin(recipe, null, true);
		}

		void Begin(CharacterRecipe r, CreatedCharacter editing, bool dirty)
		{
			artByMode.Clear();
			ArtNotice = null;
			ArtNoticeIsProblem = false;
			numberProblems.Clear();
			Recipe = r;
			Editing = editing;
			Dirty = dirty;
			ListVersion++;
			Page = MovesPage;
			Button = "primary";
			Touch(false);
		}

		public void Close()
		{
			Recipe = null;
			Editing = null;
			Dirty = false;
			ListVersion++;
			numberProblems.Clear();
			Touch(false);
		}

		public void ShowPage(string page)
		{
			if (Page == page) return;
			Page = page;
			Touch(false);
		}

		public void SelectButton(string button)
		{
			if (Moves.Button(button) == null) return;
			Button = button;
			Page = MovesPage;
			Touch(false);
		}

		// --- The moves page --------------------------------------------------
		public Slot SlotOf(string button)
		{
			if (Recipe == null) return Slot.Empty;
			if (Recipe.MoveOn(button) != null) return Slot.New;
			if (Base?.MoveOn(button) == null) return Slot.Empty;
			return Recipe.RemovedButtons.Contains(button) ? Slot.Off : Slot.Original;
		}

		public MoveRecipe AddMove(string button, string presetId = null)
		{
			if (Recipe == null || Moves.Button(button) == null) return null;
			// Replacing the move on a button that already has one doesn't count against MaxMoves.
			// Only a move on an empty button does.
			if (Recipe.MoveOn(button) == null && Recipe.Moves.Count >= Moves.MaxMoves) return null;
			MoveRecipe move;
			if (presetId != null) move = Recipe.AddPreset(Catalog, presetId, button);
			else { move = MoveRecipe.Blank(Moves, button); Recipe.Moves.RemoveAll(m => m.Button == button); Recipe.Moves.Add(move); Recipe.RemovedButtons.Remove(button); }
			Button = button;
			Touch();
			return move;
		}

		public void RemoveMove(string button)
		{
			if (Recipe == null || Recipe.Moves.RemoveAll(m => m.Button == button) == 0) return;
			Touch();
		}

		public void TurnOff(string button, bool off)
		{
			if (Recipe == null || Base?.MoveOn(button) == null) return;
			// Turning on or off always drops the recipe's own move on that button, so the slot
			// shows the base's move, either switched on or switched off.
			Recipe.Moves.RemoveAll(m => m.Button == button);
			Recipe.RemovedButtons.Remove(button);
			if (off) Recipe.RemovedButtons.Add(button);
			Touch();
		}

		public void SetMoveButton(MoveRecipe move, string button)
		{
			if (Recipe == null || move == null || Moves.Button(button) == null || move.Button == button) return;
			var occupant = Recipe.MoveOn(button);
			// The move already on the target button takes the old button, so two moves never share
			// a button.
			if (occupant != null) occupant.Button = move.Button;
			// Swapping onto a turned-off button: the off mark moves to the button the move leaves,
			// but only when the base has a move there to turn off.
			if (Recipe.RemovedButtons.Remove(button) && Base?.MoveOn(move.Button) != null) Recipe.RemovedButtons.Add(move.Button);
			move.Button = button;
			Recipe.Normalize(Catalog);
			Button = button;
			Touch();
		}

		public void SetMoveName(MoveRecipe move, string name)
		{
			if (move == null) return;
			move.Name = CharacterRecipe.CleanText(name, 24);
			if (move.Name.Length == 0) move.Name = "Move";
			Touch();
		}

		public void SetMoveIcon(MoveRecipe move, string icon)
		{
			if (move == null || !Moves.Icons.Contains(icon)) return;
			move.Icon = icon;
			Touch();
		}

		public void SetMoveValue(MoveRecipe move, MoveField field, object value)
		{
			if (move == null || field == null) return;
			move.Values[field.Key] = field.Clean(value);
			Touch();
		}

		// --- Steps and hits --------------------------------------------------
		public StepRecipe AddStep(MoveRecipe move, string kind) => AddStep(move?.Steps, kind);

		public StepRecipe AddStep(List<StepRecipe> steps, string kind)
		{
			if (steps == null || Moves.Step(kind) == null || steps.Count >= Moves.MaxSteps) return null;
			var step = MoveRecipe.NewStep(Moves, kind);
			steps.Add(step);
			Touch();
			return step;
		}

		public void RemoveStep(MoveRecipe move, StepRecipe step) => RemoveStep(move?.Steps, step);

		public void RemoveStep(List<StepRecipe> steps, StepRecipe step)
		{
			if (steps == null || !steps.Remove(step)) return;
			Touch();
		}

		public void ShiftStep(MoveRecipe move, StepRecipe step, int delta) => ShiftStep(move?.Steps, step, delta);

		public void ShiftStep(List<StepRecipe> steps, StepRecipe step, int delta)
		{
			if (steps == null) return;
			var at = steps.IndexOf(step);
			var to = at + delta;
			if (at < 0 || to < 0 || to >= steps.Count) return;
			steps.RemoveAt(at);
			steps.Insert(to, step);
			Touch();
		}

		public void DuplicateStep(MoveRecipe move, StepRecipe step) => DuplicateStep(move?.Steps, step);

		public void DuplicateStep(List<StepRecipe> steps, StepRecipe step)
		{
			if (steps == null || step == null || steps.Count >= Moves.MaxSteps) return;
			var at = steps.IndexOf(step);
			if (at < 0) return;
			steps.Insert(at + 1, step.Clone());
			Touch();
		}

		// --- The finisher ----------------------------------------------------
		public PartRecipe AddComboSwing(MoveRecipe move)
		{
			// At most four swings in a combo.
			if (move == null || move.Combo.Count >= 4) return null;
			var swing = move.NewComboSwing(Moves);
			move.Combo.Add(swing);
			Touch();
			return swing;
		}

		public void RemoveComboSwing(MoveRecipe move, PartRecipe part)
		{
			if (move == null || !move.Combo.Remove(part)) return;
			Touch();
		}

		public PartRecipe SetFinisher(MoveRecipe move, bool on)
		{
			if (move == null) return null;
			if (on && move.Finisher == null) move.Finisher = MoveRecipe.NewFinisher(Moves);
			if (!on) move.Finisher = null;
			Touch();
			return move.Finisher;
		}

		// --- Values, hits, bars and the sheet --------------------------------
		public void SetPartValue(PartRecipe part, MoveField field, object value)
		{
			if (part == null || field == null) return;
			part.Values[field.Key] = field.Clean(value);
			Touch();
		}

		public BarRecipe AddBar()
		{
			if (Recipe == null || Recipe.Bars.Count >= Moves.MaxBars) return null;
			// Ids come from the count, so after a bar is removed a new bar can take an id a
			// remaining bar already has. Normalize runs next.
			var bar = new BarRecipe { Id = "b" + (Recipe.Bars.Count + 1), Name = Recipe.Bars.Count == 0 ? "Energy" : "Bar " + (Recipe.Bars.Count + 1) };
			var swatches = Catalog.SwatchesFor("accent");
			// Steps through the accent swatches five at a time from the fourth, so bars that sit
			// next to each other get colours apart. Example: with 12 swatches, bars 1, 2 and 3 get
			// swatches 3, 8 and 1.
			if (swatches.Count > 0) bar.Color = swatches[(3 + 5 * Recipe.Bars.Count) % swatches.Count].Id;
			Recipe.Bars.Add(bar);
			Recipe.Normalize(Catalog);
			Touch();
			return bar;
		}

		public void RemoveBar(BarRecipe bar)
		{
			if (Recipe == null || !Recipe.Bars.Remove(bar)) return;
			// Moves that drew on the removed bar are pointed at no bar at all, so none of them
			// keeps an id that no longer exists.
			foreach (var move in Recipe.Moves) if (move.Choice("bar", "") == bar.Id) move.Values["bar"] = "";
			Recipe.Normalize(Catalog);
			Touch();
		}

		public void SetBarName(BarRecipe bar, string name)
		{
			if (bar == null) return;
			bar.Name = CharacterRecipe.CleanText(name, 20);
			Touch();
		}

		public void SetBarValue(BarRecipe bar, MoveField field, object value)
		{
			if (bar == null || field == null) return;
			bar.Values[field.Key] = field.Clean(value);
			Touch();
		}

		public void SetBarColor(BarRecipe bar, string swatch)
		{
			if (bar == null || Catalog.SwatchOf("accent", swatch) == null) return;
			bar.Color = swatch;
			Touch();
		}

		public void SetBarIcon(BarRecipe bar, string icon)
		{
			if (bar == null || !Moves.Icons.Contains(icon)) return;
			bar.Icon = icon;
			Touch();
		}

		public void SetSheetFrame(int width, int height)
		{
			if (Recipe == null) return;
			Recipe.SheetFrameWidth = width;
			Recipe.SheetFrameHeight = height;
			Recipe.Normalize(Catalog);
			Touch();
		}

		public void SetSheetStunRow(int row)
		{
			if (Recipe == null) return;
			Recipe.SheetStunRow = row;
			Recipe.Normalize(Catalog);
			Touch();
		}

		// No row and no frames hands the pose back to the game's own place for it.
		public void SetPose(string pose, int row, int frames)
		{
			if (Recipe == null) return;
			// Both row and frames at or below zero count as "no pose", which removes the entry.
			// Any other pair is stored, and Normalize gets the final say on it.
			if (row <= 0 && frames <= 0) Recipe.Poses.Remove(pose);
			else Recipe.Poses[pose] = (row, frames);
			Recipe.Normalize(Catalog);
			Touch();
		}

		// What the page should let them poke at: their own sheet when they have one; the game's when they
		// answer to a character and the drawing comes with it.
		public int SheetRowCount => Recipe != null && CharacterFiles.OwnSheet(Recipe) ? Recipe.SheetRows : Base?.Rows ?? 0;
		public int SheetColumnCount => Recipe != null && CharacterFiles.OwnSheet(Recipe) ? Recipe.SheetColumns : Base?.Columns ?? 0;

		// --- Step values and hits --------------------------------------------
		public void SetStepValue(StepRecipe step, MoveField field, object value)
		{
			if (step == null || field == null) return;
			step.Values[field.Key] = field.Clean(value);
			Touch();
		}

		public HitRecipe AddHit(StepRecipe step, string kind)
		{
			// Hits are only added to a kind of step that takes hits.
			if (step == null || Moves.Effect(kind) == null || step.Hits.Count >= Moves.MaxHits || Moves.Step(step.Kind) is not { Hits: true }) return null;
			var hit = MoveRecipe.NewHit(Moves, kind);
			step.Hits.Add(hit);
			Touch();
			return hit;
		}

		public void RemoveHit(StepRecipe step, HitRecipe hit)
		{
			if (step == null || !step.Hits.Remove(hit)) return;
			Touch();
		}

		public void SetHitValue(HitRecipe hit, MoveField field, object value)
		{
			if (hit == null || field == null) return;
			hit.Values[field.Key] = field.Clean(value);
			Touch();
		}

		// --- The numbers page (stats) ----------------------------------------
		public void SetStat(Knob knob, double value)
		{
			if (Recipe == null) return;
			Recipe.Stats[knob.Key] = knob.Snap(value);
			Touch();
		}

		public double StatBase(Knob knob)
			=> Base?.Basic(knob.Key) is double tuned ? knob.FromTuning(tuned) : knob.Default;

		public bool StatChanged(Knob knob) => Recipe != null
			&& Math.Abs((Recipe.Stats.TryGetValue(knob.Key, out var at) ? at : knob.Default) - StatBase(knob)) > 1e-9;

		public void ResetStat(Knob knob)
		{
			if (Recipe == null) return;
			Recipe.Stats[knob.Key] = StatBase(knob);
			Touch();
		}

		// --- The All Numbers page --------------------------------------------
		// Everything the page lets them turn: the fighter's own tuning, less the stats page's knobs,
		// plus the numbers of its attacks.
		public sealed class NumberRow
		{
			public string Key = "";
			public string Group = "";
			public string Label = "";
			public string Unit = "";
			public double Game;
			public bool Shared;
		}

		// Notice on one box. The value stays in the recipe; only the editor's invariants are checked here.
		readonly Dictionary<string, string> numberProblems = new Dictionary<string, string>(StringComparer.Ordinal);
		public string NumberProblem(NumberRow row) => numberProblems.TryGetValue(row.Key, out var text) ? text : null;
		public int NumberProblemCount => numberProblems.Count;

		public List<NumberRow> NumberRows()
		{
			var rows = new List<NumberRow>();
			var game = Base;
			if (game == null) return rows;
			foreach (var leaf in TuningPatch.Leaves(game.Tuning))
			{
				var key = game.TuningSection + "." + leaf.Key;
				// Skipped so the same value can't be edited in two places.
				if (CharacterFiles.IsStatKey(Catalog, game, key)) continue;  // the stats page's own knobs
				var dot = leaf.Key.IndexOf('.');
				var group = dot > 0 ? leaf.Key.Substring(0, dot) : "";
				rows.Add(new NumberRow { Key = key, Group = GroupName(group), Label = Words(dot > 0 ? leaf.Key.Substring(dot + 1) : leaf.Key), Unit = UnitOf(key), Game = leaf.Value });
			}
			foreach (var section in game.ActorSections)
			{
				if (Fighters.Tuning[section] is not JObject sheet) continue;
				foreach (var leaf in TuningPatch.Leaves(sheet))
				{
					var key = section + "." + leaf.Key;
					// Shared: these sheets belong to the game's attack sections, so more than one
					// fighter can read them.
					rows.Add(new NumberRow { Key = key, Group = "Attack: " + Words(section), Label = Words(leaf.Key), Unit = UnitOf(key), Game = leaf.Value, Shared = true });
				}
			}
			return rows;
		}

		// The fighter's value in the unit the box speaks.
		public double NumberOf(NumberRow row)
			=> Recipe != null && Recipe.Numbers.TryGetValue(row.Key, out var at) ? at : row.Game;

		public bool NumberChanged(NumberRow row) => Recipe != null && Recipe.Numbers.ContainsKey(row.Key);

		// A typed number, kept only if the game's limits allow it; otherwise the reason why not.
		public string SetNumber(NumberRow row, string text)
		{
			if (Recipe == null || row == null) return null;
			// A bad entry is recorded against its box and also returned. The recipe keeps its last
			// good value.
			if (!double.TryParse((text ?? "").Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var typed)) return numberProblems[row.Key] = "not a number";
			var why = TuningPatch.NumberProblem(row.Key, typed, Fighters.Limits);
			if (why != null) return numberProblems[row.Key] = why;
			numberProblems.Remove(row.Key);
			// A typed value equal to the game's own, within 1e-9, is stored as no change at all,
			// so NumberChanged stays false and nothing is written over the game.
			if (Math.Abs(typed - row.Game) <= 1e-9) Recipe.Numbers.Remove(row.Key);
			else Recipe.Numbers[row.Key] = typed;
			Touch();
			return null;
		}

		public void ResetNumber(NumberRow row)
		{
			if (Recipe == null || row == null) return;
			numberProblems.Remove(row.Key);
			Recipe.Numbers.Remove(row.Key);
			Touch();
		}

		public void ResetNumbers()
		{
			if (Recipe == null) return;
			numberProblems.Clear();
			Recipe.Numbers.Clear();
			Touch();
		}

		static string GroupName(string group) => group switch
		{
			"basic" => "Basics", "advanced" => "Advanced", "cooldown" => "Cooldowns",
			"amc" => "Frame times", "rsm" => "Walk speed while", "ultimate" => "Ultimate",
			"attack_speed" => "Attack speed", "" => "Other", _ => Words(group),
		};
		// "special_1" and "guard_lag" as people say them.
		public static string Words(string key)
		{
			var sb = new System.Text.StringBuilder();
			var last = ' ';
			foreach (var raw in key ?? "")
			{
				char c = raw == '_' ? ' ' : raw;
				if (c == '.') { sb.Append(": "); last = ' '; continue; }
				// A space goes between a letter and a digit, so "special_1" and "special1" both
				// read "Special 1". A dot becomes ": ", so "amc.guard_lag" reads "Amc: guard lag".
				if (char.IsDigit(c) && char.IsLetter(last)) sb.Append(' ');
				sb.Append(c);
				last = c;
			}
			var text = sb.ToString().Trim();
			return text.Length == 0 ? text : char.ToUpperInvariant(text[0]) + text.Substring(1);
		}
		public static string UnitOf(string key) => TuningEdit.UnitOf(key);

		// --- The text page ---------------------------------------------------
		public void SetName(string name) { if (Recipe != null) { Recipe.Name = CharacterRecipe.CleanText(name, 24); Touch(); } }
		public void SetTagline(string text) { if (Recipe != null) { Recipe.Tagline = CharacterRecipe.CleanText(text, 60); Touch(); } }
		public void SetDescription(string text) { if (Recipe != null) { Recipe.Description = CharacterRecipe.CleanText(text, 400); Touch(); } }
		public void RandomName() { if (Recipe != null) { Recipe.Name = CharacterRecipe.RandomName(Catalog, random); Touch(); } }
		public string AutoDescription => Recipe == null ? "" : CharacterFiles.AutoDescription(Catalog, Recipe);

		// --- The look page ---------------------------------------------------
		public void RandomLook()
		{
			if (Recipe == null) return;
			Recipe.RandomizeLook(Catalog, random);
			Touch();
		}

		public void StepLook(string group, int step)
		{
			var options = Catalog.Look(group);
			if (Recipe == null || options == null || options.Options.Count == 0) return;
			var at = options.IndexOf(Recipe.Look.TryGetValue(group, out var chosen) ? chosen : null);
			// Wraps both ways, so a negative step never gives a negative index. Example: 5
			// options, at 0, step -1 gives ((-1 % 5) + 5) % 5 = 4. When the current choice isn't
			// found, IndexOf is taken to give -1, so step +1 lands on the first option.
			Recipe.Look[group] = options.Options[((at + step) % options.Options.Count + options.Options.Count) % options.Options.Count].Id;
			if (group == "weapon") Recipe.WeaponChosen = true;
			Touch();
		}

		public void SetColor(string channel, string swatch) { if (Recipe != null) { Recipe.Look[channel] = swatch; Touch(); } }

		public string ArtFolder
		{
			get
			{
				var folder = Path.Combine(workspace.Library.Root, "Art");
				try { Directory.CreateDirectory(folder); } catch (Exception e) { Debug.LogWarning("[Creator] " + e.Message); }
				return folder;
			}
		}

		// One thought on the character-art panel, in whichever colour fits it.
		public string ArtNotice { get; private set; }
		public bool ArtNoticeIsProblem { get; private set; }

		// The PNGs in the Art folder, newest first (at most 42): what the panel shows as thumbnails.
		public List<string> ArtFiles()
		{
			try
			{
				return new DirectoryInfo(ArtFolder).GetFiles("*.png")
					.OrderByDescending(f => f.LastWriteTimeUtc).Take(42).Select(f => f.FullName).ToList();
			}
			catch (Exception) { return new List<string>(); }
		}

		// A preview of a file, cached until the file changes; null when it won't decode.
		public Png.Image Thumbnail(string file)
		{
			DateTime stamp;
			try { stamp = File.GetLastWriteTimeUtc(file); } catch (Exception) { return null; }
			// The stamp check means a file written since it was last read is read again. Files
			// that fail to decode are cached as null as well, until they change.
			if (thumbs.TryGetValue(file, out var cached) && cached.stamp == stamp) return cached.image;
			Png.Image result;
			try
			{
				var image = CharacterArt.Read(File.ReadAllBytes(file), out _);
				var thumb = image == null ? null : CharacterArt.Thumbnail(image, 96);
				thumbs[file] = (stamp, thumb);
				result = thumb;
			}
			catch (Exception) { result = null; }
			return result;
		}

		// Uses a picture from disk and makes it the fighter's: either a picture to draw on, or a sprite
		// sheet laid out to the game's own frame grid.
		// False, with the reason, when the file can't be used.
		public bool Import(string file)
		{
			if (Recipe == null || string.IsNullOrEmpty(file)) return false;
			byte[] bytes;
			try { bytes = File.ReadAllBytes(file); } catch (Exception e) { return Notice("That file can't be opened: " + e.Message, true); }
			var image = CharacterArt.Read(bytes, out var why);
			if (image == null) return Notice(why, true);
			var name = Path.GetFileName(file);
			try
			{
				var folder = ArtFolder;
				// A picture that already lives in the Art folder is used where it is. A file of
				// the same name that is already there is never overwritten.
				if (!string.Equals(Path.GetDirectoryName(Path.GetFullPath(file)), Path.GetFullPath(folder), StringComparison.OrdinalIgnoreCase))
				{
					var dest = Path.Combine(folder, name);
					if (!File.Exists(dest)) File.Copy(file, dest);
				}
			}
			catch (Exception e) { Debug.LogWarning("[Creator] Couldn't copy the picture into the Art folder: " + e.Message); }

			// A sheet keeps being a sheet, so laying it out and aiming the pose arrows still work.
			var mode = Recipe.Art == "sheet" ? "sheet" : CharacterArt.ModeFor(Catalog, image);
			if (mode == "sheet")
			{
				var mistake = CharacterArt.SheetProblem(Catalog, image);
				if (mistake != null) return Notice(mistake, true);
			}
			if (mode == "picture" && Math.Max(image.Width, image.Height) > 1024)
				return Notice($"That picture is {image.Width} x {image.Height}: make it at most {1024} x {1024} (in Paint: Resize), or switch to My own sprite sheet if it is one.", true);

			Recipe.ArtImage = image;
			Recipe.ArtFile = name;
			Recipe.Art = mode;
			if (mode == "picture") Recipe.ArtKeepBackground = false;
			if (mode == "sheet")
			{
				var guess = CharacterArt.GuessFrame(Catalog, image);
				Recipe.SheetFrameWidth = guess.Width;
				Recipe.SheetFrameHeight = guess.Height;
				// A sheet of the standard size gets the standard stun row.
				if (image.Width == Catalog.SheetWidth && image.Height == Catalog.SheetHeight) Recipe.SheetStunRow = Catalog.StunRow + 1;
				Recipe.Normalize(Catalog);
			}
			Notice(mode == "sheet"
				? $"Using {name} as the sprite sheet: {Recipe.SheetColumns} frames across, {Recipe.SheetRows} rows of {Recipe.SheetFrameWidth} x {Recipe.SheetFrameHeight} (change the frame size below if that's wrong)."
				: $"Using {name} ({image.Width} x {image.Height}).{(CharacterArt.HasBackground(image) ? " Its plain background is taken away." : "")}", false);
			Touch();
			return true;
		}

		bool Notice(string text, bool problem) { ArtNotice = text; ArtNoticeIsProblem = problem; Touch(false); return !problem; }

		public void SetArtMode(string mode)
		{
			if (Recipe == null || Recipe.Art == mode) return;
			// The picture chosen for one way of using it, and what was drawn with it, stay with the fighter:
			// asking to use it the other way does not throw it away.
			if (Recipe.ArtImage != null && Recipe.Art != "builtin") artByMode[Recipe.Art] = (Recipe.ArtImage, Recipe.ArtFile);
			Recipe.Art = mode;
			ArtNotice = null;
			ArtNoticeIsProblem = false;
			if (mode != "builtin")
			{
				var has = artByMode.TryGetValue(mode, out var kept);
				Recipe.ArtImage = has ? kept.image : null;
				Recipe.ArtFile = has ? kept.file : "";
			}
			Touch();
		}

		public void StepFacing(int step)
		{
			if (Recipe == null) return;
			var facings = CharacterArt.Facings;
			var at = Math.Max(0, facings.ToList().IndexOf(Recipe.ArtFacing));
			// Same wrap as StepLook. An unknown facing counts as the first one, through the
			// Math.Max.
			Recipe.ArtFacing = facings[((at + step) % facings.Count + facings.Count) % facings.Count];
			Touch();
		}

		public void SetArtSize(double percent)
		{
			if (Recipe == null) return;
			Recipe.ArtSize = percent;
			Recipe.Normalize(Catalog);
			Touch();
		}

		public void SetKeepBackground(bool keep)
		{
			if (Recipe == null || Recipe.ArtKeepBackground == keep) return;
			Recipe.ArtKeepBackground = keep;
			Touch();
		}

		// --- The 3D model ----------------------------------------------------
		public string ModelNotice { get; private set; }
		public bool ModelNoticeIsProblem { get; private set; }

		public void SetModelMode(string mode)
		{
			if (Recipe == null || mode != "auto" && mode != "file" || Recipe.Model3D == mode) return;
			Recipe.Model3D = mode;
			ModelNotice = null;
			Touch();
		}

		public void BrowseModel()
		{
			if (Recipe == null || FilePicker.IsOpen) return;
			FilePicker.PickFile("Pick a 3D model of your fighter (.obj, or a model .json)", ArtFolder,
				"3D models (*.obj, *.json)\0*.obj;*.json\0All files (*.*)\0*.*\0\0", "obj",
				path => { if (path != null) ImportModel(path); });
		}

		// Uses a 3D model off the disk: Wavefront OBJ (the coordinates of the faces, the colours from
		// the .mtl next to it), a .json already in the game's format, or a pose set for the model in use.
		public bool ImportModel(string file)
		{
			if (Recipe == null || string.IsNullOrEmpty(file)) return false;
			var name = Path.GetFileName(file);
			string text;
			try
			{
				// Checked before reading: a fighter's model is kilobytes, and reading a runaway export
				// into the game is its own small freeze.
				if (new FileInfo(file).Length > MaxModelFileBytes)
					return ModelSays($"{name} is over {MaxModelFileBytes / (1024 * 1024)} MB: too detailed for a fighter. Simplify it (Blender: Decimate) and pick it again.", true);
				text = File.ReadAllText(file);
			}
			catch (Exception e) { return ModelSays("That file can't be opened: " + e.Message, true); }
			if (Path.GetExtension(file).Equals(".obj", StringComparison.OrdinalIgnoreCase))
			{
				string materials = null;
				// What the OBJ asks for (mtllib), not the .mtl that happens to sit beside it.
				try
				{
					// Only the first mtllib line counts. The .mtl with the same name as the OBJ is
					// used when the file it names isn't there.
					var asked = text.Split('\n').Select(l => l.Trim()).FirstOrDefault(l => l.StartsWith("mtllib ", StringComparison.Ordinal))?.Substring(7).Trim();
					var folder = Path.GetDirectoryName(file) ?? "";
					var mtl = asked != null && File.Exists(Path.Combine(folder, asked)) ? Path.Combine(folder, asked) : Path.ChangeExtension(file, ".mtl");
					if (File.Exists(mtl)) materials = File.ReadAllText(mtl);
				}
				catch (Exception) { }
				// A freshly brought-in OBJ starts unturned and Y-up. TurnModel and FlipModelUp
				// then import it again from this text.
				lastObj = (text, materials, name); objTurns = 0; objZUp = false;
				return ImportObj(materials == null ? " (no .mtl beside it: one grey colour)" : "");
			}

			var converted = ModelImport.FromModelJson(text, out var why);
			if (converted is not null)
			{
				// A model brings the matching pose set too when it lies beside it (the model's name
				// with .poses.json).
				JObject loaded = null;
				var poses = Path.Combine(Path.GetDirectoryName(file) ?? "", Path.GetFileNameWithoutExtension(file) + ".poses.json");
				try { if (File.Exists(poses)) loaded = ModelImport.PosesFromJson(File.ReadAllText(poses), out _); }
				catch (Exception) { }
				return UseModel(converted, loaded, name, loaded != null ? " with its poses" : "");
			}
			var alone = ModelImport.PosesFromJson(text, out var poseWhy);       // a pose set picked on its own
			if (alone != null)
			{
				if (!Recipe.UsesOwnModel) return ModelSays(name + " is poses: pick the model first, then its poses.", true);
				Recipe.PosesJson = alone.ToString(Newtonsoft.Json.Formatting.None);
				Touch();
				return ModelSays("Using " + name + " as the model's poses.", false);
			}
			return ModelSays(name + ": " + why, true);
		}

		// The OBJ last brought in, kept so it can be turned or stood up again.
		(string obj, string materials, string name)? lastObj;
		int objTurns;
		bool objZUp;
		// Only the model OBJ last brought in can be turned: a fighter's model does not have an OBJ any more.
		public bool CanTurnModel => lastObj != null && Recipe != null && Recipe.UsesOwnModel && Recipe.ModelFileName == lastObj.Value.name;

		// The fighter came faced the wrong way: turn it a quarter at a time until the face looks out.
		public void TurnModel()
		{
			if (!CanTurnModel) return;
			// Four quarter turns bring it back to where it started.
			objTurns = (objTurns + 1) % 4;
			ImportObj($" turned {objTurns * 90}°");
		}

		// The fighter came lying down: switch between reading it as Z-up and not.
		public void FlipModelUp()
		{
			if (!CanTurnModel) return;
			objZUp = !objZUp;
			ImportObj(objZUp ? " stood up (it was made Z-up)" : "");
		}

		bool ImportObj(string note)
		{
			var (obj, materials, name) = lastObj.Value;
			var model = ModelImport.FromObj(obj, materials, out var why, objTurns, objZUp);
			return model != null ? UseModel(model, null, name, note) : ModelSays(name + ": " + why, true);
		}

		bool UseModel(JObject model, JObject poses, string name, string note)
		{
			Recipe.ModelJson = model.ToString(Newtonsoft.Json.Formatting.None);
			// A model brought in without poses clears any poses left over from the last model.
			Recipe.PosesJson = poses?.ToString(Newtonsoft.Json.Formatting.None);
			Recipe.ModelFileName = name;
			Recipe.Model3D = "file";
			Touch();
			return ModelSays("Using " + name + note + ".", false);
		}

		bool ModelSays(string text, bool problem) { ModelNotice = text; ModelNoticeIsProblem = problem; Touch(false); return !problem; }

		public void Browse()
		{
			if (Recipe == null || FilePicker.IsOpen) return;
			// The native Windows dialog: for a game full of little pictures, browsing a folder inside the game is a pain.
			FilePicker.PickPng("Pick a picture of your fighter (PNG)", ArtFolder,
				path => { if (path != null) Import(path); });
		}

		// Opens the folder in the file manager, so the pixels can be drawn.
		public void OpenArtFolder() => workspace.OpenFolder(new GameTypeEntry { Folder = ArtFolder });

		// Writes the fighter's sprite sheet into the Art folder as a blank to paint over.
		// Returns the file, or null with the reason on the panel.
		public string WriteTemplate(bool openFolder = true)
		{
			if (Recipe == null || Recipe.HasBase) return null;
			var folder = ArtFolder;
			// Characters that a file name can't hold are dropped from the name, not replaced.
			var stem = string.IsNullOrEmpty(Recipe.Name) ? "My fighter" : string.Concat(Recipe.Name.Split(Path.GetInvalidFileNameChars()));
			var path = Path.Combine(folder, stem + " sheet template.png");
			try
			{
				// Every part at the game's own size and place, on the game's grid.
				var sheet = CharacterArt.SheetOf(Catalog, Recipe, Part);
				File.WriteAllBytes(path, CyleMex.Scripting.PngEncoder.Encode(Catalog.SheetWidth, Catalog.SheetHeight, sheet));
				// The guide sheet shows the grid (StreamingAssets/Creator/sheet_guide.png).
				// A missing guide is not a problem: the template is the useful part.
				var guide = Path.Combine(root, "sheet_guide.png");
				if (File.Exists(guide)) File.Copy(guide, Path.Combine(folder, "sheet guide (rows and frames).png"), true);
			}
			catch (Exception e) { Notice("The template couldn't be written: " + e.Message, true); return null; }
			Notice("\"" + Path.GetFileName(path) + "\" is in your Art folder" + (openFolder ? " (it opens now)" : "") + ". Paint over it, save it, then pick it below.", false);
			if (openFolder) OpenArtFolder();
			return path;
		}

		// --- Saving and deleting ---------------------------------------------
		// The problem with the drawing itself, on top of the shared rules: a picture made for a sheet of a
		// different frame size won't line up. Cached, so the panel and the save button can all ask
		// without re-reading the pixels every frame.
		(object image, string art, int width, int height, int stunRow, string model, string why) artProblemSeen;

		string ArtProblem()
		{
			var r = Recipe;
			// Cached by reference, not by content: a new image, a different art mode, frame size
			// or stun row, or a new model string makes Store.ArtProblem run again. Editing the
			// pixels of the same image in place would keep the old answer.
			if (artProblemSeen.image != null == (r.ArtImage != null) && artProblemSeen.image == r.ArtImage
				&& artProblemSeen.art == r.Art && artProblemSeen.width == r.SheetFrameWidth
				&& artProblemSeen.height == r.SheetFrameHeight && artProblemSeen.stunRow == r.SheetStunRow
				&& ReferenceEquals(artProblemSeen.model, r.ModelJson))
				return artProblemSeen.why;
			var why = Store.ArtProblem(r);
			artProblemSeen = (r.ArtImage, r.Art, r.SheetFrameWidth, r.SheetFrameHeight, r.SheetStunRow, r.ModelJson, why);
			return why;
		}

		// Why the fighter can't be saved yet, as one sentence anyone can act on, or null when it can.
		// The ordinary problems (a taken name, a bad picture) are named before the unusual ones.
		public string WhyNotSave()
		{
			if (Problem != null) return "The Fighter Editor's files are missing: " + Problem;
			if (Recipe == null) return "Open a fighter first.";
			var name = CharacterRecipe.CleanText(Recipe.Name, 24);
			if (name.Length == 0) return "Give your fighter a name first (on the Name page).";
			// The game keeps this name for itself, whatever the letter case.
			if (string.Equals(name, "Spectator", StringComparison.OrdinalIgnoreCase))
				return "That name is taken by the game. Pick another one.";
			if (badWords.Contains(name) || badWords.Contains(Recipe.Tagline ?? "")
				|| badWords.Contains(Recipe.Description ?? "") || Recipe.Moves.Any(m => badWords.Contains(m.Name ?? "")))
				return "Please pick friendlier words: a name, the tagline or the description has a word the game doesn't allow.";
			if (Target != null && !Target.IsEditable)
				return $"\"{Target.Name}\" can't be changed (duplicate it in Game Types first).";
			if (Recipe.Art == "picture" && Recipe.ArtImage == null)
				return "Pick your picture first (on the Look page), or switch back to the built-in look.";
			if (Recipe.Art == "sheet" && Recipe.ArtImage == null)
				return "Pick your sprite sheet first (on the Look page), or switch back to the built-in look.";
			var artProblem = ArtProblem();
			if (artProblem != null) return artProblem;
			if (Recipe.Model3D == "file" && string.IsNullOrEmpty(Recipe.ModelJson))
				return "Pick your 3D model first (on the Look page), or switch the 3D model back to Made from the look.";
			if (numberProblems.Count > 0)
			{
				var first = numberProblems.First();
				return $"{numberProblems.Count} number{(numberProblems.Count == 1 ? " isn't" : "s aren't")} allowed (All Numbers page): {Words(first.Key)}: {first.Value}";
			}
			return null;
		}

		// Saves into the open target, or the player's default type when there is none. Returns where it
		// went, for the page to show.
		public (GameTypeEntry type, string id) Save()
		{
			var why = WhyNotSave();
			// The page is expected to ask WhyNotSave first. Calling Save anyway throws with the
			// same sentence.
			if (why != null) throw new InvalidOperationException(why);
			// With no target open, the player's default type is used, found through the author.
			var target = Target ?? Store.DefaultType(author());
			var id = Store.Save(target, Recipe);
			workspace.Refresh();
			// Matched by folder, ignoring case, so it is right on Windows and on macOS too.
			var fresh = workspace.Library.Mine.FirstOrDefault(e => string.Equals(e.Folder, target.Folder, StringComparison.OrdinalIgnoreCase)) ?? target;
			workspace.Select(fresh);   // the fighter list shows the same type the editor filed it under
			Target = fresh;
			Editing = new CreatedCharacter { Type = fresh, Id = id, Recipe = Recipe.Clone() };
			Dirty = false;
			ListVersion++;
			Touch(false);
			return (fresh, id);
		}

		public void Delete(CreatedCharacter character)
		{
			if (character == null) return;
			Store.Delete(character.Type, character.Id);
			workspace.Refresh();
			ListVersion++;
			// Matches on id, and on folder compared with exact case. Two types with no folder
			// count as the same one.
			var open = Editing != null && Editing.Id == character.Id && Editing.Type?.Folder == character.Type?.Folder;
			// Deleting one of the game's own fighters sends it back to the game's: there is nothing of theirs there any more.
			if (open && character.IsGameFighter) OpenGameFighter(character.Id);
			else if (open) Close(); else Touch(false);
		}

		// --- The Script page -------------------------------------------------
		public bool HandWrittenScript => Recipe?.CustomScript != null;
		string ScriptId => Recipe == null ? ""
			: Recipe.ReplacesBase ? Recipe.BaseClass : CharacterFiles.IsCreatorId(Recipe.Id) ? Recipe.Id : CharacterFiles.NewId(Recipe.Name, _ => false);

		// What a fighter without its own script runs: the Editor's script, fresh from the recipe.
		public string ScriptText => Recipe == null ? "" : CharacterFiles.ScriptOf(Catalog, Recipe, ScriptId);
		public string ScriptCheck { get; private set; }

		public void WriteScriptMyself()
		{
			if (Recipe == null || Recipe.CustomScript != null) return;
			Recipe.CustomScript = CharacterFiles.ClassLua(Catalog, Recipe, ScriptId);
			ScriptCheck = null;
			Touch();
		}

		public void SetScript(string text)
		{
			if (Recipe == null || Recipe.CustomScript == null) return;
			text = (text ?? "").Replace("\r\n", "\n");
			// Saved on every edit, so the recipe is bounded the same way as the package it becomes.
			if (text.Length > 120000)
				text = text.Substring(0, 120000);
			if (text == Recipe.CustomScript) return;
			Recipe.CustomScript = text;
			ScriptCheck = null;
			Touch();
		}

		public void UseEditorsScript()
		{
			if (Recipe == null || Recipe.CustomScript == null) return;
			Recipe.CustomScript = null;
			ScriptCheck = null;
			Touch();
		}

		// The same, for the script the fighter is based on: copied only when asked, so nothing but what
		// the author changed ever ships as theirs.
		public bool RunsGameScript => Recipe != null && Recipe.HasBase && Fighters.Get(Recipe.BaseClass) != null;
		public string BaseName => Recipe == null ? "" : Fighters.Get(Recipe.BaseClass)?.Name ?? Recipe.BaseClass;
		public bool OwnBaseScript => Recipe?.BaseScript != null;
		public string BaseScriptText => Recipe == null ? "" : Recipe.BaseScript ?? Store.GameScript(Recipe.BaseClass) ?? "";

		public void CopyBaseScript()
		{
			if (!RunsGameScript || Recipe.BaseScript != null) return;
			var id = ScriptId;
			Recipe.BaseScript = CharacterFiles.BaseScriptCopy(Recipe.BaseClass, BaseName, id, Recipe.Name, Store.GameScript(Recipe.BaseClass));
			Recipe.BaseScriptId = id;
			ScriptCheck = null;
			Touch();
		}

		public void SetBaseScript(string text)
		{
			if (Recipe == null || Recipe.BaseScript == null) return;
			text = (text ?? "").Replace("\r\n", "\n");
			if (text.Length > 120000)
				text = text.Substring(0, 120000);
			if (text == Recipe.BaseScript) return;
			Recipe.BaseScript = text;
			ScriptCheck = null;
			Touch();
		}

		public void UseGameBaseScript()
		{
			if (Recipe == null || Recipe.BaseScript == null) return;
			// The id goes along with the copy, so a later copy takes the current ScriptId.
			Recipe.BaseScript = Recipe.BaseScriptId = null;
			ScriptCheck = null;
			Touch();
		}

		// Whether either script compiles: notices only.
		public bool CheckScript()
		{
			if (Recipe == null) return false;
			var inBase = Recipe.BaseScript != null ? ScriptProblem(Recipe.BaseScript, CharacterFiles.BaseScriptPath(ScriptId)) : null;
			// The fighter's own script is only checked once the base script passes, so at most one
			// problem shows at a time. An empty string means both passed.
			var inOwn = inBase != null ? null : ScriptProblem(ScriptText, CharacterFiles.ScriptPath(ScriptId));
			ScriptCheck = inBase != null ? $"The {BaseName} script: {inBase}" : inOwn ?? "";
			Touch(false);
			return inBase == null && inOwn == null;
		}

		// The limits of a script as a fighter's own.
		static string ScriptProblem(string text, string path)
		{
			// Compiled, never run.
			var check = LuaHost.CompileCheck(text, path);
			if (check != null) return check;
			// Too long a line is what the player would see the saving refused after, so it is checked here.
			foreach (var raw in text.Split('\n'))
				if (raw.Length > CyleMex.Scripting.PackageLimits.Protocol.MaxLuaLineChars)
					return $"a line is {raw.Length} characters long: at most {CyleMex.Scripting.PackageLimits.Protocol.MaxLuaLineChars}";
			return null;
		}

		// --- Composing -------------------------------------------------------
		public byte[] Compose(CharacterRecipe r) => r.HasBase ? null : CharacterArt.SheetOf(Catalog, r, Part);

		// What to paint to preview a fighter: the sheet, the size of its frames, and the grid it lays out
		// (based on a character, the sheet comes from theirs and the frame from the game; a hand-made one
		// keeps its own grid).
		public (Png.Image sheet, int frameWidth, int frameHeight, int columns, int rows)? PreviewSheet(CharacterRecipe r)
		{
			if (r == null) return null;
			if (CharacterFiles.OwnSheet(r)) return (r.ArtImage, r.SheetFrameWidth, r.SheetFrameHeight, r.SheetColumns, r.SheetRows);
			if (!r.HasBase) return (new Png.Image { Width = Catalog.SheetWidth, Height = Catalog.SheetHeight, Rgba = CharacterArt.SheetOf(Catalog, r, Part) }, Catalog.FrameWidth, Catalog.FrameHeight, Catalog.Columns, Catalog.Rows);
			var game = Fighters.Get(r.BaseClass);
			var based = CharacterArt.BasedSheet(Catalog, r, game);
			if (based.HasValue)
			{
				var (width, height, rgba) = based.Value;
				return (new Png.Image { Width = width, Height = height, Rgba = rgba }, Catalog.FrameWidth, Catalog.FrameHeight, game.Columns, game.Rows);
			}
			return null;
		}

		public (int width, int height, byte[] rgba)? ComposeBased(CharacterRecipe r)
			=> CharacterArt.BasedSheet(Catalog, r, Fighters.Get(r.BaseClass));

		// One frame of the fighter's sheet, for the picker: the portrait and the idle thumbnail.
		public byte[] ComposeFrame(CharacterRecipe r, int col, int row)
		{
			if (CharacterFiles.OwnSheet(r))
			{
				var w = Math.Min(r.SheetFrameWidth, r.ArtImage.Width);
				var h = Math.Min(r.SheetFrameHeight, r.ArtImage.Height);
				var frame = new byte[w * h * 4];
				for (var y = 0; y < h; y++)
					Buffer.BlockCopy(r.ArtImage.Rgba, ((row * h + y) * r.ArtImage.Width + col * w) * 4, frame, y * w * 4, w * 4);
				return frame;
			}
			if (r.HasBase) return null;   // a game fighter's frame is the game's own, drawn by the game
			if (!r.UsesOwnArt) return SpriteComposer.ComposeFrame(Catalog, r, Part, col, row);
			var sheet = Compose(r);
			var w0 = Catalog.FrameWidth;
			var h0 = Catalog.FrameHeight;
			var frame0 = new byte[w0 * h0 * 4];
			// Same copy on the composed sheet, always at the catalog's frame size and sheet width.
			for (var y = 0; y < h0; y++) Buffer.BlockCopy(sheet, ((row * h0 + y) * Catalog.SheetWidth + col * w0) * 4, frame0, y * w0 * 4, w0 * 4);
			return frame0;
		}

		// The model the client would draw for this fighter, plus the poses it would play with.
		public JObject PreviewModel(CharacterRecipe r, out JObject poses)
		{
			poses = null;
			if (r == null) return null;
			var id = string.IsNullOrEmpty(r.Id) ? "my_preview" : r.Id;
			if (r.UsesOwnModel)
			{
				// Its own model and its own poses, as they were brought in.
				try { poses = string.IsNullOrEmpty(r.PosesJson) ? null : JObject.Parse(r.PosesJson); return JObject.Parse(r.ModelJson); }
				catch (Exception) { return null; }
			}
			if (r.UsesOwnArt) return CharacterArt.Model(id, CharacterArt.IdlePicture(Catalog, r));
			if (r.HasBase) return null;   // a character's model is the game's own, drawn by the game
			var made = CharacterModel.Join(Catalog, r, id, Fragment);
			poses = made == null ? null : CharacterModel.Poses(r, id, Fragment);
			return made;
		}

		Png.Image Part(string name)
		{
			if (parts.TryGetValue(name, out var image)) return image;
			image = null;
			var path = Path.Combine(root, "Parts", name.Replace('/', Path.DirectorySeparatorChar) + ".png");
			try
			{
				if (File.Exists(path))
				{
					// The parts were drawn at twice the sheet's size, so every frame is sharp after the
					// sheet is shrunk to its game size.
					image = Png.Decode(File.ReadAllBytes(path), Catalog.SheetWidth * 2, Catalog.SheetHeight * 2, out var why);
					if (image == null) Debug.LogWarning("[Creator] " + path + ": " + why);
				}
				else Debug.LogWarning("[Creator] Missing part " + path);
			}
			catch (Exception e) { Debug.LogWarning("[Creator] " + path + ": " + e.Message); }
			// A missing or broken part is cached as null, so it is reported once and never read
			// again.
			parts[name] = image;
			return image;
		}

		static string GamePoses(string id)
		{
			// Our own View3D files only: an id that could reach outside the folder names nothing.
			if (string.IsNullOrEmpty(id) || id.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || id.Contains("..")) return null;
			var path = Path.Combine(Application.streamingAssetsPath, "View3D", "Fighters", id + ".poses.json");
			try { return File.Exists(path) ? File.ReadAllText(path) : null; }
			catch (Exception) { return null; }
		}

		JObject Fragment(string name)
		{
			if (fragments.TryGetValue(name, out var fragment)) return fragment;
			fragment = null;
			var path = Path.Combine(root, "Models", name.Replace('/', Path.DirectorySeparatorChar) + ".json");
			try { if (File.Exists(path)) fragment = JObject.Parse(File.ReadAllText(path)); }
			catch (Exception e) { Debug.LogWarning("[Creator] " + path + ": " + e.Message); }
			// Same as Part: null is cached too.
			fragments[name] = fragment;
			return fragment;
		}

		string ReadText(string name)
		{
			var path = Path.Combine(root, name);
			try { return File.Exists(path) ? File.ReadAllText(path) : null; }
			catch (Exception) { return null; }
		}
	}
}
