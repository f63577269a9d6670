namespace CyleMex.Model
{
    /// <summary>
    /// Which hit-box footprint an actor uses for intersection and contact (DESIGN §3d).
    /// </summary>
    public enum ShapeKind
    {
        /// <summary>
        /// Box or circle footprint.
        /// </summary>
        Box,
        Circle
    }
}
