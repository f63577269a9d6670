using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GameCommons.Unity;
using MoonSharp.Interpreter;
using CyleMex.Client;
using CyleMex.Net;
using CyleMex.Presentation;
using CyleMex.Scripting;
using CyleMex.Model;
using UnityEngine;
using UnityEngine.UI;
using Lib = GameCommons.Unity.UnityContentFolders;

namespace CyleMex.Game
{
    /// <summary>
    /// Plays the game by itself, walking the same screens a player
    /// does, and takes screenshots as it goes.
    /// </summary>
    public sealed partial class AutoPilot : MonoBehaviour
    {
        // Joins a game hosted elsewhere, either found on the LAN or
        // listed by the server, takes a seat, watches the match and
        // checks what a guest sees when the host leaves.
        private IEnumerator RunJoin(GameRoot root, bool viaServer)
        {
            var lobby = root.MasterRoom;
            var model = lobby.Model;
            lobby.OpenJoin();
            Expect(model.Screen == ContentScreen.JoinCustom, "Join Custom did not open");
            yield return WaitFor(() => lobby.Games.Status == BackendStatus.Ready, 90f);
            Expect(viaServer
                       ? lobby.Games.Rows.Any(r => r.Hosted)
                       : lobby.LanGames.Any(g => g.Compatible), viaServer
                                                                    ? "the online list never showed the game on the host's PC"
                                                                    : "no game on the LAN answered");
            // The same test is repeated so the join stops when nothing was found, because the
            // First calls below throw when no row or LAN game matches.
            if (!(viaServer
                      ? lobby.Games.Rows.Any(r => r.Hosted)
                      : lobby.LanGames.Any(g => g.Compatible))) yield break;
            yield return Frames(10);
            yield return Shot(viaServer ? "11_join_online_list" : "11_join_lan_list");
            // The online path joins the first hosted row by its RoomId, and the LAN path joins the
            // first compatible game by its EndPoint; both pass the same empty string and false.
            if (viaServer)
                lobby.JoinGame(lobby.Games.Rows.First(r => r.Hosted).RoomId, "", false);
            else
            {
                lobby.JoinLan(lobby.LanGames.First(g => g.Compatible).EndPoint, "", false);

                // A confirmation may open before the join goes through.
                yield return Frames(5);
                // Only a Confirm popup is answered, and it is answered with true; any other popup,
                // or none after five frames, is left as it is for the wait below.
                if (model.TopPopup?.Kind == PopupKind.Confirm) lobby.Answer(model.TopPopup, true);
            }

            // Success needs both a room and a Ready hop, and the failure message gives the hop
            // state and any popup text so the log shows where the join stopped.
            yield return WaitFor(() => lobby.OnlineRoom != null && lobby.Hop.State == HopState.Ready, 30f);
            var room = lobby.OnlineRoom;
            Expect(room != null && lobby.Hop.State == HopState.Ready,
                   $"did not get into the game on the host's PC (hop {lobby.Hop.State}, {model.TopPopup?.Message})");
            if (room == null) yield break;
            // Records the connection kind, the relay flag and the address, so a run's log tells
            // which route the join took.
            log.WriteLine($"joined via {lobby.Hop.Kind}, relayed {lobby.Hop.Relayed}, {lobby.Hop.Address}");

            // Settings, read-only for a guest.
            lobby.OpenSettings();
            yield return Frames(10);
            // A guest must land on EditSettings with SettingsReadOnly set; the message names the
            // screen actually shown when it did not.
            Expect(model.Screen == ContentScreen.EditSettings && lobby.SettingsReadOnly,
                   $"a guest's View Settings did not open read-only ({model.Screen})");
            yield return Shot("02_edit_guest_readonly");
            lobby.Back();
            yield return Frames(5);
            Expect(model.Screen == ContentScreen.Room, "Back from View Settings did not return to the room");

            // A seat; the class pick that may come with it is closed.
            if (room.ActiveTeams.Count > 1) lobby.JoinSlot(RoomSlots.Of(room.ActiveTeams[1]));
            yield return Frames(20);
            // Only a menu whose id is class_pick is closed; any other open menu stays open.
            if (root.OpenMenuId == "class_pick") root.CloseMenu();
            yield return WaitFor(() => room.Local != null && room.Local.OnTeam, 20f);
            Expect(room.Local != null && room.Local.OnTeam, "could not take a seat in the game on the host's PC");
            yield return Frames(10);
            yield return Shot(viaServer ? "11_join_online_room" : "11_join_lan_room");

            // And the match, started by the host.
            yield return WaitFor(() => lobby.Session.InMatch, 120f);
            Expect(lobby.Session.InMatch, "the host's match never started here");
            if (lobby.Session.InMatch)
            {
                yield return Frames(300);
                yield return Shot(viaServer ? "11_join_online_match" : "11_join_lan_match");
                // Waits for the match to end; comparing with != true also ends the wait when
                // Session is null, because Session?.InMatch is then null rather than false.
                yield return WaitFor(() => lobby.Session?.InMatch != true, 60f);
            }

            // The host goes: the guest must be out of the room with a
            // message that says so.
            yield return WaitFor(() => lobby.Session is null, 120f);
            Expect(!lobby.Hop.Active && !model.InRoom, "the host left, but this game stayed in its room");
            yield return Frames(10);
            // The message text is compared exactly, so any change to its wording fails this check.
            Expect(model.TopPopup?.Kind == PopupKind.Error && model.TopPopup.Message == "The host closed the game.",
                   $"no \"host closed the game\" message ({model.TopPopup?.Message})");
            yield return Shot("11_join_host_left");
            // Whatever popup is on top is answered with true, so later steps do not start with it
            // open.
            if (model.TopPopup != null) lobby.Answer(model.TopPopup, true);
        }

        // The shipped "Lanes of Ruin" mode: created through Host Custom
        // with the type's locks, filled with bots, and played through
        // its waves, skills, shop, bosses and towers.
        private IEnumerator RunMoba(GameRoot root)
        {
            var lobby = root.MasterRoom;
            var model = lobby.Model;
            var view = root.MasterRoomView;

            // The build's own copy of the type goes into the library.
            var file = Path.Combine(Lib.GameFolder(), "Custom", "Lanes of Ruin.nqgt");
            Expect(File.Exists(file), $"the build doesn't ship Custom/Lanes of Ruin.nqgt: {file}");
            if (!File.Exists(file) || lobby.Library == null) yield break;
            File.Copy(file, Path.Combine(lobby.Library.Root, "Lanes of Ruin.nqgt"), true);
            // The library is rescanned so that Mine includes the copied file, whose entry is then
            // found by its name without the extension.
            lobby.Library.Refresh();
            var entry = lobby.Library.Mine.FirstOrDefault(e => e.Name == "Lanes of Ruin");
            Expect(entry != null, "the example is not in the library");
            if (entry == null) yield break;

            // The Create form, cycled to the type so its locks apply.
            lobby.OpenCreate();
            yield return Frames(5);
            var form = view.CreateForm;
            // Works on a clone of the form's current settings with Host set to Offline and Fog set
            // to 1, then reopens the form with them; the type's lock is expected to override this
            // fog value later.
            var settings = form.Form.Clone();
            settings.Host = HostMode.Offline;
            settings.Mode.Fog = 1;
            form.Open(settings, false, false);
            yield return Frames(2);

            var next = form.transform.Find("Body/TypeNext")?.GetComponent<Button>();
            // Presses TypeNext until GameType equals the entry's hash, at most 12 times with two
            // frames each; the button is looked up again after every press, and the loop ends if
            // it is no longer found.
            for (int guard = 0; guard < 12 && next != null && form.Form.GameType != entry.Hash; guard++)
            {
                next.onClick.Invoke();
                yield return Frames(2);
                next = form.transform.Find("Body/TypeNext")?.GetComponent<Button>();
            }
            Expect(form.Form.GameType == entry.Hash, "the Game Type row did not reach Lanes of Ruin");
            // Selecting the type alone must set mode siege and arena ruin_rift; nothing in this
            // method sets either.
            Expect(form.Form.CustomMode == "siege" && form.Form.ArenaId == "ruin_rift",
                   $"the type's locks did not pick its mode and map ({form.Form.CustomMode} on {form.Form.ArenaId})");
            Expect(!form.Form.Mode.FogOfWar, "the type's lock did not turn the Fog of War off");
            // Passing true also searches inactive children, so the switch is found even when it is
            // hidden.
            var fogButton = form.transform.Find("Body/FogOfWar")?.GetComponentInChildren<Selectable>(true);
            Expect(fogButton != null && !fogButton.interactable, "the Fog of War switch is not locked");
            var modes = form.transform.Find("Body/MatchType")?.GetComponentsInChildren<Selectable>();
            // Every selectable under MatchType must be non-interactable, and an empty or missing
            // set fails too.
            Expect(modes != null && modes.Length > 0 && modes.All(m => !m.interactable), "the mode buttons are not locked");
            var wave = form.transform.Find("Body/Setting_wave_time")?.GetComponentInChildren<Selectable>();
            // The wave-time slider belongs to the mode and must stay usable, unlike the locked fog
            // and mode controls.
            Expect(wave != null && wave.interactable, "the mode's own Minion Waves slider is missing or locked");

            yield return Shot("moba_01_create_locked");
            form.Form.Name = "Autopilot's siege";
            form.Submit();
            // Polls once per frame, up to 3600 frames, until a local room exists or an error popup
            // opens, whichever comes first.
            for (int guard = 0; guard < 3600 && model.TopPopup?.Kind != PopupKind.Error && lobby.LocalRoom == null; guard++)
                yield return null;

            var room = lobby.LocalRoom;
            Expect(room != null, $"the siege did not open: {model.TopPopup?.Message ?? "no room"}");
            if (room == null) yield break;

            // The local player plays the Wizard, and bots fill the rest.
            room.SetClass(room.Local.Id, "wizard");
            // One Red and two Blue bots join alongside the local player.
            lobby.AddBot(Team.Red);
            lobby.AddBot(Team.Blue);
            lobby.AddBot(Team.Blue);
            yield return Frames(20);
            yield return Shot("moba_02_room");

            // WhyNotStart returns null when the room may start; the message calls it again to show
            // the reason.
            Expect(room.WhyNotStart() == null, $"the siege cannot start: {room.WhyNotStart()}");
            lobby.StartMatch();
            // Checked right after StartMatch with no yield in between, so the session and its
            // rules must exist as soon as the call returns.
            Expect(root.Session != null && root.Session.Match.Rules.Custom?.Id == "siege",
                   "Start Game did not start the siege");
            if (root.Session == null) yield break;
            var match = root.Session.Match;
            // Up to 1800 frames for the match to become Active; a timeout is not checked, and the
            // run carries on.
            for (int guard = 0; guard < 1800 && match.State != MatchState.Active; guard++) yield return null;
            var local = root.Session.LocalFighter;
            Expect(local != null && local.Def.Id == "wizard", "the local player is not the Wizard");
            if (local == null) yield break;

            // The command is run only when the camera is not already centred.
            if (!((IDebugMenu)root).CenteredCamera) root.Run(DebugCommand.CenterCamera);

            // The player's own hand stands idle.
            ScriptedInput = f => InputFrame.Idle(f.Position, 0f);
            // Waits are counted in simulation ticks, not frames: 60 ticks after this point exactly
            // 12 ruin_tower NPCs must exist.
            int fromTick = root.Session.Sim.Tick;
            while (root.Session.Sim.Tick < fromTick + 60) yield return null;
            Expect(match.World.Npcs.Count(f => f.Def.Id == "ruin_tower") == 12, "the towers do not stand");
            yield return Shot("moba_03_base");

            // The first wave marches.
            fromTick = root.Session.Sim.Tick;
            while (root.Session.Sim.Tick < fromTick + 900) yield return null;
            // After 900 more ticks at least 12 footmen of either team must be out.
            Expect(match.World.Npcs.Count(f => f.Def.Id == "ruin_footman") >= 12, "the first wave did not march");

            Arrive(1700, 3300);
            fromTick = root.Session.Sim.Tick;
            while (root.Session.Sim.Tick < fromTick + 90) yield return null;
            yield return Shot("moba_04_wave");

            // Five of the marching foes fall to the local player.
            Arrive(2560, 2560);
            fromTick = root.Session.Sim.Tick;
            while (root.Session.Sim.Tick < fromTick + 30) yield return null;
            // The ToList snapshot keeps the enumeration stable while foes die; with fewer than
            // five matching Blue foes, all of them are slain.
            int slain = 0;
            foreach (var foe in match.World.Npcs
                                     .Where(f => f.Team == Team.Blue && (f.Def.Id == "ruin_footman" || f.Def.Id == "ruin_acolyte"))
                                     .ToList())
            {
                if (slain >= 5) break;
                // Each foe is moved next to the local fighter, offset by (120, -80), and its
                // hitbox is refreshed so it matches the new position before the hit.
                foe.Position = local.Position + new UnityEngine.Vector2(120, -80);
                foe.UpdateHitBox();
                // The damage is one more than the foe's current health, dealt as Red and credited
                // to the local fighter's id, so the kills count as the player's.
                foe.TakeDamage(foe.Health + 1, Team.Red, UnityEngine.Vector2.up, local.Id);
                slain++;
            }

            fromTick = root.Session.Sim.Tick;
            while (root.Session.Sim.Tick < fromTick + 40) yield return null;
            yield return Frames(10);

            // The level gained opens the Skills bar; a skill is learned.
            Expect(root.ModeScreens.OpenId == "skills",
                   $"a level did not open the Skills bar: {root.ModeScreens.OpenId ?? "nothing open"}");
            yield return Shot("moba_05_skills");
            // Presses learn with the argument 4; the 30 ticks after it let the sim apply the
            // choice before the screenshot.
            root.ModeScreens.Press("learn", "4");
            fromTick = root.Session.Sim.Tick;
            while (root.Session.Sim.Tick < fromTick + 30) yield return null;
            yield return Frames(10);
            yield return Shot("moba_05b_learned");
            root.ModeScreens.Close();

            // Back to the base and the Shop, to buy a sword.
            var spawn = match.SpawnPoints[1];
            Arrive(spawn.x, spawn.y);
            fromTick = root.Session.Sim.Tick;
            while (root.Session.Sim.Tick < fromTick + 30) yield return null;
            root.ModeScreens.Toggle("shop");
            yield return Frames(10);
            Expect(root.ModeScreens.OpenId == "shop", "the Shop did not open");
            yield return Shot("moba_06_shop");
            root.ModeScreens.Press("buy", "iron_sword");
            fromTick = root.Session.Sim.Tick;
            while (root.Session.Sim.Tick < fromTick + 20) yield return null;
            yield return Frames(10);
            yield return Shot("moba_06b_bought");
            root.ModeScreens.Toggle("inventory");
            yield return Frames(10);
            Expect(root.ModeScreens.OpenId == "inventory", "the Inventory did not open");
            yield return Shot("moba_07_inventory");
            root.ModeScreens.Close();

            // The two bosses, pulled to the current tick.
            if (match.ModeState is DynValue state && state.UserData?.Object is ModeLua lua)
            {
                lua.vars.Set("drakeAt", DynValue.NewNumber(root.Session.Sim.Tick + 2));
                lua.vars.Set("colossusAt", DynValue.NewNumber(root.Session.Sim.Tick + 2));
            }
            fromTick = root.Session.Sim.Tick;
            while (root.Session.Sim.Tick < fromTick + 40) yield return null;
            // Only the Drake's arrival is checked; the Colossus is only photographed.
            Expect(match.World.Npcs.Any(f => f.Def.Id == "ruin_drake"), "the Drake did not come");

            Arrive(3520, 3420);
            fromTick = root.Session.Sim.Tick;
            while (root.Session.Sim.Tick < fromTick + 20) yield return null;
            yield return Shot("moba_08_drake");
            Arrive(1520, 1360);
            fromTick = root.Session.Sim.Tick;
            while (root.Session.Sim.Tick < fromTick + 20) yield return null;
            yield return Shot("moba_09_colossus");

            // Blue's mid tower, nearest the centre.
            var tower = match.World.Npcs
                             .Where(f => f.Def.Id == "ruin_tower" && f.Team == Team.Blue)
                             .OrderBy(f => (f.Position - new UnityEngine.Vector2(2560, 2560)).sqrMagnitude)
                             .FirstOrDefault();
            Expect(tower != null, "Blue's mid tower is gone");
            if (tower != null)
            {
                Arrive(tower.Position.x - 260, tower.Position.y + 200);
                fromTick = root.Session.Sim.Tick;
                // Waits up to 1500 ticks, or less if any Blue ruin_tower entity stands with y
                // above 3400.
                while (root.Session.Sim.Tick < fromTick + 1500 && !match.World.AllEntities().Any(e =>
                           e.Team == Team.Blue && e.Def.Id == "ruin_tower" && e.Position.y > 3400))
                    yield return null;
                yield return Frames(4);
                yield return Shot("moba_10_tower");
            }

            // Clears the scripted input set for the match, so it no longer idles the fighter after
            // this run.
            ScriptedInput = null;
        }
    }
}
