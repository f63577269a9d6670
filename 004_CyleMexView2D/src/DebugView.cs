/*
 * Render rebuilds the debug overlays every frame. It empties two ShapeBatch meshes, one sorted
 * under the scene and one over it, refills them according to the DebugLayers flags in the
 * ViewContext, and uploads them. Info labels are handled separately, through a pool of InfoLabel
 * objects that grows on demand and is hidden instead of destroyed. Init must run before Render or
 * Clear, because it creates the batches, the font and the backing sprite. The scratch collections
 * (cells, counts, points and text) are reused across frames instead of being allocated on each
 * call.
 */
using CyleMex.Model;
using CyleMex.Presentation;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace CyleMex.View2D
{
    // Debug overlays: the arena grid with the occupied broadphase cells, the
    // recorded collision checks, the hit box outlines, and a text label over each
    // shown, non-dead entity. Everything here only reads already-interpolated state.
    public sealed class DebugView : MonoBehaviour
    {
        /// <summary>
        /// These are depth values passed to SimSpace.SortingOrder: one for the under batch, one for
        /// the over batch and one for the labels.
        /// </summary>
        private const float GridLayer = 0.85f;
        private const float OverLayer = 0.05f;
        private const float LabelLayer = 0.04f;
        private const float OutlineWidth = 1.5f;
        private const float LabelHeight = 13f;

        private ShapeBatch under;
        private ShapeBatch over;
        private Font font;
        private Sprite white;

        public void Init(AssetService assets)
        {
            // Both batches share one material that uses the built-in Sprites/Default shader, which
            // draws with the per-vertex colours.
            var material = new Material(Shader.Find("Sprites/Default"));
            under = new ShapeBatch(transform, "DebugUnder", material, GridLayer);
            over = new ShapeBatch(transform, "DebugOver", material, OverLayer);
            font = assets.WorldFont;
            white = assets.Frame("DEBUG/white", 1, 1, 0, 0, new Vector2(0.5f, 0f));
        }

        public void Render(World world, ViewContext ctx)
        {
            var layers = ctx.Debug;
            under.Begin();
            over.Begin();

            if ((layers & DebugLayers.Grid) != 0) DrawGrid(world, ctx);
            if ((layers & DebugLayers.Checks) != 0) DrawChecks(world, ctx);
            if ((layers & DebugLayers.HitBoxes) != 0) DrawHitBoxes(world, ctx);

            under.End();
            over.End();
            // DrawInfo is called even when the Info flag is off, so that labels left over from the
            // previous frame get hidden.
            DrawInfo(world, ctx, (layers & DebugLayers.Info) != 0);
        }

        public void Clear()
        {
            under.Begin();
            under.End();
            over.Begin();
            over.End();
            // Labels are only hidden, not destroyed, so the next Render can reuse the pool.
            foreach (var label in labels) label.Show(false);
        }

        private static bool Shows(Entity e, ViewContext ctx)
        {
            return ctx.Frame.DebugShows(e);
        }

        private static Color WithAlpha(Color c, float a)
        {
            return new Color(c.r, c.g, c.b, a);
        }

        // The arena rectangle, the grid lines, the occupied broadphase cells and the
        // arena outline itself.
        private void DrawGrid(World world, ViewContext ctx)
        {
            var bounds = world.Config.Bounds;
            var cell = world.Config.CellSize;
            under.Rect(bounds.xMin, bounds.yMin, bounds.width, bounds.height, new Color(0f, 0f, 0f, 0.2f));

            // The grid snaps outward to whole cells. For bounds 0 to 1000 with a cell size of 64,
            // x0 is 0 and x1 is 16, so 17 vertical lines run from 0 to 1024, slightly past the
            // arena edge.
            var x0 = Mathf.FloorToInt(bounds.xMin / cell);
            var x1 = Mathf.CeilToInt(bounds.xMax / cell);
            var y0 = Mathf.FloorToInt(bounds.yMin / cell);
            var y1 = Mathf.CeilToInt(bounds.yMax / cell);
            var line = new Color(0f, 0f, 0f, 0.3f);
            for (var x = x0; x <= x1; x++)
                under.Line(new Vector2(x * cell, y0 * cell), new Vector2(x * cell, y1 * cell), 1f, line);
            for (var y = y0; y <= y1; y++)
                under.Line(new Vector2(x0 * cell, y * cell), new Vector2(x1 * cell, y * cell), 1f, line);

            // DebugGeometry fills the reused cells list with the occupied broadphase cells for
            // this frame. cellCounts is passed along as a reused dictionary.
            DebugGeometry.Cells(world, ctx.Frame, cell, cells, cellCounts);
            foreach (var c in cells)
            {
                var color = DebugGeometry.CellColor;
                // Opacity grows with occupancy and caps at three entities. One entity gives a
                // third of the cell colour's alpha, and three or more give the full alpha.
                color.a *= Mathf.Min(c.Count, 3) / 3f;
                under.Rect(c.X * cell, c.Y * cell, cell, cell, color);
            }

            // The shared points buffer is reused here to hold the four arena corners.
            points[0] = new Vector2(bounds.xMin, bounds.yMin);
            points[1] = new Vector2(bounds.xMax, bounds.yMin);
            points[2] = new Vector2(bounds.xMax, bounds.yMax);
            points[3] = new Vector2(bounds.xMin, bounds.yMax);
            under.Outline(points, 4, 2f, Color.black);
        }

        // Each recorded collision check as a line between its two entities,
        // coloured by its outcome.
        private void DrawChecks(World world, ViewContext ctx)
        {
            var checks = world.CollisionChecks;
            // When no checks were recorded, nothing is drawn.
            if (checks == null) return;
            foreach (var check in checks)
            {
                // A check is drawn only when both of its entities are shown.
                if (!Shows(check.A, ctx) || !Shows(check.B, ctx)) continue;
                var a = ctx.Interpolation.Position(check.A);
                var b = ctx.Interpolation.Position(check.B);
                switch (check.Outcome)
                {
                    case CheckOutcome.Visibility:
                        over.Line(a, b, 1f, DebugGeometry.IgnoredColor);
                        break;
                    case CheckOutcome.Passed:
                        over.Line(a, b, 1f, DebugGeometry.CheckColor);
                        break;
                    // Any outcome other than Visibility or Passed is drawn as the thicker touch
                    // line.
                    default:
                        over.Line(a, b, 2.5f, DebugGeometry.TouchColor);
                        break;
                }
            }
        }

        // The hit box outlines at the interpolated owner position, filled while the
        // entity is seen and not invulnerable.
        private void DrawHitBoxes(World world, ViewContext ctx)
        {
            foreach (var entity in world.AllEntities())
            {
                // Entities without a positive half width have no box to draw.
                if (entity.IsDead || entity.HitBox.HalfWidth <= 0f) continue;
                var sees = ctx.Frame.Sees(entity);
                // Unseen entities are skipped unless the context reveals hidden ones. Revealed
                // hidden entities get only an outline, at half alpha.
                if (!sees && !ctx.DebugRevealsHidden) continue;
                var color = DebugGeometry.HitBoxColor(entity);
                var live = sees && !entity.IsInvulnerable;

                var box = entity.HitBox;
                // Shifts the box by the gap between the interpolated and simulation positions, so
                // the outline lines up with where the entity is drawn this frame.
                box.Center += ctx.Interpolation.Position(entity) - entity.Position;

                // Outline writes the polygon's corners into the shared points buffer and returns
                // how many it wrote. That count drives both the fill and the outline.
                var count = DebugGeometry.Outline(box, points);
                if (live) over.Fill(points, count, WithAlpha(color, DebugGeometry.FillAlpha(box)));
                over.Outline(points, count, OutlineWidth, WithAlpha(color, live ? 0.9f : 0.5f));
            }
        }

        // A text label over each shown entity, with its description.
        private void DrawInfo(World world, ViewContext ctx, bool on)
        {
            var used = 0;
            if (on)
            {
                foreach (var e in world.AllEntities())
                {
                    if (e.IsDead || !Shows(e, ctx)) continue;
                    // The pool grows only when every existing label is already in use this frame.
                    if (used == labels.Count) labels.Add(new InfoLabel(transform, font, white));

                    var label = labels[used++];
                    label.Show(true);
                    label.SetText(DebugGeometry.Describe(e, text));

                    // Float a little above the top of the hit box, at the
                    // interpolated position.
                    Vector2 bottom = default, top = default; e.HitBox.GetBounds(ref bottom, ref top);
                    var at = ctx.Interpolation.Position(e);
                    // The offset is measured from the entity's simulation position to the top of
                    // its box, with a minimum of 10, plus 6. A box top 20 above the entity puts
                    // the label 26 above the interpolated position, and a flat box still gets 16.
                    at.y += Mathf.Max(top.y - e.Position.y, 10f) + 6f;
                    label.Place(at, SimSpace.SortingOrder(LabelLayer, e.Id));
                }
            }

            // Labels beyond the number used this frame are hidden. With Info off, that is every
            // label.
            for (var i = used; i < labels.Count; i++) labels[i].Show(false);
        }

        private readonly List<BroadphaseCell> cells = new();
        private readonly Dictionary<(int, int), int> cellCounts = new();
        private readonly List<InfoLabel> labels = new();
        private readonly Vector2[] points = new Vector2[32];
        private readonly StringBuilder text = new(128);

        // One text label with a translucent black backing behind it.
        private sealed class InfoLabel
        {
            private readonly GameObject root;
            private readonly TextMesh mesh;
            private readonly MeshRenderer renderer;
            private readonly SpriteRenderer back;
            private string shown;

            public InfoLabel(Transform parent, Font font, Sprite white)
            {
                root = new GameObject("Info");
                root.transform.SetParent(parent, false);

                var backObject = new GameObject("Back");
                backObject.transform.SetParent(root.transform, false);
                back = backObject.AddComponent<SpriteRenderer>();
                back.sprite = white;
                back.color = new Color(0f, 0f, 0f, 0.55f);

                var textObject = new GameObject("Text");
                textObject.transform.SetParent(root.transform, false);
                mesh = textObject.AddComponent<TextMesh>();
                mesh.font = font;
                mesh.fontSize = 64;
                mesh.characterSize = 2.03125f;
                // With a lower-centre anchor, the text rises upward from the placed point.
                mesh.anchor = TextAnchor.LowerCenter;
                mesh.alignment = TextAlignment.Center;
                mesh.color = Color.white;
                renderer = textObject.GetComponent<MeshRenderer>();
                renderer.sharedMaterial = font.material;
            }

            public void Show(bool on)
            {
                if (root.activeSelf != on) root.SetActive(on);
            }

            public void SetText(string value)
            {
                // Skips setting the TextMesh text when it has not changed.
                if (value == shown) return;
                shown = value;
                mesh.text = value;
            }

            public void Place(Vector2 at, int sortingOrder)
            {
                root.transform.position = SimSpace.ToWorld(at, 0f);
                // The text sits one sorting order above its backing, so the backing stays behind
                // it.
                renderer.sortingOrder = sortingOrder + 1;
                back.sortingOrder = sortingOrder;
                // The backing is sized from the text renderer's world bounds, padded by 6 units of
                // width and 2 of height.
                var size = renderer.bounds.size;
                back.transform.localScale = new Vector3(size.x + 6f, size.y + 2f, 1f);
            }
        }

        // A batch of immediate-mode shapes drawn as one coloured mesh, rebuilt
        // every frame.
        private sealed class ShapeBatch
        {
            private readonly MeshRenderer renderer;
            private readonly Mesh mesh = new() { name = "DebugShapes" };
            private readonly List<Vector3> vertices = new(1024);
            private readonly List<Color> colors = new(1024);
            private readonly List<int> triangles = new(2048);

            public ShapeBatch(Transform parent, string name, Material material, float layer)
            {
                var objectOnly = new GameObject(name);
                objectOnly.transform.SetParent(parent, false);
                // MarkDynamic hints to Unity that the mesh is rewritten often.
                mesh.MarkDynamic();
                // 32-bit indices let one batch go past the 65,535 vertices that a 16-bit index
                // buffer can address.
                mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
                objectOnly.AddComponent<MeshFilter>().sharedMesh = mesh;
                renderer = objectOnly.AddComponent<MeshRenderer>();
                renderer.sharedMaterial = material;
                renderer.sortingOrder = SimSpace.SortingOrder(layer, 0);
                renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                renderer.receiveShadows = false;
                // The renderer stays hidden until End uploads at least one vertex.
                renderer.enabled = false;
            }

            public void Begin()
            {
                vertices.Clear();
                colors.Clear();
                triangles.Clear();
            }

            public void End()
            {
                // Cleared first every frame even when nothing was drawn.
                mesh.Clear();
                // An empty batch disables the renderer and leaves the mesh empty, so nothing from
                // the previous frame is drawn.
                renderer.enabled = vertices.Count > 0;
                if (vertices.Count == 0) return;
                mesh.SetVertices(vertices);
                mesh.SetColors(colors);
                mesh.SetTriangles(triangles, 0);
            }

            public void Quad(Vector2 a, Vector2 b, Vector2 c, Vector2 d, Color color)
            {
                var start = vertices.Count;
                Vertex(a, color); Vertex(b, color); Vertex(c, color); Vertex(d, color);
                // The two triangles split the quad along the a to c diagonal, so the corners must
                // be given in order around the edge.
                triangles.Add(start); triangles.Add(start + 1); triangles.Add(start + 2);
                triangles.Add(start); triangles.Add(start + 2); triangles.Add(start + 3);
            }

            public void Rect(float x, float y, float width, float height, Color color)
            {
                Quad(new Vector2(x, y), new Vector2(x + width, y),
                    new Vector2(x + width, y + height), new Vector2(x, y + height), color);
            }

            public void Outline(Vector2[] pts, int count, float width, Color color)
            {
                // The modulo closes the shape by joining the last point back to the first.
                for (var i = 0; i < count; i++) Line(pts[i], pts[(i + 1) % count], width, color);
            }

            public void Line(Vector2 a, Vector2 b, float width, Color color)
            {
                var delta = b - a;
                var length = delta.magnitude;
                // Near-zero segments are dropped, which also keeps the division by length below
                // from blowing up.
                if (length < 0.01f) return;
                // The perpendicular is scaled to half the width. From (0,0) to (10,0) with width
                // 2, the normal is (0,1), and the corners are (0,1), (10,1), (10,-1) and (0,-1).
                var normal = new Vector2(-delta.y, delta.x) * (width * 0.5f / length);
                Quad(a + normal, b + normal, b - normal, a - normal, color);
            }

            // A convex polygon fan-triangulated from its first point.
            public void Fill(Vector2[] pts, int count, Color color)
            {
                var start = vertices.Count;
                for (var i = 0; i < count; i++) Vertex(pts[i], color);
                // With fewer than three points, the vertices are added but no triangle is. Four
                // points give the triangles (0,1,2) and (0,2,3).
                for (var i = 1; i < count - 1; i++)
                {
                    triangles.Add(start); triangles.Add(start + i); triangles.Add(start + i + 1);
                }
            }

            private void Vertex(Vector2 sim, Color color)
            {
                // Shapes arrive in simulation space and are converted to world space at z 0.
                vertices.Add(SimSpace.ToWorld(sim, 0f));
                colors.Add(color);
            }
        }
    }
}
