using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GameCommons;
using GameCommons.Unity;
using MoonSharp.Interpreter;
using CyleMex.Scripting;
using CyleMex.Scripting.Creator;
using CyleMex.Model;
using CyleMex.Presentation;
using CyleMex.Server;
using UnityEngine;
using UnityEngine.UI;

namespace CyleMex.Game
{
	public sealed partial class AutoPilot : MonoBehaviour
	{
		#region Debug menu

		IEnumerator DebugMenuTest(GameRoot root)
		{
			IDebugMenu debug = root;
			World world = root.Session.World;

			// Give the match something to show: a bot and two dummies for the practice.
			LocalBrain = root.Content.Bots.Create(BotSkill.Hard, 7);
			root.Run(DebugCommand.HitboxView);
			Check(
				debug.Options.Has(DebugLayers.Hitboxes) && debug.Options.Has(DebugLayers.CollisionGrid) && debug.Options.Has(DebugLayers.HitChecks),
				"H shows the original's hitbox view: hitboxes, collision grid and hit checks");
			// Cells and MoveData are switched on by hand because the hitbox toggle does not cover
			// them; they are switched off again at the end of the test.
			debug.Options.Set(DebugLayers.Cells, true);
			debug.Options.Set(DebugLayers.MoveData, true);

			root.Run(DebugCommand.OpenMenu);
			yield return Ticks(30);
			Check(root.OpenMenuId == "debug" && !root.Menus.BlocksGameInput, "F1 opens the debug menu over a playable game");
			yield return Shot("02_debug_menu");

			root.Run(DebugCommand.Pause);
			// The tick is read after pausing, so any tick that advances during the 20 frames means
			// the pause did not hold the clock.
			int tick = root.Session.Sim.Tick;
			yield return Frames(20);
			Check(debug.Paused && root.Session.Sim.Tick == tick, "pausing stops the practice clock");

			// Two dummies, placed inside the local fighter so the step shows her hit checks too.
			var players = root.Session.Match.Players;
			root.Run(DebugCommand.AddDummy);
			root.Run(DebugCommand.AddDummy);
			// Both dummies are placed on the local fighter's position so their hitboxes overlap
			// hers and the stepped tick records collision pairs for the overlay.
			players[players.Count - 1].Fighter.Position = players[players.Count - 2].Fighter.Position = root.Session.LocalFighter.Position;

			root.Run(DebugCommand.Step);
			yield return Frames(2);
			// Step must advance exactly one tick from the paused value and stay paused; the
			// message shows the real difference when it fails.
			Check(debug.Paused && root.Session.Sim.Tick == tick + 1, string.Format("Step runs one tick ({0})", root.Session.Sim.Tick - tick));

			// The overlays draw what the engine actually did on that tick.
			int pairs = world.CollisionChecks?.Count ?? 0;
			var cells = new List<BroadphaseCell>();
			world.GetBroadphaseCells(cells);
			Check(pairs > 0 && cells.Count > 0, string.Format("the overlays have {0} tested pairs and {1} occupied grid cells to draw", pairs, cells.Count));
			yield return Shot("02_debug_paused");
			// The second Pause command toggles the pause back off so the speed check below
			// measures a running clock.
			root.Run(DebugCommand.Pause);

			// 25% slows the clock itself: a second is a quarter as many ticks.
			debug.Speed = 0.25f;
			tick = root.Session.Sim.Tick;
			yield return new WaitForSecondsRealtime(2f);
			int advanced = root.Session.Sim.Tick - tick;
			// Speed 0.25 should give a quarter of the normal tick rate; over 2 real seconds the
			// test expects 30 ticks, so the normal rate is taken to be 60 a second (2 × 60 × 0.25
			// = 30). The 20 to 40 window allows for frame timing jitter.
			Check(advanced >= 20 && advanced <= 40, string.Format("at 25% the clock runs {0} ticks in 2 s (30 expected)", advanced));
			debug.Speed = 1f;

			root.Run(DebugCommand.HitboxView);
			Check((debug.Options.Layers & (DebugLayers.Hitboxes | DebugLayers.CollisionGrid | DebugLayers.HitChecks)) == 0, "H hides the hitbox view again");
			debug.Options.Set(DebugLayers.Cells, false);
			debug.Options.Set(DebugLayers.MoveData, false);

			root.Run(DebugCommand.OpenMenu);
			yield return Frames(2);
			Check(!root.Menus.IsOpen, "F1 closes the debug menu");
			// Clearing LocalBrain hands the local fighter back from the Hard bot set at the start.
			LocalBrain = null;
		}

		#endregion

		#region Dungeon Delve

		IEnumerator DelveTest(GameRoot root)
		{
			MasterRoomController lobby = root.MasterRoom;
			LobbyModel model = lobby.Model;
			MasterRoomView view = root.MasterRoomView;

			string src = Path.Combine(UnityContentFolders.GameFolder(), "Custom", "Dungeon Delve.nqgt");
			Expect(File.Exists(src), "the build doesn't ship Custom/Dungeon Delve.nqgt: " + src);
			// Both the file check and the library check stop the test here; Expect only records
			// the failure and does not stop the coroutine.
			if (!File.Exists(src) || lobby.Library == null) yield break;

			// The library reads a copy of the shipped example.
			File.Copy(src, Path.Combine(lobby.Library.Root, "Dungeon Delve.nqgt"), true);
			lobby.Library.Refresh();
			GameTypeEntry entry = lobby.Library.Mine.FirstOrDefault(e => e.Name == "Dungeon Delve");
			Expect(entry != null, "the example is not in the library");
			if (entry == null) yield break;

			// The Create panel's Game Type row, stepped with its Next button.

			lobby.OpenCreate();
			yield return Frames(5);
			CreateGamePanel create = view.CreateForm;
			// The panel's form is cloned and reopened with Offline hosting so the match runs
			// locally with no server.
			RoomSettings form = create.Form.Clone();
			form.Host = HostMode.Offline;
			create.Open(form, false, false);
			yield return Frames(2);

			Button next = create.transform.Find("Body/TypeNext")?.GetComponent<Button>();
			// Next is pressed at most 12 times, which bounds the loop when the type never comes
			// up. The button is looked up again after each press because the panel may rebuild its
			// rows.
			for (int i = 0; i < 12 && next != null && create.Form.GameType != entry.Hash; i++)
			{
				next.onClick.Invoke();
				yield return Frames(2);
				next = create.transform.Find("Body/TypeNext")?.GetComponent<Button>();
			}
			Expect(create.Form.GameType == entry.Hash, "the Game Type row did not reach Dungeon Delve");
			Expect(create.Form.CustomMode == "delve" && create.Form.ArenaId == "delve_crypt",
				"the type's defaults did not pick its mode and crypt (" + create.Form.CustomMode + " on " + create.Form.ArenaId + ")");

			// Its own settings are on the panel like any other's: revives and the crypt's foes.
			Expect(create.transform.Find("Body/Setting_revives") != null && create.transform.Find("Body/Setting_monster_health") != null,
				"the mode's own settings have no rows");
			yield return Shot("delve_01_create");

			// ---- offline, two players on one team: the party runs the dungeon ----
			create.Form.Name = "Autopilot's delve";
			create.Submit();
			// Waits up to 3600 frames for the offline room, but stops early when an error popup
			// appears so its message can be reported.
			for (int i = 0; i < 3600 && lobby.LocalRoom == null; i++)
			{
				if (model.TopPopup?.Kind == PopupKind.Error) break;
				yield return null;
			}
			OfflineRoom room = lobby.LocalRoom;
			Expect(room != null, "the delve did not open: " + (model.TopPopup?.Message ?? "no room"));
			if (room == null) yield break;

			// Co-op mode must give a single active team, Red; the kill credit and win check below
			// rely on Red.
			Expect(room.ActiveTeams.Count == 1 && room.ActiveTeams[0] == Team.Red, "co-op: the party is one team, Red");

			// The local player is the Knight; the Mage fills the second seat.
			room.SetClass(room.Local.Id, "knight");
			lobby.AddBot(Team.Red);
			yield return Frames(20);
			// The bot is taken to be the only member other than the local player; if it never
			// joined, the Mage class is not set.
			RoomMember mage = room.Members.FirstOrDefault(m => m != room.Local);
			if (mage != null) room.SetClass(mage.Id, "mage");
			yield return Frames(5);
			yield return Shot("delve_02_room");

			Expect (room.WhyNotStart() == null, "the delve cannot start: " + room.WhyNotStart());
			lobby.StartMatch();
			Expect(root.Session != null && root.Session.Match.Rules.Custom?.Id == "delve", "Start Game did not start the delve");
			if (root.Session == null) yield break;
			Match match = root.Session.Match;

			// Waits up to 1200 frames for Running; it may still be in another state afterwards,
			// which the fighter check below catches.
			for (int i = 0; i < 1200 && match.State != MatchState.Running; i++) yield return null;
			Fighter me = root.Session.LocalFighter;
			Expect(me != null && me.Def.Id == "knight", "the local player is not the Knight");
			if (me == null) yield break;

			if (!root.CenteredCamera) root.Run(DebugCommand.CenterCamera);
			// Scripted idle input keeps the local fighter still, so only teleports move her; it is
			// cleared at the end of the test.
			ScriptedInput = f => InputFrame.Idle(f.Position, 0);
			yield return Frames(30);
			yield return Shot("delve_03_hall");

			// ---- the Warren and the Gallery wake their monsters when the party walks in ----
			foreach ((string chamber, (float x, float y)) in new[] { ("warren", (1536f, 896f)), ("gallery", (2624f, 896f)) })
			{
				// The local fighter is fetched again on each pass in case the session replaced the
				// instance.
				me = root.Session.LocalFighter;
				me.Position = new Vector2(x, y);
				// UpdateHitBox is called after teleporting so the chamber's triggers see the new
				// position on the next tick.
				me.UpdateHitBox();
				int t0 = root.Session.Sim.Tick;
				while (root.Session.Sim.Tick < t0 + 40) yield return null;

				Expect(match.World.Npcs.Count > 0, "walking into the " + chamber + " woke no monsters");
				yield return Shot("delve_04_" + chamber);

				// Clear the room and find what it left behind.
				foreach (Fighter monster in match.World.Npcs.ToList())
					monster.TakeDamage(monster.Health + 1000f, Team.Red, Vector2.up, me.Id);
				t0 = root.Session.Sim.Tick;
				while (root.Session.Sim.Tick < t0 + 40) yield return null;
				yield return Shot("delve_05_" + chamber + "_cleared");

				if (chamber == "warren")
				{
					// Only a live delve_gear counts as loot; a dead one has already been picked
					// up.
					Entity loot = match.World.AllEntities().FirstOrDefault(e => e.Definition.Id == "delve_gear" && !e.IsDead);
					Expect(loot != null, "the cleared warren left no loot");
					if (loot != null)
					{
						me = root.Session.LocalFighter;
						me.Position = loot.Position;
						me.UpdateHitBox();
						t0 = root.Session.Sim.Tick;
						while (root.Session.Sim.Tick < t0 + 20) yield return null;
						// Picking up an item removes it from the world, so IsDead stands for the
						// pickup.
						Expect(loot.IsDead, "the Knight did not pick the item up");

						// The Inventory screen opens over the delve and puts the item on.
						root.ModeScreens.Toggle("inventory");
						yield return Frames(10);
						Expect(root.ModeScreens.OpenId == "inventory", "the Inventory screen did not open");
						yield return Shot("delve_05b_inventory");
						root.ModeScreens.Press("equip", "1");
						t0 = root.Session.Sim.Tick;
						while (root.Session.Sim.Tick < t0 + 10) yield return null;
						yield return Frames(5);
						yield return Shot("delve_05c_equipped");
						root.ModeScreens.Close();
					}
				}
			}
            // With both chambers cleared, no live crypt_door should remain.
            Expect (!match.World.AllEntities().Any(e => e.Definition.Id == "crypt_door" && !e.IsDead),
                "the seal did not break");

            // ---- the Lich: it wakes as the party walks into the Sanctum ----
            me = root.Session.LocalFighter;
			me.Position = new Vector2(3648f, 896f);
			me.UpdateHitBox();
			int t1 = root.Session.Sim.Tick;
			while (root.Session.Sim.Tick < t1 + 90) yield return null;
			Fighter lich = match.World.Npcs.FirstOrDefault(f => f.Def.Id == "lich");
			Expect(lich != null, "the sanctum did not wake the Lich");
			yield return Shot("delve_06_boss");
			// Taking 60% of current health is meant to push the Lich into its enraged phase
			// without killing it.
			if (lich != null) lich.TakeDamage(lich.Health * 0.6f, Team.Red, Vector2.up, me.Id);
			t1 = root.Session.Sim.Tick;
			while (root.Session.Sim.Tick < t1 + 60) yield return null;
			yield return Shot("delve_07_boss_enraged");

			// The Lich is looked up again because the instance may have changed during the 60-tick
			// wait.
			lich = match.World.Npcs.FirstOrDefault(f => f.Def.Id == "lich");
			if (lich != null) lich.TakeDamage(lich.Health + 1000f, Team.Red, Vector2.up, me.Id);
			// Waits up to 600 frames for the match to leave Running; either Ending or Ended counts
			// as finished.
			for (int i = 0; i < 600 && match.State == MatchState.Running; i++) yield return null;
			Expect(match.State == MatchState.Ending || match.State == MatchState.Ended, "the Lich's fall did not end the delve (" + match.State + ")");
			Expect(match.WinTeam == Team.Red, "the party did not win");

			yield return Frames(90);
			yield return Shot("delve_08_victory");

			ScriptedInput = null;
		}

		#endregion

		#region MOBA

		static void Place(Fighter f, Vector2 at)
		{
			f.Position = at;
			// LastPosition is set too, so the move is not treated as travel across the space in
			// between.
			f.LastPosition = at;
			f.UpdateHitBox();
		}

		#endregion

		#region Character Creator

		IEnumerator CreatorTest(GameRoot root)
		{
			MasterRoomController lobby = root.MasterRoom;
			LobbyModel model = lobby.Model;
			MasterRoomView view = root.MasterRoomView;
			CharacterCreator creator = lobby.Creator;

			// The editor has to be available, and it lists the game's own fighters.
			Expect(creator != null && creator.Problem == null, $"the Fighter Editor is unavailable: {creator?.Problem}");
			if (creator == null || creator.Problem != null) yield break;
			Expect(creator.Fighters.Has("bully") && creator.Fighters.Has("wizard"), "the editor does not list the game's fighters");

			// The editor opens on the new-fighter picker.
			lobby.OpenCreator();
			yield return Frames(20);
			Expect(model.Screen == ContentScreen.CharacterCreator && creator.Recipe == null, "Fighter Editor did not open the new-fighter picker");

			// Each run works in a game type of its own, made here and deleted at the end.
			GameTypeWorkspace ws = lobby.Workspace;
			GameTypeEntry testType = ws.CreateNew("Autopilot Fighters", null);
			Expect(testType != null, "New did not make a game type for the run");
			if (testType == null) yield break;
			// The library's own entry for the new folder is preferred and found by a
			// case-insensitive folder match; the entry returned by CreateNew is the fallback.
			creator.SetTarget(ws.Library.Mine.FirstOrDefault(e => string.Equals(e.Folder, testType.Folder, StringComparison.OrdinalIgnoreCase)) ?? testType);
			// A fresh type must not list the Bully as changed yet.
			Expect(creator.Target != null && creator.Target.Folder == testType.Folder && !creator.Changes("bully"), "the editor is not on the run's own game type");
			yield return Frames(10);
			yield return Shot("cc_01_welcome");

			// -------- the Bully as-is: the game's own moves on the game's own buttons --------
			creator.OpenGameFighter("bully");
			yield return Frames(20);
			Expect(creator.Recipe != null && creator.Recipe.ReplacesBase && creator.Page == "moves", "the Bully did not open on its Moves page");
			Expect(creator.SlotOf("primary") == CharacterCreator.Slot.Original && creator.SlotOf("e") == CharacterCreator.Slot.Original, "the Bully's own moves are not on its buttons");
			yield return Shot("cc_02_bully_moves");

			// The move chooser, with nothing chosen yet (it's the last screenshot before a pick is made).
			creator.SelectButton("e");
			yield return Frames(10);
			yield return Shot("cc_03_bully_baseball");

			// Every page, read back off the same model the Lua tables are built from.
			foreach (string page in new[] { "stats", "look", "numbers", "text", "script" })
			{
				creator.ShowPage(page);
				yield return Frames(15);
				yield return Shot("cc_04_bully_" + page);
			}
			creator.ShowPage("moves");

			// The Fireball becomes E, the Hookshot goes off, max health and the bat get new numbers.
			MoveRecipe fireball = creator.AddMove("e", "fireball");
			creator.TurnOff("mobility", true);
			Knob maxHealth = creator.Catalog.Stats.First(s => s.Key == "max_health");
			creator.SetStat(maxHealth, 500);
			CharacterCreator.NumberRow batDamage = creator.NumberRows().FirstOrDefault(r => r.Key == "bully_attack1.damage");
			Expect(batDamage != null, "All Numbers has no bully_attack1.damage");

			// A number field takes a number and nothing else.
			Expect(creator.SetNumber(batDamage, "abc") != null && creator.WhyNotSave() != null, "a number field took text that isn't a number");
			// batDamage is checked for null again here because the earlier Expect did not stop the
			// test.
			Expect(batDamage != null && creator.SetNumber(batDamage, "90") == null && creator.NumberChanged(batDamage), "typing 90 for the bat's damage was refused");
			Expect(fireball != null && creator.SlotOf("e") == CharacterCreator.Slot.New && creator.SlotOf("mobility") == CharacterCreator.Slot.Off, "the Fireball is not on E, or the Hookshot is not off");
			yield return Frames(10);
			yield return Shot("cc_05_bully_fireball");

			// The 3D preview of the Bully, also saved as an image where previews are available.
			view.CreatorForm.Show3D(true);
			yield return Frames(90);
			yield return Shot("cc_06_bully_3d");
			if (ModelPreviews.Available)
				Expect(view.CreatorForm.Save3D(Path.Combine(outDir, "cc_06_bully_3d_preview.png")), "the 3D preview drew nothing");
			view.CreatorForm.Show3D(false);

			// All Numbers comes off the same model, and names whether the player changed its default.
			creator.ShowPage("numbers");
			yield return Frames(10);
			yield return Shot("cc_07_bully_numbers_changed");
			creator.ShowPage("moves");
			Expect(creator.WhyNotSave() == null, $"the changed Bully can't be saved: {creator.WhyNotSave()}");

			// -------- try it in practice: the bat, the new Fireball, and no Hookshot --------
			yield return TryInPractice(root, "bully", new[]
			{
				("bat", 1, 40, true),
				("fireball (E)", 3, 60, true),
				("hookshot off (Space)", 6, 30, false),
			}, "cc_08_bully", 60f, (me, use) =>
			{
				if (use == "hookshot off (Space)") Expect(me.OwnedActors.All(a => a.Def.Id != "hookshot"), "Space still threw the hookshot after it was turned off");
			});

			// Trying it in the practice room brings the editor back to the fighter and saves him.
			Expect(model.Screen == ContentScreen.CharacterCreator && creator.Recipe != null && !creator.Dirty && creator.Editing?.Id == "bully", "after practice the editor is not back on the Bully, saved");
			Expect(creator.Changes("bully"), "the type does not list the Bully as changed");
			yield return Shot("cc_09_bully_saved");

			// -------- a new fighter on the Wizard: his own moves, another move, his script --------
			creator.StartNew("wizard");
			yield return Frames(15);
			Expect(creator.Recipe != null && !creator.Recipe.ReplacesBase && creator.Recipe.BaseClass == "wizard", "+ New Fighter on the Wizard did not open one");
			creator.SetName("Autopilot Mage");

			// A new move the Wizard never had: a projectile, three at a time, that burns.
			MoveRecipe move = creator.AddMove("r", null);
			Expect(move != null && move.Steps.Count == 0, "Build one from nothing did not make an empty move");
			creator.SetMoveName(move, "Ember Spray");

			// The move's step chooser.
			view.CreatorForm.OpenChooser("step:m");
			yield return Frames(15);
			yield return Shot("cc_10_mage_step_chooser");

			StepRecipe shot = creator.AddStep(move, "projectile");
			view.CreatorForm.OpenChooser("hit:m:0");
			yield return Frames(15);
			yield return Shot("cc_11_mage_effect_chooser");

			creator.AddHit(shot, "burn");
			// The projectile step's count field, set to 3, gives three projectiles per use.
			CyleMex.Scripting.Creator.MoveField count = creator.Moves.Step("projectile").Field("count");
			creator.SetStepValue(shot, count, 3.0);
			// A new projectile step is expected to carry a damage hit by default; First throws if
			// it has none.
			HitRecipe damage = shot.Hits.First(h => h.Kind == "damage");
			creator.SetHitValue(damage, creator.Moves.Effect("damage").Fields[0], 40.0);

			// The finished move, then the Script page: a fighter on the Wizard runs the Wizard's script.
			view.CreatorForm.OpenChooser(null);
			yield return Frames(15);
			yield return Shot("cc_12_mage_move");
			creator.ShowPage("script");
			yield return Frames(15);
			Expect(creator.RunsGameScript && creator.BaseScriptText.Contains("local T = tuning.wizard"),
				"the Script page of a fighter on the Wizard doesn't have the Wizard's script");
			yield return Shot("cc_12a_mage_wizard_script");

			// The Wizard's script, copied as this fighter's own, no longer reads the Wizard's numbers.
			creator.CopyBaseScript();
			yield return Frames(15);
			Expect(creator.OwnBaseScript && creator.CheckScript(), "its copy of the Wizard's script doesn't read: " + creator.ScriptCheck);
			// Lines starting with "--" are Lua comments and may still mention tuning.wizard; only
			// code lines must not. Checking for "function" rules out an empty copy.
			Expect(!creator.BaseScriptText.Split('\n').Any(l => !l.TrimStart().StartsWith("--") && l.Contains("tuning.wizard")) && creator.BaseScriptText.Contains("function"),
				"its copy still reads the Wizard's numbers, or isn't his script");
			yield return Frames(5);
			float pageHeight = view.CreatorForm.ScrollPage(0f);
			yield return Shot("cc_12b_mage_script_copy");
			log.WriteLine($"Script page with the Wizard's script: {pageHeight:0} px tall, {creator.BaseScriptText.Split('\n').Length} lines");
			// A page more than 3000 px tall is taken as proof that the whole script is laid out
			// rather than cut off.
			Expect(pageHeight > 3000f, $"the Wizard's script doesn't show whole: the page is {pageHeight:0} px");
			view.CreatorForm.ScrollPage(pageHeight * 0.5f);
			yield return Frames(5);
			yield return Shot("cc_12c_mage_script_middle");
			// Scrolling to a very large offset is expected to clamp to the end of the page.
			view.CreatorForm.ScrollPage(1_000_000f);
			yield return Frames(5);
			yield return Shot("cc_12d_mage_script_end");

			// Writing the script oneself starts from the editor's own, and that text checks.
			creator.WriteScriptMyself();
			Expect(creator.Recipe.CustomScript != null && creator.CheckScript(), "the editor's own script, taken over, doesn't read: " + creator.ScriptCheck);

			// A script that won't read says why - and going back to the editor's own throws the
			// player's script away with it.
			creator.SetScript(creator.Recipe.CustomScript + "\nlocal broken = (\n");
			Expect(!creator.CheckScript() && creator.ScriptCheck.Length > 0, "a broken script read fine");
			yield return Frames(15);
			yield return Shot("cc_12e_mage_script_broken");
			creator.UseEditorsScript();
			// Going back to the editor's script discards the custom text, so CustomScript must
			// become null.
			Expect(creator.Recipe.CustomScript == null, "Use the editor's script again kept the player's");
			creator.ShowPage("moves");
			Expect(creator.WhyNotSave() == null, $"the new Wizard can't be saved: {creator.WhyNotSave()}");

			// The new fighter in practice: the Wizard's fireball, then the new move.
			yield return TryInPractice(root, null, new[]
			{
				("the Wizard's fireball", 1, 70, true),
				("Ember Spray (R)", 4, 60, true),
			}, "cc_13_mage", 100f);
			string mage = creator.Editing?.Id;
			Expect(mage != null && mage.StartsWith("my_"), "the new fighter was not saved under a my_ id: " + mage);
			// Once saved, the copied script must read the tuning table under the new my_ id.
			Expect(creator.OwnBaseScript && creator.BaseScriptText.Contains("tuning." + mage), "the saved fighter's copy of the Wizard's script doesn't read its numbers (tuning." + mage + ")");

			// -------- a fighter from scratch --------
			creator.StartNew(null);
			creator.SetName("Autopilot Scratch");
			yield return Frames(15);
			yield return Shot("cc_14_scratch_moves");
			creator.ShowPage("look");
			yield return Frames(10);
			yield return Shot("cc_15_scratch_look");

			// -------- saved: the list holds the scratch fighter, the new Wizard and the changed Bully --------
			lobby.SaveCharacter(false);
			yield return Frames(10);
			string scratch = creator.Editing?.Id;
			List<CreatedCharacter> mine = creator.InTarget();
			Expect(scratch != null && mine.Any(c => c.Id == scratch) && mine.Any(c => c.Id == mage) && mine.Any(c => c.Id == "bully" && c.IsGameFighter),
				"the list does not have the scratch fighter, the new Wizard and the changed Bully");
			yield return Shot("cc_16_listed");

			// -------- clean up, so the library the run joins holds nothing extra --------
			foreach (CreatedCharacter c in creator.InTarget().Where(c => c.Id == scratch || c.Id == mage || c.Id == "bully").ToList()) creator.Delete(c);
			yield return Frames(10);
			Expect(!creator.Changes("bully") && creator.InTarget().All(c => c.Id != scratch && c.Id != mage), "the fighters were not taken out again");

			// Back to the Lobby, the game type off the library again.
			creator.Close();
			yield return BullyRebuildTest(root);
			yield return CreatorOwnArtTest(root);
			lobby.CloseCreator();
			yield return Frames(10);
			// The type is deleted only after the creator closes; SetTarget(null) then clears the
			// reference to the deleted folder.
			ws.Delete(ws.Library.Mine.FirstOrDefault(e => string.Equals(e.Folder, testType.Folder, StringComparison.OrdinalIgnoreCase)) ?? testType);
			creator.SetTarget(null);
		}

		#endregion
	}
}
