// Stand-in for Unity's Canvas and CanvasGroup: settings kept as data, nothing is drawn.
using System;

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }
        public float scaleFactor { get; set; } = 1f;

        public static void ForceUpdateCanvases() => UI.ContentSizeFitter.FitAll();
    }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
        public bool ignoreParentGroups { get; set; }

        /// <summary>False when this object or a parent sits in an enabled group that does not allow it
        /// (is not interactable, or lets raycasts through), stopping at a group that ignores its parents.</summary>
        internal static bool Allows(GameObject go, Func<CanvasGroup, bool> allows)
        {
            for (Transform t = go.transform; t != null; t = t.parent)
            {
                foreach (var group in t.GetComponents<CanvasGroup>())
                {
                    if (!group.enabled) continue;
                    if (!allows(group)) return false;
                    if (group.ignoreParentGroups) return true;
                }
            }
            return true;
        }
    }
}
