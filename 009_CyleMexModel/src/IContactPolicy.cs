namespace CyleMex.Model
{
    /// <summary>
    /// The pair-mode law behind a seam, because the pure Model must not reference
    /// the content registry.
    /// </summary>
    public interface IContactPolicy
    {
        /// <summary>
        /// Decides one of the PairMode values for the pair; a Transaction result pairs with
        /// BeginTransaction.
        /// </summary>
        PairMode Classify(Entity a, Entity b);

        /// <summary>
        /// Starts a transaction across the pair; EndTransaction releases it.
        /// </summary>
        bool BeginTransaction(Entity own, Entity proxy);

        /// <summary>
        /// Call only after BeginTransaction returned true for the same pair.
        /// </summary>
        void EndTransaction(Entity own, Entity proxy);
    }
}
