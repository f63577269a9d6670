// Stand-in for UnityEngine.Camera: nothing is drawn, but its settings are kept and the screen/world
// conversions do the real orthographic or perspective projection over the whole screen
// (Screen.width x Screen.height), from the camera's transform. Camera space looks down +z.
namespace UnityEngine
{
    public enum CameraClearFlags { Skybox = 1, SolidColor = 2, Depth = 3, Nothing = 4 }

    public sealed class Camera : Behaviour
    {
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = new Color(0.192f, 0.302f, 0.475f, 0f);
        public int cullingMask { get; set; } = -1;
        public float depth { get; set; }
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;

        // The first enabled camera tagged "MainCamera", as in Unity.
        public static Camera main
        {
            get
            {
                foreach (Camera c in FindObjectsOfType<Camera>())
                    if (c.isActiveAndEnabled && c.CompareTag("MainCamera")) return c;
                return null;
            }
        }

        float Width => Mathf.Max(1, Screen.width);
        float Height => Mathf.Max(1, Screen.height);

        // Half the view's height at distance d along the view axis.
        float HalfHeight(float d) => orthographic ? orthographicSize : d * Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);

        public Vector3 ScreenToWorldPoint(Vector3 position)
        {
            float half = HalfHeight(position.z);
            var local = new Vector3(
                (position.x / Width * 2f - 1f) * half * Width / Height,
                (position.y / Height * 2f - 1f) * half,
                position.z);
            return transform.position + transform.rotation * local;
        }

        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 local = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            float half = HalfHeight(local.z);
            return new Vector3(
                (local.x / (half * Width / Height) + 1f) * 0.5f * Width,
                (local.y / half + 1f) * 0.5f * Height,
                local.z);
        }

        // The ray starts on the near plane; it runs along the view axis for an orthographic camera
        // and out from the eye for a perspective one.
        public Ray ScreenPointToRay(Vector3 position)
        {
            Vector3 start = ScreenToWorldPoint(new Vector3(position.x, position.y, nearClipPlane));
            if (orthographic) return new Ray(start, transform.rotation * Vector3.forward);
            Vector3 far = ScreenToWorldPoint(new Vector3(position.x, position.y, nearClipPlane + 1f));
            return new Ray(start, far - start);
        }
    }
}
