using UnityEngine;

namespace CyleMex.Presentation
{
    /// <summary>The sim/screen conversion a view exposes: where a point of the arena sits on
    /// the window, and which point of the arena a window point is over.</summary>
    public interface IWorldPointer
    {
        /// <summary>
        /// Maps a window point to the arena point under it; SimToScreen is its inverse.
        /// </summary>
        Vector2 ScreenToSim(Vector2 screen);
        Vector2 SimToScreen(Vector2 sim);
    }
}
