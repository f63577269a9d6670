/*
 * Draws a debug overlay over a match. Two ShapeBatch meshes collect coloured quads each frame: one
 * far back holds the broadphase grid and its occupied cells, and one near the front holds
 * collision-check lines and hit boxes. A pool of InfoLabel billboards shows one text per entity.
 * Render must reset both batches with Begin, add shapes for whichever DebugLayers flags the frame
 * sets, then upload them with End, and only then place the labels. Shapes take positions from the
 * frame's interpolation rather than from the entity's stored position, so they follow what is
 * actually drawn.
 */
using System;
using System.Collections.Generic;
using System.Text;
using CyleMex.Model;
using CyleMex.Presentation;
using Rendering = UnityEngine.Rendering;
using UnityEngine;

namespace CyleMex.View3D
{
    /// <summary>
    /// The debug shapes as meshes, and one piece of text per entity.
    /// </summary>
    public sealed class DebugOverlay
    {
        /// <summary>
        /// Outline width in sim units, because ShapeBatch.Line extrudes its width in the same units
        /// as the positions.
        /// </summary>
        private const float OutlineWidth = 1.5f;
        /// <summary>
        /// Height of one text line in sim units; Measure scales glyph advances from font size 64
        /// down to this.
        /// </summary>
        private const float LabelHeight = 13f;
        /// <summary>
        /// Lifts passed to Space3D.ToWorld for the back batch and the front batch; the labels reuse
        /// OverLift.
        /// </summary>
        private const float GridLift = 0.003f;
        private const float OverLift = 0.006f;

        /// <summary>
        /// Handed to every InfoLabel the pool creates, for its font and background sprite.
        /// </summary>
        private readonly Presentation.AssetService assets;
        private readonly Transform parent;
        private readonly Material material;
        private readonly ShapeBatch under, over;
        /// <summary>
        /// Reused buffers that DebugGeometry.Cells fills on each grid draw, so no new lists are
        /// made per frame.
        /// </summary>
        private readonly List<BroadphaseCell> cells = new List<BroadphaseCell>();
        private readonly Dictionary<(int x, int y), int> cellCounts = new Dictionary<(int, int), int>();
        /// <summary>
        /// Label pool: it grows when a frame needs more labels than it holds, and spare labels are
        /// hidden rather than destroyed.
        /// </summary>
        private readonly List<InfoLabel> labels = new List<InfoLabel>();
        /// <summary>
        /// Scratch buffer of 32 points, shared by the bounds outline and every hit-box outline that
        /// DebugGeometry.Outline writes into it.
        /// </summary>
        private readonly Vector2[] points = new Vector2[32];
        /// <summary>
        /// Passed to DebugGeometry.Describe to build each label's text.
        /// </summary>
        private readonly StringBuilder text = new StringBuilder(128);

        public DebugOverlay(Transform parent, Presentation.AssetService assets)
        {
            this.parent = parent;
            this.assets = assets;
            // One material for both batches; the colour travels per vertex, so a single material
            // serves every shape.
            material = new Material(Shader.Find("Sprites/Default"));
            // The grid far back, and the hit boxes near the front.
            under = new ShapeBatch(parent, "DebugUnder", material, Space3D.FlatOrder(0.85f, 0), GridLift, 0);
            // The front batch and every label use layer 31, while the back batch stays on layer 0.
            over = new ShapeBatch(parent, "DebugOver", material, Space3D.FlatOrder(0.05f, 0), OverLift, 31);
        }

        public void Render(ViewFrame frame, Camera cam)
        {
            World world = frame.World;
            DebugLayers layers = frame.Debug;
            // Begin empties both batches, so a layer switched off this frame leaves nothing from
            // the last one.
            under.Begin();
            over.Begin();
            if ((layers & DebugLayers.Broadphase) != 0) DrawGrid(world, frame);
            if ((layers & DebugLayers.Checks) != 0) DrawChecks(world, frame);
            if ((layers & DebugLayers.Shapes) != 0) DrawHitBoxes(world, frame);
            // End uploads each batch, and a batch that received no shapes disables its renderer.
            under.End();
            over.End();
            // Called even when the Info flag is off, because that is the pass that hides every
            // pooled label.
            DrawInfo(world, frame, cam, (layers & DebugLayers.Info) != 0);
        }

        /// <summary>The match has ended or not started: nothing to look at, and we must not
        /// keep lines from the match being thrown away.</summary>
        public void Clear()
        {
            // Begin followed by End on empty lists clears each mesh and disables its renderer.
            under.Begin(); under.End();
            over.Begin(); over.End();
            foreach (InfoLabel label in labels) label.Show(false);
        }

        public void Dispose()
        {
            under.Dispose();
            over.Dispose();
            UnityEngine.Object.Destroy(material);
        }

        private static Color WithAlpha(Color c, float a) => new Color(c.r, c.g, c.b, a);

        private void DrawGrid(World world, ViewFrame frame)
        {
            Rect bounds = world.Config.Bounds;
            float cell = world.Config.CellSize;
            under.Rect(bounds.xMin, bounds.yMin, bounds.width, bounds.height, new Color(0f, 0f, 0f, 0.2f));

            // The grid, and the cells with somebody in them.
            int x0 = Mathf.FloorToInt(bounds.xMin / cell), x1 = Mathf.CeilToInt(bounds.xMax / cell);
            // Rounds outward to whole cells. With cell 10, xMin -5 gives x0 -1 and xMax 25 gives
            // x1 3, so the grid spans -10 to 30.
            int y0 = Mathf.FloorToInt(bounds.yMin / cell), y1 = Mathf.CeilToInt(bounds.yMax / cell);
            Color line = new Color(0f, 0f, 0f, 0.3f);
            // Inclusive bounds give x1 - x0 + 1 lines; the example above draws five vertical
            // lines.
            for (int x = x0; x <= x1; x++) under.Line(new Vector2(x * cell, y0 * cell), new Vector2(x * cell, y1 * cell), 1f, line);
            for (int y = y0; y <= y1; y++) under.Line(new Vector2(x0 * cell, y * cell), new Vector2(x1 * cell, y * cell), 1f, line);

            // Fills cells with the occupied broadphase cells for this frame.
            DebugGeometry.Cells(world, frame, cell, cells, cellCounts);
            foreach (BroadphaseCell c in cells)
            {
                Color color = DebugGeometry.CellColor;
                // Opacity grows with occupancy up to three: a count of 1 gives a third of the base
                // alpha, 2 gives two thirds, and 3 or more gives all of it.
                color.a *= Mathf.Min(c.Count, 3) / 3f;
                under.Rect(c.X * cell, c.Y * cell, cell, cell, color);
            }

            // The corners are given in order around the rectangle, because Outline joins each
            // point to the next and the last back to the first.
            points[0] = new Vector2(bounds.xMin, bounds.yMin);
            points[1] = new Vector2(bounds.xMax, bounds.yMin);
            points[2] = new Vector2(bounds.xMax, bounds.yMax);
            points[3] = new Vector2(bounds.xMin, bounds.yMax);
            under.Outline(points, 4, 2f, Color.black);
        }

        /// <summary>Lines between the pairs the broadphase sent to the narrow phase: one
        /// colour for a pair that was ignored, one for a pair actually tested, and thick
        /// where it touched.</summary>
        private void DrawChecks(World world, ViewFrame frame)
        {
            List<CollisionCheck> checks = world.CollisionChecks;
            // With no list of checks, nothing is drawn for this layer.
            if (checks is null) return;
            foreach (CollisionCheck check in checks)
            {
                // Only pairs whose entities the debug view shows.
                if (!frame.DebugShows(check.A) || !frame.DebugShows(check.B)) continue;
                // Interpolated positions, so the line joins the drawn entities.
                Vector2 a = frame.Interpolation.Position(check.A);
                Vector2 b = frame.Interpolation.Position(check.B);
                switch (check.Outcome)
                {
                    case CheckOutcome.Ignored:
                        over.Line(a, b, 1f, DebugGeometry.IgnoredColor);
                        break;
                    case CheckOutcome.Checked:
                        over.Line(a, b, 1f, DebugGeometry.CheckColor);
                        break;
                    // Any outcome other than Ignored or Checked is drawn as a touch, thick.
                    default:
                        over.Line(a, b, 2.5f, DebugGeometry.TouchColor);
                        break;
                }
            }
        }

        /// <summary>One outline per hit box, moved by the interpolation so the box stays on
        /// the drawn entity rather than lagging behind it.</summary>
        private void DrawHitBoxes(World world, ViewFrame frame)
        {
            foreach (Entity entity in world.AllEntities())
            {
                // Dead entities, and boxes with no half width, get no outline.
                if (entity.IsDead || entity.HitBox.HalfWidth <= 0f) continue;
                bool visible = frame.Sees(entity);
                // An entity the frame does not see is drawn only when the frame reveals hidden
                // ones.
                if (!visible && !frame.RevealsHidden) continue;
                Color team = DebugGeometry.HitBoxColor(entity);
                // Only a seen, vulnerable entity gets a fill and an outline at 0.9 alpha; any
                // other gets an unfilled outline at 0.5.
                bool active = visible && !entity.IsInvulnerable;
                HitShape box = entity.HitBox;
                // Shifts the centre by the gap between the interpolated and stored positions.
                // Stored (100, 0) and interpolated (98, 0) move the box 2 units left.
                box.Center += frame.Interpolation.Position(entity) - entity.Position;
                // Writes the outline into points and returns how many it used.
                int count = DebugGeometry.Outline(box, points);
                if (active) over.Fill(points, count, WithAlpha(team, DebugGeometry.FillAlpha(box)));
                over.Outline(points, count, OutlineWidth, WithAlpha(team, active ? 0.9f : 0.5f));
            }
        }

        /// <summary>One billboard per entity, kept and only hidden between frames, and placed
        /// above whatever it describes.</summary>
        private void DrawInfo(World world, ViewFrame frame, Camera cam, bool on)
        {
            // Counts the pooled labels taken this frame; when the layer is off it stays 0 and the
            // loop at the end hides them all.
            int used = 0;
            if (on)
                foreach (Entity entity in world.AllEntities())
                {
                    if (entity.IsDead || !frame.DebugShows(entity)) continue;
                    // The pool is full, so one more label is created and kept for later frames.
                    if (used == labels.Count) labels.Add(new InfoLabel(parent, assets));
                    InfoLabel label = labels[used++];
                    label.Show(true);
                    // SetText skips mesh and measuring work when the string equals the last one
                    // set.
                    label.SetText(DebugGeometry.Describe(entity, text));
                    // Above the top of the hit box, and at least a little above the position.
                    Vector2 bottom = default, top = default;
                    entity.HitBox.GetBounds(ref bottom, ref top);
                    Vector2 at = frame.Interpolation.Position(entity);
                    // Rises to the hit-box top or at least 10 units, plus 6. A box top 30 above
                    // the position puts the label 36 up, while a top only 4 above still gives 16.
                    at.y += Mathf.Max(top.y - entity.Position.y, 10f) + 6f;
                    // Passing the entity id gives each label its own sorting order.
                    label.Place(Space3D.ToWorld(at, OverLift), cam, Space3D.FlatOrder(0.04f, entity.Id));
                }
            // Hides every pooled label not used this frame.
            for (int i = used; i < labels.Count; i++) labels[i].Show(false);
        }

        /// <summary>A billboard of text over a sprite behind it: <c>CharacterInfo</c> gives
        /// the size of the text, so the background is measured rather than guessed.</summary>
        private sealed class InfoLabel
        {
            private readonly Presentation.AssetService assets;
            private readonly GameObject root;
            private readonly TextMesh mesh;
            private readonly MeshRenderer renderer;
            private readonly SpriteRenderer back;
            /// <summary>
            /// Last string given to SetText, which lets an unchanged string skip re-measuring.
            /// </summary>
            private string shown;
            /// <summary>
            /// Measured text size in sim units, applied to the background in Place.
            /// </summary>
            private Vector2 size;

            public InfoLabel(Transform parent, Presentation.AssetService assets)
            {
                this.assets = assets;
                root = new GameObject("Info") { layer = 31 };
                root.transform.SetParent(parent, false);

                var backObj = new GameObject("Back") { layer = 31 };
                backObj.transform.SetParent(root.transform, false);
                back = backObj.AddComponent<SpriteRenderer>();
                // Bottom-centre pivot, matching the text's LowerCenter anchor, so the background
                // grows upward from the same point as the text.
                back.sprite = assets.Frame("DEBUG/white", 1, 1, 0, 0, new Vector2(0.5f, 0));
                back.color = new Color(0, 0, 0, 0.55f);

                var textObj = new GameObject("Text") { layer = 31 };
                textObj.transform.SetParent(root.transform, false);
                mesh = textObj.AddComponent<TextMesh>();
                mesh.font = assets.WorldFont;
                mesh.fontSize = 64;
                mesh.characterSize = 2.03125f;
                mesh.anchor = TextAnchor.LowerCenter;
                mesh.alignment = TextAlignment.Center;
                mesh.color = Color.white;
                // The renderer that TextMesh draws with, whose sorting order Place sets.
                renderer = textObj.GetComponent<MeshRenderer>();
                renderer.sharedMaterial = assets.WorldFont.material;
            }

            public void Show(bool on)
            {
                // SetActive is called only when the state changes.
                if (root.activeSelf != on) root.SetActive(on);
            }

            public void SetText(string value)
            {
                // An equal string leaves the text and size as they are.
                if (value == shown) return;
                shown = value;
                mesh.text = value;
                size = Measure(value);
            }

            public void Place(Vector3 at, Camera cam, int sortingOrder)
            {
                // Copying the camera's rotation keeps the label facing it.
                root.transform.SetPositionAndRotation(at, cam.transform.rotation);
                root.transform.localScale = Vector3.one * 0.01f;
                // The text sorts one above its own background.
                renderer.sortingOrder = sortingOrder + 1;
                back.sortingOrder = sortingOrder;
                // The background takes the measured size plus 6 of width and 2 of height as
                // padding.
                back.transform.localScale = new Vector3(size.x + 6, size.y + 2, 1);
            }

            /// <summary>Width of the longest line, and the full height, measured once per
            /// string rather than asked for after setting <c>mesh.text</c>.</summary>
            private Vector2 Measure(string value)
            {
                Font font = assets.WorldFont;
                // Makes sure every glyph is in the font texture at size 64, so GetCharacterInfo
                // can find it below.
                font.RequestCharactersInTexture(value, 64);
                float w = 0, lineW = 0;
                int lines = 1;
                foreach (char c in value)
                {
                    // A newline closes the current line and keeps the widest line seen so far.
                    if (c == '\n') { w = Mathf.Max(w, lineW); lineW = 0; lines++; continue; }
                    // A character the font cannot give adds no width.
                    if (font.GetCharacterInfo(c, out CharacterInfo ci, 64)) lineW += ci.advance;
                }
                w = Mathf.Max(w, lineW);
                // For example, advances summing 320 at size 64 give 320 × 13 / 64 = 65 wide, and
                // two lines give 2 × 13 × 1.15 = 29.9 tall.
                return new Vector2(w * LabelHeight / 64f, lines * LabelHeight * 1.15f);
            }
        }

        private sealed class ShapeBatch
        {
            private readonly Mesh mesh;
            private readonly MeshRenderer renderer;
            /// <summary>
            /// The lift that Vertex passes to Space3D.ToWorld for every point in this batch.
            /// </summary>
            private readonly float lift;
            private readonly List<Vector3> vertices;
            private readonly List<Color> colors;
            private readonly List<int> triangles;

            public ShapeBatch(Transform parent, string name, Material material, int sortingOrder, float lift, int layer)
            {
                mesh = new Mesh { name = "DebugShapes" };
                vertices = new List<Vector3>(1024);
                colors = new List<Color>(1024);
                triangles = new List<int>(2048);
                this.lift = lift;
                var obj = new GameObject(name) { layer = layer };
                obj.transform.SetParent(parent, false);
                // Marked dynamic because the mesh is rebuilt every frame.
                mesh.MarkDynamic();
                // 32-bit indices, so a batch may hold more than 65535 vertices.
                mesh.indexFormat = Rendering.IndexFormat.UInt32;
                obj.AddComponent<MeshFilter>().sharedMesh = mesh;
                renderer = obj.AddComponent<MeshRenderer>();
                renderer.sharedMaterial = material;
                renderer.sortingOrder = sortingOrder;
                renderer.shadowCastingMode = Rendering.ShadowCastingMode.Off;
                renderer.receiveShadows = false;
                // Stays off until End has vertices to show.
                renderer.enabled = false;
            }

            public void Begin()
            {
                vertices.Clear(); colors.Clear(); triangles.Clear();
            }

            public void End()
            {
                // Cleared first, so an empty frame leaves no old shapes in the mesh.
                mesh.Clear();
                renderer.enabled = vertices.Count > 0;
                if (vertices.Count == 0) return;
                mesh.SetVertices(vertices);
                mesh.SetColors(colors);
                mesh.SetTriangles(triangles, 0);
                // Bounds follow the new shapes, so culling uses their current extent.
                mesh.RecalculateBounds();
            }

            public void Dispose() => UnityEngine.Object.Destroy(mesh);

            /// <summary>One quad from four corners in sim units, given in order around the
            /// quad so both triangles wind the same way.</summary>
            public void Quad(Vector2 a, Vector2 b, Vector2 c, Vector2 d, Color color)
            {
                // Index of the first new vertex, which the triangle indices below are offset from.
                int n = vertices.Count;
                Vertex(a, color); Vertex(b, color); Vertex(c, color); Vertex(d, color);
                triangles.Add(n); triangles.Add(n + 1); triangles.Add(n + 2);
                // The two triangles share the diagonal from a to c.
                triangles.Add(n); triangles.Add(n + 2); triangles.Add(n + 3);
            }

            public void Rect(float x, float y, float width, float height, Color color)
                => Quad(new Vector2(x, y), new Vector2(x + width, y), new Vector2(x + width, y + height), new Vector2(x, y + height), color);

            /// <summary>Drawn as a quad, extruded perpendicular to the segment so "width" is
            /// in sim units.</summary>
            public void Line(Vector2 a, Vector2 b, float width, Color color)
            {
                Vector2 d = b - a;
                float length = d.magnitude;
                // Segments shorter than 0.01 are dropped instead of dividing by a near-zero
                // length.
                if (length < 0.01f) return;
                // Rotates the direction by 90 degrees and scales it to half the width. From a
                // (0,0) to b (10,0) with width 2, the normal is (0,1), so the quad spans y -1 to
                // 1.
                Vector2 normal = new Vector2(-d.y, d.x) * (width * 0.5f / length);
                Quad(a + normal, b + normal, b - normal, a - normal, color);
            }

            public void Outline(Vector2[] pts, int count, float width, Color color)
            {
                // The modulo closes the shape from the last point back to the first; with a single
                // point that segment has no length and is dropped.
                for (int i = 0; i < count; i++)
                    Line(pts[i], pts[(i + 1) % count], width, color);
            }

            /// <summary>Fan from the first point, which the hit shapes are all convex from.</summary>
            public void Fill(Vector2[] pts, int count, Color color)
            {
                int n = vertices.Count;
                for (int i = 0; i < count; i++) Vertex(pts[i], color);
                // A fan of n points gives n - 2 triangles; with fewer than 3 points the vertices
                // are added but no triangle uses them.
                for (int i = 1; i < count - 1; i++)
                { triangles.Add(n); triangles.Add(n + i); triangles.Add(n + i + 1); }
            }

            private void Vertex(Vector2 sim, Color color)
            {
                // Converts the sim point to world space at this batch's lift.
                vertices.Add(Space3D.ToWorld(sim, lift));
                colors.Add(color);
            }
        }
    }
}
