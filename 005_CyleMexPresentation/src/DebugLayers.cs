using System;

namespace CyleMex.Presentation
{
    /// <summary>Debug overlays a view may draw.</summary>
    [Flags]
    public enum DebugLayers
    {
        /// <summary>
        /// Flags combine, so Grid | Info is 10.
        /// </summary>
        None = 0,
        HitBoxes = 1,
        Grid = 2,
        Checks = 4,
        Info = 8,
        Stats = 16,
        Network = 32,
    }
}
