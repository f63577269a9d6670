/*
 * Drives an offline Bomb Defusal match on the dust arena as one resumable step machine. Each
 * MoveNext runs a single step, stores the next state number and yields one of three things: null,
 * a frame count from AutoPilot.Frames, or the result of pilot.Shot. The run goes from the create
 * form to the room and match start, then a mount check. It then teleports the Red carrier onto the
 * bombsite, plants, hands control to a bot until a round is scored, and waits into the next round.
 * The Await helpers share the state, wait and tick-start fields, and re-enter through their own
 * state numbers until a condition or tick limit is met.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Linq;
using CyleMex;
using CyleMex.Model;
using CyleMex.Presentation;
using UnityEngine;
using UnityEngine.UI;
using MatchType = CyleMex.Model.MatchType;

namespace CyleMex.Game
{
    public sealed partial class AutoPilot
    {
        private sealed partial class BombMachine : System.Collections.Generic.IEnumerator<object>, System.Collections.IEnumerator, System.IDisposable {
            /// <summary>
            /// Both Current getters return the same field, which is set by whichever step last
            /// returned true.
            /// </summary>
            object System.Collections.Generic.IEnumerator<System.Object>.Current
            {
                [DebuggerHidden]
                get
                {
                    return this.current;
                }
            }

            object System.Collections.IEnumerator.Current
            {
                [DebuggerHidden]
                get
                {
                    return this.current;
                }
            }

            /// <summary>
            /// Reset throws, so a finished or partly run machine cannot be rewound; another run
            /// needs a new instance.
            /// </summary>
            [DebuggerHidden]
            void System.Collections.IEnumerator.Reset()
            {
                throw new System.NotSupportedException();
            }

            /// <summary>
            /// Each call resumes the step saved in state; state is set to -1 first so a throw or
            /// early return leaves the run finished, and each step stores the next state before
            /// yielding current.
            /// </summary>
            bool System.Collections.IEnumerator.MoveNext()
            {
                switch (this.state)
                {
                    case 0:
                        this.state = -1;
                        // The lobby and its view are captured once here, and later steps read
                        // these fields rather than root.
                        this.lobby = this.root.MasterRoom;
                        this.lobbyView = this.root.MasterRoomView;
                        // Five frames are yielded after opening the create form, before the next
                        // step reads the form.
                        this.lobby.OpenCreate();
                        this.current = AutoPilot.Frames(5);
                        this.state = 1;
                        return true;
                    case 1:
                        this.state = -1;
                        // The form's current RoomSettings are cloned and edited: offline host, the
                        // dust arena, a custom match in bomb mode and 2 to win. The edited clone
                        // is then passed to Open.
                        this.scope.create = this.lobbyView.CreateForm;
                        RoomSettings roomSettings = this.scope.create.Form.Clone();
                        roomSettings.Host = HostMode.Offline;
                        roomSettings.ArenaId = "dust";
                        roomSettings.Type = MatchType.Custom;
                        roomSettings.CustomMode = "bomb";
                        roomSettings.ScoreToWin = 2;
                        this.scope.create.Open(roomSettings, false, false);
                        this.current = AutoPilot.Frames(3);
                        this.state = 2;
                        return true;
                    case 2:
                        {
                            this.state = -1;
                            // Confirms that Open applied the arena and custom mode before any rows
                            // are looked up.
                            AutoPilot.Expect(this.scope.create.Form.ArenaId == "dust" && this.scope.create.Form.CustomMode == "bomb", string.Format("the form is on {0} {1}, not Dust's Bomb Defusal", this.scope.create.Form.ArenaId, this.scope.create.Form.Type));
                            // Each of these five rows must exist on the form; RowOf resolves them
                            // through scope.
                            foreach (string rowName in new string[]
                            {
                                "Setting_round_time",
                                "Setting_fuse_time",
                                "Setting_plant_time",
                                "Setting_defuse_time",
                                "AllowMounts"
                            })
                            {
                                AutoPilot.Expect(AutoPilot.RowOf(rowName, ref this.scope) != null, "no " + rowName + " row on Bomb Defusal's form");
                            }
                            // Respawn must be absent, as the failure text's one-life-a-round rule
                            // requires.
                            AutoPilot.Expect(AutoPilot.RowOf("Respawn", ref this.scope) == null, "Bomb Defusal's form has a Respawn row (one life a round)");
                            // The null-conditional chain makes a missing label or Text component
                            // fail the check instead of throwing.
                            AutoPilot.Expect(this.scope.create.transform.Find("Body/Label_ScoretoWin")?.GetComponent<Text>()?.text == "Rounds to Win", "the score row is not Rounds to Win");
                            // The two lowest rows are each checked against the three buttons, six
                            // pairs in all.
                            foreach (string lowRow in new string[]
                            {
                                "Setting_defuse_time",
                                "AllowMounts"
                            })
                            {
                                foreach (string button in new string[]
                                {
                                    "CreateGame",
                                    "Default",
                                    "Cancel"
                                })
                                {
                                    AutoPilot.Expect(!AutoPilot.Overlap(AutoPilot.RowOf(lowRow, ref this.scope), AutoPilot.RowOf(button, ref this.scope)), "the form's " + lowRow + " row overlaps its " + button + " button");
                                }
                            }
                            // The form is shot only after all its checks have run.
                            this.current = this.pilot.Shot("bomb_01_create");
                            this.state = 3;
                            return true;
                        }
                    case 3:
                        this.state = -1;
                        // The room name is set on the live form just before Submit.
                        this.scope.create.Form.Name = "Autopilot's bomb";
                        this.scope.create.Submit();
                        // wait counts frames spent waiting; AwaitRoom gives up after 600.
                        this.wait = 0;
                        return this.AwaitRoom();
                    case 4:
                        this.state = -1;
                        // wait rises by one on each re-entry, so AwaitRoom sees 0 on its first
                        // check.
                        this.wait++;
                        return this.AwaitRoom();
                    // Reached from AwaitRoom after the two bots joined and 20 frames passed.
                    case 5:
                        this.state = -1;
                        this.current = this.pilot.Shot("bomb_02_room");
                        this.state = 6;
                        return true;
                    case 6:
                        {
                            this.state = -1;
                            // WhyNotStart returns null when the room can start; it is called again
                            // to build the message.
                            AutoPilot.Expect(this.room.WhyNotStart() == null, "the room cannot start: " + this.room.WhyNotStart());
                            this.lobby.StartMatch();
                            // Requires a session whose match rules carry the custom id bomb. A
                            // null session ends the run, while a wrong id only fails the check and
                            // the run goes on.
                            AutoPilot.Expect(this.root.Session != null && this.root.Session.Match.Rules.Custom?.Id == "bomb", "Start Game did not start Bomb Defusal");
                            if (this.root.Session == null)
                            {
                                return false;
                            }
                            // The match is kept in scope for the remaining steps and for ScoreSum.
                            this.scope.match = this.root.Session.Match;
                            this.wait = 0;
                            return this.AwaitMatchStart();
                        }
                    // Re-entry for AwaitMatchStart, counting one more wait each pass.
                    case 7:
                        this.state = -1;
                        this.wait++;
                        return this.AwaitMatchStart();
                    // Re-entry for AwaitFirstTicks, which counts sim ticks rather than this wait
                    // counter.
                    case 8:
                        this.state = -1;
                        return this.AwaitFirstTicks();
                    case 9:
                        this.state = -1;
                        // carrier is set in AwaitFirstTicks from the local fighter; without it no
                        // later step can run.
                        if (this.carrier == null)
                        {
                            return false;
                        }
                        // referee and site are the first level objects with the def ids
                        // bomb_control and bomb_site; if either is missing the run ends.
                        this.referee = this.scope.match.World.LevelObjects.FirstOrDefault((Actor a) => a.Def.Id == "bomb_control");
                        this.site = this.scope.match.World.LevelObjects.FirstOrDefault((Actor a) => a.Def.Id == "bomb_site");
                        AutoPilot.Expect(this.referee != null && this.site != null, "Dust has no bomb referee or bombsite");
                        if (this.referee == null || this.site == null)
                        {
                            return false;
                        }
                        // graceStart marks the start of the spawn-grace wait, capped at 300 ticks.
                        this.graceStart = this.root.Session.Sim.Tick;
                        return this.AwaitSpawnGrace();
                    // Re-entry while the carrier still has the etheral status.
                    case 10:
                        this.state = -1;
                        return this.AwaitSpawnGrace();
                    case 11:
                        this.state = -1;
                        return this.AwaitMountCast();
                    case 12:
                        {
                            this.state = -1;
                            float castLeft;
                            // ShowsMountCast must report a bar over the carrier with some cast
                            // time left.
                            AutoPilot.Expect(this.root.Frame.ShowsMountCast(this.carrier, true, out castLeft) && castLeft > 0f, "no mount cast bar over the carrier");
                            this.current = this.pilot.Shot("bomb_03b_mount_cast");
                            this.state = 13;
                            return true;
                        }
                    // Cases 13 and 14 both resume AwaitMounted: 13 follows the cast shot, and 14
                    // is AwaitMounted's own re-entry.
                    case 13:
                        this.state = -1;
                        return this.AwaitMounted();
                    case 14:
                        this.state = -1;
                        return this.AwaitMounted();
                    case 15:
                        {
                            this.state = -1;
                            Fighter rider;
                            // The bomb found in AwaitSpawnGrace must be drawn riding over a
                            // fighter, and that fighter must be the carrier. The hints come from
                            // the bomb's ViewHints.
                            AutoPilot.Expect(this.bomb != null && this.root.Frame.RidesOn(this.bomb, LookHints.Read(this.bomb.Def.ViewHints), out rider) && rider == this.carrier, "the carried bomb does not ride over its mounted carrier");
                            this.current = this.pilot.Shot("bomb_03c_mounted");
                            this.state = 16;
                            return true;
                        }
                    case 16:
                        this.state = -1;
                        // The carrier is moved straight onto the site, and UpdateHitBox follows so
                        // the hit box matches the new position before the use-control check.
                        this.carrier.Position = this.site.Position;
                        this.carrier.UpdateHitBox();
                        // This scripted input sets no Action, so the carrier stands on the site
                        // while AwaitUseControl waits 4 ticks.
                        this.pilot.ScriptedInput = ((Fighter f) => InputFrame.Idle(f.Position, -1.5707964f));
                        this.stepStart = this.root.Session.Sim.Tick;
                        return this.AwaitUseControl();
                    case 17:
                        this.state = -1;
                        return this.AwaitUseControl();
                    case 18:
                        this.state = -1;
                        {
                            // The expected key is the KeyLabels name for mount, wrapped in square
                            // brackets. The prompt must contain both it and TO PLANT.
                            string key = "[" + KeyLabels.Name("mount") + "]";
                            Text prompt = GameObject.Find("ActionPrompt")?.GetComponent<Text>();
                            AutoPilot.Expect(prompt != null && prompt.text.Contains("TO PLANT") && prompt.text.Contains(key), string.Concat(new object[]
                            {
                                "no plant prompt naming ",
                                key,
                                " on the site: '",
                                prompt?.text,
                                "'"
                            }));
                            this.current = this.pilot.Shot("bomb_03d_prompt");
                            this.state = 19;
                            return true;
                        }
                    case 19:
                        this.state = -1;
                        // Action 10 is held again, this time on the site, where AwaitPlanting
                        // expects planting rather than a mount.
                        this.pilot.ScriptedInput = delegate (Fighter f)
                        {
                            InputFrame input = InputFrame.Idle(f.Position, -1.5707964f);
                            input.Action = 10;
                            return input;
                        };
                        this.stepStart = this.root.Session.Sim.Tick;
                        return this.AwaitPlanting();
                    case 20:
                        this.state = -1;
                        return this.AwaitPlanting();
                    case 21:
                        this.state = -1;
                        // stepStart restarts after the planting shot, so AwaitPlanted gets its own
                        // 600-tick budget.
                        this.stepStart = this.root.Session.Sim.Tick;
                        return this.AwaitPlanted();
                    case 22:
                        this.state = -1;
                        return this.AwaitPlanted();
                    case 23:
                        this.state = -1;
                        return this.AwaitSettle();
                    case 24:
                        this.state = -1;
                        // The local fighter is handed to a Hard bot from the content's
                        // Bots.Create, and stepStart starts the round budget.
                        this.pilot.LocalBrain = this.root.Content.Bots.Create(BotSkill.Hard, 77);
                        this.stepStart = this.root.Session.Sim.Tick;
                        return this.AwaitRoundOver();
                    case 25:
                        this.state = -1;
                        return this.AwaitRoundOver();
                    case 26:
                        this.state = -1;
                        // stepStart restarts after the round-over shot, for the next-round wait.
                        this.stepStart = this.root.Session.Sim.Tick;
                        return this.AwaitNextRound();
                    case 27:
                        this.state = -1;
                        return this.AwaitNextRound();
                    case 28:
                        this.state = -1;
                        return this.AwaitRoundRestart();
                    case 29:
                        this.state = -1;
                        // The bot brain set before the round is removed before the run ends.
                        this.pilot.LocalBrain = null;
                        return false;
                    // default covers -1 and any state past 29, so MoveNext after the end keeps
                    // returning false.
                    default:
                        return false;
                }
            }

            /// <summary>
            /// Polls for the lobby's LocalRoom, yielding null each pass until the room appears or
            /// wait reaches 600; wait values 0 to 599 allow 600 yields. Once read, the room must
            /// have exactly Red then Blue as active teams. Two bots then join Blue, and 20 frames
            /// pass before state 5.
            /// </summary>
            private bool AwaitRoom()
            {
                if (this.wait < 600 && this.lobby.LocalRoom == null)
                {
                    this.current = null;
                    this.state = 4;
                    return true;
                }
                this.room = this.lobby.LocalRoom;
                AutoPilot.Expect(this.room != null, "the Bomb Defusal game did not open");
                if (this.room == null)
                {
                    return false;
                }
                AutoPilot.Expect(this.room.ActiveTeams.Count == 2 && this.room.ActiveTeams[0] == Team.Red && this.room.ActiveTeams[1] == Team.Blue, "Bomb Defusal is Red against Blue");
                // Both bots go to Blue, which leaves the local player as Red's only member;
                // AwaitFirstTicks relies on that.
                this.lobby.AddBot(Team.Blue);
                this.lobby.AddBot(Team.Blue);
                this.current = AutoPilot.Frames(20);
                this.state = 5;
                return true;
            }

            /// <summary>
            /// When the wait ends, control falls through to AwaitFirstTicks in the same MoveNext,
            /// with no extra yield.
            /// </summary>
            private bool AwaitMatchStart()
            {
                // Up to 1200 frames for the match to reach InProgress; playStartTick then marks the
                // tick the first-ticks wait counts from.
                if (this.wait < 1200 && this.scope.match.State != MatchState.InProgress)
                {
                    this.current = null;
                    this.state = 7;
                    return true;
                }
                this.playStartTick = this.root.Session.Sim.Tick;
                return this.AwaitFirstTicks();
            }

            /// <summary>
            /// Waits 20 sim ticks past playStartTick. The local fighter then becomes the carrier,
            /// and it must be on Red and have has_bomb.
            /// </summary>
            private bool AwaitFirstTicks()
            {
                if (this.root.Session.Sim.Tick < this.playStartTick + 20)
                {
                    this.current = null;
                    this.state = 8;
                    return true;
                }
                this.carrier = this.root.Session.LocalFighter;
                AutoPilot.Expect(this.carrier != null && this.carrier.Team == Team.Red, "the local player attacks (Red)");
                // The centre-camera command runs only when root's IDebugMenu reports the camera is
                // not already centred.
                if (!((IDebugMenu)this.root).CenteredCamera)
                {
                    this.root.Run(DebugCommand.CenterCamera);
                }
                AutoPilot.Expect(this.carrier != null && this.carrier.HasStatus("has_bomb"), "the attackers' only player does not carry the bomb");
                this.current = this.pilot.Shot("bomb_03_start");
                this.state = 9;
                return true;
            }

            /// <summary>
            /// After the grace wait, each bot player's fighter gets movement, attack and ability
            /// locks, and the bomb actor is looked up. Scripted input then holds Action 10 off the
            /// site, where AwaitMountCast expects a mount cast.
            /// </summary>
            private bool AwaitSpawnGrace()
            {
                // The wait ends at whichever comes first: the status leaving, or 300 ticks after
                // graceStart.
                if (this.carrier.HasStatus("etheral") && this.root.Session.Sim.Tick < this.graceStart + 300)
                {
                    this.current = null;
                    this.state = 10;
                    return true;
                }
                // bots keeps exactly the locked fighters, so AwaitPlanted clears the flags on the
                // same list.
                this.bots = (from p in this.scope.match.Players
                where p.IsBot && p.Fighter != null
                select p.Fighter).ToList();
                foreach (Fighter fighter in this.bots)
                {
                    fighter.Locks |= (LockFlags.NoMovement | LockFlags.NoAttack | LockFlags.NoAbilities);
                }
                // bomb is null when no level object has the def id bomb; the check in state 15
                // tests for that.
                this.bomb = this.scope.match.World.LevelObjects.FirstOrDefault((Actor a) => a.Def.Id == "bomb");
                this.pilot.ScriptedInput = delegate (Fighter f)
                {
                    InputFrame input = InputFrame.Idle(f.Position, -1.5707964f);
                    input.Action = 10;
                    return input;
                };
                this.mountStart = this.root.Session.Sim.Tick;
                return this.AwaitMountCast();
            }

            /// <summary>
            /// Checks for the mounting status 20 ticks after mountStart, then yields 2 frames
            /// before state 12 checks the cast bar.
            /// </summary>
            private bool AwaitMountCast()
            {
                if (this.root.Session.Sim.Tick < this.mountStart + 20)
                {
                    this.current = null;
                    this.state = 11;
                    return true;
                }
                AutoPilot.Expect(this.carrier.HasStatus("mounting"), "Z off a site did not start the mount cast");
                this.current = AutoPilot.Frames(2);
                this.state = 12;
                return true;
            }

            private bool AwaitMounted()
            {
                // Mounting is given up to 240 ticks counted from mountStart, the same start as the
                // cast check, so the 20 ticks already spent are part of it.
                if (!this.carrier.HasStatus("mounted") && this.root.Session.Sim.Tick < this.mountStart + 240)
                {
                    this.current = null;
                    this.state = 14;
                    return true;
                }
                // If 240 ticks pass without the status, this check fails and the run still moves
                // on to state 15.
                AutoPilot.Expect(this.carrier.HasStatus("mounted"), "Z off a site did not mount the carrier");
                this.current = AutoPilot.Frames(2);
                this.state = 15;
                return true;
            }

            /// <summary>
            /// Waits 4 ticks after the teleport, then requires bomb_use before 3 frames pass and
            /// the prompt is checked.
            /// </summary>
            private bool AwaitUseControl()
            {
                if (this.root.Session.Sim.Tick < this.stepStart + 4)
                {
                    this.current = null;
                    this.state = 17;
                    return true;
                }
                AutoPilot.Expect(this.carrier.HasStatus("bomb_use"), "standing on A with the bomb gives no use control");
                this.current = AutoPilot.Frames(3);
                this.state = 18;
                return true;
            }

            /// <summary>
            /// Holds Action 10 for 90 ticks from stepStart. The carrier must then be planting with
            /// neither mount status, and ActionPrompt must say PLANTING.
            /// </summary>
            private bool AwaitPlanting()
            {
                if (this.root.Session.Sim.Tick < this.stepStart + 90)
                {
                    this.current = null;
                    this.state = 20;
                    return true;
                }
                AutoPilot.Expect(this.carrier.HasStatus("planting") && !this.carrier.HasStatus("mounting") && !this.carrier.HasStatus("mounted"), "holding Z on the site did not plant (or it mounted)");
                Text prompt = GameObject.Find("ActionPrompt")?.GetComponent<Text>();
                AutoPilot.Expect(prompt != null && prompt.text.Contains("PLANTING"), "the prompt does not say it is planting: '" + prompt?.text + "'");
                this.current = this.pilot.Shot("bomb_04_planting");
                this.state = 21;
                return true;
            }

            /// <summary>
            /// Waits up to 600 ticks for referee.FrameCol to reach 3, the value the failure text
            /// treats as planted. For example, if it reaches 3 at stepStart + 150, the wait ends
            /// there. Scripted input is then cleared and the bots unlocked before a 30-tick settle.
            /// </summary>
            private bool AwaitPlanted()
            {
                if (this.root.Session.Sim.Tick < this.stepStart + 600 && this.referee.FrameCol != 3)
                {
                    this.current = null;
                    this.state = 22;
                    return true;
                }
                AutoPilot.Expect(this.referee.FrameCol == 3, string.Format("the bomb was not planted (the referee's state {0})", this.referee.FrameCol));
                this.pilot.ScriptedInput = null;
                foreach (Fighter fighter in this.bots)
                {
                    // The inverted mask clears only these three flags and leaves any other lock
                    // bits set.
                    fighter.Locks &= ~(LockFlags.NoMovement | LockFlags.NoAttack | LockFlags.NoAbilities);
                }
                this.stepStart = this.root.Session.Sim.Tick;
                return this.AwaitSettle();
            }

            /// <summary>
            /// Lets 30 ticks pass after the plant before the planted shot.
            /// </summary>
            private bool AwaitSettle()
            {
                if (this.root.Session.Sim.Tick < this.stepStart + 30)
                {
                    this.current = null;
                    this.state = 23;
                    return true;
                }
                this.current = this.pilot.Shot("bomb_05_planted");
                this.state = 24;
                return true;
            }

            /// <summary>
            /// Ends at the first tick where ScoreSum is non-zero, or after 5400 ticks. Exactly one
            /// point must then be scored, and the scores are both checked and logged as key=value
            /// pairs.
            /// </summary>
            private bool AwaitRoundOver()
            {
                // 5400 ticks is read as 90 s in the failure text, which assumes 60 ticks per
                // second; ScoreSum returning 0 means no one has scored yet.
                if (this.root.Session.Sim.Tick < this.stepStart + 5400 && AutoPilot.ScoreSum(ref this.scope) == 0)
                {
                    this.current = null;
                    this.state = 25;
                    return true;
                }
                AutoPilot.Expect(AutoPilot.ScoreSum(ref this.scope) == 1, "nobody took the round in 90 s (scores " + string.Join(", ", from kv in this.scope.match.Scores
                select kv.Key.ToString() + "=" + kv.Value.ToString()) + ")");
                this.pilot.log.WriteLine(string.Format("bomb: round taken, referee state {0}, scores {1}", this.referee.FrameCol, string.Join(", ", from kv in this.scope.match.Scores
                select kv.Key.ToString() + "=" + kv.Value.ToString())));
                this.current = this.pilot.Shot("bomb_06_round_over");
                this.state = 26;
                return true;
            }

            /// <summary>
            /// Waits up to 480 ticks for the match to be InProgress again, then hands over to
            /// AwaitRoundRestart without a yield.
            /// </summary>
            private bool AwaitNextRound()
            {
                if (this.root.Session.Sim.Tick < this.stepStart + 480 && this.scope.match.State != MatchState.InProgress)
                {
                    this.current = null;
                    this.state = 27;
                    return true;
                }
                return this.AwaitRoundRestart();
            }

            /// <summary>
            /// Counts from the same stepStart as AwaitNextRound, so the last shot comes no earlier
            /// than stepStart + 600 whenever the match resumed. A resume at stepStart + 100 still
            /// waits 500 more ticks.
            /// </summary>
            private bool AwaitRoundRestart()
            {
                if (this.root.Session.Sim.Tick < this.stepStart + 600)
                {
                    this.current = null;
                    this.state = 28;
                    return true;
                }
                this.current = this.pilot.Shot("bomb_07_next_round");
                this.state = 29;
                return true;
            }
        }
    }
}
