using System.Collections.Generic;
using CyleMex.Model;
using UnityEngine;

namespace CyleMex.View3D
{
    /// <summary>
    /// The ground as a heightfield: a rectangular grid of cells with one
    /// height at each corner -- vertex (x, y) sits at origin + (x*cell,
    /// y*cell), with x and y following the arena's coordinates. Heights
    /// come row by row, the first row at the smallest y.
    /// </summary>
    public sealed class Terrain
    {
        public readonly Vector2 Origin;
        public readonly float Cell;
        public readonly int Columns, Rows;
        readonly float[] heights;
        public readonly float Highest, Lowest;

        const float Fill = 0.3f, Sun = 1;              // fill light and sun strength
        const float LightElevation = 35;

        public Terrain(Vector2 origin, float cell, int columns, int rows, float[] heights)
        {
            Origin = origin; Cell = cell; Columns = columns; Rows = rows;
            this.heights = heights;
            // The constructor takes the array without copying and does not check it; an empty
            // array leaves Highest below Lowest.
            Highest = float.MinValue; Lowest = float.MaxValue;
            foreach (var h in heights) { Highest = Mathf.Max(Highest, h); Lowest = Mathf.Min(Lowest, h); }
        }

        /// <summary>From an arena file's terrain object, or null for a shape
        /// that isn't a rectangular grid of at least two by two finite
        /// heights with a positive cell size.</summary>
        public static Terrain From(float[] origin, float cell, float[][] rows)
        {
            // Written as !(cell > 0) so a NaN cell is rejected as well.
            if (rows == null || rows.Length < 2 || !(cell > 0) || float.IsInfinity(cell)) return null;
            int columns = rows[0]?.Length ?? 0;
            if (columns < 2) return null;
            var flat = new float[columns * rows.Length];
            for (int y = 0; y < rows.Length; y++)
            {
                if (rows[y] == null || rows[y].Length != columns) return null;
                for (int x = 0; x < columns; x++)
                {
                    float h = rows[y][x];
                    if (float.IsNaN(h) || float.IsInfinity(h)) return null;
                    flat[y * columns + x] = h;
                }
            }
            // A missing or malformed origin falls back to (0, 0) and does not reject the terrain.
            return new Terrain(origin is { Length: 2 } ? new Vector2(origin[0], origin[1]) : Vector2.zero, cell, columns, rows.Length, flat);
        }

        float At(int x, int y) => heights[y * Columns + x];

        /// <summary>The surface at a simulation position -- each cell
        /// splits along its diagonal into two triangles, each a plane
        /// through its three corners.</summary>
        public float Height(Vector2 sim)
        {
            // Positions outside the grid are clamped to the edge, so the border heights extend
            // outward without limit.
            float fx = Mathf.Clamp((sim.x - Origin.x) / Cell, 0, Columns - 1);
            float fy = Mathf.Clamp((sim.y - Origin.y) / Cell, 0, Rows - 1);
            // The cell index is capped at one before the last, so a point on the far edge uses the
            // last cell with u or v equal to 1.
            int x = Mathf.Min((int)fx, Columns - 2), y = Mathf.Min((int)fy, Rows - 2);
            float u = fx - x, v = fy - y;
            float bl = At(x, y), br = At(x + 1, y), tl = At(x, y + 1), tr = At(x + 1, y + 1);
            // Each cell splits along the bl-tr diagonal; this must match the triangle order in
            // Mesh so the surface and the drawn ground agree.
            return u >= v
                ? bl + u * (br - bl) + v * (tr - br)
                : bl + v * (tl - bl) + u * (tr - tl);
        }

        /// <summary>The surface normal under a simulation position.</summary>
        public Vector3 Normal(Vector2 sim)
        {
            // Central differences one cell apart; near an edge the clamp in Height flattens the
            // slope.
            float dzdx = (Height(sim + new Vector2(Cell, 0)) - Height(sim - new Vector2(Cell, 0))) / (2 * Cell);
            float dzdz = (Height(sim + new Vector2(0, Cell)) - Height(sim - new Vector2(0, Cell))) / (2 * Cell);
            // The sim's y runs along -z, so the slope along z keeps its sign and the one along x
            // is negated.
            return new Vector3(-dzdx, 1, dzdz).normalized;
        }

        /// <summary>How steep the ground is under a position: the normal's
        /// horizontal length over its vertical one.</summary>
        public float Steepness(Vector2 sim)
        {
            var n = Normal(sim);
            // n.y is floored at 0.05 so a near-vertical normal cannot divide by zero; the result
            // is capped at about 20.
            return Mathf.Sqrt(n.x * n.x + n.z * n.z) / Mathf.Max(0.05f, n.y);
        }

        /// <summary>The lowest surface under a hit shape, not just under
        /// its center. For a circle, eight rim samples plus the center;
        /// otherwise the box's corners and edge midpoints.</summary>
        public float Footing(HitShape shape, Vector2 at)
        {
            float low = Height(at);
            if (shape.Kind == ShapeKind.Circle)
            {
                for (int i = 0; i < 8; i++)
                {
                    float a = i * Mathf.PI / 4;
                    low = Mathf.Min(low, Height(at + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * shape.Radius));
                }
                return low;
            }
            var right = shape.AxisX * shape.HalfWidth;
            var up = shape.AxisY * shape.HalfLength;
            for (int i = -1; i <= 1; i++) for (int j = -1; j <= 1; j++)
                if (i != 0 || j != 0) low = Mathf.Min(low, Height(at + right * i + up * j));
            return low;
        }

        /// <summary>How the mesh's vertex color darkens a surface: a fill
        /// light plus the sun's strength times its angle to the normal,
        /// relative to a level surface --
        /// (fill + sun * max(0, n.toSun)) / (fill + sun * max(0, toSun.y)).</summary>
        public static float Shade(Vector3 normal, Vector3 toSun)
        {
            // A level surface gives 1; a surface facing the sun fully can go above 1.
            return (Fill + Sun * Mathf.Max(0, Vector3.Dot(normal, toSun)))
                 / (Fill + Sun * Mathf.Max(0, toSun.y));
        }

        /// <summary>The direction the floor mesh reads the sun from: its
        /// horizontal bearing at a fixed elevation of 35 degrees; straight
        /// up when the sun has no bearing.</summary>
        public static Vector3 FloorLight(Vector3 toSun)
        {
            var bearing = new Vector3(toSun.x, 0, toSun.z);
            if (bearing.sqrMagnitude < 1e-6f) return Vector3.up;    // the sun straight up
            float cap = LightElevation * Mathf.Deg2Rad;
            return bearing.normalized * Mathf.Cos(cap) + Vector3.up * Mathf.Sin(cap);
        }

        /// <summary>The floor as a mesh between two corners: vertices on the
        /// cell lines between them, plus a ring <paramref name="margin"/>
        /// outside them when one is given. UVs come from <paramref name="uv"/>,
        /// and with them every vertex carries half its shade as its color.</summary>
        public Mesh Mesh(Vector2 from, Vector2 to, System.Func<Vector2, Vector2> uv, Vector3 toSun, float margin = 0, float lift = 0)
        {
            var xs = Axis(from.x, to.x, Origin.x, margin);
            var ys = Axis(from.y, to.y, Origin.y, margin);
            int w = xs.Count, h = ys.Count;
            var vertices = new Vector3[w * h];
            var uvs = uv != null ? new Vector2[w * h] : null;
            var shades = uv != null ? new Color[w * h] : null;
            var light = FloorLight(toSun);
            for (int y = 0; y < h; y++) for (int x = 0; x < w; x++)
            {
                var s = new Vector2(xs[x], ys[y]);
                int i = y * w + x;
                // This must apply the same mapping as Space3D.ToWorld, so meshes line up with
                // placed objects; lift is in world units, not pixels.
                vertices[i] = new Vector3(s.x * Space3D.UnitsPerPixel, Height(s) * Space3D.UnitsPerPixel + lift, -s.y * Space3D.UnitsPerPixel);
                if (uvs != null)
                {
                    uvs[i] = uv(s);
                    // Half the shade, so a level surface gets a vertex color of 0.5; the shader is
                    // assumed to double it.
                    var g = Shade(Normal(s), light) * 0.5f;
                    shades[i] = new Color(g, g, g, 1);
                }
            }
            var triangles = new int[(w - 1) * (h - 1) * 6];
            int e = 0;
            for (int y = 0; y < h - 1; y++) for (int x = 0; x < w - 1; x++)
            {
                int bl = y * w + x, br = bl + 1, tl = bl + w, tr = tl + 1;
                triangles[e++] = bl; triangles[e++] = br; triangles[e++] = tr;
                triangles[e++] = bl; triangles[e++] = tr; triangles[e++] = tl;
            }
            var mesh = new Mesh { name = "Terrain" };
            // More than 65000 vertices would overflow 16-bit indices.
            if (vertices.Length > 65000) mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            mesh.vertices = vertices;
            if (uvs != null) { mesh.uv = uvs; mesh.colors = shades; }
            mesh.triangles = triangles;
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>The lines along one axis: the run's ends, the cell lines
        /// between them, plus the margin's ring on either side.</summary>
        List<float> Axis(float from, float to, float origin, float margin)
        {
            var lines = new List<float>();
            if (margin > 0) lines.Add(from - margin);
            lines.Add(from);
            // The first cell line strictly above from; when from lies on a line, the next one is
            // taken.
            float line = origin + Mathf.Floor((from - origin) / Cell + 1) * Cell;        // the next cell line up
            while (line < to - 0.5f)
            {
                // Lines within half a unit of either end are skipped, so no slivers form next to
                // the run's edges.
                if (line > from + 0.5f) lines.Add(line);
                line += Cell;
            }
            lines.Add(to);
            if (margin > 0) lines.Add(to + margin);
            return lines;
        }
    }
}
