namespace CyleMex.Model
{
    /// <summary>
    /// Which hit-box footprint an actor uses for intersection and contact.
    /// </summary>
    public enum ShapeKind
    {
        /// <summary>
        /// Box or circle footprint.
        /// </summary>
        Box,
        Circle,
        /// <summary>A circle swept along the length.</summary>
        Capsule,
        Rect = Box,
        Rectangle = Box
    }
}
