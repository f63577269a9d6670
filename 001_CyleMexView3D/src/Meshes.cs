/*
 * Builds four primitive meshes in code: a cylinder, a dome, a sphere and a box. Each is written as
 * lists of positions, normals and triangle indices, which one shared helper turns into a Mesh. All
 * are about unit size at the origin, so callers size and place them by transform. Where an edge
 * should look sharp, as at cylinder caps and box faces, a corner is written once per surface with
 * that surface's normal, while round surfaces share one normal per point. Only positions, normals
 * and a single submesh are set, with no UVs.
 */
using System.Collections.Generic;
using UnityEngine;

namespace CyleMex.View3D
{
    /// <summary>
    /// Primitive meshes, built in code rather than imported.
    /// </summary>
    public static class Meshes
    {
        /// <summary>
        /// Height 1 and radius 0.5 about the origin.
        /// </summary>
        public static Mesh Cylinder(int sides = 16)
        {
            var vertices = new List<Vector3>();
            var normals = new List<Vector3>();
            var triangles = new List<int>();
            // The loop runs sides+1 times so the last column repeats angle 0 at 2π and closes the
            // wall without wrapping indices; vertex 2i is the bottom and 2i+1 the top of column i.
            for (int i = 0; i <= sides; i++)
            {
                float a = i * Mathf.PI * 2 / sides;
                var direction = new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a));
                vertices.Add(direction * 0.5f + Vector3.down * 0.5f);
                normals.Add(direction);
                vertices.Add(direction * 0.5f + Vector3.up * 0.5f);
                normals.Add(direction);
            }
            for (int i = 0; i < sides; i++)
            {
                int at = i * 2;
                // Two triangles per wall quad: for i=0 the indices are 0,1,3 and 0,3,2, joining
                // column 0 to column 1.
                triangles.AddRange(new[] { at, at + 1, at + 3, at, at + 3, at + 2 });
            }
            // The caps add their own vertices rather than reusing the wall's, so the rim gets a
            // hard edge, with horizontal normals on the side and vertical ones on the caps.
            Cap(vertices, normals, triangles, sides, 0.5f);
            Cap(vertices, normals, triangles, sides, -0.5f);
            return Build("Cylinder", vertices, normals, triangles);
        }

        static void Cap(List<Vector3> vertices, List<Vector3> normals, List<int> triangles, int sides, float y)
        {
            var up = y > 0 ? Vector3.up : Vector3.down;
            // Indices continue from what the list already holds; the centre comes first, then
            // sides+1 rim points, so rim point i is centre+1+i.
            int centre = vertices.Count;
            vertices.Add(new Vector3(0, y, 0));
            normals.Add(up);
            for (int i = 0; i <= sides; i++)
            {
                float a = i * Mathf.PI * 2 / sides;
                vertices.Add(new Vector3(Mathf.Cos(a) * 0.5f, y, Mathf.Sin(a) * 0.5f));
                normals.Add(up);
            }
            for (int i = 0; i < sides; i++)
            {
                int at = centre + 1 + i;
                // The fan order is reversed on the bottom cap so that it faces down while the top
                // faces up.
                if (y > 0) triangles.AddRange(new[] { centre, at + 1, at });
                else triangles.AddRange(new[] { centre, at, at + 1 });
            }
        }

        /// <summary>Unit-radius hemisphere, rings from the pole to the rim.</summary>
        public static Mesh Dome(int segments = 64, int rings = 16)
        {
            var vertices = new List<Vector3>();
            var normals = new List<Vector3>();
            var triangles = new List<int>();
            for (int r = 0; r <= rings; r++)
            {
                // polar runs from 0 at the pole (y=1) to π/2 at the rim (y=0), so the dome's base
                // lies on the origin and is left open.
                float polar = Mathf.PI / 2 * r / rings;
                for (int s = 0; s <= segments; s++)
                {
                    float around = Mathf.PI * 2 * s / segments;
                    var normal = new Vector3(Mathf.Sin(polar) * Mathf.Cos(around), Mathf.Cos(polar), Mathf.Sin(polar) * Mathf.Sin(around));
                    // On a unit sphere a point's position is also its normal.
                    vertices.Add(normal);
                    normals.Add(normal);
                }
            }
            for (int r = 0; r < rings; r++)
                for (int s = 0; s < segments; s++)
                {
                    // Each ring holds segments+1 vertices, so with 64 segments, ring 1 column 0 is
                    // a=65 and the point on the next ring is b=130.
                    int a = r * (segments + 1) + s;
                    int b = a + segments + 1;
                    triangles.AddRange(new[] { a, a + 1, b, a + 1, b + 1, b });
                }
            return Build("Dome", vertices, normals, triangles);
        }

        /// <summary>Unit-diameter ball, for the effects carried about a head.</summary>
        public static Mesh Sphere(int segments = 12, int rings = 8)
        {
            var vertices = new List<Vector3>();
            var normals = new List<Vector3>();
            var triangles = new List<int>();
            for (int r = 0; r <= rings; r++)
            {
                float polar = Mathf.PI * r / rings;
                for (int s = 0; s <= segments; s++)
                {
                    float around = Mathf.PI * 2 * s / segments;
                    var normal = new Vector3(Mathf.Sin(polar) * Mathf.Cos(around), Mathf.Cos(polar), Mathf.Sin(polar) * Mathf.Sin(around));
                    // Positions are halved to give radius 0.5, while normals stay unit length.
                    vertices.Add(normal * 0.5f);
                    normals.Add(normal);
                }
            }
            for (int r = 0; r < rings; r++)
                for (int s = 0; s < segments; s++)
                {
                    int a = r * (segments + 1) + s;
                    int b = a + segments + 1;
                    triangles.AddRange(new[] { a, a + 1, b, a + 1, b + 1, b });
                }
            return Build("Sphere", vertices, normals, triangles);
        }

        /// <summary>Unit cube, flat-shaded per face.</summary>
        public static Mesh Box()
        {
            var vertices = new List<Vector3>();
            var normals = new List<Vector3>();
            var triangles = new List<int>();
            var faces = new[]
            {
                Vector3.right, Vector3.left, Vector3.up, Vector3.down, Vector3.forward, Vector3.back,
            };
            foreach (var normal in faces)
            {
                // For the up and down faces, up would lie along the normal and make the cross
                // product zero, so forward is used instead.
                var along = Mathf.Abs(normal.y) > 0.5f ? Vector3.forward : Vector3.up;
                var across = Vector3.Cross(along, -normal);
                int a = vertices.Count;
                foreach (var (u, v) in new[] { (-1f, -1f), (-1f, 1f), (1f, 1f), (1f, -1f) })
                {
                    // For the right face, across is forward and along is up, so corner (-1,-1)
                    // lands at (0.5,-0.5,-0.5). Four vertices per face, 24 in all, keep each
                    // face's normal unblended.
                    vertices.Add((normal + u * across + v * along) * 0.5f);
                    normals.Add(normal);
                }
                triangles.AddRange(new[] { a, a + 1, a + 2, a, a + 2, a + 3 });
            }
            return Build("Box", vertices, normals, triangles);
        }

        static Mesh Build(string name, List<Vector3> vertices, List<Vector3> normals, List<int> triangles)
        {
            var mesh = new Mesh { name = name };
            mesh.SetVertices(vertices);
            mesh.SetNormals(normals);
            mesh.SetTriangles(triangles, 0);
            mesh.RecalculateBounds();
            return mesh;
        }
    }
}
