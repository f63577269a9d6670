using System;
using System.Collections.Generic;
using CyleMex.Model;
using UnityEngine;
using Object = UnityEngine.Object;

namespace CyleMex.Presentation
{
    /// <summary>
    /// A fog of war drawn as meshes rather than per-cell sprites: hundreds of one-cell quads would
    /// drain over every frame, while a handful of rings covers the same area in bulk.
    ///
    /// Built on a stencil buffer: one mesh marks every sight fan in the stencil without drawing
    /// colour; another paints the flat dark colour everywhere the stencil is not marked, and
    /// clears the mark for the next frame.
    /// </summary>
    public sealed class FogLayer
    {
        /// <summary>
        /// Pads the plain dark quad far past the arena, so the camera never sees its edge.
        /// </summary>
        public const float Margin = 6000f;
        const int MaxRings = 24;

        readonly GameObject root;
        readonly Mesh lightMesh;
        readonly Mesh darkMesh;
        readonly MeshRenderer lightRenderer;
        readonly MeshRenderer darkRenderer;
        readonly List<Vector3> vertices = new List<Vector3>(4096);
        readonly List<int> triangles = new List<int>(4096 * 3);
        readonly Vector3[] corners = new Vector3[4];

        /// <summary>
        /// The arena floor as the view drew it, used as the dark sheet. Set by a view that has
        /// one; otherwise the dark sheet is a plain quad around the arena bounds, rebuilt every draw.
        /// </summary>
        public void UseFloor(Mesh sheet)
        {
            // A floor mesh replaces the quad; passing null brings the built-in quad back.
            floor = sheet;
            darkFilter.sharedMesh = sheet != null ? sheet : darkMesh;
        }

        readonly MeshFilter darkFilter;
        Mesh floor;
        bool shown;

        public FogLayer(Transform parent, bool depthTested)
        {
            root = new GameObject("Fog of War");
            root.transform.SetParent(parent, false);
            Shader shader = Resources.Load<Shader>("NQFog");
            lightMesh = NewMesh("Light", depthTested, light: true, shader, out lightRenderer);
            darkMesh = NewMesh("Dark", depthTested, light: false, shader, out darkRenderer);
            darkFilter = darkRenderer.GetComponent<MeshFilter>();
            // Four corner slots, filled in by Draw every frame while there is no floor.
            darkMesh.vertices = new Vector3[4];
            darkMesh.triangles = new[] { 0, 1, 2, 0, 2, 3 };
            // Hidden until a fogged frame is drawn.
            root.SetActive(false);
        }

        Mesh NewMesh(string label, bool depthTested, bool light, Shader shader,
            out MeshRenderer renderer)
        {
            var go = new GameObject(label);
            go.transform.SetParent(root.transform, false);
            var mesh = new Mesh { name = "Fog " + label };
            mesh.MarkDynamic();
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            renderer = go.AddComponent<MeshRenderer>();
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;

            var material = new Material(shader != null && shader.isSupported
                ? shader : Shader.Find("Sprites/Default"))
            { name = "Fog " + label };
            // Transparent queue. The light mesh must draw before the dark one in the same frame
            // for the stencil to work, and the sorting orders in Draw set that order.
            material.renderQueue = 3000;
            material.SetFloat("_StencilRef", 1);
            if (light)
            {
                // Marks the stencil wherever a fan reaches. Draws no colour and does not depth test.
                material.SetColor("_Color", new Color(0, 0, 0, 0));
                material.SetFloat("_StencilComp", (float)UnityEngine.Rendering.CompareFunction.Always);
                material.SetFloat("_StencilPass", (float)UnityEngine.Rendering.StencilOp.Replace);
                // The light pass never fails the stencil test (Always), so these values are never
                // used.
                material.SetFloat("_StencilFail", 0);
                material.SetFloat("_StencilZFail", 0);
                material.SetFloat("_ZTest", (float)UnityEngine.Rendering.CompareFunction.Always);
                material.SetFloat("_ColorMask", 0);
            }
            else
            {
                // Darkens everywhere no fan marked, and clears the stencil behind it.
                material.SetColor("_Color", new Color(0, 0, 0, 0.62f));
                material.SetFloat("_StencilComp", (float)UnityEngine.Rendering.CompareFunction.NotEqual);
                material.SetFloat("_StencilPass", (float)UnityEngine.Rendering.StencilOp.Zero);
                // The stencil is zeroed whether the test passes or fails, so no mark carries over
                // to the next frame.
                material.SetFloat("_StencilFail", (float)UnityEngine.Rendering.StencilOp.Zero);
                material.SetFloat("_StencilZFail", (float)UnityEngine.Rendering.StencilOp.Zero);
                material.SetFloat("_ZTest", (float)(depthTested
                    ? UnityEngine.Rendering.CompareFunction.LessEqual
                    : UnityEngine.Rendering.CompareFunction.Always));
                material.SetFloat("_ColorMask", (float)UnityEngine.Rendering.ColorWriteMask.All);
            }
            renderer.sharedMaterial = material;
            return mesh;
        }

        public void Draw(ViewFrame frame, Func<Vector2, Vector3> toWorld,
            int lightOrder, int darkOrder, float ringStep = 0f)
        {
            bool active = frame.Fogged && frame.World != null;
            // The root is toggled only when its state changes, not every frame.
            if (active != shown) { shown = active; root.SetActive(active); }
            if (!active) return;

            vertices.Clear();
            triangles.Clear();
            foreach (SightFan fan in frame.Sight)
            {
                List<Vector2> points = fan.Points;
                int n = points.Count;
                // 65000 stays under the 16-bit mesh index limit of 65535; a fan that would not fit
                // is skipped whole instead of being truncated.
                if (n < 2 || vertices.Count + n + 1 > 65000) continue;

                // Rings split a long fan so its faces stay small; the count follows the
                // farthest point from the fan's origin.
                int ringCount = 1;
                if (ringStep > 0f)
                {
                    float farthest = 0f;
                    foreach (Vector2 p in points)
                        farthest = Mathf.Max(farthest, (p - fan.Origin).sqrMagnitude);
                    ringCount = Mathf.Clamp(Mathf.CeilToInt(Mathf.Sqrt(farthest) / ringStep),
                        1, MaxRings);
                    // The ring count is cut further so the fan's vertices, n per ring plus the
                    // origin, still fit under the cap.
                    ringCount = Mathf.Min(ringCount, (65000 - vertices.Count - 1) / n);
                }

                int first = vertices.Count;
                vertices.Add(toWorld(fan.Origin));
                for (int ring = 1; ring <= ringCount; ring++)
                    for (int i = 0; i < n; i++)
                        vertices.Add(toWorld(ring == ringCount ? points[i]
                            : Vector2.Lerp(fan.Origin, points[i], ring / (float)ringCount)));
                for (int i = 0; i < n; i++)
                {
                    // Wraps to close the fan, so the last point joins the first.
                    int next = (i + 1) % n;
                    // Only the innermost ring joins the origin; each outer band is two triangles
                    // per edge.
                    triangles.Add(first);
                    triangles.Add(first + 1 + i);
                    triangles.Add(first + 1 + next);
                    for (int ring = 1; ring < ringCount; ring++)
                    {
                        int inner = first + 1 + (ring - 1) * n;
                        int outer = inner + n;
                        triangles.Add(inner + i);
                        triangles.Add(outer + i);
                        triangles.Add(outer + next);
                        triangles.Add(inner + i);
                        triangles.Add(outer + next);
                        triangles.Add(inner + next);
                    }
                }
            }
            lightMesh.Clear();
            lightMesh.SetVertices(vertices);
            lightMesh.SetTriangles(triangles, 0);
            lightMesh.RecalculateBounds();
            lightRenderer.sortingOrder = lightOrder;
            darkRenderer.sortingOrder = darkOrder;

            // A floor mesh is static and is left alone here.
            if (floor != null) return;
            Rect b = frame.World.Config.Bounds;
            float left = b.xMin - Margin, right = b.xMax + Margin;
            float bottom = b.yMin - Margin, top = b.yMax + Margin;
            corners[0] = toWorld(new Vector2(left, bottom));
            corners[1] = toWorld(new Vector2(right, bottom));
            corners[2] = toWorld(new Vector2(right, top));
            corners[3] = toWorld(new Vector2(left, top));
            darkMesh.vertices = corners;
            darkMesh.RecalculateBounds();
        }

        public void Hide()
        {
            shown = false;
            root.SetActive(false);
        }
    }
}
