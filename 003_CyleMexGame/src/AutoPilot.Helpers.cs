using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using CyleMex.Client;
using CyleMex.Model;
using CyleMex.Net;
using CyleMex.Presentation;
using CyleMex.Scripting;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.UI;

namespace CyleMex.Game
{
    public sealed partial class AutoPilot
    {
        /// The local player's id in an offline match; BoundInputs holds commands for it.
        private const int P1 = 1;

        private static LobbyModel Lobby => GameRoot.Instance.MasterRoom.Model;
        private static CreateGamePanel Form => GameRoot.Instance.MasterRoomView.CreateForm;
        private static Fighter Me => GameRoot.Instance.Session?.LocalFighter;

        // ---- chat and room checks of the default run, over Lambdas and ChatCheck (AutoPilot.BotBrainsAndClosures.cs)
        private static bool Echoed() => new ChatCheck { model = Lobby }.SawHello();
        private static bool Masked() => new ChatCheck { model = Lobby }.SawFilteredLine();
        private static bool UnfilteredInsult(ChatEntry l) => Lambdas.HasProfanity(l);
        private static bool UnfilteredSwear(ChatEntry l) => Lambdas.HasProfanity2(l);
        /// The room's own line back filtered ("what the fuck" comes back as "what the heck").
        private static bool FilteredSwear(ChatEntry l) => Lambdas.IsWhatTheHeck(l);
        private static bool IsBot(RoomMember m) => Lambdas.IsBot3(m);
        /// A member who takes part: on a team, or the local player before seating.
        private static bool Plays(RoomMember m) => new ChatCheck { room = GameRoot.Instance.MasterRoom.LocalRoom }.IsSeatedOrLocal(m);
        private static float DamageDealt(PlayerStats s) => Lambdas.DamageOf(s);
        private static string LastLines(LobbyModel model) => string.Join(" | ", model.Game.Lines.Skip(Math.Max(0, model.Game.Lines.Count - 3)).Select(l => l.Text));

        private static bool GameChatEchoed(MasterRoomController lobby, LobbyModel model) =>
            model.Game.Lines.Any(l => l.Kind == ChatLineKind.Player && l.Text == "gl hf online");
        private static bool SeatedWithClass(MasterRoomController lobby, LobbyModel model) =>
            model.InRoom && lobby.OnlineRoom?.Local is { OnTeam: true, ClassId: string c } && !string.IsNullOrEmpty(c);
        private static bool Seated() => SeatedWithClass(GameRoot.Instance.MasterRoom, Lobby);
        private static bool CreatorSeated() => Seated();
        private static bool SecondSeated() => GameRoot.Instance.MasterRoom.OnlineRoom is OnlineRoom room
            && room.Members.Any(m => !m.IsBot && m != room.Local && m.OnTeam && !string.IsNullOrEmpty(m.ClassId));

        // ---- the create form's rows
        private static RectTransform FormRow(string name) => Form.transform.Find("Body/" + name) as RectTransform;
        private static Transform FormChild(string name) => FormRow(name);
        private static RectTransform Row(CreateGamePanel create, string name) => create.transform.Find("Body/" + name) as RectTransform;
        private static Toggle RowToggle(string name, ref CreateGamePanel create) => Row(create, name)?.GetComponent<Toggle>();
        private static RectTransform RowRect(string name, ref CreateGamePanel create) => Row(create, name);
        private static bool HasRow(CreateGamePanel create, string name) => Row(create, name) is RectTransform r && r.gameObject.activeInHierarchy;
        private static Rect Placed(RectTransform rect) => WorldRect(rect);
        private IEnumerator FormTabsClear(CreateGamePanel create, string when, string shot = null) => WalkSettingsTabs(create, when, shot);

        /// The rows are there and clear of the form's buttons.
        private static void CheckRows(CreateGamePanel create, IEnumerable<string> rows, string when)
        {
            foreach (string row in rows)
            {
                Expect(Row(create, row) != null, "no " + row + " row " + when);
                foreach (string button in new[] { "CreateGame", "Default", "Cancel" })
                    Expect(!Overlap(Row(create, row), Row(create, button)), "the form's " + row + " row overlaps its " + button + " button " + when);
            }
        }

        /// The form's switch rows that are showing sit clear of its buttons.
        private static void CheckSwitchRows(string when) =>
            CheckRows(Form, new[] { "CleanSweep", "FogOfWar", "FriendlyFire", "HitPause" }.Where(s => FormRow(s) != null), when);

        // ---- match helpers
        private static Actor Hill(Match match) => match.World.LevelObjects.FirstOrDefault(a => a.Def.Id == "koth_hill");

        /// The payload cart nearest the local fighter.
        private static Actor NearestCart()
        {
            World world = GameRoot.Instance.Session?.World;
            Fighter me = Me;
            if (world == null || me == null) return null;
            return world.LevelObjects.Where(a => a.Def.Id == "payload_cart" && !a.IsDead)
                .OrderBy(a => (a.Position - me.Position).sqrMagnitude).FirstOrDefault();
        }

        /// A team's flag is off its stand: carried or dropped.
        private static bool FlagTaken(Team team, ref CreateGamePanel create)
        {
            World world = GameRoot.Instance.Session?.World;
            return world != null && world.Fighters.Any(f => f.Team != team && f.HasStatus("has_flag") && !f.IsDead);
        }

        /// Open ground a fighter can stand on.
        private static bool IsOpenGround(Vector2 at)
        {
            World world = GameRoot.Instance.Session.World;
            return world.Config.Bounds.Contains(at) && world.Navigation.Grid(30f).IsOpen(at);
        }

        /// Walls nearest the player first.
        private static float SqDistanceToMe(Actor wall) => Me == null ? 0f : (wall.Position - Me.Position).sqrMagnitude;

        /// The first opposing bot: the one the fog test stands in front of the player.
        private static Fighter FirstFoe() => GameRoot.Instance.Session.Match.Players
            .Where(p => p.IsBot && p.Fighter != null).Select(p => p.Fighter).FirstOrDefault(IsFoe);
        private static bool IsTeammate(Fighter f) => Me != null && f.Team == Me.Team;
        private static bool IsFoe(Fighter f) => Me != null && f.Team != Me.Team;

        private static InputFrame Facing(Fighter f, Vector2 toward)
        {
            InputFrame input = InputFrame.Idle(f.Position, SimMath.Angle(toward));
            input.Aim = f.Position + toward.normalized * 300f;
            return input;
        }
        private Func<Fighter, InputFrame> AimAt => f => Facing(f, (FirstFoe()?.Position ?? f.Position + Vector2.right) - f.Position);
        private Func<Fighter, InputFrame> AimAway => f => Facing(f, f.Position - (FirstFoe()?.Position ?? f.Position + Vector2.right));
        private Func<Fighter, InputFrame> HoldStill => f => InputFrame.Idle(f.Position, f.Rotation);

        /// Sets the local fighter down at a spot.
        private static void Arrive(float x, float y) => Place(Me, new Vector2(x, y));

        /// Screen pixels that 100 px of arena cover around the local fighter.
        private static float ArenaScale()
        {
            var view = (IWorldPointer)GameRoot.Instance.View;
            Vector2 at = Me?.Position ?? Vector2.zero;
            return (view.SimToScreen(at + new Vector2(100f, 0f)) - view.SimToScreen(at)).magnitude;
        }

        /// The engineer's fan input: faces left and holds Ability for three ticks from pressAt.
        private static InputFrame FanInput(Fighter f, MatchSession session, int start, int pressAt) =>
            new WindPress { session = session, start = start, pressAt = pressAt }.PressInput(f);
        private static Actor FindWind(MatchSession session) => new WindPress { session = session }.FindWind();

        // ---- feel
        private static void SampleFeel(GameRoot root, FeelProbe probe, List<float> frameMs) =>
            new FeelRunState { root = root, probe = probe, frameMs = frameMs }.SampleFrame();
        private static void FeelTurn(FeelProbe probe, Vector2 dir) => new FeelRunState { probe = probe }.CueMove(dir);
        private static void FeelRelease(FeelProbe probe, Vector2 dir) => new FeelRunState { probe = probe }.CueWhirlwind(dir);
        private static float Percentile(List<float> sorted, double q) => new FeelRunState { frameMs = sorted }.FrameAt(q);

        /// Presses a pad button and lets it go.
        private static IEnumerator Press(Gamepad pad, GamepadButton button)
        {
            SetPad(pad, button: button);
            yield return Frames(3);
            SetPad(pad);
            yield return Frames(2);
        }

        /// The Hit Pause test's Bully: faces right and swings the bat for three ticks of every sixty.
        private static InputFrame BatSwing(Fighter f, int elapsed)
        {
            InputFrame input = Facing(f, Vector2.right);
            if (elapsed % 60 < 3) input.Action = ActionCodes.Primary;
            return input;
        }
    }

    /// Commands held on a player's behalf, on top of whatever input drives the fighter:
    /// GameRoot passes the local frame through Apply.
    public static class BoundInputs
    {
        public const int Secondary = ActionCodes.Secondary;
        private static readonly Dictionary<int, int> held = new Dictionary<int, int>();

        public static void HoldCommand(int player, int action, bool down)
        {
            if (down) held[player] = action;
            else if (held.TryGetValue(player, out int a) && a == action) held.Remove(player);
        }

        public static InputFrame Apply(int player, InputFrame frame)
        {
            if (held.TryGetValue(player, out int action)) frame.Action = action;
            return frame;
        }
    }
}
