/*
 * Two AutoPilot coroutines that drive the game's own UI and simulation and record each failed
 * check through Expect. FogFlow turns the Fog of War on in the create form and checks its rows,
 * opens an offline room with three bots and starts the match. It then moves the fighters and swaps
 * ScriptedInput to check what the fog hides ahead, behind, behind a wall and through a teammate's
 * view, taking a Shot at each stage. WalkSettingsTabs shows each settings tab in turn, checks
 * which rows are shown and where they sit, then restores the tab it found. Both wait by yielding
 * frames or simulation ticks, and stop with yield break where a missing object would make later
 * steps dereference null.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MoonSharp.Interpreter;
using CyleMex.Client;
using CyleMex.Model;
using CyleMex.Net;
using CyleMex.Presentation;
using CyleMex.Server;
using UnityEngine;
using UnityEngine.UI;
using MatchType = CyleMex.Model.MatchType;

namespace CyleMex.Game
{
    public sealed partial class AutoPilot : MonoBehaviour
    {
        // Turns the Fog of War on in the create form, starts an offline match on Dust and
        // checks what the fog hides from the player.
        IEnumerator FogFlow(GameRoot root)
        {
            MasterRoomController lobby = root.MasterRoom;
            MasterRoomView view = root.MasterRoomView;
            // The create panel is read from the view only after OpenCreate and a five-frame wait.
            lobby.OpenCreate();
            yield return Frames(5);

            CreateGamePanel window = view.CreateForm;
            // The form's settings are cloned and edited, then handed to Open.
            RoomSettings form = window.Form.Clone();
            form.Host = HostMode.Offline;
            form.ArenaId = "dust";
            form.Type = MatchType.Deathmatch;
            form.ScoreToWin = 5;
            window.Open(form, false, false);
            yield return Frames(3);

            // Off until the switch turns it on.
            Expect(
                window.GetRow("FogConeAngle") == null && window.GetRow("FogConeLength") == null,
                "the cone's rows show with the Fog of War off");

            // A missing FogOfWar row gives a null switch through the null-conditional call; Expect
            // records that and the flow stops.
            Toggle fogSwitch = window.GetRow("FogOfWar")?.GetComponent<Toggle>();
            Expect(fogSwitch != null, "no Fog of War switch on the form");
            if (fogSwitch == null) yield break;
            // Setting Toggle.isOn raises the toggle's onValueChanged event; the next check reads
            // the result from window.Form.Mode, not from the switch.
            fogSwitch.isOn = true;
            yield return Frames(3);

            Expect(window.Form.Mode.FogOfWar, "the switch did not turn the Fog of War on");
            var rows = new[] { "FogOfWar", "FogConeAngle", "FogConeLength" };
            foreach (string row in rows)
            {
                Expect(window.GetRow(row) != null, "no " + row + " row with the Fog of War on");
                foreach (string button in new[] { "CreateGame", "Default", "Cancel" })
                    Expect(!Overlap(window.GetRow(row), window.GetRow(button)),
                        "the form's " + row + " row overlaps its " + button + " button");
            }
            Expect(window.ShowTabOf("FogOfWar"),
                "the Fog of War switch is on no tab");
            yield return Shot("fog_01_create");

            window.Form.Name = "Autopilot's fog";
            window.Submit();
            // Waits at most 600 frames for the local room to appear.
            for (int i = 0; i < 600 && lobby.LocalRoom == null; i++) yield return null;
            OfflineRoom room = lobby.LocalRoom;
            Expect(room != null, "the fogged game did not open");
            if (room == null) yield break;

            // One Red bot and two Blue bots: the later check for one teammate and two foes passes
            // only if the player is on Red.
            lobby.AddBot(Team.Red);
            lobby.AddBot(Team.Blue);
            lobby.AddBot(Team.Blue);
            yield return Frames(20);

            // WhyNotStart gives null when the room can start, otherwise a reason, which goes into
            // the message.
            Expect(room.WhyNotStart() == null, "the room cannot start: " + room.WhyNotStart());
            lobby.StartMatch();
            Expect(root.Session != null && root.Session.Match.Rules.Mode.FogOfWar,
                "the match did not start with the Fog of War");
            if (root.Session == null) yield break;
            Match match = root.Session.Match;

            // Waits up to 1200 frames for Running; the result is not checked, so the tick wait
            // below runs either way.
            for (int i = 0; i < 1200 && match.State != MatchState.Running; i++) yield return null;

            // Counts simulation ticks rather than frames, because it is the simulation's state
            // that has to advance.
            int fromTick = root.Session.Sim.Tick;
            while (root.Session.Sim.Tick < fromTick + 20) yield return null;

            Fighter me = root.Session.LocalFighter;
            var bots = match.Players.Where(p => p.IsBot && p.Fighter != null)
                .Select(p => p.Fighter).ToList();
            // The bots list holds every bot fighter; the one on the player's team becomes the
            // teammate and the other two are the foes.
            Fighter teammate = me != null ? bots.FirstOrDefault(IsTeammate) : null;
            // foes is null when me is null, but the check below reads foes.Count only after me and
            // teammate test non-null.
            List<Fighter> foes = me != null ? bots.Where(IsFoe).ToList() : null;
            Expect(me != null && teammate != null && foes.Count == 2,
                "not the player and a teammate against two");
            if (me == null || teammate == null || foes.Count != 2) yield break;

            // The bots are locked so they stay where Place puts them and do nothing on their own.
            foreach (Fighter fighter in bots)
                fighter.Locks |= LockFlags.Movement | LockFlags.Actions | LockFlags.Chatter;

            ViewFrame frame = root.Frame;
            Expect(frame.Fogged, "the player's view is not fogged");
            // The camera is centred through the debug command only if it is not already centred.
            if (!((IDebugMenu)root).CenteredCamera)
                root.Run(DebugCommand.CenterCamera);

            // Find a direction with open ground and a clear line of sight both ways from
            // the player, and stand one enemy ahead and one behind.
            SightLines rocks = new SightLines();
            rocks.Refresh(match.World);
            Vector2 at = me.Position;
            Vector2 heading = Vector2.right;
            bool apart = false;
            // Tries 24 headings PI/12 (15°) apart, so i = 6 gives 90°; the loop stops at the first
            // heading whose points 350 ahead and 300 behind are open ground with clear sight from
            // the player, and heading keeps that direction.
            for (int i = 0; i < 24 && !apart; i++)
            {
                heading = SimMath.Direction(i * Mathf.PI / 12);
                apart = IsOpenGround(at + heading * 350f) && IsOpenGround(at - heading * 300f)
                    && rocks.Clear(at, at + heading * 350f) && rocks.Clear(at, at - heading * 300f);
            }
            Expect(apart, "no open ground round the player's spawn");
            if (!apart) yield break;
            // foes[0]'s spawn point is saved before it moves; the teammate and later foes[1] are
            // parked there, out of the way.
            Vector2 cover = foes[0].Position;
            Place(foes[0], at + heading * 350f);
            Place(foes[1], at - heading * 300f);
            Place(teammate, cover);

            // Waits ten ticks so the scripted input takes effect, then two frames so the view
            // redraws the fog.
            ScriptedInput = AimAt;
            fromTick = root.Session.Sim.Tick;
            while (root.Session.Sim.Tick < fromTick + 10) yield return null;
            yield return Frames(2);

            Expect(!frame.FogHides(foes[0]), "the enemy in front of the player is hidden");
            Expect(frame.FogHides(foes[1]), "the enemy behind the player shows through the fog");
            // Exactly two sight cones are expected: the player's and its teammate's.
            Expect(frame.Sight.Count == 2,
                frame.Sight.Count + " looks drawn, not the player's and its teammate's");
            yield return Shot("fog_02_ahead");

            // Turn the player round.
            ScriptedInput = AimAway;
            fromTick = root.Session.Sim.Tick;
            while (root.Session.Sim.Tick < fromTick + 10) yield return null;
            yield return Frames(2);
            Expect(frame.FogHides(foes[0]) && !frame.FogHides(foes[1]),
                "turned round, the fog still shows the one ahead and hides the one behind");
            yield return Shot("fog_03_turned");

            // A wall with open ground on both sides: the player stands on one side, an enemy
            // on the other.
            Actor wall = null;
            Vector2 stood = Vector2.zero, spot = Vector2.zero;
            Vector2 axis = Vector2.right;
            // Candidate walls are sight-blocking level objects, nearest the player first; only box
            // shapes are tried.
            foreach (Actor actor in match.World.LevelObjects.Where(SightLines.Blocks).OrderBy(SqDistanceToMe))
            {
                HitShape box = actor.HitBox;
                if (box.Kind != ShapeKind.Box) continue;
                (Vector2 around, float facing, float across)[] sides =
                {
                    (box.AxisX, box.HalfWidth, box.HalfLength),
                    (box.AxisY, box.HalfLength, box.HalfWidth),
                };
                // Each pair is an axis, the half extent along it and the half extent across it.
                // For facing 20 the player stands 130 from the centre on one side and the enemy
                // 130 on the other, and the point 160 past the enemy, where the teammate later
                // stands, must be open ground too.
                foreach ((Vector2 around, float facing, float across) in sides)
                {
                    // A wall narrower than 140 across is skipped.
                    if (across < 70f) continue;
                    Vector2 inside = box.Center - around * (facing + 110f);
                    Vector2 outside = box.Center + around * (facing + 110f);
                    if (!(IsOpenGround(inside) && IsOpenGround(outside) && IsOpenGround(outside + around * 160f))) continue;
                    wall = actor;
                    stood = inside;
                    spot = outside;
                    axis = around;
                    // This break leaves only the sides loop; the check below it leaves the wall
                    // loop.
                    break;
                }
                if (wall != null) break;
            }
            Expect(wall != null, "no wall on Dust with open ground on both sides");
            if (wall == null) yield break;

            // The player is moved directly, with its hit box updated to match the new position.
            me.Position = stood;
            me.UpdateHitBox();
            Place(foes[0], spot);
            Place(foes[1], cover);
            Place(teammate, cover + new Vector2(60, 0));

            ScriptedInput = HoldStill;
            fromTick = root.Session.Sim.Tick;
            while (root.Session.Sim.Tick < fromTick + 10) yield return null;
            yield return Frames(2);
            Expect(frame.FogHides(foes[0]), "the enemy behind the wall at " + wall.Position + " shows through it");
            yield return Shot("fog_04_wall");

            // The teammate stands 160 beyond the enemy, turned along -axis to face back towards it
            // and the wall, so only its view can reveal the enemy.
            Place(teammate, spot + axis * 160f);
            teammate.Rotation = SimMath.Angle(-axis);
            fromTick = root.Session.Sim.Tick;
            while (root.Session.Sim.Tick < fromTick + 10) yield return null;
            yield return Frames(2);
            Expect(!frame.FogHides(foes[0]),
                "the teammate looking at the enemy behind the wall doesn't show it to the player");
            yield return Shot("fog_05_teammate");

            log.WriteLine("fog: wall at " + wall.Position + ", looks " + frame.Sight.Count
                + ", rocks " + rocks.Count);

            // Scripted input is set to null at the end of the flow.
            ScriptedInput = null;
        }

        // Shows each tab of the settings card in turn and checks that only its rows show,
        // that no row overlaps another row or a button, and that every row sits inside the card.
        IEnumerator WalkSettingsTabs(CreateGamePanel create, string when, string shot)
        {
            // Looks up the parts of the panel's body by name; a missing one gives null.
            RectTransform Part(string name) => create.transform.Find("Body/" + name) as RectTransform;

            // card is the reference rectangle for the containment check; the missing-tabs case is
            // recorded but does not stop the walk.
            RectTransform card = Part("SettingsCard");
            Expect(card != null && Part("SettingsTabs") != null, "no settings card or tabs " + when);
            if (card == null) yield break;
            var cardBox = Placed(card);
            // Only buttons active in the hierarchy are kept for the overlap checks.
            var buttons = new[] { "CreateGame", "Apply", "Default", "Cancel", "HostNote", "ModeHelp", "MatchType", "SettingsTabs" }
                .Select(Part)
                .Where(r => r != null && r.gameObject.activeInHierarchy).ToList();

            // The tab shown on entry, restored after the walk.
            int starting = create.ShownTab;
            // tabNames is indexed by page, so it needs an entry for each of the TabCount pages or
            // the lookup throws.
            string[] tabNames = { "rules", "players", "combat", "vision" };
            for (int page = 0; page < CreateGamePanel.TabCount; page++)
            {
                create.ShowTab(page);
                yield return Frames(2);
                string onTab = "on the " + tabNames[page] + " tab " + when;

                var parts = create.TabParts(page).ToList();
                Expect(parts.Count > 0, "no rows " + onTab);
                Expect(parts.All(p => p.gameObject.activeInHierarchy), "a row is hidden " + onTab);
                for (int other = 0; other < CreateGamePanel.TabCount; other++)
                {
                    if (other == page) continue;
                    // activeSelf is tested, so another tab's rows must be switched off themselves,
                    // not merely sit under an inactive parent.
                    Expect(create.TabParts(other).All(p => !p.gameObject.activeSelf),
                        "the " + tabNames[other] + " tab's rows show " + onTab);
                }

                // A slider's value label is checked as a row of its own, but not against its slider.
                var checkedParts = parts.SelectMany(p => p.GetComponent<Slider>() != null
                    && p.Find("Value") is RectTransform value ? new RectTransform[] { p, value }
                    : new[] { p }).ToList();
                // Each pair is compared once; a slider and its own value label are skipped by the
                // parent test below.
                for (int i = 0; i < checkedParts.Count; i++)
                for (int j = i + 1; j < checkedParts.Count; j++)
                {
                    if (checkedParts[j].parent == checkedParts[i] || checkedParts[i].parent == checkedParts[j]) continue;
                    Expect(!Overlap(checkedParts[i], checkedParts[j]),
                        checkedParts[i].name + " overlaps " + checkedParts[j].name + " " + onTab);
                }
                foreach (RectTransform row in checkedParts)
                foreach (RectTransform button in buttons)
                    Expect(!Overlap(row, button),
                        row.name + " overlaps " + button.name + " " + onTab);
                // Containment is checked for the rows alone, not their value labels, through both
                // corners of each row's placed rectangle.
                foreach (RectTransform row in parts)
                {
                    Rect box = Placed(row);
                    Expect(cardBox.Contains(box.min) && cardBox.Contains(box.max),
                        row.name + " is not inside the card " + onTab);
                }

                // The log lists the tab's row names, leaving out those starting with "Label_".
                log.WriteLine("form " + tabNames[page] + " " + when + ": "
                    + string.Join(", ", parts.Where(p => !p.name.StartsWith("Label_")).Select(p => p.name)));
                // A null shot name skips the screenshots.
                if (shot != null) yield return Shot(shot + "_" + tabNames[page]);
            }
            create.ShowTab(starting);
            yield return Frames(1);
        }
    }
}
