/*
 * Holds the scope types that bundle what the test state machines read between steps, along with
 * the fields of the partial machine classes. Several scope members forward to static AutoPilot
 * helpers (the "Body/" row lookup, CheckRows, BatSwing, LastLines, Hill), so a machine reaches
 * them through one object. LanHostScope passes everything to a private HostFlow. The machine parts
 * shown give each machine a state number, the current yielded object, and links to the AutoPilot
 * and GameRoot.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using GameCommons.CustomContent;
using CyleMex.Model;
using CyleMex.Scripting;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace CyleMex.Game
{
    /// The shared state and lookups of the test state machines (HitPauseMachine, KothMachine,
    /// LanHostMachine in AutoPilot.HitPauseKothLanHost, RoomTypesMachine in .RoomTypes,
    /// BombMachine in .Bomb), and the fields of the machines whose steps sit in those files.
    /// PadMachine, LanJoinMachine, RunMachine and BullyRebuildMachine have no steps: they end at
    /// their first MoveNext.
    public sealed partial class AutoPilot
    {
        /// The row, score and hill lookups of the Bomb and King of the Hill machines.
        private struct FormAndMatch
        {
            public CreateGamePanel create;
            public Match match;
        }

        /// <summary>
        /// Looks for a direct child at "Body/&lt;name&gt;" under the form. The as-cast gives null
        /// when the row is missing or isn't a RectTransform.
        /// </summary>
        private static RectTransform RowOf(string name, ref FormAndMatch scope) => scope.create.transform.Find("Body/" + name) as RectTransform;
        /// <summary>
        /// Adds up every team's score in the match; with no entries the sum is 0.
        /// </summary>
        private static int ScoreSum(ref FormAndMatch scope) => scope.match.Scores.Values.Sum();
        /// <summary>
        /// Hill returns the first level object with Def.Id "koth_hill", or null when the map has
        /// none.
        /// </summary>
        private static Actor HillOf(ref HillScope scope) => Hill(scope.match);
        internal static string LabelOf(Button button) => ButtonLabel(button);
        internal static double CueTime() => Now();

        private struct HillScope
        {
            public Match match;
        }

        /// The Hit Pause machine's shared state (HitPauseMachine).
        private sealed class HitPauseScope
        {
            public CreateGamePanel create;
            public string[] rows;
            public MatchSession session;
            public int start;
            /// <summary>
            /// Uses the same "Body/" lookup as RowOf and Row, so it also returns null for a missing
            /// row.
            /// </summary>
            public RectTransform FindRow(string name) => create.transform.Find("Body/" + name) as RectTransform;
            /// <summary>
            /// Every name in rows must exist and must not overlap the CreateGame, Default or Cancel
            /// button. The when text is added to each failure message.
            /// </summary>
            public void CheckFormRows(string when) => CheckRows(create, rows, when);
            /// <summary>
            /// Ticks elapsed since start drive BatSwing's 60-tick cycle. For example, with start
            /// 100, tick 161 gives 61 % 60 = 1, which is a swing, and tick 165 gives 5, which is
            /// not. start must be a tick of this session's Sim.
            /// </summary>
            public InputFrame SwingInput(Fighter f) => BatSwing(f, session.Sim.Tick - start);
        }

        /// The LAN host machine's shared state (LanHostMachine): the same waits as HostFlow.
        private sealed class LanHostScope
        {
            /// <summary>
            /// Each scope owns one HostFlow. The properties below read and write its fields
            /// directly, so the lobby, model and room set here are the ones its waits check.
            /// </summary>
            private readonly HostFlow flow = new HostFlow();
            public MasterRoomController lobby { get => flow.lobby; set => flow.lobby = value; }
            public LobbyModel model { get => flow.model; set => flow.model = value; }
            public OnlineRoom room { get => flow.room; set => flow.room = value; }
            public bool IsSeated() => flow.IsSeated();
            public bool IsConnectedAndSeated() => flow.IsConnectedAndSeated();
            public bool IsRendezvousBound() => flow.IsRendezvousBound();
            public bool HasTwoHumans() => flow.HasTwoHumans();
            public bool CanStart() => flow.CanStart();
            public bool InMatch() => flow.InMatch();
            public bool BackInRoom() => flow.BackInRoom();
            public bool LeftRoom() => flow.LeftRoom();
            public bool IsOnline() => flow.IsOnline();
        }

        /// The room types machine's shared state (RoomTypesMachine).
        private sealed class RoomTypesScope
        {
            public LobbyModel model;
            public string location;
            /// <summary>
            /// Matches on exact text equality against every game chat line.
            /// </summary>
            public bool GameChatHas(string line) => model.Game.Lines.Any(l => l.Text == line);
            /// <summary>
            /// Joins the last three game chat lines with " | ", or fewer lines when the chat is
            /// shorter.
            /// </summary>
            public string RecentLines() => LastLines(model);
            /// <summary>
            /// ToSelect and ToDelete use the same test, so the entry selected and the entry deleted
            /// are those at location.
            /// </summary>
            public bool ToSelect(GameTypeEntry e) => e.Location == location;
            public bool ToDelete(GameTypeEntry e) => e.Location == location;
        }

        /// <summary>
        /// These three scopes are empty; their machines keep no shared state.
        /// </summary>
        private sealed class LanJoinScope { }
        private sealed class RunScope { }
        private sealed class BullyRebuildScope { }

        private sealed partial class BombMachine
        {
            /// <summary>
            /// The step the machine resumes at on its next MoveNext.
            /// </summary>
            private int state;
            /// <summary>
            /// The value the machine last yielded, returned through Current.
            /// </summary>
            private object current;
            /// <summary>
            /// A struct held by value in the machine. RowOf and ScoreSum take it by ref, so they
            /// read this field rather than a copy.
            /// </summary>
            private FormAndMatch scope;
            public AutoPilot pilot;
            private MasterRoomController lobby;
            private MasterRoomView lobbyView;
            private OfflineRoom room;
            private int playStartTick;
            private Fighter carrier;
            private Actor referee;
            private Actor site;
            private int graceStart;
            private List<Fighter> bots;
            private Actor bomb;
            private int mountStart;
            private int stepStart;
            private int wait;
            public GameRoot root;
            /// <summary>
            /// There is nothing to release, so Dispose does nothing.
            /// </summary>
            void IDisposable.Dispose() { }
        }

        private sealed partial class RoomTypesMachine
        {
            private int state;
            private object current;
            private RoomTypesScope scope;
            public AutoPilot pilot;
            private MasterRoomController lobby;
            private MasterRoomView lobbyView;
            private GameTypeWorkspace workspace;
            private OfflineRoom room;
            private Button useButton;
            private Hash32 typeHash;
            private int wait;
            public GameRoot root;
            void IDisposable.Dispose() { }
        }

        private sealed partial class PadMachine
        {
            private int state;
            private object current;
            private InputSettings.BackgroundBehavior background;
            private List<Gamepad> gamepads;
            private List<InputDevice> others;
            private Gamepad pad;
            public GameRoot root;
            /// <summary>
            /// Returning false ends the machine at its first step, and none of its fields are used
            /// here.
            /// </summary>
            bool IEnumerator.MoveNext() => false;
            void IDisposable.Dispose() { }
        }

        private sealed partial class LanJoinMachine
        {
            /// <summary>
            /// Both Current properties return the same field.
            /// </summary>
            object IEnumerator<object>.Current => current;
            object IEnumerator.Current => current;
            bool IEnumerator.MoveNext() => false;
            /// <summary>
            /// A machine can't be rewound: Reset throws.
            /// </summary>
            void IEnumerator.Reset() => throw new NotSupportedException();
        }

        private sealed partial class RunMachine
        {
            object IEnumerator<object>.Current => current;
            object IEnumerator.Current => current;
            bool IEnumerator.MoveNext() => false;
            void IEnumerator.Reset() => throw new NotSupportedException();
        }

        private sealed partial class BullyRebuildMachine
        {
            object IEnumerator<object>.Current => current;
            object IEnumerator.Current => current;
            bool IEnumerator.MoveNext() => false;
            void IEnumerator.Reset() => throw new NotSupportedException();
        }
    }
}
