/*
 * Bit flags for the debug overlays a view may draw; each distinct layer owns one power of two, so
 * layers combine with bitwise OR.
 */
using System;

namespace CyleMex.Presentation
{
    /// <summary>Debug overlays a view may draw.</summary>
    [Flags]
    public enum DebugLayers
    {
        None = 0,
        HitBoxes = 1,
        Grid = 2,
        Checks = 4,
        Info = 8,
        Stats = 16,
        Network = 32,
        /// <summary>
        /// Aliases reuse an existing bit, so setting an alias sets that layer.
        /// </summary>
        Hitboxes = HitBoxes,
        Shapes = HitBoxes,
        HitboxShapes = Grid,
        CollisionGrid = Grid,
        Broadphase = Grid,
        Sensors = Checks,
        HitChecks = Checks,
        EntityInfo = Info,
        ConnectionInfo = Network,
        Cells = 64,
        MoveData = 128,
        Chat = 256,
        PlayerNames = 512,
    }
}
