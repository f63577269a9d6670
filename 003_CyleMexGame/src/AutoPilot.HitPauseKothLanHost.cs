/*
 * Runs scripted checks of the game through its own menus and simulation. Each check is a resumable
 * step machine. MoveNext runs one step, stores in current what to wait on (frames, ticks, a
 * screenshot or a condition), and sets the state to resume at. HitPauseMachine checks the Hit
 * Pause form rows and measures the freeze a bat hit causes in an offline match. KothMachine plays
 * King of the Hill on Crown Hill with a bot brain, and LanHostMachine hosts, plays and closes a
 * game on this PC. Failures go to Expect or pilot.Check, and some steps end a run early when the
 * next step would lack an object it needs.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;
using UnityEngine.UI;
using CyleMex.Model;
using CyleMex.Net;
using CyleMex.Presentation;
using CyleMex.Scripting;
using CyleMex.Server;
using MatchType = CyleMex.Model.MatchType;

namespace CyleMex.Game
{
    public sealed partial class AutoPilot : MonoBehaviour
    {
        private sealed partial class PadMachine : IEnumerator<object>, IEnumerator, IDisposable
        {
            /// <summary>
            /// Puts input back as it was: ends the run (state = -1), removes pad if it was added,
            /// re-enables the devices in gamepads and others, clears PadOnly and restores the
            /// background behaviour saved in background.
            /// </summary>
            private void RestoreInput()
            {
                state = -1;
                // RemoveDevice is only called while pad is still added, so running this cleanup
                // twice does nothing extra.
                if (pad.added)
                {
                    InputSystem.RemoveDevice(pad);
                }

                foreach (Gamepad gamepad in gamepads)
                {
                    InputSystem.EnableDevice(gamepad);
                }

                foreach (InputDevice inputDevice in others)
                {
                    InputSystem.EnableDevice(inputDevice);
                }

                root.LocalInput.PadOnly = false;
                // The saved background behaviour is restored last, after the pad is removed and
                // the devices are enabled again.
                InputSystem.settings.backgroundBehavior = background;
            }

            /// <summary>
            /// Returns whatever the last MoveNext stored, so the driver reads the thing to wait on
            /// only after a step has run.
            /// </summary>
            object IEnumerator<object>.Current
            {
                [DebuggerHidden]
                get
                {
                    return current;
                }
            }

            [DebuggerHidden]
            void IEnumerator.Reset()
            {
                // A run cannot be rewound; starting over means building a new machine.
                throw new NotSupportedException();
            }

            object IEnumerator.Current
            {
                [DebuggerHidden]
                get
                {
                    return current;
                }
            }
        }

        /// <summary>
        /// Steps through the Hit Pause check one wait point at a time. The constructor only stores
        /// the start state, so the creator must set the public root and pilot before the first
        /// MoveNext. The private fields carry values from one step to the next.
        /// </summary>
        private sealed class HitPauseMachine : IEnumerator<object>, IEnumerator, IDisposable
        {
            private int state;
            private object current;
            public GameRoot root;
            /// <summary>
            /// Holds the create form, row names, session and swing start tick, which this machine
            /// fills in and the HitPauseScope helpers (CheckFormRows, FindRow, SwingInput) read. It
            /// must be filled before each helper is called.
            /// </summary>
            private HitPauseScope shared;
            public AutoPilot pilot;
            private MasterRoomController lobby;
            private MasterRoomView lobbyView;
            private OfflineRoom room;
            private Match match;
            private Fighter bully;
            private Fighter bot;
            /// <summary>
            /// Centre-to-centre distance at which the bot is placed to the Bully's right, set once
            /// when the fighters are first placed.
            /// </summary>
            private float gap;
            /// <summary>
            /// Bot health before the swing; a lower value later shows that the blow landed.
            /// </summary>
            private float healthBefore;
            /// <summary>
            /// Full pause length rebuilt when the hit is first seen, not the ticks left at that
            /// moment; bullyPause below is the same for the attacker.
            /// </summary>
            private int botPause;
            private int bullyPause;
            /// <summary>
            /// -1 until the bot is seen paused; any value of 0 or more ends the WaitForBlow loop
            /// and enables the squash check.
            /// </summary>
            private int hitTick;
            private int ticksSinceHit;
            /// <summary>
            /// Pass counter shared by the polling loops; each loop resets it to 0 before it starts.
            /// </summary>
            private int wait;
            [DebuggerHidden]
            public HitPauseMachine(int startState)
            {
                state = startState;
            }

            [DebuggerHidden]
            void IDisposable.Dispose()
            {
            }

            /// <summary>
            /// Each case first sets state to -1. A step that throws or returns false therefore
            /// leaves the machine in the default branch, and any later call returns false.
            /// </summary>
            bool IEnumerator.MoveNext()
            {
                switch (state)
                {
                    case 0:
                        state = -1;
                        shared = new HitPauseScope();
                        lobby = root.MasterRoom;
                        lobbyView = root.MasterRoomView;
                        lobby.OpenCreate();
                        // Opens the create form and waits five frames before the next step reads
                        // lobbyView.CreateForm.
                        current = Frames(5);
                        state = 1;
                        return true;
                    case 1:
                        state = -1;
                        shared.create = lobbyView.CreateForm;
                        // Works on a clone of the form's settings. It checks that Hit Pause
                        // defaults to on, then reopens the form with the copy set to Offline,
                        // Deathmatch and a score of 5.
                        RoomSettings roomSettings = shared.create.Form.Clone();
                        Expect(roomSettings.Mode.HitPauseOn,
                            "a new room's form has Hit Pause off");
                        roomSettings.Host = HostMode.Offline;
                        roomSettings.Type = MatchType.Deathmatch;
                        roomSettings.ScoreToWin = 5;
                        shared.create.Open(roomSettings, false, false);
                        current = Frames(3);
                        state = 2;
                        return true;
                    case 2:
                        state = -1;
                        // These are the rows whose presence FindRow looks up in the later steps.
                        shared.rows = new string[]
                        {
                            "HitPause", "RangedPause", "MeleePause", "AttackerPause"
                        };
                        shared.CheckFormRows("with Hit Pause on");
                        // ShowTabOf brings the tab holding the switch into view for the
                        // screenshot; a false result means no tab holds it.
                        Expect(shared.create.ShowTabOf("HitPause"), "the Hit Pause switch is on no tab");
                        current = pilot.Shot("hitpause_01_create");
                        state = 3;
                        return true;
                    case 3:
                        state = -1;
                        // Fog is set on the live form, which is then reopened from a clone of
                        // itself. The form is rebuilt with Fog on, so the next step can check that
                        // the Hit Pause rows survive it.
                        shared.create.Form.Mode.Fog = 1;
                        shared.create.Open(shared.create.Form.Clone(), false, false);
                        current = Frames(3);
                        state = 4;
                        return true;
                    case 4:
                        state = -1;
                        shared.CheckFormRows("with the Fog of War on too");
                        shared.create.ShowTabOf("HitPause");
                        current = pilot.Shot("hitpause_02_create_with_fog");
                        state = 5;
                        return true;
                    case 5:
                        state = -1;
                        // Setting isOn on a Unity Toggle raises its onValueChanged, so the form
                        // reacts as it would to a click. The model and rows are checked three
                        // frames later.
                        Toggle toggle = shared.FindRow("HitPause")?.GetComponent<Toggle>();
                        Expect(toggle != null, "no Hit Pause switch on the form");
                        if (toggle == null)
                        {
                            // Ends the run because the following steps turn this switch off and on
                            // again.
                            return false;
                        }

                        toggle.isOn = false;
                        current = Frames(3);
                        state = 6;
                        return true;
                    case 6:
                        state = -1;
                        Expect(!shared.create.Form.Mode.HitPauseOn,
                            "the switch did not turn Hit Pause off");
                        // With the switch off, all three dependent pause rows must be gone from
                        // the form.
                        Expect(shared.FindRow("RangedPause") == null
                            && shared.FindRow("MeleePause") == null
                            && shared.FindRow("AttackerPause") == null,
                            "the pause rows show with Hit Pause off");
                        // Turns the switch back on; the next step checks the model and that the
                        // Melee Pause row has returned.
                        shared.FindRow("HitPause").GetComponent<Toggle>().isOn = true;
                        current = Frames(3);
                        state = 7;
                        return true;
                    case 7:
                        state = -1;
                        Expect(shared.create.Form.Mode.HitPauseOn && shared.FindRow("MeleePause") != null,
                            "the switch did not turn Hit Pause back on");
                        // Final settings: Fog off, the Attackers type, a score of 50 and a name.
                        // Submit then creates the room, and WaitForRoom polls for it.
                        shared.create.Form.Mode.Fog = 0;
                        shared.create.Form.Type = MatchType.Attackers;
                        shared.create.Form.ScoreToWin = 50;
                        shared.create.Form.Name = "Autopilot's hits";
                        shared.create.Submit();
                        wait = 0;
                        return WaitForRoom();
                    case 8:
                        state = -1;
                        wait++;
                        return WaitForRoom();
                    case 9:
                        {
                            state = -1;
                            // WhyNotStart returns null when the room can start; the second call
                            // only puts its reason into the failure message.
                            Expect(room.WhyNotStart() == null, "the room cannot start: " + room.WhyNotStart());
                            lobby.StartMatch();
                            // The session is read straight after StartMatch. A null session ends
                            // the run, because every later step reads it.
                            shared.session = root.Session;
                            Expect(shared.session != null && shared.session.Match.Rules.Mode.HitPauseOn,
                                "the match did not start with Hit Pause");
                            if (shared.session == null)
                            {
                                return false;
                            }

                            match = shared.session.Match;
                            wait = 0;
                            return WaitForPlay();
                        }
                    case 10:
                        state = -1;
                        wait++;
                        return WaitForPlay();
                    case 11:
                        state = -1;
                        bully = shared.session.LocalFighter;
                        // Takes the first bot player that has a fighter; players without fighters
                        // are skipped.
                        bot = (from p in match.Players
                               where p.IsBot && p.Fighter != null
                               select p.Fighter).FirstOrDefault<Fighter>();
                        Expect(bully != null && bully.Def.Id == "bully" && bot != null,
                            "not the Bully against a bot");
                        if (bully == null || bot == null)
                        {
                            return false;
                        }

                        // The centre-camera command runs only when the debug menu reports the
                        // camera is not yet centred.
                        if (!((IDebugMenu)root).CenteredCamera)
                        {
                            root.Run(DebugCommand.CenterCamera);
                        }

                        // Adds the Actions lock flag to the bot with |=, leaving any flags it
                        // already has.
                        bot.Locks |= LockFlags.Actions;
                        Vector2 center = shared.session.World.Config.Bounds.center;
                        // Places the fighters with 6 px between their edges. Example: widths 40
                        // and 30 give 35 + 6 = 41, so the centres are 41 px apart and the edges 6
                        // px apart.
                        gap = (bully.Width + bot.Width) * 0.5f + 6f;
                        Place(bully, center);
                        // The start tick is recorded before the scripted input takes over, so
                        // shared.SwingInput can count ticks from here.
                        shared.start = shared.session.Sim.Tick;
                        pilot.ScriptedInput = shared.SwingInput;
                        // The bot is placed only after the scripted swing input is in place, at
                        // gap to the right of the Bully.
                        Place(bot, center + new Vector2(gap, 0f));
                        pilot.log.WriteLine(string.Format("hit pause: the Bully at {0}, {1:0} px wide; the bot {2} at {3}, {4:0} px wide",
                            new object[]
                            {
                                bully.Position,
                                bully.Width,
                                bot.Def.Id,
                                bot.Position,
                                bot.Width
                            }));
                        // Baselines for the blow loop: health before the hit, no pauses, and
                        // hitTick at -1 to mean no hit yet.
                        healthBefore = bot.Health;
                        botPause = 0;
                        bullyPause = 0;
                        hitTick = -1;
                        ticksSinceHit = 0;
                        wait = 0;
                        return WaitForBlow();
                    case 12:
                        state = -1;
                        // While the bot has no pause and has not lost health, it is moved back to
                        // gap from the Bully's current position each tick. This keeps it in reach
                        // if the Bully moves while swinging.
                        if (bot.HitPauseTicks <= 0)
                        {
                            if (bot.Health >= healthBefore)
                            {
                                Place(bot, bully.Position + new Vector2(gap, 0f));
                            }
                        }
                        else
                        {
                            hitTick = bot.LastHitTick;
                            // Rebuilds the full pause. Example: hit at tick 100 and now tick 102
                            // give ticksSinceHit 2; with 4 ticks left, botPause is 4 + 2 = 6. The
                            // Bully's pause is rebuilt the same way.
                            ticksSinceHit = shared.session.World.Tick - bot.LastHitTick;
                            botPause = bot.HitPauseTicks + ticksSinceHit;
                            bullyPause = bully.HitPauseTicks + ticksSinceHit;
                        }

                        // Counts one pass per simulated tick. After hitTick is set, the next
                        // WaitForBlow call stops looping.
                        wait++;
                        return WaitForBlow();
                    case 13:
                        {
                            state = -1;
                            // The squash check runs only when a view probe exists and a hit was
                            // seen; the frozen screenshot is taken either way.
                            IViewProbe viewProbe = pilot.Probe(root);
                            if (viewProbe != null && hitTick >= 0)
                            {
                                float squash;
                                float angle;
                                bool drawn = viewProbe.TryGetDrawn(bot, "squash", out squash, out angle);
                                pilot.log.WriteLine(string.Format("blow: the bot squashed by {0:0.###} along {1:0.##} rad",
                                    squash, angle));
                                // Passes only if the probe drew the bot and the squash magnitude
                                // is above 0.01; the sign does not matter.
                                pilot.Check(drawn && Mathf.Abs(squash) > 0.01f,
                                    string.Format("the bat's blow squashes the bot (squash {0:0.###})", squash));
                            }

                            current = pilot.Shot("hitpause_03_frozen");
                            state = 14;
                            return true;
                        }
                    case 14:
                        state = -1;
                        // Without a hit there is no pause to wait out, so the scripted input is
                        // cleared and the run ends.
                        if (hitTick < 0)
                        {
                            pilot.ScriptedInput = null;
                            return false;
                        }

                        // Waits one tick longer than the bot's remaining pause as measured.
                        // Example: botPause 6 and ticksSinceHit 2 give 6 - 2 + 1 = 5 ticks.
                        current = Ticks(botPause - ticksSinceHit + 1);
                        state = 15;
                        return true;
                    case 15:
                        state = -1;
                        // Both pause counters must be back to zero, and the bot must not be paused
                        // in the current tick.
                        pilot.Check(bot.HitPauseTicks == 0
                            && !bot.HitPausedThisTick
                            && bully.HitPauseTicks == 0,
                            "the pause ran out for both");
                        pilot.ScriptedInput = null;
                        return false;
                    default:
                        return false;
                }
            }

            /// <summary>
            /// Polls up to 600 passes, each storing null, until lobby.LocalRoom appears. It then
            /// makes the local player the bully class, adds a Blue bot and waits 20 frames before
            /// the start step.
            /// </summary>
            private bool WaitForRoom()
            {
                if (wait < 600 && lobby.LocalRoom == null)
                {
                    current = null;
                    state = 8;
                    return true;
                }

                room = lobby.LocalRoom;
                Expect(room != null, "the Hit Pause game did not open");
                if (room == null)
                {
                    return false;
                }

                room.SetClass(room.Local.Id, "bully");
                lobby.AddBot(Team.Blue);
                current = Frames(20);
                state = 9;
                return true;
            }

            /// <summary>
            /// Polls up to 1200 passes for the match to reach Playing. After that, whether or not
            /// the match is playing, it lets 120 ticks run before the fighters are placed.
            /// </summary>
            private bool WaitForPlay()
            {
                if (wait < 1200 && match.State != MatchState.Playing)
                {
                    current = null;
                    state = 10;
                    return true;
                }

                current = Ticks(120);
                state = 11;
                return true;
            }

            /// <summary>
            /// Advances one tick at a time through state 12, for up to 400 ticks or until a hit is
            /// seen. It then logs and checks the results; on a timeout the checks fail and the run
            /// still goes on to the screenshot step.
            /// </summary>
            private bool WaitForBlow()
            {
                if (wait < 400 && hitTick < 0)
                {
                    current = Ticks(1);
                    state = 12;
                    return true;
                }

                pilot.log.WriteLine(string.Format("hit pause: the bat hit at tick {0} ({1} ticks ago), the bot {2} -> {3} frozen {4}, the Bully frozen {5}",
                    new object[]
                    {
                        hitTick,
                        ticksSinceHit,
                        healthBefore,
                        bot.Health,
                        botPause,
                        bullyPause
                    }));
                pilot.Check(hitTick >= 0 && bot.Health < healthBefore, "the Bully's bat hurt the bot");
                // The rebuilt pauses must match the rules exactly: the bot's the melee pause, the
                // Bully's the attacker pause.
                pilot.Check(botPause == match.Rules.Mode.MeleePause,
                    string.Format("the bot froze for the melee pause ({0} of {1})", botPause, match.Rules.Mode.MeleePause));
                pilot.Check(bullyPause == match.Rules.Mode.AttackerPause,
                    string.Format("and so did the Bully ({0} of {1})",
                        bullyPause, match.Rules.Mode.AttackerPause));
                current = Frames(1);
                state = 13;
                return true;
            }

            object IEnumerator<object>.Current
            {
                [DebuggerHidden]
                get
                {
                    return current;
                }
            }

            [DebuggerHidden]
            void IEnumerator.Reset()
            {
                throw new NotSupportedException();
            }

            object IEnumerator.Current
            {
                [DebuggerHidden]
                get
                {
                    return current;
                }
            }
        }

        /// <summary>
        /// Steps through the King of the Hill check. root and pilot are public and must be set
        /// before the first MoveNext, since the constructor only stores the start state.
        /// </summary>
        private sealed class KothMachine : IEnumerator<object>, IEnumerator, IDisposable
        {
            private int state;
            private object current;
            public GameRoot root;
            public AutoPilot pilot;
            /// <summary>
            /// Carries the running match; it is passed by ref to HillOf, which can therefore write
            /// back into it.
            /// </summary>
            private HillScope hillScope;
            private MasterRoomController lobby;
            private MasterRoomView lobbyView;
            private CreateGamePanel panel;
            private OfflineRoom room;
            /// <summary>
            /// Becomes true once, the first time the local fighter is seen well inside the hill,
            /// and triggers a single on-the-hill screenshot.
            /// </summary>
            private bool stoodOnHill;
            /// <summary>
            /// Numbers the periodic play screenshots, starting from 0.
            /// </summary>
            private int shotCount;
            private int wait;
            [DebuggerHidden]
            public KothMachine(int startState)
            {
                state = startState;
            }

            [DebuggerHidden]
            void IDisposable.Dispose()
            {
            }

            /// <summary>
            /// Steps 12 to 15 form the play loop. PlayOn either takes the on-the-hill shot or calls
            /// ShootNow, which may take a periodic shot first. NextFrame then parks at 15, where
            /// wait is increased and PlayOn runs again.
            /// </summary>
            bool IEnumerator.MoveNext()
            {
                switch (state)
                {
                    case 0:
                        state = -1;
                        lobby = root.MasterRoom;
                        lobbyView = root.MasterRoomView;
                        lobby.OpenCreate();
                        current = Frames(5);
                        state = 1;
                        return true;
                    case 1:
                        state = -1;
                        panel = lobbyView.CreateForm;
                        RoomSettings roomSettings = panel.Form.Clone();
                        // Only the host mode changes here; the arena is stepped to Crown Hill by
                        // StepToCrownHill.
                        roomSettings.Host = HostMode.Offline;
                        panel.Open(roomSettings, false, false);
                        current = Frames(2);
                        state = 2;
                        return true;
                    case 2:
                        state = -1;
                        wait = 0;
                        return StepToCrownHill();
                    case 3:
                        state = -1;
                        wait++;
                        return StepToCrownHill();
                    case 4:
                        state = -1;
                        current = pilot.Shot("koth_01_create");
                        state = 5;
                        return true;
                    case 5:
                        state = -1;
                        panel.Form.Name = "Autopilot's hill";
                        // Three teams are asked for; WaitForRoom checks that the room really has
                        // three active teams.
                        panel.Form.Teams = 3;
                        panel.Form.RespawnSeconds = 4;
                        panel.Submit();
                        wait = 0;
                        return WaitForRoom();
                    case 6:
                        state = -1;
                        wait++;
                        return WaitForRoom();
                    case 7:
                        state = -1;
                        current = pilot.Shot("koth_02_room");
                        state = 8;
                        return true;
                    case 8:
                        state = -1;
                        Expect(room.WhyNotStart() == null, "the room cannot start: " + room.WhyNotStart());
                        lobby.StartMatch();
                        // Uses ?. on Custom, so a match without a custom mode fails the check
                        // instead of throwing.
                        Expect(root.Session != null && root.Session.Match.Rules.Custom?.Id == "koth",
                            "Start Game did not start King of the Hill");
                        if (root.Session == null)
                        {
                            return false;
                        }

                        // Stores the match for WaitForPlay, PlayOn and HillOf.
                        hillScope.match = root.Session.Match;
                        wait = 0;
                        return WaitForPlay();
                    case 9:
                        state = -1;
                        wait++;
                        return WaitForPlay();
                    case 10:
                        state = -1;
                        current = pilot.Shot("koth_03_start");
                        state = 11;
                        return true;
                    case 11:
                        state = -1;
                        // Hands the local fighter to a hard bot brain for the rest of the match.
                        // The brain is cleared at the end, whether the match finished or timed
                        // out.
                        pilot.LocalBrain = root.Content.Bots.Create(BotSkill.Hard, 81);
                        stoodOnHill = false;
                        shotCount = 0;
                        wait = 0;
                        return PlayOn();
                    case 12:
                        state = -1;
                        current = pilot.Shot("koth_04_on_the_hill");
                        state = 13;
                        return true;
                    case 13:
                        state = -1;
                        return ShootNow();
                    case 14:
                        state = -1;
                        return NextFrame();
                    case 15:
                        state = -1;
                        wait++;
                        return PlayOn();
                    case 16:
                        state = -1;
                        current = pilot.Shot("koth_06_victory");
                        state = 17;
                        return true;
                    case 17:
                        state = -1;
                        pilot.LocalBrain = null;
                        return false;
                    default:
                        return false;
                }
            }

            /// <summary>
            /// Clicks the arena Next button up to 20 times, waiting two frames after each click,
            /// until the form's arena is crown_hill. If the button is missing, clicking stops and
            /// the checks run at once. The checks cover the arena, the koth custom mode, a target
            /// of 200 and a Hill Points row.
            /// </summary>
            private bool StepToCrownHill()
            {
                if (wait < 20 && panel.Form.ArenaId != "crown_hill")
                {
                    Button next = panel.transform.Find("Body/ArenaNext")?.GetComponent<Button>();
                    if (next != null)
                    {
                        next.onClick.Invoke();
                        current = Frames(2);
                        state = 3;
                        return true;
                    }
                }

                Expect(panel.Form.ArenaId == "crown_hill", "the Arena row did not reach Crown Hill");
                Expect(panel.Form.CustomMode == "koth", string.Format("Crown Hill's form is on {0}, not King of the Hill",
                    panel.Form.Type));
                Expect(panel.Form.ScoreToWin == 200,
                    string.Format("King of the Hill's usual target: {0} points", panel.Form.ScoreToWin));
                Expect(panel.transform.Find("Body/Setting_hill_points") != null, "no Hill Points row on the form");
                current = Frames(3);
                state = 4;
                return true;
            }

            /// <summary>
            /// Polls up to 600 passes for the local room. It then checks for three active teams and
            /// adds five bots with no team given, before waiting 20 frames for the room screenshot.
            /// </summary>
            private bool WaitForRoom()
            {
                if (wait < 600 && lobby.LocalRoom == null)
                {
                    current = null;
                    state = 6;
                    return true;
                }

                room = lobby.LocalRoom;
                Expect(room != null, "the King of the Hill game did not open");
                if (room == null)
                {
                    return false;
                }

                Expect(room.ActiveTeams.Count == 3,
                    string.Format("three teams asked, {0} in the room", room.ActiveTeams.Count));
                for (int i = 0; i < 5; i++)
                {
                    lobby.AddBot(null);
                }

                current = Frames(20);
                state = 7;
                return true;
            }

            /// <summary>
            /// Polls up to 1200 passes for Playing, then waits 20 frames before the start
            /// screenshot.
            /// </summary>
            private bool WaitForPlay()
            {
                if (wait < 1200 && hillScope.match.State != MatchState.Playing)
                {
                    current = null;
                    state = 9;
                    return true;
                }

                current = Frames(20);
                state = 10;
                return true;
            }

            /// <summary>
            /// Loops for up to 14400 passes or until the match finishes. The local fighter counts
            /// as on the hill when it is not a ghost, the hill's FrameRow is above 0, and it is
            /// closer than half the hill width minus 40. Example: a 400 px hill means within 160 px
            /// of its centre.
            /// </summary>
            private bool PlayOn()
            {
                if (wait < 14400 && hillScope.match.State != MatchState.Finished)
                {
                    Actor hill = HillOf(ref hillScope);
                    Fighter fighter = root.Session.LocalFighter;
                    if (!stoodOnHill && hill != null && fighter != null && !fighter.IsGhost
                        && ((fighter.Position - hill.Position).magnitude < hill.Width / 2f - 40f
                        && hill.FrameRow > 0))
                    {
                        stoodOnHill = true;
                        current = Frames(10);
                        state = 12;
                        return true;
                    }

                    return ShootNow();
                }

                // After the loop, someone must have scored and the local fighter must have stood
                // on the hill; the failure message calls the 14400-pass limit four minutes.
                Expect(hillScope.match.Scores.Values.Sum() > 0, "nobody scored on the hill in four minutes");
                Expect(stoodOnHill, "the local player never stood on the hill");
                pilot.log.WriteLine(string.Format("koth: scores {0}, state {1}",
                    string.Join(", ",
                        from kv in hillScope.match.Scores
                        select kv.Key + "=" + kv.Value), hillScope.match.State));
                // A match that never finished ends the run here without the victory screenshot,
                // after clearing the bot brain.
                if (hillScope.match.State != MatchState.Finished)
                {
                    pilot.LocalBrain = null;
                    return false;
                }

                current = Frames(30);
                state = 16;
                return true;
            }

            /// <summary>
            /// Takes a screenshot every 1800 passes, at wait 1799, 3599 and so on. The shot step
            /// then goes through NextFrame, so that pass also waits one null step.
            /// </summary>
            private bool ShootNow()
            {
                if (wait % 1800 == 1799)
                {
                    current = pilot.Shot(string.Format("koth_05_play_{0}", shotCount++));
                    state = 14;
                    return true;
                }

                return NextFrame();
            }

            /// <summary>
            /// Stores null and resumes at 15, where wait is increased and PlayOn is called again.
            /// </summary>
            private bool NextFrame()
            {
                current = null;
                state = 15;
                return true;
            }

            object IEnumerator<object>.Current
            {
                [DebuggerHidden]
                get
                {
                    return current;
                }
            }

            [DebuggerHidden]
            void IEnumerator.Reset()
            {
                throw new NotSupportedException();
            }

            object IEnumerator.Current
            {
                [DebuggerHidden]
                get
                {
                    return current;
                }
            }
        }

        /// <summary>
        /// Steps through hosting a game on this PC, from creating it to leaving it. root and pilot
        /// are public and must be set by the creator; the constructor only stores the start state.
        /// </summary>
        private sealed class LanHostMachine : IEnumerator<object>, IEnumerator, IDisposable
        {
            private int state;
            private object current;
            public GameRoot root;
            private LanHostScope scope;
            public AutoPilot pilot;
            /// <summary>
            /// Whether the lobby was online before hosting. It decides whether the game is listed
            /// online, whether the rendezvous is checked, and whether the host must reconnect after
            /// leaving.
            /// </summary>
            private bool wasOnline;
            private RoomSettings settings;
            [DebuggerHidden]
            public LanHostMachine(int startState)
            {
                state = startState;
            }

            [DebuggerHidden]
            void IDisposable.Dispose()
            {
            }

            bool IEnumerator.MoveNext()
            {
                switch (state)
                {
                    case 0:
                        state = -1;
                        scope = new LanHostScope();
                        scope.lobby = root.MasterRoom;
                        scope.model = scope.lobby.Model;
                        // Read before the game is created, so hosting itself cannot change it.
                        wasOnline = scope.model.Online;
                        scope.lobby.OpenCreate();
                        current = Frames(10);
                        state = 1;
                        return true;
                    case 1:
                        state = -1;
                        // Built from the lobby's defaults rather than the open form. The form
                        // screenshot is taken before CreateGame uses these settings in the next
                        // step.
                        settings = scope.lobby.DefaultSettings();
                        settings.Host = HostMode.ThisPc;
                        settings.ListOnline = wasOnline;
                        settings.Name = "Autopilot LAN";
                        settings.Type = MatchType.Deathmatch;
                        // One point to win, one life and a three-second respawn keep the hosted
                        // match short.
                        settings.ScoreToWin = 1;
                        settings.Lives = 1;
                        settings.RespawnSeconds = 3;
                        current = pilot.Shot("10_lan_create");
                        state = 2;
                        return true;
                    case 2:
                        state = -1;
                        scope.lobby.CreateGame(settings);
                        // Waits until the host is connected and seated, passing 30f with the
                        // condition to AutoPilot's WaitFor.
                        current = WaitFor(scope.IsConnectedAndSeated, 30f);
                        state = 3;
                        return true;
                    case 3:
                        {
                            state = -1;
                            scope.room = scope.lobby.OnlineRoom;
                            // Any of the three conditions can fail the check, but only a missing
                            // room ends the run, since every later step reads scope.room.
                            Expect(scope.room != null && scope.model.Screen == ContentScreen.Room
                                && scope.IsSeated(),
                                "hosting on this PC did not open the room with its host seated");
                            if (scope.room == null)
                            {
                                return false;
                            }

                            Expect(scope.room.IsHost && scope.lobby.Hosting.IsHosting,
                                "this PC's game has another host");
                            // The rendezvous is waited for and checked only when the lobby was
                            // online at the start; otherwise the room is shown straight away.
                            if (wasOnline)
                            {
                                current = WaitFor(scope.IsRendezvousBound, 15f);
                                state = 4;
                                return true;
                            }

                            return ShowRoom();
                        }
                    case 4:
                        state = -1;
                        Expect(scope.lobby.Hosting.Current?.Rendezvous?.State == RendezvousState.Open,
                            "the online server did not list the game: " +
                            scope.lobby.Hosting.Current?.Rendezvous?.Text);
                        return ShowRoom();
                    case 5:
                        {
                            state = -1;
                            // The room header must begin with "Hosting on" to show where the game
                            // runs.
                            Expect(scope.room.HostLine.StartsWith("Hosting on"),
                                "the room header does not say where the game runs: " + scope.room.HostLine);
                            current = pilot.Shot("10_lan_host_room");
                            state = 6;
                            return true;
                        }
                    case 6:
                        state = -1;
                        // Waits for a second human to join, with 120f, the longest limit given to
                        // any wait in this machine.
                        current = WaitFor(scope.HasTwoHumans, 120f);
                        state = 7;
                        return true;
                    case 7:
                        state = -1;
                        // Counts only non-bot members, so bots added to the room do not satisfy
                        // the check.
                        Expect(scope.room.Members.Count((RoomMember m) => !m.IsBot) >= 2,
                            "nobody joined the game on this PC");
                        current = WaitFor(scope.CanStart, 60f);
                        state = 8;
                        return true;
                    case 8:
                        {
                            state = -1;
                            Expect(scope.room.WhyNotStart() == null,
                                "the game on this PC cannot start: " + scope.room.WhyNotStart());
                            current = Frames(10);
                            state = 9;
                            return true;
                        }
                    case 9:
                        {
                            state = -1;
                            current = pilot.Shot("10_lan_host_joined");
                            state = 10;
                            return true;
                        }
                    case 10:
                        {
                            state = -1;
                            scope.lobby.StartMatch();
                            current = WaitFor(scope.InMatch, 20f);
                            state = 11;
                            return true;
                        }
                    case 11:
                        {
                            state = -1;
                            Expect(scope.lobby.Session.InMatch, "the match on this PC did not start");
                            if (!scope.lobby.Session.InMatch)
                            {
                                // If the match did not start, the match screenshot and Play again
                                // are skipped and the run goes straight to leaving.
                                return WaitBeforeLeaving();
                            }

                            // Lets 600 frames of the match play before the match screenshot.
                            current = Frames(600);
                            state = 12;
                            return true;
                        }
                    case 12:
                        {
                            state = -1;
                            current = pilot.Shot("10_lan_host_match");
                            state = 13;
                            return true;
                        }
                    case 13:
                        state = -1;
                        // Play again is triggered through root; the next step expects the session
                        // out of the match and the lobby back in the room.
                        root.OnlinePlayAgain();
                        current = WaitFor(scope.BackInRoom, 20f);
                        state = 14;
                        return true;
                    case 14:
                        {
                            state = -1;
                            Expect(!scope.lobby.Session.InMatch && scope.model.InRoom,
                                "Play again did not bring the game on this PC back to its room");
                            return WaitBeforeLeaving();
                        }
                    case 15:
                        {
                            state = -1;
                            // Leaving as host should raise a confirm popup warning that the game
                            // closes for everyone.
                            scope.lobby.LeaveRoom();
                            current = Frames(5);
                            state = 16;
                            return true;
                        }
                    case 16:
                        state = -1;
                        Expect(scope.model.TopPopup?.Kind == PopupKind.Confirm
                            && scope.model.TopPopup.Message.Contains("for everyone"),
                            "leaving this PC's game did not warn that it closes for everyone");
                        // Answers yes only when a confirm popup is on top; otherwise it just waits
                        // for the room to be left.
                        if (scope.model.TopPopup?.Kind == PopupKind.Confirm)
                        {
                            scope.lobby.Answer(scope.model.TopPopup, true);
                        }

                        current = WaitFor(scope.LeftRoom, 20f);
                        state = 17;
                        return true;
                    case 17:
                        {
                            state = -1;
                            // After leaving, the lobby must be out of the room and no longer
                            // hosting.
                            Expect(!scope.model.InRoom && !scope.lobby.Hosting.IsHosting,
                                "leaving did not stop the game on this PC");
                            if (!wasOnline)
                            {
                                return ShotAfterLeaving();
                            }

                            current = WaitFor(scope.IsOnline, 20f);
                            state = 18;
                            return true;
                        }
                    case 18:
                        {
                            state = -1;
                            // Going back online is checked on both the Online flag and the
                            // "Online" connection kind.
                            Expect(scope.model.Online && scope.model.ConnectionKind == "Online",
                                "the host did not go back to the online server");
                            return ShotAfterLeaving();
                        }
                    case 19:
                        state = -1;
                        return false;
                    default:
                        return false;
                }
            }

            /// <summary>
            /// Reached from both the rendezvous path and the offline path, and waits ten frames
            /// before the header check and room screenshot.
            /// </summary>
            private bool ShowRoom()
            {
                current = Frames(10);
                state = 5;
                return true;
            }

            /// <summary>
            /// Reached both when the match fails to start and after Play again; it waits 120 frames
            /// before leaving the room.
            /// </summary>
            private bool WaitBeforeLeaving()
            {
                current = Frames(120);
                state = 15;
                return true;
            }

            /// <summary>
            /// Final screenshot for both the online and offline paths; state 19 then ends the run.
            /// </summary>
            private bool ShotAfterLeaving()
            {
                current = pilot.Shot("10_lan_host_left");
                state = 19;
                return true;
            }

            object IEnumerator<object>.Current
            {
                [DebuggerHidden]
                get
                {
                    return current;
                }
            }

            [DebuggerHidden]
            void IEnumerator.Reset()
            {
                throw new NotSupportedException();
            }

            object IEnumerator.Current
            {
                [DebuggerHidden]
                get
                {
                    return current;
                }
            }
        }

        private sealed partial class LanJoinMachine : IEnumerator<object>, IEnumerator, IDisposable
        {
            private int state;
            private object current;
            /// <summary>
            /// Public like root and pilot, so it is set by whoever creates the machine; the
            /// constructor only stores the start state.
            /// </summary>
            public bool viaServer;
            public GameRoot root;
            /// <summary>
            /// Scope and model are private and are filled by the machine's own steps.
            /// </summary>
            private LanJoinScope scope;
            public AutoPilot pilot;
            private LobbyModel model;
            [DebuggerHidden]
            public LanJoinMachine(int startState)
            {
                state = startState;
            }

            /// <summary>
            /// Holds nothing to release; cleanup happens only in the steps that end a run.
            /// </summary>
            [DebuggerHidden]
            void IDisposable.Dispose()
            {
            }
        }
    }
}
