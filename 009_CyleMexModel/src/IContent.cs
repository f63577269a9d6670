namespace CyleMex.Model
{
    /// <summary>
    /// The read surface behaviours and drivers reach through ctx.Content. Content definitions
    /// only — never mutable save or settings state.
    /// </summary>
    public interface IContent
    {
        /// <summary>
        /// Lookups by content id; the contract does not say what a missing id returns.
        /// </summary>
        FighterDef GetFighter(string id);

        ActorDef GetActor(string id);

        StatusDef GetStatus(string id);
    }
}
