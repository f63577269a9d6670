using UnityEngine;

namespace CyleMex.Model
{
    /// <summary>
    /// Track motion for the current step: the track and the world-space displacement
    /// it contributed.
    /// </summary>
    public struct TrackMotion
    {
        /// <summary>
        /// Track names the track that contributed the displacement Disp.
        /// </summary>
        public int Track;
        public Vector2 Disp;
    }
}
