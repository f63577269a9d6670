namespace CyleMex.Model
{
    /// <summary>
    /// How a def already on the target combines with an arriving instance: stack counts and
    /// refreshes expiry, longest keeps the later expiry, replace installs the arrival over the old one.
    /// </summary>
    public enum StatusStacking
    {
        /// <summary>
        /// Stack counts and refreshes expiry.
        /// </summary>
        Stack,
        Longest,
        Replace
    }
}
