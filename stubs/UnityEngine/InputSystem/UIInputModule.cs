// Stand-in for UnityEngine.InputSystem.UI.InputSystemUIInputModule with the default UI actions:
// Enter / gamepad South submit the selected object, Escape / gamepad East cancel, arrows, WASD,
// the d-pad and the left stick move the selection (once per press, no repeat). There are no
// pointer events: nothing is under the pointer in the stand-in.
using System.Linq;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem.UI
{
    public class InputSystemUIInputModule : BaseInputModule
    {
        public override void Process()
        {
            var es = eventSystem;
            if (SendUpdateEventToSelectedObject() || es == null) return;
            var selected = es.currentSelectedGameObject;
            if (selected == null) return;

            var keyboards = InputSystem.devices.OfType<Keyboard>().ToList();
            var pads = InputSystem.devices.OfType<Gamepad>().ToList();
            bool Pressed(params Key[] keys) => keyboards.Any(k => keys.Any(key => k[key].wasPressedThisFrame));
            bool PadPressed(System.Func<Gamepad, ButtonControl> button) => pads.Any(p => button(p).wasPressedThisFrame);

            var move = Vector2.zero;
            // Keys pressed in the same frame give a single direction here, taken in the order
            // left, right, up, down, where Unity's move action combines them into one vector.
            if (Pressed(Key.LeftArrow, Key.A) || PadPressed(p => p.dpad.left) || PadPressed(p => p.leftStick.left)) move = Vector2.left;
            else if (Pressed(Key.RightArrow, Key.D) || PadPressed(p => p.dpad.right) || PadPressed(p => p.leftStick.right)) move = Vector2.right;
            else if (Pressed(Key.UpArrow, Key.W) || PadPressed(p => p.dpad.up) || PadPressed(p => p.leftStick.up)) move = Vector2.up;
            else if (Pressed(Key.DownArrow, Key.S) || PadPressed(p => p.dpad.down) || PadPressed(p => p.leftStick.down)) move = Vector2.down;
            if (move != Vector2.zero)
            {
                var axis = new AxisEventData(es)
                {
                    moveVector = move,
                    moveDir = move.x < 0 ? MoveDirection.Left : move.x > 0 ? MoveDirection.Right : move.y > 0 ? MoveDirection.Up : MoveDirection.Down
                };
                ExecuteEvents.Execute(selected, axis, ExecuteEvents.moveHandler);
                if (axis.used) return;
            }

            if (Pressed(Key.Enter, Key.NumpadEnter) || PadPressed(p => p.buttonSouth))
            {
                var data = new BaseEventData(es);
                ExecuteEvents.Execute(selected, data, ExecuteEvents.submitHandler);
                if (data.used) return;
            }
            if (Pressed(Key.Escape) || PadPressed(p => p.buttonEast))
                ExecuteEvents.Execute(selected, new BaseEventData(es), ExecuteEvents.cancelHandler);
        }
    }
}
