using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using CyleMex.Client;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;

using UVec2 = UnityEngine.Vector2;

namespace CyleMex.Game
{
    public sealed partial class AutoPilot : MonoBehaviour
    {
        IEnumerator Pad(GameRoot root)
        {
            // this pass plays as an engineer
            if (root.Content.GetClassJson("engineer") == null) yield break;
            root.StartTest("engineer");

            // Keep input flowing when the window lacks focus, and take the real pads and
            // other devices out of the way so only the virtual pad talks to the game.
            var background = UnityEngine.InputSystem.InputSystem.settings.backgroundBehavior;
            UnityEngine.InputSystem.InputSystem.settings.backgroundBehavior =
                InputSettings.BackgroundBehavior.IgnoreFocus;
            var gamepads = Gamepad.all.ToList();
            var others = UnityEngine.InputSystem.InputSystem.devices.Where(
                d => !(d is Gamepad) && !(d is Mouse) && !(d is Keyboard)).ToList();
            log.WriteLine("pads connected: {0} {1}", gamepads.Count,
                string.Join(", ", gamepads.Select(g => g.displayName)));
            // The real devices are disabled rather than removed, so the finally block can enable
            // these same instances again.
            foreach (var g in gamepads) UnityEngine.InputSystem.InputSystem.DisableDevice(g);
            foreach (var d in others) UnityEngine.InputSystem.InputSystem.DisableDevice(d);

            var padOnly = root.LocalInput.PadOnly;
            root.LocalInput.PadOnly = true;
            var pad = UnityEngine.InputSystem.InputSystem.AddDevice<Gamepad>("AutoPilotPad");
            // MakeCurrent makes Gamepad.current point at the virtual pad. Code that reads the
            // current pad then sees this one.
            pad.MakeCurrent();  // current device and current pad

            try
            {
                // the aim checks below read the player's aim settings
                var input = root.LocalInput;
                var aimDistance = input.Settings.aimDistance;
                var local = root.Session.LocalFighter;
                // Stick y is positive up but screen y grows downward, so up is (0, -1). A stick at
                // (1, -1) therefore aims toward screen (1, 1), which is what the angle checks use.
                var up = new UVec2(0f, -1f);     // stick pushed up
                var right = new UVec2(1f, 0f);

                // right stick pushed fully: the aim sits the full aim distance out
                SetPad(pad, rightStick: new UVec2(1f, -1f).normalized);
                yield return Ticks(6);

                // The cursor is measured from LastPosition, not Position, because that is the
                // point the aim was built from on the last tick.
                var aim = local.Cursor - local.LastPosition;
                Check(input.PadActive, "the right stick took over aiming");
                Check(Mathf.Abs(aim.magnitude - aimDistance) < 0.01f &&
                      UVec2.Angle(aim, new UVec2(1f, 1f)) < 0.1f,
                    $"stick aim {aim} is {aimDistance} px down-right of the fighter");
                yield return Shot("02_pad_aim");

                // partly pushed stick: the aim lies between the neutral and the full distance
                var deadzone = input.Settings.aimDeadzone;
                // Neutral is capped at aimDistance, so a larger neutral setting can never put the
                // resting aim beyond full reach.
                var neutral = Mathf.Min(input.Settings.aimNeutralDistance, aimDistance);
                // This puts the stick halfway between the deadzone and full push. For example, a
                // deadzone of 0.2 gives a magnitude of 0.6, so the expected reach is the midpoint
                // of neutral and aimDistance.
                SetPad(pad, rightStick: new UVec2(1f, -1f).normalized * (deadzone + (1f - deadzone) * 0.5f));
                yield return Ticks(6);
                aim = local.Cursor - local.LastPosition;
                // The expected reach is worked out from the value the pad reports back, not from
                // the value that was written, so the check matches what the game actually read.
                var reach = Mathf.Lerp(neutral, aimDistance,
                    Mathf.Clamp01((((UVec2)pad.rightStick.ReadValue()).magnitude - deadzone) / (1f - deadzone)));
                Check(Mathf.Abs(aim.magnitude - reach) < 0.5f &&
                      UVec2.Angle(aim, new UVec2(1f, 1f)) < 0.5f,
                    $"a partly pushed stick aims {reach:0.#} px out, not {aim.magnitude:0.#}");

                // let go: the aim rests at the neutral distance in the last direction
                SetPad(pad);
                yield return Ticks(6);
                aim = local.Cursor - local.LastPosition;
                Check(Mathf.Abs(aim.magnitude - neutral) < 0.5f &&
                      UVec2.Angle(aim, new UVec2(1f, 1f)) < 0.5f,
                    $"a released stick rests {neutral} px out in the last direction, not {aim}");

                // the left stick flies the fighter
                var at = local.Position;
                SetPad(pad, leftStick: new UVec2(-1f, 1f).normalized, rightStick: new UVec2(1f, -1f).normalized);
                yield return Ticks(20);
                // The left stick is let go before measuring, so the fighter stops and 'moved'
                // covers only the 20 ticks it was held.
                SetPad(pad, rightStick: new UVec2(1f, -1f).normalized);
                var moved = local.Position - at;
                // A diagonal push should move x and y by the same amount. Both must be negative,
                // since screen up-left is negative x and negative y.
                Check(moved.x < -20f && Mathf.Abs(moved.x - moved.y) < 0.01f,
                    $"left stick moved up-left {moved}");

                // fire with the right stick held right, then let go of the trigger
                SetPad(pad, rightStick: right, fire: 1f);
                yield return Ticks(3);
                SetPad(pad, rightStick: right);

                // a guided rocket is the aim origin for the next actions, so wait until one is out
                var deadline = 0;
                while (deadline++ < 90 && local.AimOriginId == 0) yield return Ticks(1);
                var rocket = root.Session.World.Find(local.AimOriginId) as CyleMex.Model.Actor;
                Check(rocket != null && rocket.Def.Id == "rocket", "guiding a rocket moves the aim origin to it");
                if (rocket != null)
                {
                    // One extra tick lets the cursor be rebuilt from the new origin before it is
                    // measured.
                    yield return Ticks(1);

                    // the right stick aims from the rocket
                    aim = local.Cursor - rocket.LastPosition;
                    Check(Mathf.Abs(aim.magnitude - aimDistance) < 0.01f &&
                          UVec2.Angle(aim, right) < 0.1f,
                        $"rocket aim {aim} is {aimDistance} px right of the rocket");
                    SetPad(pad, rightStick: up);
                    yield return Ticks(4);

                    aim = local.Cursor - rocket.LastPosition;
                    Check(Mathf.Abs(aim.magnitude - aimDistance) < 0.01f &&
                          UVec2.Angle(aim, new UVec2(0f, 1f)) < 0.1f,
                        $"rocket aim {aim} is {aimDistance} px below the rocket");
                    yield return Shot("02_pad_rocket_steer");

                    // the rocket turns toward the stick
                    yield return Ticks(6);
                    // The rocket may hit something and die before it turns, so a dead rocket also
                    // counts as a pass.
                    var turned = rocket.IsDead || rocket.Direction.y > 0.95f;
                    Check(turned, $"the rocket turned toward the stick (direction {rocket.Direction})");

                    // the cursor belongs to the ship again when the rocket's leash is spent
                    deadline = 0;
                    while (deadline++ < 90 && local.AimOriginId != 0) yield return Ticks(1);
                    // Two ticks let the cursor settle back onto the fighter before it is measured.
                    yield return Ticks(2);
                    aim = local.Cursor - local.LastPosition;
                    Check(local.AimOriginId == 0 &&
                          Mathf.Abs(aim.magnitude - aimDistance) < 0.01f &&
                          UVec2.Angle(aim, new UVec2(0f, 1f)) < 0.1f,
                        $"after the rocket the aim {aim} is back on the fighter, still down");
                }

                // Start opens the ESC menu, and the d-pad moves focus into it
                SetPad(pad, rightStick: up, button: GamepadButton.Start);
                yield return Frames(3);
                SetPad(pad, rightStick: up);
                Check(root.OpenMenuId == "esc_menu", "Start opened the ESC menu");
                SetPad(pad, rightStick: up, button: GamepadButton.DpadDown);
                yield return Frames(3);
                SetPad(pad, rightStick: up);
                var dpadFocused = EventSystem.current != null &&
                             EventSystem.current.currentSelectedGameObject != null;
                Check(dpadFocused, "the d-pad focused a menu button");

                // B closes the menu, and must not also lay a mine in game
                SetPad(pad, rightStick: up, button: GamepadButton.B);
                yield return Frames(3);
                Check(root.OpenMenuId == null, "B closed the ESC menu");
                // B stays held for 30 ticks, so a press leaking through from the menu into the
                // game would have time to lay a mine.
                yield return Ticks(30);
                Check(!local.OwnedActors.Any(m => m.Def.Id == "mine"), "the B that closed the menu did not also lay a mine");
                // B is released and held off for 3 ticks, so the next press is a fresh press and
                // not a continuation of this one.
                SetPad(pad, rightStick: up);
                yield return Ticks(3);

                // and now as an in-game action
                SetPad(pad, rightStick: up, button: GamepadButton.B);
                // B is held for 40 ticks so the mine has time to appear among the owned actors.
                yield return Ticks(40);
                SetPad(pad, rightStick: up);
                var laidMine = local.OwnedActors.Any(m => m.Def.Id == "mine");
                Check(laidMine, "B lays a mine in game (Q)");

                yield return Shot("02_pad_mine");

                // rebinding, through the pad
                yield return RebindTest(root, pad);

                // back in the master room the d-pad moves focus onto a master room button
                root.GoToLobby();
                yield return Frames(10);
                SetPad(pad, button: GamepadButton.DpadDown);
                yield return Frames(3);
                SetPad(pad);
                var focused = EventSystem.current != null ? EventSystem.current.currentSelectedGameObject : null;
                Check(focused != null && focused.GetComponentInParent<MasterRoomView>() != null,
                    "the d-pad focused a master room button (" + (focused != null ? focused.name : "none") + ")");
                yield return Shot("02_pad_master_room");

                // Start opens Options in the master room, and Back out of Controls lands on the
                // Options it left.
                SetPad(pad, button: GamepadButton.Start);
                yield return Frames(3);
                SetPad(pad);
                Check(root.MasterRoom.Model.TopPopup?.Kind == PopupKind.Options,
                    "Start opened Options in the master room");
                root.MasterRoom.OpenControls();
                yield return Frames(3);
                Check(root.Menus.Current is ControlsScreen, "Options' Controls… opens Controls");
                yield return Shot("02_controls_from_options");
                Submit(root.Menus.Current, "Back");
                yield return Frames(3);
                Check(root.OpenMenuId == null && root.MasterRoom.Model.TopPopup?.Kind == PopupKind.Options,
                    "Back from Controls leaves Options open");
                // Options is closed only when it is open, because this call toggles it and would
                // otherwise open it.
                if (root.MasterRoom.Model.TopPopup?.Kind == PopupKind.Options) root.MasterRoom.ToggleOptions();
                // Clearing the selection keeps leftover focus from making the class picker check
                // pass or fail by accident.
                if (EventSystem.current != null) EventSystem.current.SetSelectedGameObject(null);
                yield return Frames(3);

                // practice opens the class picker, which shows pad buttons
                root.MasterRoom.Practice();
                yield return Frames(5);
                var classMenu = root.Menus.Current;
                var symbols = classMenu != null
                    ? classMenu.GetComponentsInChildren<UnityEngine.UI.Text>()
                        .Select(t => t.text).ToList()
                    : new List<string>();
                // The label list in the message keeps only short texts (three characters or
                // fewer), so it shows just the button symbols.
                Check(symbols.Contains("RT") && symbols.Contains("LT") && !symbols.Contains("LMB"),
                    "the class picker shows pad buttons (" + string.Join(" ", symbols.Where(s => s.Length <= 3).Distinct()) + ")");
                yield return Shot("02_pad_class_pick");

                // and back out again
                root.CloseMenu();
                // Selection is cleared again so no focus carries over into the unplug check.
                if (EventSystem.current != null) EventSystem.current.SetSelectedGameObject(null);
                yield return Frames(3);

                // unplugging the pad hands aiming back to the mouse
                UnityEngine.InputSystem.InputSystem.RemoveDevice(pad);
                yield return Frames(2);
                // The mouse check only makes sense when no gamepad is current. If another pad is
                // still current, the check is skipped and only logged.
                if (Gamepad.current == null)
                    Check(!root.LocalInput.PadActive, "unplugging the pad hands aiming back to the mouse");
                else
                    log.WriteLine("skip unplug check: " + Gamepad.current.displayName + " is still connected");
            }
            finally
            {
                // put the real devices and the focus setting back
                foreach (var g in gamepads) UnityEngine.InputSystem.InputSystem.EnableDevice(g);
                foreach (var d in others) UnityEngine.InputSystem.InputSystem.EnableDevice(d);
                UnityEngine.InputSystem.InputSystem.settings.backgroundBehavior = background;
                root.LocalInput.PadOnly = padOnly;
            }

            // Going back to the lobby happens after the restore, so the lobby runs with the
            // player's real devices.
            root.GoToLobby();
            yield return Frames(20);
            Expect(root.Session == null && root.CurrentMode == "MasterRoom",
                "the pad test did not return to the master room");
        }
    }
}
