namespace CyleMex.Presentation
{
    /// <summary>What the camera would do this frame, as settled by <see cref="ViewFrame.Prepare"/>.</summary>
    public struct CameraIntent
    {
        /// <summary>
        /// False in the default intent, which Prepare returns when there is neither a target nor a
        /// fallback.
        /// </summary>
        public bool Follows;
        public UnityEngine.Vector2 Target;
        public bool Drunk;
        public bool HoldLead;
        /// <summary>
        /// 1 spins clockwise, -1 counter-clockwise, 0 does not spin.
        /// </summary>
        public int Spin;
        /// <summary>
        /// Null when no aim stick is held.
        /// </summary>
        public UnityEngine.Vector2? Lead;
        public float MinZoom;
        public bool Showcase;
    }
}
