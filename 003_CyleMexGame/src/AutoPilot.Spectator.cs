/*
 * Runs the spectator test inside a live match. It opens an offline battle room with three bots,
 * waits for the battle to start, and swaps every real input device for a virtual mouse and
 * keyboard. It then drains the last life of the player found by id 1 and checks in order that the
 * player turns into a non-combatant spectator where it fell, that left clicks latch onto fighters
 * and cycle them, that a right click goes back, and that W flies free. Screenshots are taken along
 * the way, input is restored in the finally block, and the test leaves to the main menu.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using CyleMex.Client;
using CyleMex.Model;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace CyleMex.Game {
    /// <summary>Plays a match as a person would (click through the UI, then mash keys and buttons) and takes screenshots along the way, to prove the game works on a machine without anyone at it.</summary>
    public sealed partial class AutoPilot : UnityEngine.MonoBehaviour {
        IEnumerator SpectatorTest(GameRoot root) {
            MasterRoomController master = root.MasterRoom;
            RoomSettings settings = master.DefaultSettings();
            settings.Name = "Autopilot watches";
            settings.Type = MatchType.Battle;
            settings.Lives = 9;
            settings.HostOnline = false;
            master.CreateGame(settings);
            AutoPilot.Expect(master.LocalRoom != null, "the spectator test's room did not open");
            if (master.LocalRoom == null) {
                yield break;
            }
            for (int i = 0; i < 3; i = i + 1) {
                master.AddBot(null);
            }
            master.StartMatch();
            MatchSession session = root.Session;
            AutoPilot.Expect(session != null, "the spectator test's match did not start");
            if (session == null) {
                yield break;
            }
            // Waits at most 400 ticks for the Battle state; if that state never comes, the loop
            // simply ends and the test goes on anyway.
            for (int i = 0; i < 400 && session.Match.State != MatchState.Battle; i = i + 1) {
                yield return AutoPilot.Ticks(1);
            }
            InputSettings.BackgroundBehavior background = InputSystem.settings.backgroundBehavior;
            // The old behaviour is kept and put back in the finally block; IgnoreFocus lets the
            // queued events reach the devices even when the window has no focus.
            InputSystem.settings.backgroundBehavior = InputSettings.BackgroundBehavior.IgnoreFocus;
            // Every device present now is disabled so real hardware cannot interfere, and the list
            // is kept so exactly these devices are re-enabled afterwards.
            List<InputDevice> disabled = InputSystem.devices.Where<InputDevice>(d => d.added).ToList<InputDevice>();
            foreach (InputDevice device in disabled) {
                InputSystem.DisableDevice(device, false);
            }
            Mouse mouse = InputSystem.AddDevice<Mouse>("AutoPilotMouse");
            Keyboard keyboard = InputSystem.AddDevice<Keyboard>("AutoPilotKeyboard");
            // MakeCurrent makes Mouse.current and Keyboard.current point at the virtual devices,
            // so code that reads the current device sees the test's clicks.
            mouse.MakeCurrent();
            keyboard.MakeCurrent();
            try {
                MatchPlayer player = session.Match.FindPlayer(1);
                Fighter fallen = player.Fighter;
                // Setting one life and zero health kills the fighter on its last life; the two
                // ticks give the game time to eliminate it and hand over the spectator.
                fallen.Lives = 1;
                fallen.Health = 0f;
                yield return AutoPilot.Ticks(2);
                Fighter spectator = session.LocalFighter;
                bool atFall;
                // Passes only if the player is eliminated, the local fighter is a non-combatant,
                // and it sits within 1 unit of where the fighter fell.
                if (player.Eliminated && spectator != null && spectator.Def.NonCombatant) {
                    Vector2 offset = spectator.Position - fallen.Position;
                    atFall = offset.magnitude < 1f;
                } else {
                    atFall = false;
                }
                string fellMessage = "out of lives, the player watches as a spectator where it fell ({0} at {1}, fell at {2})";
                Check(atFall, string.Format(fellMessage, spectator?.Def.Id, spectator?.Position, fallen.Position));
                // A yield break inside the try still runs the finally block, but it skips leaving
                // the game below.
                if (spectator == null || !spectator.Def.NonCombatant) {
                    yield break;
                }
                yield return AutoPilot.Frames(10);
                // A ViewTargetId of 0 is the free view that every check here expects when nothing
                // is watched.
                Check(spectator.ViewTargetId == 0 && !root.WatchedCursor.HasValue, string.Format("free at first: no cursors (watching {0})", spectator.ViewTargetId));
                yield return Shot("10_spectator_free");
                yield return AutoPilot.MouseClick(mouse, MouseButton.Left);
                Fighter latched = session.World.Find(spectator.ViewTargetId) as Fighter;
                bool onFighter = latched != null;
                if (onFighter) {
                    onFighter = !latched.Def.NonCombatant;
                }
                string latchMessage = "a left click latches onto a fighter (";
                Check(onFighter, latchMessage + latched?.Name + ")");
                // The watched cursor must be the latched fighter's own cursor, not merely present.
                bool cursor = root.WatchedCursor.HasValue && latched != null && root.WatchedCursor.Value == latched.Cursor;
                Check(cursor, "the watched fighter's cursor shows");
                yield return Shot("10_spectator_latched");
                yield return AutoPilot.MouseClick(mouse, MouseButton.Left);
                Fighter next = session.World.Find(spectator.ViewTargetId) as Fighter;
                bool movedOn = next != null;
                if (movedOn) {
                    movedOn = next != latched;
                }
                string nextMessage = "another left click: the next fighter (";
                Check(movedOn, nextMessage + next?.Name + ")");
                yield return AutoPilot.MouseClick(mouse, MouseButton.Right);
                bool back = latched != null;
                if (back) {
                    // A right click also counts as working if the first fighter died or became a
                    // ghost in the meantime, since it may no longer be selectable.
                    back = spectator.ViewTargetId == latched.Id || latched.IsGhost || latched.IsDead;
                }
                Check(back, "a right click: back to the previous one");
                yield return Shot("10_spectator_previous");
                Vector2 start = spectator.Position;
                Key[] keys = new Key[] { Key.W };
                // W is held for 20 ticks and released by queuing an empty state; a time of -1
                // stamps each event with the current time.
                InputSystem.QueueStateEvent<KeyboardState>(keyboard, new KeyboardState(keys), -1d);
                yield return AutoPilot.Ticks(20);
                InputSystem.QueueStateEvent<KeyboardState>(keyboard, default(KeyboardState), -1d);
                yield return AutoPilot.Frames(3);
                bool flying = spectator.ViewTargetId == 0;
                if (flying) {
                    // Flying counts only once the spectator has left any target and its y has
                    // dropped by more than 50 units from where it started.
                    flying = spectator.Position.y < start.y - 50f;
                }
                Check(flying, string.Format("W flies free ({0} to {1})", start, spectator.Position));
                Check(!root.WatchedCursor.HasValue, "free again: no cursors");
                yield return Shot("10_spectator_flying");
            } finally {
                // Each virtual device is removed only if it is still added, so the cleanup does
                // not fail on a device that is already gone.
                if (mouse.added) {
                    InputSystem.RemoveDevice(mouse);
                }
                if (keyboard.added) {
                    InputSystem.RemoveDevice(keyboard);
                }
                foreach (InputDevice device in disabled) {
                    InputSystem.EnableDevice(device);
                }
                InputSystem.settings.backgroundBehavior = background;
            }
            // Runs only after the finally block, once real input is back, and then opens the
            // escape menu to leave the game the way a player would.
            root.OpenMenu("esc_menu");
            LeaveToMainMenu(root);
            yield return AutoPilot.Frames(20);
            AutoPilot.Expect(root.Session == null && !master.Model.InRoom, "the spectator test did not leave its game");
        }
    }
}
