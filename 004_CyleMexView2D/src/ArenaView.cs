/*
 * Builds the arena's sprite layers as child objects of this component: an optional filler, the
 * background and an optional foreground, each a SpriteRenderer placed in world space through
 * SimSpace. Show rebuilds the layers from an ArenaJson, Tint recolours whichever layers exist, and
 * Clear removes them. Show calls Clear first, so calling it again replaces the layers instead of
 * stacking them.
 */
using CyleMex.Presentation;
using CyleMex.Scripting;
using UnityEngine;

namespace CyleMex.View2D
{
    public sealed class ArenaView : MonoBehaviour
    {
        private SpriteRenderer filler;
        private SpriteRenderer background;
        private SpriteRenderer foreground;
        /// <summary>
        /// Kept from Show so that Tint can restore or halve the foreground's own alpha. It is only
        /// read while a foreground exists.
        /// </summary>
        private float foregroundAlpha;

        // The background at the arena's scale, the filler behind it, and the
        // foreground drawn with its own alpha over it.
        public void Show(ArenaJson arena, AssetService assets)
        {
            Clear();
            var scale = arena.BackgroundScale;

            if (!string.IsNullOrEmpty(arena.filler))
            {
                filler = Layer("Filler", assets.Whole(arena.filler), 0.95f);
                filler.transform.position = SimSpace.ToWorld(arena.Bounds.center, 0f);
                // The filler gets a fixed scale instead of the arena's background scale, and it is
                // centred on the arena bounds instead of the origin.
                filler.transform.localScale = new Vector3(3000f, 2000f, 1f);
            }

            background = Layer("Background", assets.Whole(arena.background, Vector2.zero), 0.9f);
            background.transform.position = Vector3.zero;
            background.transform.localScale = new Vector3(scale.x, scale.y, 1f);

            if (!string.IsNullOrEmpty(arena.foreground))
            {
                foreground = Layer("Foreground", assets.Whole(arena.foreground, Vector2.zero), 0.1f);
                foreground.transform.position = Vector3.zero;
                foreground.transform.localScale = new Vector3(scale.x, scale.y, 1f);
                foregroundAlpha = arena.foregroundAlpha;
            }
        }

        /// <summary>
        /// Creates a child object under this component, keeping local coordinates, and derives its
        /// sorting order from the given depth through SimSpace.
        /// </summary>
        private SpriteRenderer Layer(string label, Sprite sprite, float depth)
        {
            var item = new GameObject(label);
            item.transform.SetParent(transform, false);
            var renderer = item.AddComponent<SpriteRenderer>();
            renderer.sprite = sprite;
            renderer.sortingOrder = SimSpace.SortingOrder(depth, 0);
            return renderer;
        }

        // With the ghost effect the whole arena tints red.
        public void Tint(bool ghost)
        {
            if (background != null)
                background.color = ghost ? Color.red : Color.white;
            if (filler != null)
                filler.color = ghost ? Color.red : Color.white;
            // Ghost mode keeps the foreground translucent but halves its alpha, so an alpha of 0.8
            // becomes red at 0.4.
            if (foreground != null)
                foreground.color = ghost
                    ? new Color(1, 0, 0, foregroundAlpha * 0.5f)
                    : new Color(1, 1, 1, foregroundAlpha);
        }

        public void Clear()
        {
            foreach (Transform child in transform)
                Destroy(child.gameObject);
            filler = background = foreground = null;
        }
    }
}
