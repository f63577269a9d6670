/*
 * Each test entry point returns an IEnumerator that is stepped one frame at a time. Most forward
 * to an iterator method, and the rest build a state machine object with root and this pilot filled
 * in. TryInPractice saves the fighter through the creator's Save & Try It and waits for a practice
 * session. For each use it places a held dummy, holds the button, waits, screenshots and checks
 * the dummy's health. It then restores the dummy and camera and returns to the lobby.
 */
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
    /// The tests Run() names, over the iterators and state machines that hold them.
    public sealed partial class AutoPilot
    {
        /// <summary>
        /// These entries only forward, so the flow methods hold all the frame-by-frame work.
        /// </summary>
        private IEnumerator MobaTest(GameRoot root) => RunMoba(root);
        private IEnumerator FogTest(GameRoot root) => FogFlow(root);
        private IEnumerator FriendlyFireTest(GameRoot root) => FriendlyFireFlow(root);
        private IEnumerator CleanSweepTest(GameRoot root) => CleanSweepFlow(root);
        private IEnumerator CreateFormTest(GameRoot root) => WalkCreateForm(root);
        private IEnumerator PayloadTest(GameRoot root) => Payload(root);
        private IEnumerator CaptureTheFlagTest(GameRoot root) => CaptureTheFlagFlow(root);
        private IEnumerator GameTypesTest(GameRoot root) => GameTypes(root);
        private IEnumerator GameTypesJoinTest(GameRoot root) => GameTypeJoins(root);
        private IEnumerator OfflineTypedGame(GameRoot root, GameTypeEntry type) => OfflineTypedGameFlow(root, type);
        private IEnumerator LanJoinTest(GameRoot root, bool viaServer) => RunJoin(root, viaServer);
        private IEnumerator OnlineRoomTest(GameRoot root) => OnlineRoomFlow(root);
        private IEnumerator GamepadTest(GameRoot root) => Pad(root);
        private IEnumerator RebindTest(GameRoot root, UnityEngine.InputSystem.Gamepad pad) => Bindings(root, pad);
        private IEnumerator BullyRebuildTest(GameRoot root) => RebuildEverythingInTheCreatorCoroutine(root);
        /// <summary>
        /// The initializer sets root and pilot before the enumerator is returned, so both are in
        /// place before its first step.
        /// </summary>
        private IEnumerator HitPauseTest(GameRoot root) => new HitPauseMachine(0) { root = root, pilot = this };
        private IEnumerator KothTest(GameRoot root) => new KothMachine(0) { root = root, pilot = this };
        private IEnumerator LanHostTest(GameRoot root) => new LanHostMachine(0) { root = root, pilot = this };
        private IEnumerator RoomTypesTest(GameRoot root) => new RoomTypesMachine { root = root, pilot = this };
        private IEnumerator BombTest(GameRoot root) => new BombMachine { root = root, pilot = this };

        /// Saves the fighter in the editor with Save &amp; Try It, then in practice faces a held
        /// dummy `reach` px away and uses each (name, action, wait, hits) in turn: the dummy must
        /// lose health exactly when `hits`. Back in the lobby the editor is on the fighter again.
        private IEnumerator TryInPractice(GameRoot root, string classId, (string name, int action, int wait, bool hits)[] uses,
            string shot, float reach, Action<Fighter, string> after = null)
        {
            MasterRoomController lobby = root.MasterRoom;
            lobby.SaveCharacter(thenTry: true);
            // Polls once per frame for up to 2400 frames and stops as soon as a session exists.
            for (int i = 0; i < 2400 && root.Session == null; i++) yield return null;
            // The top popup's message is included so that a save that failed with an error says
            // why.
            Expect(root.Session != null, "Save & Try It did not start a practice: " + (lobby.Model.TopPopup?.Message ?? "no popup"));
            if (root.Session == null) yield break;
            // Idle input at each fighter's own position keeps everything still while the session
            // settles.
            ScriptedInput = f => InputFrame.Idle(f.Position, 0f);
            yield return Frames(30);
            Fighter me = root.Session.LocalFighter;
            // The dummy is the first fighter in the match that is not the local one.
            Fighter dummy = root.Session.Match.Players.Select(p => p.Fighter).FirstOrDefault(f => f != null && f != me);
            // A null classId stands for whatever the creator is editing, so the check follows the
            // fighter that was just saved.
            string id = classId ?? lobby.Creator.Editing?.Id;
            Expect(me != null && dummy != null && me.Def.Id == id, "practice is not as " + id + " with a dummy");
            if (me != null && dummy != null)
            {
                // The centring state is remembered so the camera is toggled back at the end only
                // if this method turned it on.
                bool centred = ((IDebugMenu)root).CenteredCamera;
                if (!centred) root.Run(DebugCommand.CenterCamera);
                // Locking move, turn and dash keeps the dummy where Place puts it while it is hit.
                dummy.Locks |= LockFlags.Move | LockFlags.Turn | LockFlags.Dash;
                for (int n = 0; n < uses.Length; n++)
                {
                    var use = uses[n];
                    // The dummy is placed again before each use, since an earlier hit may have
                    // pushed it. With me at (100,0) and reach 40, it goes to (140,0).
                    Place(dummy, me.Position + new Vector2(reach, 0f));
                    float before = dummy.Health;
                    // The button is held for 6 frames and released, then use.wait frames give the
                    // move time to land.
                    BoundInputs.HoldCommand(P1, use.action, true);
                    yield return Frames(6);
                    BoundInputs.HoldCommand(P1, use.action, false);
                    yield return Frames(use.wait);
                    yield return Shot(shot + "_" + n);
                    log.WriteLine($"{shot}: {use.name}: the dummy {before:0} -> {dummy.Health:0}");
                    // The test passes when a drop in health matches the expectation. Health 100 to
                    // 88 with hits true passes, and the same drop with hits false fails.
                    Expect((dummy.Health < before) == use.hits, use.hits ? use.name + " did not hurt the dummy" : use.name + " hurt the dummy");
                    after?.Invoke(me, use.name);
                    // Refilled so that every use starts against a dummy at full health.
                    dummy.Health = dummy.MaxHealth;
                }
                if (!centred) root.Run(DebugCommand.CenterCamera);
            }
            ScriptedInput = null;
            root.GoToLobby();
            // Waits up to 600 frames for the session to close, then 20 more so the lobby can
            // settle.
            for (int i = 0; i < 600 && root.Session != null; i++) yield return null;
            yield return Frames(20);
        }
    }
}
