namespace CyleMex.Model
{
    /// <summary>
    /// The three spawn kinds: a track instance, an untargeted child spawn, and a hook spawn.
    /// </summary>
    public enum SpawnKeyKind : byte
    {
        /// <summary>
        /// Which of the three spawn kinds the key names.
        /// </summary>
        Track,
        Child,
        Hook
    }
}
