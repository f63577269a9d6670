using CyleMex.Model;
using CyleMex.Presentation;
using UnityEngine;

namespace CyleMex.View2D
{
    /// <summary>
    /// Everything the presentation needs that does not belong to the model: the local
    /// eyes, the ghost filter, debug, the clock, the asset roots.
    /// </summary>
    public sealed class ViewContext
    {
        /// <summary>the fighter whose eyes answer: the local one, or the watched one while dead</summary>
        public Fighter LocalFighter => Frame.Watched;
        /// <summary>
        /// True while the frame shows the ghost world.
        /// </summary>
        public bool LocalIsGhost => Frame.GhostWorld;
        public AssetService Assets;
        public DebugLayers Debug => Frame.Debug;
        public bool DebugRevealsHidden => Frame.RevealsHidden;
        /// <summary>
        /// All other members read from this, so it must be set before any of them is used.
        /// </summary>
        public ViewFrame Frame;
        /// <summary>ticks gone by since last render</summary>
        public float DeltaTicks => Frame.ClockTicks;
        /// <summary>interpolation between sim publications</summary>
        public RenderInterpolation Interpolation => Frame.Interpolation;
    }
}
