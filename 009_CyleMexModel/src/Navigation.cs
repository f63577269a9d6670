/*
 * Builds walkable cell grids over the arena so bodies can find paths. WorldNavigation caches one
 * NavGrid per body radius, rounded up to a whole number, and throws every grid away whenever a
 * hash over the blocking level objects' ids and centres changes. Each NavGrid marks a cell blocked
 * when a circle of that radius at the cell's centre overlaps a blocking object. It then answers
 * point and straight-line queries, and finds paths with A* over eight-neighbour moves. The cell
 * path is thinned to a few waypoints with line checks.
 */
using System.Collections.Generic;
using UnityEngine;

namespace CyleMex.Model
{
    /// <summary>Walkable grids over the world's solid level objects, one per body radius.</summary>
    public sealed class WorldNavigation
    {
        private readonly World world;
        private readonly Dictionary<int, NavGrid> grids = new Dictionary<int, NavGrid>();
        /// <summary>
        /// The blocker hash the cached grids were built for. Any other value empties the cache.
        /// </summary>
        private int signature;

        public WorldNavigation(World world) => this.world = world;

        /// <summary>The grid a body of radius r walks; all open when nothing in the arena blocks.</summary>
        public NavGrid Grid(float radius)
        {
            // Recomputed on every request, so a moved, added or removed solid leads to a rebuild
            // the next time a grid is asked for. Each request therefore costs one pass over the
            // level objects.
            int now = Signature();
            if (now != signature) { grids.Clear(); signature = now; }
            // Radii share a grid by rounding up: 10.2 and 11 both use key 11. The grid is built
            // with that larger radius, so it errs toward calling cells blocked.
            int key = Mathf.CeilToInt(radius);
            if (!grids.TryGetValue(key, out var grid)) grids[key] = grid = new NavGrid(world, key);
            return grid;
        }

        // Changes whenever a solid comes, goes or moves.
        private int Signature()
        {
            // Unchecked so the repeated multiply-by-31 wraps on overflow instead of throwing. Only
            // blocking objects feed the hash, in level-object order.
            unchecked
            {
                int h = 0;
                foreach (var a in world.LevelObjects)
                    if (SightLines.Blocks(a))
                        h = (h * 31 + a.Id) * 31 + a.HitBox.Center.GetHashCode() + 1;
                return h;
            }
        }
    }

    /// <summary>The arena in cells, each open or blocked for one body radius.</summary>
    public sealed class NavGrid
    {
        /// <summary>
        /// Cells are 32 world units square.
        /// </summary>
        public const float CellSize = 32f;

        private readonly Rect bounds;
        private readonly int width, height;
        private readonly bool[] blocked;

        internal NavGrid(World world, float radius)
        {
            bounds = world.Config.Bounds;
            // Cell counts round up so partial cells at the far edges are included: a 1000-wide
            // arena gives ceil(31.25) = 32 columns. Max(1) keeps at least one cell when the bounds
            // are zero-sized.
            width = Mathf.Max(1, Mathf.CeilToInt(bounds.width / CellSize));
            height = Mathf.Max(1, Mathf.CeilToInt(bounds.height / CellSize));
            blocked = new bool[width * height];
            var probe = new HitShape { Kind = ShapeKind.Circle, HalfWidth = radius, HalfLength = radius };
            // The work is blockers times cells, since every blocker tests the whole grid. Cells
            // that an earlier blocker already closed are skipped.
            foreach (var a in world.LevelObjects)
            {
                if (!SightLines.Blocks(a)) continue;
                for (int y = 0; y < height; y++)
                    for (int x = 0; x < width; x++)
                    {
                        if (blocked[y * width + x]) continue;
                        probe.Center = CenterOf(x, y);
                        // A cell is blocked only if a body standing at its centre would touch the
                        // solid. A cell that a solid covers partly, away from that centre, can
                        // stay open.
                        blocked[y * width + x] = Collision.Overlaps(ref probe, ref a.HitBox);
                    }
            }
        }

        private Vector2 CenterOf(int x, int y) =>
            new Vector2(bounds.xMin + (x + 0.5f) * CellSize, bounds.yMin + (y + 0.5f) * CellSize);

        /// <summary>
        /// Floor maps a point to the cell containing it. Points left of or below the bounds give
        /// negative indexes, and a point exactly on xMax gives x == width; both count as outside.
        /// </summary>
        private bool CellOf(Vector2 p, out int x, out int y)
        {
            x = Mathf.FloorToInt((p.x - bounds.xMin) / CellSize);
            y = Mathf.FloorToInt((p.y - bounds.yMin) / CellSize);
            return x >= 0 && y >= 0 && x < width && y < height;
        }

        /// <summary>
        /// Indexes outside the grid count as blocked, so the neighbour loops in FindPath need no
        /// bounds check of their own.
        /// </summary>
        private bool Open(int x, int y) => x >= 0 && y >= 0 && x < width && y < height && !blocked[y * width + x];

        /// <summary>
        /// A point outside the arena is never open.
        /// </summary>
        public bool IsOpen(Vector2 p) => CellOf(p, out int x, out int y) && !blocked[y * width + x];

        /// <summary>Whether something stands in the way from a to b.</summary>
        public bool Blocked(Vector2 a, Vector2 b) => !LineOpen(a, b, 1);

        /// <summary>Whether a body walks straight from a to b, sampled every step half-cells.</summary>
        public bool LineOpen(Vector2 a, Vector2 b, int step)
        {
            // Samples are half a cell apart per step: 16 units for step 1 and 32 units for step 2.
            float spacing = CellSize * 0.5f * Mathf.Max(1, step);
            float length = (b - a).magnitude;
            // A 100-unit line at spacing 16 gives n = 7, so 8 points are tested, both ends
            // included. A zero-length line tests the same point twice.
            int n = Mathf.Max(1, Mathf.CeilToInt(length / spacing));
            for (int i = 0; i <= n; i++)
                if (!IsOpen(Vector2.Lerp(a, b, i / (float)n))) return false;
            return true;
        }

        /// <summary>Waypoints from a to b round the blocked cells (A*, then straightened);
        /// false when b cannot be reached.</summary>
        public bool FindPath(Vector2 a, Vector2 b, List<Vector2> into)
        {
            // Cleared first, so the list is empty whenever the method returns false.
            into.Clear();
            // Only the goal has to be open. A start point inside a blocked cell can still search
            // outward, but a start outside the arena fails.
            if (!CellOf(a, out int sx, out int sy) || !CellOf(b, out int gx, out int gy) || !Open(gx, gy)) return false;
            int start = sy * width + sx, goal = gy * width + gx;
            // cost holds the best known path length to each cell and from holds the cell it came
            // from. The sorted set orders entries by estimated total, with ties broken by cell
            // index, so Min is always the next cell to expand.
            var cost = new Dictionary<int, float> { [start] = 0f };
            var from = new Dictionary<int, int>();
            var open = new SortedSet<(float f, int cell)> { (0f, start) };
            while (open.Count > 0)
            {
                var (_, cell) = open.Min;
                open.Remove(open.Min);
                // The search stops when the goal is taken from the set, not when it is first
                // reached. Without a closed set, a cell goes back into the set only if a cheaper
                // cost for it turns up.
                if (cell == goal) break;
                int cx = cell % width, cy = cell / width;
                for (int dy = -1; dy <= 1; dy++)
                    for (int dx = -1; dx <= 1; dx++)
                    {
                        if (dx == 0 && dy == 0 || !Open(cx + dx, cy + dy)) continue;
                        // No cutting a blocked corner.
                        if (dx != 0 && dy != 0 && (!Open(cx + dx, cy) || !Open(cx, cy + dy))) continue;
                        int next = (cy + dy) * width + cx + dx;
                        // Diagonal steps cost about √2 and straight steps cost 1.
                        float g = cost[cell] + (dx != 0 && dy != 0 ? 1.4142f : 1f);
                        if (cost.TryGetValue(next, out float old) && old <= g) continue;
                        // The old entry is rebuilt from the same cost and heuristic so the tuple
                        // matches exactly and can be removed. Otherwise a stale, costlier entry
                        // would stay queued.
                        if (cost.ContainsKey(next)) open.Remove((old + Heuristic(next, gx, gy), next));
                        cost[next] = g;
                        from[next] = cell;
                        open.Add((g + Heuristic(next, gx, gy), next));
                    }
            }
            // The goal never got a cost, so no chain of open cells leads to it.
            if (!cost.ContainsKey(goal)) return false;
            var cells = new List<int>();
            // Walks the predecessors back from the goal and stops before the start, so the start
            // cell is left out and the goal is kept. When start and goal share a cell, the list is
            // empty.
            for (int c = goal; c != start; c = from[c]) cells.Add(c);
            cells.Reverse();
            // Straightened: a waypoint only where the straight line no longer holds.
            Vector2 at = a;
            for (int i = 0; i < cells.Count; i++)
            {
                Vector2 next = i == cells.Count - 1 ? b : CenterOf(cells[i + 1] % width, cells[i + 1] / width);
                if (!LineOpen(at, next, 1))
                {
                    at = CenterOf(cells[i] % width, cells[i] / width);
                    into.Add(at);
                }
            }
            // b is always the final waypoint, even when it lies in the same cell as a.
            into.Add(b);
            return true;
        }

        /// <summary>
        /// Straight-line distance in cell units between the cell and the goal.
        /// </summary>
        private float Heuristic(int cell, int gx, int gy) =>
            Mathf.Sqrt((cell % width - gx) * (cell % width - gx) + (cell / width - gy) * (cell / width - gy));
    }
}
