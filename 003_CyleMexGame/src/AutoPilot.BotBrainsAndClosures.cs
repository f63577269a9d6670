/*
 * Scripted bot brains and small state-holding helpers for the AutoPilot driver. SquareWalker and
 * WhirlwindPilot turn the fighter's position and the world bounds into one InputFrame per call,
 * firing callbacks when the walker changes direction or the spin is released. Lambdas holds
 * stateless one-line tests and projections over UI rects, input devices, actors, fighters, scores
 * and chat lines. The other nested classes pair fields (lobby, room, model, session, probe) with
 * instance methods that read them. Those fields must be assigned before the methods run, since
 * most methods dereference them without a null check.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CyleMex.Client;
using CyleMex.Model;
using CyleMex.Net;
using CyleMex.Presentation;
using CyleMex.Scripting;
using CyleMex.Server;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Creator = CyleMex.Scripting.Creator;

namespace CyleMex.Game
{
    public sealed partial class AutoPilot : MonoBehaviour
    {
        private sealed partial class SquareWalker : BotBrain
        {
            /// <summary>
            /// Visits four targets inset 20% of the bounds' width and height from the center, in a
            /// loop. Tracing the two ternaries: corner 0 gives (-,-), 1 gives (+,-), 2 gives (+,+),
            /// 3 gives (-,+). That is one loop around a rectangle.
            /// </summary>
            public override InputFrame Think(Fighter self, World world)
            {
                var b = world.Config.Bounds;
                var target = b.center + new Vector2((corner % 3 == 0 ? -0.2f : 0.2f) * b.width,
                    (corner / 2 % 2 == 0 ? -0.2f : 0.2f) * b.height);
                var d = target - self.Position;
                // Reaching within 20 units advances the corner, but this tick still moves toward
                // the old target because d was computed before the switch.
                if (d.magnitude < 20f) corner = (corner + 1) % 4;
                // Each axis snaps to -1, 0 or 1 with a 4-unit dead zone, so diagonals come out as
                // (±1, ±1) and are not normalized here.
                var mv = new Vector2(Mathf.Abs(d.x) > 4f ? Mathf.Sign(d.x) : 0,
                    Mathf.Abs(d.y) > 4f ? Mathf.Sign(d.y) : 0);
                // Fires only on a real change to a non-zero move and passes the difference. For
                // example, going from (1,-1) to (1,1) reports (0,2). Stopping at the dead zone
                // reports nothing.
                if (mv != lastMove && mv != Vector2.zero) OnTurn?.Invoke(mv - lastMove);
                lastMove = mv;
                return new InputFrame { MoveX = mv.x, MoveY = mv.y, Aim = target, Facing = SimMath.Angle(d) };
            }
        }

        /// <summary>
        /// Repeats a cycle: walk to a spot on the horizontal line through the bounds center, hold
        /// the action for Hold ticks, cue the release, wait After more ticks, then flip sides and
        /// walk again.
        /// </summary>
        private sealed class WhirlwindPilot : BotBrain
        {
            /// <summary>
            /// Number of ticks Action stays at 1 while spinning.
            /// </summary>
            private const int Hold = 100;
            /// <summary>
            /// Ticks after the release before the cycle resets to walking.
            /// </summary>
            private const int After = 70;
            private int step = -1;          // -1 = walking to the spot
            /// <summary>
            /// Completed cycles. Its parity picks the spin direction and therefore the side the
            /// next spot is on.
            /// </summary>
            public int Released;
            public Action<Vector2> OnRelease;   // a cue at the moment the spin leaves the hand

            public override InputFrame Think(Fighter self, World world)
            {
                var b = world.Config.Bounds;
                // When Released is even, dir is (1,0) and the spot sits left of center by 15% of
                // the width, e.g. 150 units for a width of 1000. When it is odd, both flip.
                var dir = new Vector2(Released % 2 == 0 ? 1 : -1, 0);
                var spot = b.center - dir * (0.15f * b.width);
                if (step < 0)
                {
                    var d = spot - self.Position;
                    // Arrival inside 12 units starts the spin on the next call. This call still
                    // returns a walking frame, with a 6-unit dead zone per axis.
                    if (d.magnitude < 12f) step = 0;
                    return new InputFrame
                    {
                        MoveX = Mathf.Abs(d.x) > 6f ? Mathf.Sign(d.x) : 0,
                        MoveY = Mathf.Abs(d.y) > 6f ? Mathf.Sign(d.y) : 0,
                        Aim = spot, Facing = SimMath.Angle(d),
                    };
                }
                // Incrementing first makes the first spin tick step 1, so Action is 1 for steps 1
                // through 100. The release cue fires exactly once, at step 101. The reset happens
                // once step passes 170.
                step++;
                if (step == Hold + 1) OnRelease?.Invoke(dir);
                if (step > Hold + After) { Released++; step = -1; }
                return new InputFrame
                {
                    Aim = self.Position + dir * 300f, Facing = SimMath.Angle(dir),
                    Action = step <= Hold ? 1 : 0,
                };
            }
        }

        /// <summary>
        /// Stateless helpers. Each method is one expression over its argument, usable wherever a
        /// delegate of that shape is expected.
        /// </summary>
        private static class Lambdas
        {
            internal static bool IsMonitorArg(string a) { return a.Equals("-monitor", StringComparison.OrdinalIgnoreCase); }
            internal static bool IsActiveRect(RectTransform r) { return r != null && r.gameObject.activeInHierarchy; }
            internal static bool IsActiveInHierarchy(RectTransform p) { return p.gameObject.activeInHierarchy; }
            internal static bool IsInactiveSelf(RectTransform p) { return !p.gameObject.activeSelf; }
            internal static IEnumerable<RectTransform> WithSliderValue(RectTransform p)
            {
                // Returns both the rect and its child named "Value" when the rect carries a Slider
                // and that child is a RectTransform. Otherwise it returns the rect alone.
                if (p.GetComponent<Slider>() != null && p.Find("Value") is RectTransform value) return new[] { p, value };
                return new[] { p };
            }
            internal static bool IsNotLabel(RectTransform p) { return !p.name.StartsWith("Label_"); }
            internal static string RectName(RectTransform p) { return p.name; }
            internal static bool IsKeyboardOrPointer(InputDevice d) { return d is Keyboard || d is Pointer; }
            internal static string GamepadName(Gamepad p) { return p.displayName; }
            internal static bool IsMine(Actor a) { return a.Def.Id == "mine"; }
            internal static bool IsMine2(Actor a) { return a.Def.Id == "mine"; }
            internal static string TextOf(Text t) { return t.text; }
            internal static bool IsShort(string s) { return s.Length <= 3; }
            internal static bool IsKeyboardPointerOrGamepad(InputDevice d) { return d is Keyboard || d is Pointer || d is Gamepad; }
            internal static string FormatScore(KeyValuePair<Team, int> kv) { return kv.Key + "=" + kv.Value; }
            internal static bool IsLanesOfRuin(GameTypeEntry e) { return e.Name == "Lanes of Ruin"; }
            internal static bool IsNotInteractable(Selectable m) { return !m.interactable; }
            internal static InputFrame IdleForward(Fighter f) { return InputFrame.Idle(f.Position, 0f); }
            internal static bool IsTower(Fighter f) { return f.Def.Id == "ruin_tower"; }
            internal static bool IsFootman(Fighter f) { return f.Def.Id == "ruin_footman"; }
            internal static bool IsNeutralMinion(Fighter f) { return f.Team == Team.Neutral && (f.Def.Id == "ruin_footman" || f.Def.Id == "ruin_acolyte"); }
            internal static bool IsDrake(Fighter f) { return f.Def.Id == "ruin_drake"; }
            internal static bool IsNeutralTower(Fighter f) { return f.Def.Id == "ruin_tower" && f.Team == Team.Neutral; }
            /// <summary>
            /// Squared distance from the fixed point (2560, 2560). It skips the square root and
            /// still orders fighters the same way as true distance.
            /// </summary>
            internal static float DistanceToCenterSq(Fighter f) { return (f.Position - new Vector2(2560f, 2560f)).sqrMagnitude; }
            internal static bool IsBombControl(Actor a) { return a.Def.Id == "bomb_control"; }
            internal static bool IsBombSite(Actor a) { return a.Def.Id == "bomb_site"; }
            internal static bool IsBotWithFighter(MatchPlayer p) { return p.IsBot && p.Fighter != null; }
            internal static Fighter FighterOf(MatchPlayer p) { return p.Fighter; }
            internal static bool IsBomb(Actor a) { return a.Def.Id == "bomb"; }
            /// <summary>
            /// Faces straight up (-π/2) and sets Action to 10 on an otherwise idle frame.
            /// </summary>
            internal static InputFrame IdleUpWithAction(Fighter f) { var input = InputFrame.Idle(f.Position, -Mathf.PI / 2f); input.Action = 10; return input; }
            internal static InputFrame IdleUp(Fighter f) { return InputFrame.Idle(f.Position, -Mathf.PI / 2f); }
            internal static InputFrame IdleUpWithAction2(Fighter f) { var input = InputFrame.Idle(f.Position, -Mathf.PI / 2f); input.Action = 10; return input; }
            internal static string FormatScore2(KeyValuePair<Team, int> kv) { return kv.Key + "=" + kv.Value; }
            internal static string FormatScore3(KeyValuePair<Team, int> kv) { return kv.Key + "=" + kv.Value; }
            internal static bool IsBotWithFighter2(MatchPlayer p) { return p.IsBot && p.Fighter != null; }
            internal static Fighter FighterOf2(MatchPlayer p) { return p.Fighter; }
            internal static bool IsBotWithFighter3(MatchPlayer p) { return p.IsBot && p.Fighter != null; }
            internal static Fighter FighterOf3(MatchPlayer p) { return p.Fighter; }
            internal static bool IsEthereal(Fighter f) { return f.HasStatus("etheral"); }
            internal static InputFrame IdleForward2(Fighter f) { return InputFrame.Idle(f.Position, 0f); }
            internal static Fighter FighterOf4(MatchPlayer p) { return p.Fighter; }
            /// <summary>
            /// Converts degrees to radians before building a direction, e.g. 90 becomes π/2.
            /// </summary>
            internal static Vector2 DirectionFromDegrees(float d) { return SimMath.Direction(d * Mathf.Deg2Rad); }
            internal static string StatusId(StatusInstance st) { return st.Def.Id; }
            internal static bool IsDamageHit(Creator.HitRecipe h) { return h.Kind == "damage"; }
            internal static bool IsNotPrimaryMove(Creator.MoveRecipe m) { return m.Button != "primary"; }
            internal static InputFrame IdleForward3(Fighter f) { return InputFrame.Idle(f.Position, 0f); }
            internal static Fighter FighterOf5(MatchPlayer p) { return p.Fighter; }
            internal static Vector2 DirectionFromDegrees2(float d) { return SimMath.Direction(d * Mathf.Deg2Rad); }
            internal static bool IsPracticeButton(Button b) { return b.name == "Practice"; }
            /// <summary>
            /// Prefix match, so any text after the quoted phrase still counts.
            /// </summary>
            internal static bool IsGameTypeChangeLine(ChatEntry l) { return l.Text.StartsWith("You changed the game type: Standard → Lobby Numbers 1"); }
            internal static bool IsSavePracticeButton(Button b) { return b.name == "SavePractice"; }
            internal static bool IsBotWithFighter4(MatchPlayer p) { return p.IsBot && p.Fighter != null; }
            internal static Fighter FighterOf6(MatchPlayer p) { return p.Fighter; }
            internal static Fighter FighterOf7(MatchPlayer p) { return p.Fighter; }
            internal static bool IsBotWithFighter5(MatchPlayer p) { return p.IsBot && p.Fighter != null; }
            internal static bool IsCleanSweep(Text t) { return t.text == "CLEAN SWEEP"; }
            internal static Team TeamOf(KeyValuePair<Team, int> kv) { return kv.Key; }
            internal static int ScoreOf(KeyValuePair<Team, int> kv) { return kv.Value; }
            internal static string FormatScore4(KeyValuePair<Team, int> kv) { return kv.Key + "=" + kv.Value; }
            internal static string FormatScore5(KeyValuePair<Team, int> kv) { return kv.Key + "=" + kv.Value; }
            internal static bool IsLavaPit(MapEntry m) { return m.Name == "Lava Pit" && m.Usable; }
            internal static bool IsBot(RoomMember m) { return m.IsBot; }
            internal static bool IsBot2(RoomMember m) { return m.IsBot; }
            internal static bool IsStaticLevelObject(Actor a) { return a.IsLevelObject && a.Def.Static; }
            internal static bool IsOver33(float t) { return t > 33f; }
            internal static bool IsOver50(float t) { return t > 50f; }
            internal static bool IsHuman(RoomMember m) { return !m.IsBot; }
            internal static bool IsHosted(RoomSummary r) { return r.Hosted; }
            internal static bool IsCompatible(LanBrowser.LanGame g) { return g.Compatible; }
            internal static bool HasProfanity(ChatEntry l) { return l.Text.Contains("fuck"); }
            internal static bool IsBot3(RoomMember m) { return m.IsBot; }
            internal static bool IsWhatTheHeck(ChatEntry l) { return l.Text == "what the heck"; }
            internal static bool HasProfanity2(ChatEntry l) { return l.Text.Contains("fuck"); }
            internal static float DamageOf(PlayerStats s) { return s.Damage; }
        }

        private sealed class BaseballRowSearch
        {
            public MasterRoomController lobby;
            public RoomSummary row;
            public BaseballRowSearch() { }
            /// <summary>
            /// Takes the first row whose type name starts with "Big Slow Baseball", skipping null
            /// names, and stores it in row. When nothing matches it returns false and leaves row as
            /// it was.
            /// </summary>
            internal bool FindBaseballRow() { foreach (var b in lobby.Games.Rows) if (b.GameTypeName != null && b.GameTypeName.StartsWith("Big Slow Baseball")) { row = b; return true; } return false; }
            /// <summary>
            /// Reads row.RoomId, so it needs a prior successful FindBaseballRow.
            /// </summary>
            internal bool IsRowButton(Button b) { return b.name == "Game_s:" + row.RoomId; }
            /// <summary>
            /// True only when the local member exists, is on a team, and has a ClassId that is a
            /// non-null, non-empty string.
            /// </summary>
            internal bool IsSeated() { return lobby.OnlineRoom?.Local is { OnTeam: true, ClassId: string c } && !string.IsNullOrEmpty(c); }
        }

        private sealed class FeelRunState
        {
            public List<float> frameMs;
            public GameRoot root;
            public FeelProbe probe;
            public FeelRunState() { }
            /// <summary>
            /// Uses unscaled delta so time-scale changes don't distort the sample, then feeds the
            /// same tick to ObserveFeel.
            /// </summary>
            internal void SampleFrame() { frameMs.Add(Time.unscaledDeltaTime * 1000f); AutoPilot.ObserveFeel(root, probe); }
            internal void CueMove(Vector2 dir) { probe.Cue("move", AutoPilot.CueTime(), dir); }
            internal void CueWhirlwind(Vector2 dir) { probe.Cue("whirlwind", AutoPilot.CueTime(), dir); }
            /// <summary>
            /// Picks the entry at fraction q of the list, clamped to the last index. With 200
            /// samples, q = 0.95 gives index 190 and q = 1 gives 199. An empty list returns 0. The
            /// list is not sorted here.
            /// </summary>
            internal float FrameAt(double q) { return frameMs.Count == 0 ? 0f : frameMs[Math.Min(frameMs.Count - 1, (int)(q * frameMs.Count))]; }
        }

        private sealed class HostFlow
        {
            public MasterRoomController lobby;
            public OnlineRoom room;
            public LobbyModel model;
            public HostFlow() { }
            internal bool IsSeated() { return lobby.OnlineRoom?.Local is { OnTeam: true, ClassId: string c } && !string.IsNullOrEmpty(c); }
            /// <summary>
            /// Requires both a connected hop and a seated local member.
            /// </summary>
            internal bool IsConnectedAndSeated() { return lobby.Hop.State == HopState.Connected && IsSeated(); }
            /// <summary>
            /// The property pattern fails if Current or its Rendezvous is null, as well as when the
            /// state is not Bound.
            /// </summary>
            internal bool IsRendezvousBound() { var h = lobby.Hosting.Current; return h is { Rendezvous.State: RendezvousState.Bound }; }
            /// <summary>
            /// Counts non-bot members only, so bots never satisfy the two-human requirement.
            /// </summary>
            internal bool HasTwoHumans() { return room.Members.Count(m => !m.IsBot) >= 2; }
            internal bool CanStart()
            {
                // WhyNotStart returning null means nothing blocks the start.
                return room.WhyNotStart() == null;
            }
            internal bool InMatch() { return lobby.Session.InMatch; }
            internal bool BackInRoom() { return !lobby.Session.InMatch && model.Screen == ContentScreen.Room; }
            /// <summary>
            /// Holds only when the model is out of the room, no hop is active, and hosting has
            /// stopped, all at once.
            /// </summary>
            internal bool LeftRoom() { return !model.InRoom && !lobby.Hop.Active && !lobby.Hosting.IsHosting; }
            internal bool IsOnline() { return model.Online && model.ConnectionKind == "Online"; }
        }

        private sealed class JoinFlow
        {
            public bool viaServer;
            public MasterRoomController lobby;
            public OnlineRoom room;
            public JoinFlow() { }
            /// <summary>
            /// viaServer chooses the source: server rows that are hosted, or LAN games marked
            /// compatible.
            /// </summary>
            internal bool HasJoinableGame() { return viaServer ? lobby.Games.Rows.Any(r => r.Hosted) : lobby.LanGames.Any(g => g.Compatible); }
            /// <summary>
            /// Only server mode refreshes, and the check reads the lists immediately after that
            /// call. LAN games are checked as they stand.
            /// </summary>
            internal bool RefreshAndCheck() { if (viaServer) lobby.RefreshGames(); return HasJoinableGame(); }
            internal bool IsConnected() { return lobby.Hop.State == HopState.Connected && lobby.OnlineRoom?.Local != null; }
            /// <summary>
            /// Checks the room field rather than lobby.OnlineRoom, so room must be assigned before
            /// this runs.
            /// </summary>
            internal bool IsSeated() { return room.Local is { OnTeam: true, ClassId: string c } && !string.IsNullOrEmpty(c); }
            internal bool InMatch() { return lobby.Session.InMatch; }
            internal bool MatchOver() { return !lobby.Session.InMatch; }
            internal bool HopDone() { return !lobby.Hop.Active; }
        }

        private sealed class ChatCheck
        {
            public LobbyModel model;
            public OfflineRoom room;
            public ChatCheck() { }
            /// <summary>
            /// Exact text match, limited to player-kind lines in the general channel.
            /// </summary>
            internal bool SawHello() { return model.General.Lines.Any(l => l.Kind == ChatLineKind.Player && l.Text == "hello from the autopilot"); }
            internal bool SawFilteredLine() { return model.General.Lines.Any(l => l.Kind == ChatLineKind.Player && l.Text == "you heck off"); }
            /// <summary>
            /// Counts a member who is on a team, or who is the local member even when unseated.
            /// </summary>
            internal bool IsSeatedOrLocal(RoomMember m) { return m.OnTeam || m == room.Local; }
        }

        private sealed class CreatePanelLookup
        {
            public CreateGamePanel create;
            public CreatePanelLookup() { }
            /// <summary>
            /// Looks up a path under the panel's Body child. The as-cast yields null when the child
            /// is missing or is not a RectTransform.
            /// </summary>
            internal RectTransform FindBodyChild(string name) { return create.transform.Find("Body/" + name) as RectTransform; }
        }

        private sealed class WindPress
        {
            public MatchSession session;
            public int start;
            public int pressAt;
            public WindPress() { }
            /// <summary>
            /// Faces and aims left (π, 300 units out). Action is 3 only while elapsed ticks fall in
            /// [pressAt, pressAt + 3). With start 500 and pressAt 10, that means sim ticks 510, 511
            /// and 512.
            /// </summary>
            internal InputFrame PressInput(Fighter f) { var input = InputFrame.Idle(f.Position, (float)Math.PI); input.Aim = f.Position + new Vector2(-300, 0); var elapsed = session.Sim.Tick - start; if (elapsed >= pressAt && elapsed < pressAt + 3) input.Action = 3; return input; }
            /// <summary>
            /// Returns the first actor with def id "wind" that is not dead, or null.
            /// </summary>
            internal Actor FindWind() { return session.World.AllEntities().OfType<Actor>().FirstOrDefault(a => a.Def.Id == "wind" && !a.IsDead); }
        }

        private sealed partial class TypeLoad
        {
            public ContentDatabase typeDb;
            public MasterRoomController lobby;
            public OnlineRoom room;
            public TypeLoad() { }
            /// <summary>
            /// Keeps only the database; the entry and package arguments are ignored.
            /// </summary>
            internal void OnTypeLoaded(GameTypeEntry e, ContentDatabase db, PackageSnapshot p) { typeDb = db; }
        }
    }
}
