namespace CyleMex.Model
{
    /// <summary>
    /// The damage-feedback line a fighter's battle list shows about one ledger entry (its damage dealt,
    /// friendly fire, or damage taken), mapped from the entry's own tags.
    /// </summary>
    public enum DamageLine
    {
        /// <summary>
        /// Each ledger entry maps to exactly one of these lines.
        /// </summary>
        Dealt,
        Friendly,
        Taken
    }
}
