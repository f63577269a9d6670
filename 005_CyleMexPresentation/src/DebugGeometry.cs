using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using CyleMex.Model;

namespace CyleMex.Presentation
{
    /// <summary>
    /// The real geometry the simulation tests, and only that, drawn for debugging.
    /// </summary>
    public static class DebugGeometry
    {
        public const int CircleSegments = 32;
        public static readonly Color FighterColor = new Color(0, 1, 0);
        public static readonly Color AttackColor = new Color(1, 0, 0);
        public static readonly Color ArenaColor = new Color(0, 1, 1);
        public static readonly Color CheckColor = new Color(1, 1, 0, 0.5f);
        public static readonly Color IgnoredColor = new Color(1, 1, 0, 0.18f);
        public static readonly Color TouchColor = new Color(1f, 0.35f, 0.1f, 1f);
        public static readonly Color CellColor = new Color(0f, 0f, 1f, 0.56f);

        public static Color HitBoxColor(Entity e)
        {
            // Fighters first: a fighter never takes the arena or attack colour.
            if (e is Fighter) return FighterColor;
            return e is Actor actor && actor.IsLevelObject ? ArenaColor : AttackColor;
        }

        /// <summary>
        /// Fill opacity, fainter for larger shapes: 0.25 up to an extent of 40, 0.06 from 200 up.
        /// </summary>
        public static float FillAlpha(HitShape shape)
        {
            float extent = shape.Kind == ShapeKind.Circle
                ? shape.HalfWidth : Mathf.Max(shape.HalfWidth, shape.HalfLength);
            // Example: an extent of 120 sits halfway between 40 and 200, so the alpha is about
            // 0.155.
            return Mathf.Lerp(0.25f, 0.06f, Mathf.InverseLerp(40f, 200f, extent));
        }

        /// <summary>The outline, into a caller's array; returns the number of points written.</summary>
        public static int Outline(HitShape shape, Vector2[] points)
        {
            if (shape.Kind == ShapeKind.Circle)
            {
                for (int i = 0; i < CircleSegments; i++)
                {
                    float angle = i * Mathf.PI * 2f / CircleSegments;
                    points[i] = shape.Center
                                + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * shape.Radius;
                }
                return CircleSegments;
            }
            shape.GetCorners(points);
            return 4;
        }

        /// <summary>
        /// The broadphase as buckets that hold at least one body. A frame that reveals hidden
        /// bodies gets the world's own cells; otherwise only bodies the frame sees are counted,
        /// at the given size, and a body spanning more than 64 cells on a side is skipped.
        /// </summary>
        public static void Cells(World world, ViewFrame frame, float size,
            List<BroadphaseCell> cells, Dictionary<(int, int), int> scratch)
        {
            if (frame.RevealsHidden)
            {
                // Hidden bodies are shown, so the world's own cells are used and the given size is
                // ignored.
                world.GetBroadphaseCells(cells);
                return;
            }
            scratch.Clear();
            Vector2 lo = default, hi = default;
            foreach (Entity target in world.Collidables)
            {
                // Only bodies that could still be hit and that this frame sees are counted, so a
                // debug overlay cannot expose hidden bodies.
                if (target.IsDead || target.IsInvulnerable || !frame.Sees(target)) continue;
                target.HitBox.GetBounds(ref lo, ref hi);
                // FloorToInt keeps negative coordinates in the right bucket; -0.5 of a cell lands
                // in -1, not 0.
                int firstX = Mathf.FloorToInt(lo.x / size);
                int lastX = Mathf.FloorToInt(hi.x / size);
                int firstY = Mathf.FloorToInt(lo.y / size);
                int lastY = Mathf.FloorToInt(hi.y / size);
                // Keeps a huge or runaway bounding box from filling the dictionary with thousands
                // of cells.
                if (lastX - firstX > 64 || lastY - firstY > 64) continue;
                for (int x = firstX; x <= lastX; x++)
                    for (int y = firstY; y <= lastY; y++)
                    {
                        var key = (x, y);
                        scratch.TryGetValue(key, out int n);
                        scratch[key] = n + 1;
                    }
            }
            // The output is refilled from scratch every call; the dictionary is reused only to
            // avoid allocating.
            cells.Clear();
            foreach (KeyValuePair<(int, int), int> cell in scratch)
                cells.Add(new BroadphaseCell(cell.Key.Item1, cell.Key.Item2, cell.Value));
        }

        public static string Describe(Entity e, StringBuilder text)
        {
            // The builder is cleared and reused; the returned string is the only result to keep.
            text.Clear();
            text.Append('#').Append(e.Id).Append(' ').Append(e.Definition.Id);
            if (e is Fighter f)
            {
                text.Append("  hp ").Append(Mathf.CeilToInt(f.Health))
                    .Append('/').Append(Mathf.CeilToInt(f.MaxHealth));
                text.Append("  en ").Append(Mathf.FloorToInt(f.Energy));
                if (f.MaxCharge > 0) text.Append("  charge ").Append(Mathf.FloorToInt(f.Charge));
            }
            else if (e is Actor actor)
            {
                text.Append("  age ").Append(Mathf.FloorToInt(actor.TotalTime));
                if (actor.Damage != 0) text.Append("  dmg ").Append(actor.Damage.ToString("0.#"));
            }
            text.Append("  frame ").Append(e.FrameCol).Append(',').Append(e.FrameRow);

            // Every fact after the first is the same call, the separator being the only
            // thing that varies.
            int firstLine = text.Length;
            // The first flag starts a new line and later ones share it, separated by two spaces.
            StringBuilder Flag(string word) =>
                text.Append(text.Length == firstLine ? "\n" : "  ").Append(word);

            if ((e as Fighter)?.IsGhost == true)
                Flag("GHOST ").Append(((Fighter)e).RespawnTimer);
            if (e.IsInvulnerable) Flag("INVULNERABLE");
            if (!e.IsVisible) Flag("HIDDEN");
            if (e.Immunities.Count > 0) Flag("immune to ").Append(e.Immunities.Count);
            foreach (StatusInstance status in e.Statuses)
                if (!status.Expired) Flag(status.Def.Id).Append(' ').Append(status.TicksLeft);
            return text.ToString();
        }
    }
}
