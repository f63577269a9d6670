using System.Collections.Generic;

namespace CyleMex.Presentation
{
    /// <summary>One sight cone's fan of points, from its origin, for a view to draw its own way.</summary>
    public sealed class SightFan
    {
        /// <summary>
        /// Where the points are cast from; the view fans from here to each point.
        /// </summary>
        public UnityEngine.Vector2 Origin;
        /// <summary>
        /// Starts with room for 256 points, so a typical fan can fill without growing the list.
        /// </summary>
        public readonly List<UnityEngine.Vector2> Points = new List<UnityEngine.Vector2>(256);
    }
}
