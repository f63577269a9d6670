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
        private sealed partial class bl : System.Collections.Generic.IEnumerator<object>, System.Collections.IEnumerator, System.IDisposable {
            object System.Collections.Generic.IEnumerator<System.Object>.Current
            {
                [DebuggerHidden]
                get
                {
                    return this.aes;
                }
            }

            object System.Collections.IEnumerator.Current
            {
                [DebuggerHidden]
                get
                {
                    return this.aes;
                }
            }

            [DebuggerHidden]
            void System.Collections.IEnumerator.Reset()
            {
                // The run cannot be restarted; a fresh instance is needed for another pass.
                throw new System.NotSupportedException();
            }

            /// <summary>
            /// Each call resumes the step saved in aer; aer is set to -1 first so a throw or early
            /// return leaves the run finished, and each step stores the next state before yielding
            /// aes.
            /// </summary>
            bool System.Collections.IEnumerator.MoveNext()
            {
                // States 4, 7, 8, 10, 11, 14, 17, 20, 22, 23, 25, 27 and 28 re-enter a polling
                // wait; the rest run a check once and move on.
                switch (this.aer)
                {
                    case 0:
                        this.aer = -1;
                        // The controller and its view are cached here because later steps read the
                        // form and room through them, not through root again.
                        this.aev = this.root.MasterRoom;
                        this.aew = this.root.MasterRoomView;
                        this.aev.OpenCreate();
                        // Five frames give the create form time to build its rows before they are
                        // read.
                        this.aes = AutoPilot.Frames(5);
                        this.aer = 1;
                        return true;
                    case 1:
                        this.aer = -1;
                        this.aet.create = this.aew.CreateForm;
                        // A clone is edited so the form's own settings object is replaced only
                        // through Open, which redraws the rows.
                        RoomSettings roomSettings = this.aet.create.Form.Clone();
                        roomSettings.Host = HostMode.Offline;
                        roomSettings.ArenaId = "dust";
                        roomSettings.Type = MatchType.Custom;
                        roomSettings.CustomMode = "bomb";
                        // Two rounds to win keeps the match going after the first round, so the
                        // next-round steps have a round to watch.
                        roomSettings.ScoreToWin = 2;
                        this.aet.create.Open(roomSettings, false, false);
                        this.aes = AutoPilot.Frames(3);
                        this.aer = 2;
                        return true;
                    case 2:
                        {
                            this.aer = -1;
                            AutoPilot.Expect(this.aet.create.Form.ArenaId == "dust" && this.aet.create.Form.CustomMode == "bomb", string.Format("the form is on {0} {1}, not Dust's Bomb Defusal", this.aet.create.Form.ArenaId, this.aet.create.Form.Type));
                            foreach (string rowName in new string[]
                            {
                                "Setting_round_time",
                                "Setting_fuse_time",
                                "Setting_plant_time",
                                "Setting_defuse_time",
                                "AllowMounts"
                            })
                            {
                                AutoPilot.Expect(AutoPilot.lh(rowName, ref this.aet) != null, "no " + rowName + " row on Bomb Defusal's form");
                            }
                            // The mode gives one life a round, so a Respawn row on this form
                            // counts as a failure.
                            AutoPilot.Expect(AutoPilot.lh("Respawn", ref this.aet) == null, "Bomb Defusal's form has a Respawn row (one life a round)");
                            AutoPilot.Expect(this.aet.create.transform.Find("Body/Label_ScoretoWin")?.GetComponent<Text>()?.text == "Rounds to Win", "the score row is not Rounds to Win");
                            // Only the two lowest rows are tested against the bottom buttons,
                            // since those are the ones that can run into them.
                            foreach (string rowName2 in new string[]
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
                                    AutoPilot.Expect(!AutoPilot.Overlap(AutoPilot.lh(rowName2, ref this.aet), AutoPilot.lh(button, ref this.aet)), "the form's " + rowName2 + " row overlaps its " + button + " button");
                                }
                            }
                            this.aes = this.aeu.Shot("bomb_01_create");
                            this.aer = 3;
                            return true;
                        }
                    case 3:
                        this.aer = -1;
                        this.aet.create.Form.Name = "Autopilot's bomb";
                        this.aet.create.Submit();
                        // afh counts frames spent waiting; AwaitRoom gives up after 600.
                        this.afh = 0;
                        return this.AwaitRoom();
                    case 4:
                        this.aer = -1;
                        this.afh++;
                        return this.AwaitRoom();
                    case 5:
                        this.aer = -1;
                        this.aes = this.aeu.Shot("bomb_02_room");
                        this.aer = 6;
                        return true;
                    case 6:
                        {
                            this.aer = -1;
                            AutoPilot.Expect(this.aex.WhyNotStart() == null, "the room cannot start: " + this.aex.WhyNotStart());
                            this.aev.StartMatch();
                            AutoPilot.Expect(this.root.Session != null && this.root.Session.Match.Rules.Custom?.Id == "bomb", "Start Game did not start Bomb Defusal");
                            // Expect records the failure but does not stop the run, so a null
                            // session has to end it here before Match is read.
                            if (this.root.Session == null)
                            {
                                return false;
                            }
                            this.aet.match = this.root.Session.Match;
                            this.afh = 0;
                            return this.AwaitMatchStart();
                        }
                    case 7:
                        this.aer = -1;
                        this.afh++;
                        return this.AwaitMatchStart();
                    case 8:
                        this.aer = -1;
                        return this.AwaitFirstTicks();
                    case 9:
                        this.aer = -1;
                        if (this.aez == null)
                        {
                            return false;
                        }
                        // The referee is held so later steps can read its FrameCol for the bomb
                        // state; the site gives the position the carrier is moved to.
                        this.afa = this.aet.match.World.LevelObjects.FirstOrDefault((Actor a) => a.Def.Id == "bomb_control");
                        this.afb = this.aet.match.World.LevelObjects.FirstOrDefault((Actor a) => a.Def.Id == "bomb_site");
                        AutoPilot.Expect(this.afa != null && this.afb != null, "Dust has no bomb referee or bombsite");
                        if (this.afa == null || this.afb == null)
                        {
                            return false;
                        }
                        // afc marks the start of the spawn-grace wait, capped at 300 ticks.
                        this.afc = this.root.Session.Sim.Tick;
                        return this.AwaitSpawnGrace();
                    case 10:
                        this.aer = -1;
                        return this.AwaitSpawnGrace();
                    case 11:
                        this.aer = -1;
                        return this.AwaitMountCast();
                    case 12:
                        {
                            this.aer = -1;
                            float castLeft;
                            AutoPilot.Expect(this.root.Frame.ShowsMountCast(this.aez, true, out castLeft) && castLeft > 0f, "no mount cast bar over the carrier");
                            this.aes = this.aeu.Shot("bomb_03b_mount_cast");
                            this.aer = 13;
                            return true;
                        }
                    case 13:
                        this.aer = -1;
                        return this.AwaitMounted();
                    case 14:
                        this.aer = -1;
                        return this.AwaitMounted();
                    case 15:
                        {
                            this.aer = -1;
                            Fighter rider;
                            AutoPilot.Expect(this.afe != null && this.root.Frame.RidesOn(this.afe, LookHints.Read(this.afe.Def.ViewHints), out rider) && rider == this.aez, "the carried bomb does not ride over its mounted carrier");
                            this.aes = this.aeu.Shot("bomb_03c_mounted");
                            this.aer = 16;
                            return true;
                        }
                    case 16:
                        this.aer = -1;
                        // The carrier is placed straight onto the site; UpdateHitBox is needed so
                        // the site overlap uses the new position on the next tick.
                        this.aez.Position = this.afb.Position;
                        this.aez.UpdateHitBox();
                        // Idle input facing -pi/2 with no action keeps the carrier still while the
                        // use control shows up.
                        this.aeu.ScriptedInput = ((Fighter f) => InputFrame.Idle(f.Position, -1.5707964f));
                        this.afg = this.root.Session.Sim.Tick;
                        return this.AwaitUseControl();
                    case 17:
                        this.aer = -1;
                        return this.AwaitUseControl();
                    case 18:
                        this.aer = -1;
                        {
                            // The prompt must name the key bound to "mount", the same key that
                            // plants when standing on the site.
                            string text = "[" + KeyLabels.Name("mount") + "]";
                            Text text2 = GameObject.Find("ActionPrompt")?.GetComponent<Text>();
                            AutoPilot.Expect(text2 != null && text2.text.Contains("TO PLANT") && text2.text.Contains(text), string.Concat(new object[]
                            {
                                "no plant prompt naming ",
                                text,
                                " on the site: '",
                                text2?.text,
                                "'"
                            }));
                            this.aes = this.aeu.Shot("bomb_03d_prompt");
                            this.aer = 19;
                            return true;
                        }
                    case 19:
                        this.aer = -1;
                        // Action 10 is held every tick; on the site it has to start planting and
                        // not the mount cast that the same input started off the site.
                        this.aeu.ScriptedInput = delegate (Fighter f)
                        {
                            InputFrame inputFrame2 = InputFrame.Idle(f.Position, -1.5707964f);
                            inputFrame2.Action = 10;
                            return inputFrame2;
                        };
                        this.afg = this.root.Session.Sim.Tick;
                        return this.AwaitPlanting();
                    case 20:
                        this.aer = -1;
                        return this.AwaitPlanting();
                    case 21:
                        this.aer = -1;
                        this.afg = this.root.Session.Sim.Tick;
                        return this.AwaitPlanted();
                    case 22:
                        this.aer = -1;
                        return this.AwaitPlanted();
                    case 23:
                        this.aer = -1;
                        return this.AwaitSettle();
                    case 24:
                        this.aer = -1;
                        // A Hard bot with seed 77 takes over the local fighter so the round can
                        // finish without scripted input.
                        this.aeu.LocalBrain = this.root.Content.Bots.Create(BotSkill.Hard, 77);
                        this.afg = this.root.Session.Sim.Tick;
                        return this.AwaitRoundOver();
                    case 25:
                        this.aer = -1;
                        return this.AwaitRoundOver();
                    case 26:
                        this.aer = -1;
                        this.afg = this.root.Session.Sim.Tick;
                        return this.AwaitNextRound();
                    case 27:
                        this.aer = -1;
                        return this.AwaitNextRound();
                    case 28:
                        this.aer = -1;
                        return this.AwaitRoundRestart();
                    case 29:
                        this.aer = -1;
                        // The local brain is cleared so the fighter is not left under bot control
                        // after the run.
                        this.aeu.LocalBrain = null;
                        return false;
                    default:
                        return false;
                }
            }

            private bool AwaitRoom()
            {
                // Polls one frame at a time for up to 600 frames; after that it falls through and
                // the Expect below reports the timeout.
                if (this.afh < 600 && this.aev.LocalRoom == null)
                {
                    this.aes = null;
                    this.aer = 4;
                    return true;
                }
                this.aex = this.aev.LocalRoom;
                AutoPilot.Expect(this.aex != null, "the Bomb Defusal game did not open");
                if (this.aex == null)
                {
                    return false;
                }
                AutoPilot.Expect(this.aex.ActiveTeams.Count == 2 && this.aex.ActiveTeams[0] == Team.Red && this.aex.ActiveTeams[1] == Team.Blue, "Bomb Defusal is Red against Blue");
                // Two Blue bots against the lone Red player, who then always holds the bomb.
                this.aev.AddBot(Team.Blue);
                this.aev.AddBot(Team.Blue);
                // Twenty frames let the room list the added bots before the screenshot and start
                // check.
                this.aes = AutoPilot.Frames(20);
                this.aer = 5;
                return true;
            }

            private bool AwaitMatchStart()
            {
                // Up to 1200 frames for the match to reach InProgress; aey then marks the tick the
                // first-ticks wait counts from.
                if (this.afh < 1200 && this.aet.match.State != MatchState.InProgress)
                {
                    this.aes = null;
                    this.aer = 7;
                    return true;
                }
                this.aey = this.root.Session.Sim.Tick;
                return this.AwaitFirstTicks();
            }

            private bool AwaitFirstTicks()
            {
                // Twenty simulation ticks, not frames, so the local fighter and its statuses exist
                // before they are read.
                if (this.root.Session.Sim.Tick < this.aey + 20)
                {
                    this.aes = null;
                    this.aer = 8;
                    return true;
                }
                this.aez = this.root.Session.LocalFighter;
                AutoPilot.Expect(this.aez != null && this.aez.Team == Team.Red, "the local player attacks (Red)");
                // Centering is only run when it is off, since the command is assumed to flip it.
                if (!((IDebugMenu)this.root).CenteredCamera)
                {
                    this.root.Run(DebugCommand.CenterCamera);
                }
                AutoPilot.Expect(this.aez != null && this.aez.HasStatus("has_bomb"), "the attackers' only player does not carry the bomb");
                this.aes = this.aeu.Shot("bomb_03_start");
                this.aer = 9;
                return true;
            }

            private bool AwaitSpawnGrace()
            {
                // The wait ends at whichever comes first: the status leaving, or 300 ticks after
                // afc.
                if (this.aez.HasStatus("etheral") && this.root.Session.Sim.Tick < this.afc + 300)
                {
                    this.aes = null;
                    this.aer = 10;
                    return true;
                }
                this.afd = (from p in this.aet.match.Players
                where p.IsBot && p.Fighter != null
                select p.Fighter).ToList();
                foreach (Fighter fighter in this.afd)
                {
                    // Bots are frozen so they cannot kill or block the carrier during mounting and
                    // planting; AwaitPlanted clears the same three flags.
                    fighter.Locks |= (LockFlags.NoMovement | LockFlags.NoAttack | LockFlags.NoAbilities);
                }
                this.afe = this.aet.match.World.LevelObjects.FirstOrDefault((Actor a) => a.Def.Id == "bomb");
                // Holding action 10 off the site is expected to start the mount cast, which
                // AwaitMountCast checks 20 ticks later.
                this.aeu.ScriptedInput = delegate (Fighter f)
                {
                    InputFrame inputFrame = InputFrame.Idle(f.Position, -1.5707964f);
                    inputFrame.Action = 10;
                    return inputFrame;
                };
                this.aff = this.root.Session.Sim.Tick;
                return this.AwaitMountCast();
            }

            private bool AwaitMountCast()
            {
                if (this.root.Session.Sim.Tick < this.aff + 20)
                {
                    this.aes = null;
                    this.aer = 11;
                    return true;
                }
                AutoPilot.Expect(this.aez.HasStatus("mounting"), "Z off a site did not start the mount cast");
                this.aes = AutoPilot.Frames(2);
                this.aer = 12;
                return true;
            }

            private bool AwaitMounted()
            {
                // Mounting is given up to 240 ticks counted from aff, the same start as the cast
                // check, so the 20 ticks already spent are part of it.
                if (!this.aez.HasStatus("mounted") && this.root.Session.Sim.Tick < this.aff + 240)
                {
                    this.aes = null;
                    this.aer = 14;
                    return true;
                }
                AutoPilot.Expect(this.aez.HasStatus("mounted"), "Z off a site did not mount the carrier");
                this.aes = AutoPilot.Frames(2);
                this.aer = 15;
                return true;
            }

            private bool AwaitUseControl()
            {
                // Four ticks let the site overlap register after the teleport.
                if (this.root.Session.Sim.Tick < this.afg + 4)
                {
                    this.aes = null;
                    this.aer = 17;
                    return true;
                }
                AutoPilot.Expect(this.aez.HasStatus("bomb_use"), "standing on A with the bomb gives no use control");
                this.aes = AutoPilot.Frames(3);
                this.aer = 18;
                return true;
            }

            private bool AwaitPlanting()
            {
                // Ninety ticks into holding the key, planting must be under way and the carrier
                // must not have started mounting again.
                if (this.root.Session.Sim.Tick < this.afg + 90)
                {
                    this.aes = null;
                    this.aer = 20;
                    return true;
                }
                AutoPilot.Expect(this.aez.HasStatus("planting") && !this.aez.HasStatus("mounting") && !this.aez.HasStatus("mounted"), "holding Z on the site did not plant (or it mounted)");
                Text text3 = GameObject.Find("ActionPrompt")?.GetComponent<Text>();
                AutoPilot.Expect(text3 != null && text3.text.Contains("PLANTING"), "the prompt does not say it is planting: '" + text3?.text + "'");
                this.aes = this.aeu.Shot("bomb_04_planting");
                this.aer = 21;
                return true;
            }

            private bool AwaitPlanted()
            {
                // FrameCol 3 on the referee is taken as the planted state; the wait gives up after
                // 600 ticks.
                if (this.root.Session.Sim.Tick < this.afg + 600 && this.afa.FrameCol != 3)
                {
                    this.aes = null;
                    this.aer = 22;
                    return true;
                }
                AutoPilot.Expect(this.afa.FrameCol == 3, string.Format("the bomb was not planted (the referee's state {0})", this.afa.FrameCol));
                // Input is released and the bots freed before the round is left to play out.
                this.aeu.ScriptedInput = null;
                foreach (Fighter fighter2 in this.afd)
                {
                    fighter2.Locks &= ~(LockFlags.NoMovement | LockFlags.NoAttack | LockFlags.NoAbilities);
                }
                this.afg = this.root.Session.Sim.Tick;
                return this.AwaitSettle();
            }

            private bool AwaitSettle()
            {
                if (this.root.Session.Sim.Tick < this.afg + 30)
                {
                    this.aes = null;
                    this.aer = 23;
                    return true;
                }
                this.aes = this.aeu.Shot("bomb_05_planted");
                this.aer = 24;
                return true;
            }

            private bool AwaitRoundOver()
            {
                // 5400 ticks is read as 90 s in the failure text, which assumes 60 ticks per
                // second; li returning 0 means no one has scored yet.
                if (this.root.Session.Sim.Tick < this.afg + 5400 && AutoPilot.li(ref this.aet) == 0)
                {
                    this.aes = null;
                    this.aer = 25;
                    return true;
                }
                // Exactly one round won is expected; more would mean a round was missed between
                // polls.
                AutoPilot.Expect(AutoPilot.li(ref this.aet) == 1, "nobody took the round in 90 s (scores " + string.Join(", ", from kv in this.aet.match.Scores
                select kv.Key.ToString() + "=" + kv.Value.ToString()) + ")");
                this.aeu.log.WriteLine(string.Format("bomb: round taken, referee state {0}, scores {1}", this.afa.FrameCol, string.Join(", ", from kv in this.aet.match.Scores
                select kv.Key.ToString() + "=" + kv.Value.ToString())));
                this.aes = this.aeu.Shot("bomb_06_round_over");
                this.aer = 26;
                return true;
            }

            private bool AwaitNextRound()
            {
                // Waits up to 480 ticks for the match to come back to InProgress, then
                // AwaitRoundRestart holds until 600 ticks from the same start.
                if (this.root.Session.Sim.Tick < this.afg + 480 && this.aet.match.State != MatchState.InProgress)
                {
                    this.aes = null;
                    this.aer = 27;
                    return true;
                }
                return this.AwaitRoundRestart();
            }

            private bool AwaitRoundRestart()
            {
                if (this.root.Session.Sim.Tick < this.afg + 600)
                {
                    this.aes = null;
                    this.aer = 28;
                    return true;
                }
                this.aes = this.aeu.Shot("bomb_07_next_round");
                this.aer = 29;
                return true;
            }
        }
    }
}
