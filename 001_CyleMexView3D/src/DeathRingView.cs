/*
 * Draws the death ring from the world's ring state as two renderers under one root: a dome mesh
 * scaled to the radius, and a floor mesh rebuilt on every Draw. The floor mesh has an edge band in
 * submesh 0 and an outer veil in submesh 1. Both renderers share one material, and colours differ
 * only through a MaterialPropertyBlock set per submesh. The root starts inactive and follows
 * ring.Active on each Draw. Dispose frees the two meshes.
 */
using UnityEngine;
using CyleMex.Model;

namespace CyleMex.View3D
{
    /// <summary>
    /// The death ring as a dome over the board.
    ///
    /// Drawn as three pieces: a see-through dome, a band where the arena ends, and a veil over the world
    /// beyond it.
    /// </summary>
    internal sealed class DeathRingView
    {
        /// <summary>
        /// Steps around each annulus, giving 192 vertices per annulus.
        /// </summary>
        const int Segments = 96;

        // Below every ordinary object.
        const float RingLayer = 0.7f;

        // Width of the band at the rim, in game pixels.
        const float EdgeWidthPx = 6f;

        // Height of the dome as a share of the radius.
        const float HeightShare = 0.6f;

        // Tall rings keep the hard rim but the dome stops growing past this height.
        const float MaxHeightPx = 240f;

        readonly GameObject root;
        readonly Transform dome;
        readonly MeshRenderer domeRenderer;
        readonly MeshRenderer floorRenderer;
        readonly Mesh domeMesh;
        readonly Mesh floorMesh;

        /// <summary>
        /// Reused for every Paint call, which sets both properties before each apply.
        /// </summary>
        readonly MaterialPropertyBlock block = new MaterialPropertyBlock();
        /// <summary>
        /// Scratch lists shared by both Annulus calls and cleared on each Draw.
        /// </summary>
        readonly System.Collections.Generic.List<Vector3> vertices = new System.Collections.Generic.List<Vector3>();
        readonly System.Collections.Generic.List<Vector3> normals = new System.Collections.Generic.List<Vector3>();
        readonly System.Collections.Generic.List<int> edge = new System.Collections.Generic.List<int>();
        readonly System.Collections.Generic.List<int> veil = new System.Collections.Generic.List<int>();

        static readonly int ColorId = Shader.PropertyToID("_Color");
        static readonly int SolidId = Shader.PropertyToID("_Solid");

        public DeathRingView(Transform parent, Material seeThrough)
        {
            root = new GameObject("Death ring");
            root.transform.SetParent(parent, false);

            dome = new GameObject("Dome").transform;
            dome.SetParent(root.transform, false);
            // A unit dome that Draw stretches with localScale.
            domeMesh = Meshes.Dome(64, 16);
            dome.gameObject.AddComponent<MeshFilter>().sharedMesh = domeMesh;
            domeRenderer = dome.gameObject.AddComponent<MeshRenderer>();
            domeRenderer.sharedMaterial = seeThrough;

            var floor = new GameObject("Edge and veil");
            floor.transform.SetParent(root.transform, false);
            // Marked dynamic because Draw replaces its vertices and triangles every call.
            floorMesh = new Mesh { name = "Death ring floor", subMeshCount = 2 };
            floorMesh.MarkDynamic();
            floor.AddComponent<MeshFilter>().sharedMesh = floorMesh;
            floorRenderer = floor.AddComponent<MeshRenderer>();
            // One material slot per submesh, so each can get its own property block.
            floorRenderer.sharedMaterials = new[] { seeThrough, seeThrough };

            foreach (var r in new[] { domeRenderer, floorRenderer })
            {
                r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                r.receiveShadows = false;
                r.sortingOrder = Space3D.FlatOrder(RingLayer, 0);
            }
            // Hidden until a Draw finds the ring active.
            root.SetActive(false);
        }

        public bool Drawn => root.activeSelf;

        public void Draw(World world)
        {
            DeathRing ring = world.Ring;
            // Activation is only touched when it differs from the ring state.
            if (root.activeSelf != ring.Active) root.SetActive(ring.Active);
            if (!ring.Active) return;

            // A negative radius is treated as 0.
            float radius = Mathf.Max(ring.Radius, 0f);
            root.transform.position = Space3D.ToWorld(ring.Center, 0f);
            // For example, radius 300 gives height 180, while radius 500 gives 300, which is
            // capped to 240.
            float height = Mathf.Min(radius * HeightShare, MaxHeightPx);
            // Height is kept at 0.01 or more so the scale never flattens to zero when the radius
            // is 0. Radius 500 gives (5, 2.4, 5).
            dome.localScale = new Vector3(radius, Mathf.Max(height, 0.01f), radius) * 0.01f;
            Paint(domeRenderer, 0, DomeColor, 0f);

            vertices.Clear();
            normals.Clear();
            edge.Clear();
            veil.Clear();

            // The veil has to reach well past the world bounds.
            float outer = radius + EdgeWidthPx + world.Config.Bounds.size.magnitude + 10000f;
            // The edge band sits 1 px up, covering radius to radius + 6. The veil starts there,
            // sits 0.6 px up, and extends past the world size.
            Annulus(radius, radius + EdgeWidthPx, 1f, edge);
            Annulus(radius + EdgeWidthPx, outer, HeightShare, veil);

            // SetTriangles for submesh 1 needs subMeshCount to be at least 2, so it is set again
            // before the triangles are added.
            floorMesh.Clear();
            floorMesh.subMeshCount = 2;
            floorMesh.SetVertices(vertices);
            floorMesh.SetNormals(normals);
            floorMesh.SetTriangles(edge, 0);
            floorMesh.SetTriangles(veil, 1);
            floorMesh.RecalculateBounds();

            Paint(floorRenderer, 0, EdgeColor, 1f);
            Paint(floorRenderer, 1, VeilColor, 1f);
        }

        void Annulus(float inner, float outer, float liftPx, System.Collections.Generic.List<int> triangles)
        {
            // Indices are offset by the vertices already in the shared list. The edge uses 0–191
            // and the veil 192–383.
            int first = vertices.Count;
            float lift = liftPx * 0.01f;
            for (int i = 0; i < Segments; i++)
            {
                float a = i * Mathf.PI * 2f / Segments;
                var u = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
                // Vertex 2i is on the inner circle and 2i+1 on the outer. The value is divided by
                // 100 to turn game pixels into world units.
                vertices.Add(u * (inner * 0.01f) + Vector3.up * lift);
                vertices.Add(u * (outer * 0.01f) + Vector3.up * lift);
                normals.Add(Vector3.up);
                normals.Add(Vector3.up);
            }
            for (int i = 0; i < Segments; i++)
            {
                int a = first + i * 2;
                // The modulo joins the last segment back to the first. For i = 95, b wraps to the
                // first pair.
                int b = first + ((i + 1) % Segments) * 2;
                // Two triangles form each quad between neighbouring inner and outer vertex pairs.
                triangles.Add(a); triangles.Add(b); triangles.Add(a + 1);
                triangles.Add(a + 1); triangles.Add(b); triangles.Add(b + 1);
            }
        }

        void Paint(MeshRenderer renderer, int submesh, Color color, float solid)
        {
            block.SetColor(ColorId, color);
            block.SetFloat(SolidId, solid);
            // The block is applied per submesh, so edge and veil keep separate colours on the
            // shared material.
            renderer.SetPropertyBlock(block, submesh);
        }

        public void Dispose()
        {
            // Only the meshes are destroyed. The GameObjects under the root are left in place.
            Object.Destroy(domeMesh);
            Object.Destroy(floorMesh);
        }

        static readonly Color DomeColor = new Color(1f, 0.32f, 0.16f, 0.28f);
        static readonly Color EdgeColor = new Color(1f, 0.30f, 0.15f, 0.85f);
        static readonly Color VeilColor = new Color(0.75f, 0.05f, 0.05f, 0.22f);
    }
}
