using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using GameCommons.CustomContent;
using CyleMex.Model;
using CyleMex.Presentation;
using CyleMex.Scripting;
using CyleMex.Server;
using UnityEngine;
using UnityEngine.UI;
using MatchType = CyleMex.Model.MatchType;

namespace CyleMex.Game
{
    /// The tests Run() names, over the iterators that hold them.
    public sealed partial class AutoPilot
    {
        private IEnumerator MobaTest(GameRoot root) => RunMoba(root);
        private IEnumerator FogTest(GameRoot root) => VerifyFogForm(root);
        private IEnumerator FriendlyFireTest(GameRoot root) => BuildRuleGames(root);
        private IEnumerator CleanSweepTest(GameRoot root) => CleanSweepFlow(root);
        private IEnumerator CreateFormTest(GameRoot root) => WalkCreateForm(root);
        private IEnumerator PayloadTest(GameRoot root) => Payload(root);
        private IEnumerator CaptureTheFlagTest(GameRoot root) => ModeSwitcherFlow(root);
        private IEnumerator GameTypesTest(GameRoot root) => GameTypes(root);
        private IEnumerator GameTypesJoinTest(GameRoot root) => GameTypeJoins(root);
        private IEnumerator OfflineTypedGame(GameRoot root, GameTypeEntry type) => CheckGameTypes(root, type);
        private IEnumerator LanJoinTest(GameRoot root, bool viaServer) => RunJoin(root, viaServer);
        private IEnumerator OnlineRoomTest(GameRoot root) => CheckJoining(root);
        private IEnumerator GamepadTest(GameRoot root) => Pad(root);
        private IEnumerator RebindTest(GameRoot root, UnityEngine.InputSystem.Gamepad pad) => Bindings(root, pad);
        private IEnumerator BullyRebuildTest(GameRoot root) => RebuildEverythingInTheCreatorCoroutine(root);

        /// Saves the fighter in the editor with Save &amp; Try It, then in practice faces a held
        /// dummy `reach` px away and uses each (name, action, wait, hits) in turn: the dummy must
        /// lose health exactly when `hits`. Back in the lobby the editor is on the fighter again.
        private IEnumerator TryInPractice(GameRoot root, string classId, (string name, int action, int wait, bool hits)[] uses,
            string shot, float reach, Action<Fighter, string> after = null)
        {
            MasterRoomController lobby = root.MasterRoom;
            lobby.SaveCharacter(thenTry: true);
            for (int i = 0; i < 2400 && root.Session == null; i++) yield return null;
            Expect(root.Session != null, "Save & Try It did not start a practice: " + (lobby.Model.TopPopup?.Message ?? "no popup"));
            if (root.Session == null) yield break;
            ScriptedInput = f => InputFrame.Idle(f.Position, 0f);
            yield return Frames(30);
            Fighter me = root.Session.LocalFighter;
            Fighter dummy = root.Session.Match.Players.Select(p => p.Fighter).FirstOrDefault(f => f != null && f != me);
            string id = classId ?? lobby.Creator.Editing?.Id;
            Expect(me != null && dummy != null && me.Def.Id == id, "practice is not as " + id + " with a dummy");
            if (me != null && dummy != null)
            {
                bool centred = ((IDebugMenu)root).CenteredCamera;
                if (!centred) root.Run(DebugCommand.CenterCamera);
                dummy.Locks |= LockFlags.Move | LockFlags.Turn | LockFlags.Dash;
                for (int n = 0; n < uses.Length; n++)
                {
                    var use = uses[n];
                    Place(dummy, me.Position + new Vector2(reach, 0f));
                    float before = dummy.Health;
                    BoundInputs.HoldCommand(P1, use.action, true);
                    yield return Frames(6);
                    BoundInputs.HoldCommand(P1, use.action, false);
                    yield return Frames(use.wait);
                    yield return Shot(shot + "_" + n);
                    log.WriteLine($"{shot}: {use.name}: the dummy {before:0} -> {dummy.Health:0}");
                    Expect((dummy.Health < before) == use.hits, use.hits ? use.name + " did not hurt the dummy" : use.name + " hurt the dummy");
                    after?.Invoke(me, use.name);
                    dummy.Health = dummy.MaxHealth;
                }
                if (!centred) root.Run(DebugCommand.CenterCamera);
            }
            ScriptedInput = null;
            root.GoToLobby();
            for (int i = 0; i < 600 && root.Session != null; i++) yield return null;
            yield return Frames(20);
        }

        /// King of the Hill on Crown Hill: three teams with bots, a hard bot playing the local fighter.
        private IEnumerator KothTest(GameRoot root)
        {
            MasterRoomController lobby = root.MasterRoom;
            lobby.OpenCreate();
            yield return Frames(5);
            CreateGamePanel panel = root.MasterRoomView.CreateForm;
            RoomSettings settings = panel.Form.Clone();
            settings.Host = HostMode.Offline;
            panel.Open(settings, false, false);
            yield return Frames(2);
            for (int i = 0; i < 20 && panel.Form.ArenaId != "crown_hill"; i++)
            {
                Button next = panel.transform.Find("Body/ArenaNext")?.GetComponent<Button>();
                if (next == null) break;
                next.onClick.Invoke();
                yield return Frames(2);
            }
            Expect(panel.Form.ArenaId == "crown_hill", "the Arena row did not reach Crown Hill");
            Expect(panel.Form.CustomMode == "koth", string.Format("Crown Hill's form is on {0}, not King of the Hill", panel.Form.Type));
            Expect(panel.Form.ScoreToWin == 200, string.Format("King of the Hill's usual target: {0} points", panel.Form.ScoreToWin));
            Expect(panel.transform.Find("Body/Setting_hill_points") != null, "no Hill Points row on the form");
            yield return Frames(3);
            yield return Shot("koth_01_create");

            panel.Form.Name = "Autopilot's hill";
            panel.Form.Teams = 3;
            panel.Form.RespawnSeconds = 4;
            panel.Submit();
            for (int i = 0; i < 600 && lobby.LocalRoom == null; i++) yield return null;
            OfflineRoom room = lobby.LocalRoom;
            Expect(room != null, "the King of the Hill game did not open");
            if (room == null) yield break;
            Expect(room.ActiveTeams.Count == 3, string.Format("three teams asked, {0} in the room", room.ActiveTeams.Count));
            for (int i = 0; i < 5; i++) lobby.AddBot(null);
            yield return Frames(20);
            yield return Shot("koth_02_room");

            Expect(room.WhyNotStart() == null, "the room cannot start: " + room.WhyNotStart());
            lobby.StartMatch();
            Expect(root.Session != null && root.Session.Match.Rules.Custom?.Id == "koth", "Start Game did not start King of the Hill");
            if (root.Session == null) yield break;
            Match match = root.Session.Match;
            for (int i = 0; i < 1200 && match.State != MatchState.Playing; i++) yield return null;
            yield return Frames(20);
            yield return Shot("koth_03_start");

            LocalBrain = root.Content.Bots.Create(BotSkill.Hard, 81);
            bool stoodOnHill = false;
            int shots = 0;
            for (int i = 0; i < 14400 && match.State != MatchState.Finished; i++)
            {
                Actor hill = Hill(match);
                Fighter me = root.Session.LocalFighter;
                // Well inside the hill (40 px in from its edge) while the hill is held.
                if (!stoodOnHill && hill != null && me != null && !me.IsGhost
                    && (me.Position - hill.Position).magnitude < hill.Width / 2f - 40f && hill.FrameRow > 0)
                {
                    stoodOnHill = true;
                    yield return Frames(10);
                    yield return Shot("koth_04_on_the_hill");
                }
                if (i % 1800 == 1799) yield return Shot(string.Format("koth_05_play_{0}", shots++));
                yield return null;
            }
            Expect(match.Scores.Values.Sum() > 0, "nobody scored on the hill in four minutes");
            Expect(stoodOnHill, "the local player never stood on the hill");
            log.WriteLine(string.Format("koth: scores {0}, state {1}", string.Join(", ", match.Scores.Select(kv => kv.Key + "=" + kv.Value)), match.State));
            if (match.State == MatchState.Finished)
            {
                yield return Frames(30);
                yield return Shot("koth_06_victory");
            }
            LocalBrain = null;
        }

        /// The create form's Hit Pause switch and rows, then the Bully's bat on a bot that cannot act:
        /// both freeze for exactly the configured pauses and both thaw.
        private IEnumerator HitPauseTest(GameRoot root)
        {
            MasterRoomController lobby = root.MasterRoom;
            lobby.OpenCreate();
            yield return Frames(5);
            CreateGamePanel create = root.MasterRoomView.CreateForm;
            RoomSettings settings = create.Form.Clone();
            Expect(settings.Mode.HitPauseOn, "a new room's form has Hit Pause off");
            settings.Host = HostMode.Offline;
            settings.Type = MatchType.Deathmatch;
            settings.ScoreToWin = 5;
            create.Open(settings, false, false);
            yield return Frames(3);
            string[] rows = { "HitPause", "RangedPause", "MeleePause", "AttackerPause" };
            CheckRows(create, rows, "with Hit Pause on");
            Expect(create.ShowTabOf("HitPause"), "the Hit Pause switch is on no tab");
            yield return Shot("hitpause_01_create");

            create.Form.Mode.Fog = 1;
            create.Open(create.Form.Clone(), false, false);
            yield return Frames(3);
            CheckRows(create, rows, "with the Fog of War on too");
            create.ShowTabOf("HitPause");
            yield return Shot("hitpause_02_create_with_fog");

            Toggle toggle = Row(create, "HitPause")?.GetComponent<Toggle>();
            Expect(toggle != null, "no Hit Pause switch on the form");
            if (toggle == null) yield break;
            toggle.isOn = false;
            yield return Frames(3);
            Expect(!create.Form.Mode.HitPauseOn, "the switch did not turn Hit Pause off");
            Expect(Row(create, "RangedPause") == null && Row(create, "MeleePause") == null && Row(create, "AttackerPause") == null,
                "the pause rows show with Hit Pause off");
            Row(create, "HitPause").GetComponent<Toggle>().isOn = true;
            yield return Frames(3);
            Expect(create.Form.Mode.HitPauseOn && Row(create, "MeleePause") != null, "the switch did not turn Hit Pause back on");

            create.Form.Mode.Fog = 0;
            create.Form.Type = MatchType.Attackers;
            create.Form.ScoreToWin = 50;
            create.Form.Name = "Autopilot's hits";
            create.Submit();
            for (int i = 0; i < 600 && lobby.LocalRoom == null; i++) yield return null;
            OfflineRoom room = lobby.LocalRoom;
            Expect(room != null, "the Hit Pause game did not open");
            if (room == null) yield break;
            room.SetClass(room.Local.Id, "bully");
            lobby.AddBot(Team.Blue);
            yield return Frames(20);

            Expect(room.WhyNotStart() == null, "the room cannot start: " + room.WhyNotStart());
            lobby.StartMatch();
            MatchSession session = root.Session;
            Expect(session != null && session.Match.Rules.Mode.HitPauseOn, "the match did not start with Hit Pause");
            if (session == null) yield break;
            Match match = session.Match;
            for (int i = 0; i < 1200 && match.State != MatchState.Playing; i++) yield return null;
            yield return Ticks(120);

            Fighter bully = session.LocalFighter;
            Fighter bot = match.Players.Where(p => p.IsBot && p.Fighter != null).Select(p => p.Fighter).FirstOrDefault();
            Expect(bully != null && bully.Def.Id == "bully" && bot != null, "not the Bully against a bot");
            if (bully == null || bot == null) yield break;
            if (!((IDebugMenu)root).CenteredCamera) root.Run(DebugCommand.CenterCamera);
            bot.Locks |= LockFlags.Actions;
            Vector2 center = session.World.Config.Bounds.center;
            // Just inside bat reach: half of each width plus 6 px between the centres.
            float gap = (bully.Width + bot.Width) * 0.5f + 6f;
            Place(bully, center);
            int start = session.Sim.Tick;
            ScriptedInput = f => BatSwing(f, session.Sim.Tick - start);
            Place(bot, center + new Vector2(gap, 0f));
            log.WriteLine(string.Format("hit pause: the Bully at {0}, {1:0} px wide; the bot {2} at {3}, {4:0} px wide",
                bully.Position, bully.Width, bot.Def.Id, bot.Position, bot.Width));
            float healthBefore = bot.Health;
            int botPause = 0, bullyPause = 0, hitTick = -1, ticksSinceHit = 0;
            for (int i = 0; i < 400 && hitTick < 0; i++)
            {
                yield return Ticks(1);
                if (bot.HitPauseTicks <= 0)
                {
                    if (bot.Health >= healthBefore) Place(bot, bully.Position + new Vector2(gap, 0f));
                    continue;
                }
                // The pause may be seen a few ticks after the blow: those ticks are added back.
                hitTick = bot.LastHitTick;
                ticksSinceHit = session.World.Tick - bot.LastHitTick;
                botPause = bot.HitPauseTicks + ticksSinceHit;
                bullyPause = bully.HitPauseTicks + ticksSinceHit;
            }
            log.WriteLine(string.Format("hit pause: the bat hit at tick {0} ({1} ticks ago), the bot {2} -> {3} frozen {4}, the Bully frozen {5}",
                hitTick, ticksSinceHit, healthBefore, bot.Health, botPause, bullyPause));
            Check(hitTick >= 0 && bot.Health < healthBefore, "the Bully's bat hurt the bot");
            Check(botPause == match.Rules.Mode.MeleePause, string.Format("the bot froze for the melee pause ({0} of {1})", botPause, match.Rules.Mode.MeleePause));
            Check(bullyPause == match.Rules.Mode.AttackerPause, string.Format("and so did the Bully ({0} of {1})", bullyPause, match.Rules.Mode.AttackerPause));
            yield return Frames(1);

            IViewProbe probe = Probe(root);
            if (probe != null && hitTick >= 0)
            {
                bool drawn = probe.TryGetDrawn(bot, "squash", out float squash, out float angle);
                log.WriteLine(string.Format("blow: the bot squashed by {0:0.###} along {1:0.##} rad", squash, angle));
                Check(drawn && Mathf.Abs(squash) > 0.01f, string.Format("the bat's blow squashes the bot (squash {0:0.###})", squash));
            }
            yield return Shot("hitpause_03_frozen");
            if (hitTick >= 0)
            {
                yield return Ticks(botPause - ticksSinceHit + 1);
                Check(bot.HitPauseTicks == 0 && !bot.HitPausedThisTick && bully.HitPauseTicks == 0, "the pause ran out for both");
            }
            ScriptedInput = null;
        }

        /// Hosts on this PC (listed online when the lobby is), waits for a second human, plays a
        /// short match, Play again, then leaves and checks the lobby goes back online.
        private IEnumerator LanHostTest(GameRoot root)
        {
            MasterRoomController lobby = root.MasterRoom;
            LobbyModel model = lobby.Model;
            var host = new HostFlow { lobby = lobby, model = model };
            bool wasOnline = model.Online;
            lobby.OpenCreate();
            yield return Frames(10);
            RoomSettings settings = lobby.DefaultSettings();
            settings.Host = HostMode.ThisPc;
            settings.ListOnline = wasOnline;
            settings.Name = "Autopilot LAN";
            settings.Type = MatchType.Deathmatch;
            settings.ScoreToWin = 1;
            settings.Lives = 1;
            settings.RespawnSeconds = 3;
            yield return Shot("10_lan_create");

            lobby.CreateGame(settings);
            yield return WaitFor(host.IsConnectedAndSeated, 30f);
            host.room = lobby.OnlineRoom;
            Expect(host.room != null && model.Screen == ContentScreen.Room && host.IsSeated(), "hosting on this PC did not open the room with its host seated");
            if (host.room == null) yield break;
            Expect(host.room.IsHost && lobby.Hosting.IsHosting, "this PC's game has another host");
            if (wasOnline)
            {
                yield return WaitFor(host.IsRendezvousBound, 15f);
                Expect(lobby.Hosting.Current?.Rendezvous?.State == RendezvousState.Open,
                    "the online server did not list the game: " + lobby.Hosting.Current?.Rendezvous?.Text);
            }
            yield return Frames(10);
            Expect(host.room.HostLine.StartsWith("Hosting on"), "the room header does not say where the game runs: " + host.room.HostLine);
            yield return Shot("10_lan_host_room");

            yield return WaitFor(host.HasTwoHumans, 120f);
            Expect(host.room.Members.Count(m => !m.IsBot) >= 2, "nobody joined the game on this PC");
            yield return WaitFor(host.CanStart, 60f);
            Expect(host.room.WhyNotStart() == null, "the game on this PC cannot start: " + host.room.WhyNotStart());
            yield return Frames(10);
            yield return Shot("10_lan_host_joined");

            lobby.StartMatch();
            yield return WaitFor(host.InMatch, 20f);
            Expect(lobby.Session.InMatch, "the match on this PC did not start");
            if (lobby.Session.InMatch)
            {
                yield return Frames(600);
                yield return Shot("10_lan_host_match");
                root.OnlinePlayAgain();
                yield return WaitFor(host.BackInRoom, 20f);
                Expect(!lobby.Session.InMatch && model.InRoom, "Play again did not bring the game on this PC back to its room");
            }
            yield return Frames(120);

            lobby.LeaveRoom();
            yield return Frames(5);
            Expect(model.TopPopup?.Kind == PopupKind.Confirm && model.TopPopup.Message.Contains("for everyone"),
                "leaving this PC's game did not warn that it closes for everyone");
            if (model.TopPopup?.Kind == PopupKind.Confirm) lobby.Answer(model.TopPopup, true);
            yield return WaitFor(host.LeftRoom, 20f);
            Expect(!model.InRoom && !lobby.Hosting.IsHosting, "leaving did not stop the game on this PC");
            if (wasOnline)
            {
                yield return WaitFor(host.IsOnline, 20f);
                Expect(model.Online && model.ConnectionKind == "Online", "the host did not go back to the online server");
            }
            yield return Shot("10_lan_host_left");
        }

        /// Bomb Defusal on Dust: the form, mounting the carrier, the plant prompt, planting, the
        /// round won and the next round.
        private IEnumerator BombTest(GameRoot root)
        {
            MasterRoomController lobby = root.MasterRoom;
            lobby.OpenCreate();
            yield return Frames(5);
            CreateGamePanel create = root.MasterRoomView.CreateForm;
            RoomSettings settings = create.Form.Clone();
            settings.Host = HostMode.Offline;
            settings.ArenaId = "dust";
            settings.Type = MatchType.Custom;
            settings.CustomMode = "bomb";
            // Two rounds to win, so there is a next round to watch.
            settings.ScoreToWin = 2;
            create.Open(settings, false, false);
            yield return Frames(3);
            Expect(create.Form.ArenaId == "dust" && create.Form.CustomMode == "bomb",
                string.Format("the form is on {0} {1}, not Dust's Bomb Defusal", create.Form.ArenaId, create.Form.Type));
            foreach (string name in new[] { "Setting_round_time", "Setting_fuse_time", "Setting_plant_time", "Setting_defuse_time", "AllowMounts" })
                Expect(Row(create, name) != null, "no " + name + " row on Bomb Defusal's form");
            Expect(Row(create, "Respawn") == null, "Bomb Defusal's form has a Respawn row (one life a round)");
            Expect(create.transform.Find("Body/Label_ScoretoWin")?.GetComponent<Text>()?.text == "Rounds to Win", "the score row is not Rounds to Win");
            CheckRows(create, new[] { "Setting_defuse_time", "AllowMounts" }, "on Bomb Defusal");
            yield return Shot("bomb_01_create");

            create.Form.Name = "Autopilot's bomb";
            create.Submit();
            for (int i = 0; i < 600 && lobby.LocalRoom == null; i++) yield return null;
            OfflineRoom room = lobby.LocalRoom;
            Expect(room != null, "the Bomb Defusal game did not open");
            if (room == null) yield break;
            Expect(room.ActiveTeams.Count == 2 && room.ActiveTeams[0] == Team.Red && room.ActiveTeams[1] == Team.Blue, "Bomb Defusal is Red against Blue");
            // Two Blue bots against the lone Red player, who then always holds the bomb.
            lobby.AddBot(Team.Blue);
            lobby.AddBot(Team.Blue);
            yield return Frames(20);
            yield return Shot("bomb_02_room");

            Expect(room.WhyNotStart() == null, "the room cannot start: " + room.WhyNotStart());
            lobby.StartMatch();
            Expect(root.Session != null && root.Session.Match.Rules.Custom?.Id == "bomb", "Start Game did not start Bomb Defusal");
            if (root.Session == null) yield break;
            Match match = root.Session.Match;
            for (int i = 0; i < 1200 && match.State != MatchState.InProgress; i++) yield return null;
            yield return Ticks(20);
            Fighter carrier = root.Session.LocalFighter;
            Expect(carrier != null && carrier.Team == Team.Red, "the local player attacks (Red)");
            if (!((IDebugMenu)root).CenteredCamera) root.Run(DebugCommand.CenterCamera);
            Expect(carrier != null && carrier.HasStatus("has_bomb"), "the attackers' only player does not carry the bomb");
            yield return Shot("bomb_03_start");
            if (carrier == null) yield break;

            Actor referee = match.World.LevelObjects.FirstOrDefault(a => a.Def.Id == "bomb_control");
            Actor site = match.World.LevelObjects.FirstOrDefault(a => a.Def.Id == "bomb_site");
            Expect(referee != null && site != null, "Dust has no bomb referee or bombsite");
            if (referee == null || site == null) yield break;
            int since = root.Session.Sim.Tick;
            while (carrier.HasStatus("etheral") && root.Session.Sim.Tick < since + 300) yield return null;
            List<Fighter> bots = match.Players.Where(p => p.IsBot && p.Fighter != null).Select(p => p.Fighter).ToList();
            // The bots are frozen while the carrier mounts and plants.
            foreach (Fighter bot in bots) bot.Locks |= LockFlags.NoMovement | LockFlags.NoAttack | LockFlags.NoAbilities;
            Actor bomb = match.World.LevelObjects.FirstOrDefault(a => a.Def.Id == "bomb");
            ScriptedInput = MountKey;
            int cast = root.Session.Sim.Tick;
            yield return Ticks(20);
            Expect(carrier.HasStatus("mounting"), "Z off a site did not start the mount cast");
            yield return Frames(2);
            Expect(root.Frame.ShowsMountCast(carrier, true, out float castLeft) && castLeft > 0f, "no mount cast bar over the carrier");
            yield return Shot("bomb_03b_mount_cast");
            while (!carrier.HasStatus("mounted") && root.Session.Sim.Tick < cast + 240) yield return null;
            Expect(carrier.HasStatus("mounted"), "Z off a site did not mount the carrier");
            yield return Frames(2);
            Expect(bomb != null && root.Frame.RidesOn(bomb, LookHints.Read(bomb.Def.ViewHints), out Fighter rider) && rider == carrier,
                "the carried bomb does not ride over its mounted carrier");
            yield return Shot("bomb_03c_mounted");

            carrier.Position = site.Position;
            carrier.UpdateHitBox();
            ScriptedInput = f => InputFrame.Idle(f.Position, -Mathf.PI / 2f);
            yield return Ticks(4);
            Expect(carrier.HasStatus("bomb_use"), "standing on A with the bomb gives no use control");
            yield return Frames(3);
            // The prompt names the key bound to "mount", the key that plants on the site.
            string key = "[" + KeyLabels.Name("mount") + "]";
            Text prompt = GameObject.Find("ActionPrompt")?.GetComponent<Text>();
            Expect(prompt != null && prompt.text.Contains("TO PLANT") && prompt.text.Contains(key),
                "no plant prompt naming " + key + " on the site: '" + prompt?.text + "'");
            yield return Shot("bomb_03d_prompt");

            ScriptedInput = MountKey;
            yield return Ticks(90);
            Expect(carrier.HasStatus("planting") && !carrier.HasStatus("mounting") && !carrier.HasStatus("mounted"), "holding Z on the site did not plant (or it mounted)");
            prompt = GameObject.Find("ActionPrompt")?.GetComponent<Text>();
            Expect(prompt != null && prompt.text.Contains("PLANTING"), "the prompt does not say it is planting: '" + prompt?.text + "'");
            yield return Shot("bomb_04_planting");

            // The referee's frame column 3 is the planted bomb.
            since = root.Session.Sim.Tick;
            while (root.Session.Sim.Tick < since + 600 && referee.FrameCol != 3) yield return null;
            Expect(referee.FrameCol == 3, string.Format("the bomb was not planted (the referee's state {0})", referee.FrameCol));
            ScriptedInput = null;
            foreach (Fighter bot in bots) bot.Locks &= ~(LockFlags.NoMovement | LockFlags.NoAttack | LockFlags.NoAbilities);
            yield return Ticks(30);
            yield return Shot("bomb_05_planted");

            LocalBrain = root.Content.Bots.Create(BotSkill.Hard, 77);
            string Scores() => string.Join(", ", match.Scores.Select(kv => kv.Key + "=" + kv.Value));
            since = root.Session.Sim.Tick;
            while (root.Session.Sim.Tick < since + 5400 && match.Scores.Values.Sum() == 0) yield return null;
            Expect(match.Scores.Values.Sum() == 1, "nobody took the round in 90 s (scores " + Scores() + ")");
            log.WriteLine(string.Format("bomb: round taken, referee state {0}, scores {1}", referee.FrameCol, Scores()));
            yield return Shot("bomb_06_round_over");
            since = root.Session.Sim.Tick;
            while (root.Session.Sim.Tick < since + 480 && match.State != MatchState.InProgress) yield return null;
            while (root.Session.Sim.Tick < since + 600) yield return null;
            yield return Shot("bomb_07_next_round");
            LocalBrain = null;
        }

        /// Holds the mount key, facing up.
        private static InputFrame MountKey(Fighter f)
        {
            InputFrame input = InputFrame.Idle(f.Position, -Mathf.PI / 2f);
            input.Action = ActionCodes.Mount;
            return input;
        }

        /// A game type used in a room: Use in Room, its numbers saved from the room, the chat lines
        /// that say so, the room's settings line, and a match on the saved numbers.
        private IEnumerator RoomTypesTest(GameRoot root)
        {
            MasterRoomController lobby = root.MasterRoom;
            LobbyModel model = lobby.Model;
            MasterRoomView view = root.MasterRoomView;
            GameTypeWorkspace workspace = lobby.Workspace;
            Expect(workspace != null, "this game has no game type library");
            if (workspace == null) yield break;
            GameTypeEntry type = workspace.CreateNew("Lobby Numbers", null);
            Expect(type != null, "New did not make an own type");
            if (type == null) yield break;
            string error = workspace.SaveDetails(type, "Lobby Numbers", "1", "Numbers changed from a game room.");
            Expect(error == null, "saving the type's details failed: " + error);
            string location = workspace.Selected.Location;
            bool Said(string line) => model.Game.Lines.Any(l => l.Text == line);
            lobby.OpenCreate();
            yield return Frames(5);

            RoomSettings settings = view.CreateForm.Form.Clone();
            settings.Host = HostMode.Offline;
            settings.GameType = default(Hash32);
            settings.Map = default(Hash32);
            settings.ArenaId = "arena";
            settings.Type = MatchType.Elimination;
            settings.CustomMode = "";
            settings.ScoreToWin = 10;
            settings.Mode.Fog = 0;
            lobby.CreateGame(settings);
            for (int i = 0; i < 600 && lobby.LocalRoom == null; i++) yield return null;
            OfflineRoom room = lobby.LocalRoom;
            Expect(room != null, "the offline game did not open: " + (model.TopPopup?.Message ?? "no room"));
            if (room == null) yield break;
            lobby.AddBot(null);
            yield return Frames(10);
            yield return Shot("rt_01_room");

            lobby.OpenGameTypes();
            yield return Frames(10);
            Expect(model.Screen == ContentScreen.GameTypes && lobby.LocalRoom == room, "Game Types did not open in the room");
            workspace.Select(workspace.Library.All.FirstOrDefault(e => e.Location == location));
            yield return Frames(5);
            Button use = view.TypesForm.GetComponentsInChildren<Button>(true).FirstOrDefault(b => b.name == "Practice");
            Expect(use != null && ButtonLabel(use) == "Use in Room" && use.IsInteractable(), "no usable Use in Room button (" + ButtonLabel(use) + ")");
            yield return Shot("rt_02_types_in_room");

            Hash32 hash = workspace.Selected.Hash;
            use?.onClick.Invoke();
            for (int i = 0; i < 1800 && (room.Package == null || room.Package.Hash != hash); i++) yield return null;
            yield return Frames(10);
            Expect(room.Package != null && room.Package.Hash == hash && ReferenceEquals(lobby.RoomContent, room.Content), "Use in Room did not switch the room to the type");
            Expect(model.Game.Lines.Any(l => l.Text.StartsWith("You changed the game type: Standard → Lobby Numbers 1")), "the chat did not say the type changed: " + LastLines(model));
            Expect(model.Screen == ContentScreen.GameTypes, "Use in Room left Game Types");
            Expect(ButtonLabel(use) == "In Room" && !use.IsInteractable(), "the button does not say the room plays the type (" + ButtonLabel(use) + ")");
            yield return Shot("rt_03_used_in_room");

            lobby.OpenTuningEditor(workspace.Selected);
            yield return Frames(10);
            Expect(model.Screen == ContentScreen.TuningEditor && lobby.Tuning != null, "Edit numbers did not open in the room");
            if (lobby.Tuning == null) yield break;
            Button save = view.TuningForm.GetComponentsInChildren<Button>(true).FirstOrDefault(b => b.name == "SavePractice");
            Expect(ButtonLabel(save) == "Save & Use in Room", "Save & Practice did not become Save & Use in Room (" + ButtonLabel(save) + ")");
            Expect(lobby.Tuning.Set("baseball.size_multiplier", "3") == null, "size_multiplier 3 was refused");
            Expect(lobby.Tuning.Set("wizard.basic.max_health", "400") == null, "max_health 400 was refused");
            lobby.SaveTuning(false);
            for (int i = 0; i < 1800 && room.Package != null && room.Package.Hash == hash; i++) yield return null;
            yield return Frames(10);
            Expect(room.Package != null && room.Package.Hash != hash, "saving the numbers did not update the room");
            Expect(Said("You updated Lobby Numbers."), "the chat did not say the type was updated: " + LastLines(model));
            Expect(Said("Numbers: baseball.size_multiplier 1 → 3 · wizard.basic.max_health 350 → 400."), "the chat did not list the numbers: " + LastLines(model));
            Expect(model.Screen == ContentScreen.TuningEditor, "Save closed the editor");
            view.TuningForm.ShowSection("baseball");
            yield return Frames(5);
            yield return Shot("rt_04_saved_numbers");

            lobby.CloseTuningEditor();
            yield return Frames(5);
            lobby.CloseGameTypes();
            yield return Frames(10);
            Expect(model.Screen == ContentScreen.Room, "Back from Game Types did not return to the room");
            yield return Shot("rt_05_room_chat");

            lobby.OpenSettings();
            yield return Frames(5);
            RoomSettings edited = view.CreateForm.Form.Clone();
            Hash32? roomType = room.Package?.Hash;
            Expect(roomType.HasValue && edited.GameType == roomType.Value, "Edit Settings does not show the room's type");
            edited.ScoreToWin = 25;
            edited.Mode.Fog = 1;
            lobby.ApplySettings(edited);
            yield return Frames(10);
            Expect(Said("You changed the settings: Score to Win 10 → 25 · Fog of War on."), "the chat did not name the settings: " + LastLines(model));
            yield return Shot("rt_06_settings_line");

            Expect(room.WhyNotStart() == null, "the room cannot start: " + room.WhyNotStart());
            lobby.StartMatch();
            yield return Frames(10);
            Expect(Mathf.Abs(root.Content.GetTuning("baseball", "size_multiplier").GetValueOrDefault() - 3f) < 0.001f, "the match does not play the saved numbers");
            yield return Frames(120);
            yield return Shot("rt_07_match");
            root.BackToRoom();
            yield return Frames(10);
            root.GoToLobby();
            yield return Frames(10);
            GameTypeEntry made = workspace.Library.All.FirstOrDefault(e => e.Location == location);
            if (made != null) workspace.Delete(made);
        }
    }
}
