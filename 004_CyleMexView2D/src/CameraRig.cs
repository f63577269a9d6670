/*
 * Wraps a Unity Camera around one CameraFollow instance. Awake configures the camera once. Follow
 * passes the framing intent, the scroll wheel, the mouse position and the screen size into
 * CameraFollow, then copies its smoothed zoom, position, shake and spin onto the camera.
 * Conversions between screen and simulation space go through this same camera and SimSpace.
 */
using CyleMex.Presentation;
using UnityEngine;

namespace CyleMex.View2D
{
    // One orthographic camera over the whole play field. The framing math is
    // Presentation's CameraFollow; this only applies it.
    [RequireComponent(typeof(Camera))]
    public sealed class CameraRig : MonoBehaviour
    {
        private Camera cam;
        private readonly CameraFollow follow = new();

        public Camera Camera => cam;
        public float Zoom { get => follow.Zoom; set => follow.Zoom = value; }
        public bool FollowDirectly { get => follow.FollowDirectly; set => follow.FollowDirectly = value; }

        private void Awake()
        {
            cam = GetComponent<Camera>();
            cam.orthographic = true;
            // Apply places the camera at z -10, so a clip range of -100 to 100 around it keeps
            // content at z 0 in view.
            cam.nearClipPlane = -100f;
            cam.farClipPlane = 100f;
            cam.clearFlags = CameraClearFlags.SolidColor;
            cam.backgroundColor = new Color32(126, 174, 180, 255);
        }

        public void SnapTo(Vector2 simPosition)
        {
            follow.SnapTo(simPosition);
        }

        public void Shake(float amount)
        {
            follow.Shake(amount);
        }

        public void Follow(in CameraIntent intent, float frameTicks, float shakeScale)
        {
            // When the intent does not follow, nothing is updated and the camera keeps its last
            // transform.
            if (!intent.Follows) return;

            follow.ShakeScale = shakeScale;
            follow.Follow(in intent, frameTicks,
                Input.mouseScrollDelta.y,
                Input.mousePosition,
                new Vector2(Screen.width, Screen.height));
            Apply();
        }

        public void SetBackground(Color c)
        {
            cam.backgroundColor = c;
        }

        private void Apply()
        {
            // A screen height of 1080 at zoom 1 gives a size of 540, which is one world unit per
            // screen pixel; zoom 2 gives 270. The 0.05 floor stops a zero zoom from dividing by
            // zero.
            cam.orthographicSize = Screen.height
                / 2f / Mathf.Max(0.05f, follow.SmoothZoom);
            transform.position = SimSpace.ToWorld(
                follow.Position + follow.ShakeOffset, -10f);
            transform.rotation = Quaternion.Euler(0f, 0f, follow.Spin * Mathf.Rad2Deg);
        }

        // Mouse (screen pixels) back into simulation space.
        public Vector2 ScreenToSim(Vector2 screen)
        {
            var world = cam.ScreenToWorldPoint(new Vector3(screen.x, screen.y, 10f));
            // The camera position includes the shake offset, so subtracting it maps the mouse as
            // if the camera were not shaking.
            return SimSpace.ToSim(world) - follow.ShakeOffset;
        }

        // Where a simulation point lands on the screen.
        public Vector2 SimToScreen(Vector2 sim)
        {
            return cam.WorldToScreenPoint(SimSpace.ToWorld(sim, 0f));
        }
    }
}
