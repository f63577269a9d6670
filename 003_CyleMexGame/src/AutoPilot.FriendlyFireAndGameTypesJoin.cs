/*
 * Two autopilot coroutines drive the real lobby and match screens, record failures through Expect
 * and take screenshots with Shot. FriendlyFireFlow builds an offline melee on the create form,
 * checks how the Friendly Fire and Fog of War rows lay out, starts the match with bots and
 * compares fireball damage on a teammate with damage on an enemy. GameTypeJoins runs on an online
 * joiner. It finds a host's typed room in the join list, downloads the type and its map, takes a
 * seat, follows the match and leaves. Every wait is a frame loop or a sim-tick count with an upper
 * bound, and a missing prerequisite ends the walk with yield break after its Expect.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using GameCommons.Unity;
using CyleMex.Client;
using CyleMex.Model;
using CyleMex.Net;
using CyleMex.Presentation;
using CyleMex.Scripting;
using UnityEngine;
using UnityEngine.UI;
using MatchType = CyleMex.Model.MatchType;

namespace CyleMex.Game
{
	public sealed partial class AutoPilot : MonoBehaviour
	{
		/// <summary>
		/// The form is driven through its Toggle components, so the form model must pick up the
		/// change from the switch itself, which the check on FriendlyFireOn confirms.
		/// </summary>
		private IEnumerator FriendlyFireFlow(GameRoot root)
		{
			var lobby = root.MasterRoom;
			var view = root.MasterRoomView;
			lobby.OpenCreate();
			// These frames let the create view build before its CreateForm is read.
			yield return Frames(5);
			var create = view.CreateForm;

			var settings = create.Form.Clone();
			settings.Host = HostMode.Offline;
			settings.Type = MatchType.Melee;
			settings.ScoreToWin = 5;
			create.Open(settings, false, false);
			yield return Frames(3);
			// The damage row is expected to exist only while Friendly Fire is on.
			Expect(FormRow("FriendlyFireDamage") == null, "the damage row shows with Friendly Fire off");
			var friendlyFire = FormRow("FriendlyFire")?.GetComponent<Toggle>();
			Expect(friendlyFire != null, "no Friendly Fire switch on the form");
			if (friendlyFire == null) yield break;
			friendlyFire.isOn = true;
			yield return Frames(3);
			Expect(create.Form.Mode.FriendlyFireOn, "the switch did not turn Friendly Fire on");
			Expect(FormRow("FriendlyFireDamage") != null, "no damage row with Friendly Fire on");
			// ShowTabOf returns false when the row belongs to no tab.
			Expect(create.ShowTabOf("FriendlyFireDamage"), "the friendly damage row is on no tab");
			yield return Shot("ff_01_create");

			//  The fog switch is flipped here only to look at its rows and then off again; the main walk runs with Friendly Fire alone.
			var fog = FormRow("FogOfWar")?.GetComponent<Toggle>();
			if (fog != null) fog.isOn = true;
			yield return Frames(3);
			// Seven rows are each checked against three buttons, which makes 21 overlap checks
			// with both switches on.
			foreach (var name in new[] { "FriendlyFire", "FriendlyFireDamage", "FogOfWar", "FogConeAngle", "FogConeLength", "ZoomOut", "MountCast" })
			{
				Expect(FormRow(name) != null, $"no {name} row with Fog of War and Friendly Fire on");
				foreach (var button in new[] { "CreateGame", "Default", "Cancel" }) Expect(!Overlap(FormRow(name), FormRow(button)), $"the form's {name} row overlaps its {button} button");
			}
			yield return FormTabsClear(create, "with the Fog of War and Friendly Fire on");
			create.ShowTabOf("FriendlyFireDamage");
			yield return Shot("ff_02_create_with_fog");
			fog = FormRow("FogOfWar")?.GetComponent<Toggle>();
			if (fog != null) fog.isOn = false;
			yield return Frames(3);

			create.Form.Name = "Autopilot's friendly fire";
			create.Submit();
			// The loop waits at most 600 frames for the offline room to appear.
			for (int i = 0; i < 600 && lobby.LocalRoom == null; i++) yield return null;
			var room = lobby.LocalRoom;
			Expect(room != null, "the friendly fire game did not open");
			if (room == null) yield break;
			// Red gets one bot and Blue two. Whichever side the player takes, each side then has a
			// bot, so a teammate and an enemy can both be found below.
			lobby.AddBot(Team.Red);
			lobby.AddBot(Team.Blue);
			lobby.AddBot(Team.Blue);
			yield return Frames(20);
			Expect(room.WhyNotStart() == null, $"the room cannot start: {room.WhyNotStart()}");
			lobby.StartMatch();
			Expect(root.Session != null && root.Session.Match.Rules.Mode.FriendlyFireOn, "the match did not start with Friendly Fire");
			if (root.Session == null) yield break;
			var match = root.Session.Match;
			// The settings never set a percentage, so the 50 here comes from the form's default.
			Expect(match.World.FriendlyFirePercent == 50, $"the world's friendly fire is {match.World.FriendlyFirePercent}%");
			// The loop waits up to 1200 frames for the match to start, then lets 20 sim ticks
			// pass.
			for (int i = 0; i < 1200 && match.State != MatchState.Started; i++) yield return null;
			var tick = root.Session.Sim.Tick;
			while (root.Session.Sim.Tick < tick + 20) yield return null;

			var me = root.Session.LocalFighter;
			var bots = match.Players.Where(p => p.IsBot && p.Fighter != null).Select(p => p.Fighter).ToList();
			var teammate = me != null ? bots.FirstOrDefault(f => f.Side == me.Side) : null;
			var enemy = me != null ? bots.FirstOrDefault(f => f.Side != me.Side) : null;
			var def = match.World.Content.GetActor("fireball");
			Expect(me != null && teammate != null && enemy != null && def != null, "not the player, a teammate, an enemy and the fireball");
			if (me == null || teammate == null || enemy == null || def == null) yield break;
			// The bots are locked in sim, AI and input, so they stay where they are placed and do
			// not fight back.
			foreach (var fighter in bots) fighter.Locks |= LockFlags.Sim | LockFlags.AI | LockFlags.Input;
			if (!((IDebugMenu)root).CenteredCamera) root.Run(DebugCommand.CenterCamera);
			// The teammate is put 140 units to the player's right and the enemy 140 to the left.
			Place(teammate, me.Position + new Vector2(140, 0));
			Place(enemy, me.Position + new Vector2(-140, 0));
			tick = root.Session.Sim.Tick;
			while ((new[] { me, teammate, enemy }).Any(f => f.HasStatus("etheral")) && root.Session.Sim.Tick < tick + 300) yield return null;
			Expect(!teammate.IsInvulnerable && !enemy.IsInvulnerable, "the teammate or the enemy is still invulnerable");
			tick = root.Session.Sim.Tick;
			while (root.Session.Sim.Tick < tick + 5) yield return null;

			var before = teammate.Health;
			// The fireball is owned by the player and spawned on the teammate's position. After
			// three ticks the health drop is read.
			match.World.Spawn(def, me, teammate.Position, 0, null);
			tick = root.Session.Sim.Tick;
			while (root.Session.Sim.Tick < tick + 3) yield return null;
			var teammateLost = before - teammate.Health;
			yield return Shot("ff_03_teammate_hit");

			var enemyBefore = enemy.Health;
			match.World.Spawn(def, me, enemy.Position, 0, null);
			tick = root.Session.Sim.Tick;
			while (root.Session.Sim.Tick < tick + 3) yield return null;
			var enemyLost = enemyBefore - enemy.Health;
			yield return Shot("ff_04_enemy_hit");
			log.WriteLine($"friendly fire: the teammate lost {teammateLost}, the enemy {enemyLost}");
			Expect(enemyLost > 0, "the fireball did not hurt the enemy");
			Expect(teammateLost > 0, "the fireball passed through the teammate");
			// For example, if the enemy loses 20, the teammate must lose 10 give or take 1, so
			// anything from 9 to 11 passes.
			Expect(Mathf.Abs(teammateLost - enemyLost * 0.5f) <= 1, $"the teammate lost {teammateLost}, not half the enemy's {enemyLost}");
		}

		/// <summary>
		/// This walk assumes another instance is hosting a room whose type name starts with "Big
		/// Slow Baseball".
		/// </summary>
		private IEnumerator GameTypeJoins(GameRoot root)
		{
			var lobby = root.MasterRoom;
			var model = lobby.Model;
			var view = root.MasterRoomView;
			Expect(model.Online, "the joiner is not online");
			if (!model.Online) yield break;
			lobby.OpenJoin();
			RoomSummary row = default;
			// Shown also stores the first matching row in row, so each later call refreshes row as
			// a side effect.
			bool Shown() { foreach (var r in lobby.Games.Rows) if (r.GameTypeName != null && r.GameTypeName.StartsWith("Big Slow Baseball")) { row = r; return true; } return false; }
			for (int i = 0; i < 18000 && !Shown(); i++) yield return null;
			Expect(Shown(), "the host's typed room never showed in Join Custom");
			if (!Shown()) yield break;
			Expect(row.GameTypeHasScripts && row.GameTypeHashPrefix != 0, "the row doesn't carry the type's prefix and scripts mark");
			// The join button is found by its object name Join_Room_{RoomId}, with inactive
			// children included.
			var button = view.JoinForm.GetComponentsInChildren<Button>(true).FirstOrDefault(b => b.gameObject.name == $"Join_Room_{row.RoomId}");
			Expect(button != null, "no row for the typed room");
			button?.onClick.Invoke();
			// After the row is clicked, the loop waits up to 300 frames for the type details,
			// which are keyed by the row's hash prefix.
			for (int i = 0; i < 300 && !lobby.TryGetGameTypeInfo(row.GameTypeHashPrefix, out _); i++) yield return null;
			Expect(lobby.TryGetGameTypeInfo(row.GameTypeHashPrefix, out var info) && info.Description.Contains("four times bigger"), "the row's type details didn't arrive");
			yield return Frames(10);
			yield return Shot("gtj_01_join_list");

			lobby.JoinGame(row.RoomId, "");
			for (int i = 0; i < 900 && lobby.OnlineRoom == null; i++) yield return null;
			Expect(lobby.OnlineRoom != null, "the joiner did not get into the typed room");
			if (lobby.OnlineRoom == null) yield break;
			// The type download gets up to 60*60 frames. On failure, the content's Error is put in
			// the message.
			for (int i = 0; i < 60 * 60 && lobby.Session.Content.State != RoomContentState.Ready; i++) yield return null;
			Expect(lobby.Session.Content.State == RoomContentState.Ready, $"the type didn't come down: {lobby.Session.Content.Error}");
			var pack = lobby.RoomContent;
			// A non-zero package hash with no Lua marks content that comes from the type's
			// package.
			Expect(!pack.PackageHash.IsZero && !pack.RunsLua, "the joiner's room content is not the type's Presentation database");
			// A missing tuning value counts as 0, so it fails the check against 4.
			Expect(Mathf.Abs((pack.GetTuning("baseball", "size_multiplier") ?? 0) - 4f) < 1e-3f, "the joiner's content lacks the type's numbers");
			Expect(lobby.Library.Has(pack.PackageHash), "the download was not kept in the joiner's game types");
			//  The room names a map the joiner doesn't own, and along with the type the joiner gets that map's own arena.
			Expect(pack.Arenas.Get("lava_pit") != null, "the joiner's room content lacks the custom map's arena");
			Expect(lobby.Library.Maps?.Downloaded.Any(m => m.Name == "Lava Pit" && m.Usable) == true, "the joiner didn't keep the room's custom map in Custom/Maps/Download");

			lobby.JoinSlot(RoomSlot.ForTeam(Team.Blue));
			for (int i = 0; i < 600 && !Seated(); i++) yield return null;
			Expect(Seated(), "the joiner was not seated with a class");
			yield return Frames(20);
			yield return Shot("gtj_02_room_joined");

			// The loop waits up to 2*60*60 frames for the host to start the match.
			for (int i = 0; i < 2 * 60 * 60 && !lobby.Session.InMatch; i++) yield return null;
			Expect(lobby.Session.InMatch, "the host's match never started for the joiner");
			if (lobby.Session.InMatch)
			{
				for (int i = 0; i < 300 && root.OnlineMatch == null; i++) yield return null;
				Expect(root.OnlineMatch != null && Mathf.Abs((root.OnlineMatch.Content.GetTuning("baseball", "size_multiplier") ?? 0) - 4f) < 1e-3f, "the joiner's match is not built from the type's content");
				// 8*60 frames pass before the screenshot, then the loop waits up to 60*60 frames
				// for the match to end.
				yield return Frames(8 * 60);
				yield return Shot("gtj_03_match");
				for (int i = 0; i < 60 * 60 && lobby.Session.InMatch; i++) yield return null;
			}
			yield return Frames(30);

			if (lobby.OnlineRoom != null)
			{
				lobby.LeaveRoom();
				yield return Frames(5);
				// Leaving may raise a confirm popup, and it is answered yes so the room can close.
				if (model.TopPopup?.Kind == PopupKind.Confirm) lobby.Answer(model.TopPopup, true);
				for (int i = 0; i < 300 && lobby.OnlineRoom != null; i++) yield return null;
			}
			yield return Shot("gtj_04_after");
		}
	}
}
