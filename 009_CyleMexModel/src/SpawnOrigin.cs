namespace CyleMex.Model
{
    /// <summary>
    /// A mutable spawn-time builder for the spawn key, filled where the spawn starts.
    /// </summary>
    public struct SpawnOrigin
    {
        /// <summary>
        /// Fields stay unset until the spawn site fills them; Parent may be null.
        /// </summary>
        public Actor Parent;
        public string TrackName;
        public uint TrackStartSeq;
        public uint TrackStartOrdinal;
        public int TrackStep;
        public int TrackSpawns;
    }
}
