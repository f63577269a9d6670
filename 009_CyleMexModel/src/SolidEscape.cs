using System.Collections.Generic;
using UnityEngine;

namespace CyleMex.Model
{
    /// <summary>
    /// Frees a body the pushes left inside solids: it is pushed out of each overlapping shape in turn, in
    /// the shapes' order, within the bounds, until it stands free or the rounds run out.
    /// </summary>
    public sealed class SolidEscape
    {
        public const int MaxRounds = 8;

        /// <summary>True when the body was stuck and a free place was found; escaped is that place.</summary>
        public bool TryEscape(ref HitShape box, List<HitShape> solids, Rect bounds, out Vector2 escaped)
        {
            escaped = box.Center;
            bool moved = false;
            for (int round = 0; round < MaxRounds; round++)
            {
                bool stuck = false;
                for (int i = 0; i < solids.Count; i++)
                {
                    HitShape solid = solids[i];
                    if (!Collision.Intersect(in box, in solid, out Vector2 normal, out float depth)) continue;
                    stuck = moved = true;
                    Vector2 at = box.Center + normal * depth;
                    box.Center = new Vector2(Mathf.Clamp(at.x, bounds.xMin, bounds.xMax), Mathf.Clamp(at.y, bounds.yMin, bounds.yMax));
                }
                if (!stuck)
                {
                    escaped = box.Center;
                    return moved;
                }
            }
            return false;
        }
    }
}
