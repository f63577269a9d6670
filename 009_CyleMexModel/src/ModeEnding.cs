namespace CyleMex.Model
{
    /// <summary>
    /// The endings a mode may request. None requests no ending.
    /// </summary>
    public enum ModeEnding
    {
        /// <summary>
        /// None requests no ending.
        /// </summary>
        None,
        Round,
        Match,
        Never = None
    }
}
