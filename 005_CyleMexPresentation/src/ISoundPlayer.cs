namespace CyleMex.Presentation
{
    /// <summary>Plays a sound effect by id, with an optional pitch shift
    /// (<paramref name="pitchDelta"/>) and volume multiplier (<paramref name="volumeScale"/>).</summary>
    public interface ISoundPlayer
    {
        /// <summary>
        /// Zero pitch change and a volume scale of 1 play the sound as recorded.
        /// </summary>
        void Play(string soundId, float pitchDelta = 0f, float volumeScale = 1f);
    }
}
