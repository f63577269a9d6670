namespace CyleMex.Model
{
    /// <summary>
    /// The contract a content-backed actor behaviour implements. Every hook takes the actor
    /// explicitly.
    /// </summary>
    public interface IActorBehaviour
    {
        /// <summary>Called once, after the actor is registered, with the spawn-time arguments.</summary>
        void OnSpawn(Actor a, object args);

        /// <summary>
        /// Runs before OnTick each tick, taking the actor explicitly like every hook.
        /// </summary>
        void OnPreTick(Actor a);

        void OnTick(Actor a);

        /// <summary>Asked before announcing a contact.</summary>
        bool AllowHit(Actor a, Entity other, Contact contact);

        /// <summary>The contact carries no damage and is not a hit.</summary>
        void OnTouch(Actor a, Entity other, Contact contact);

        /// <summary>
        /// Overlap, touch and hit are distinct reports for a contact; OnHit follows only when
        /// AllowHit permits announcing it.
        /// </summary>
        void OnOverlap(Actor a, Entity other, Contact contact);

        void OnHit(Actor a, Entity other, Contact contact);

        /// <summary>The actor reached the bounds on either axis.</summary>
        void OnBounds(Actor a, bool hitX, bool hitY);

        /// <summary>
        /// Last hook for the actor; no further hooks follow in this contract.
        /// </summary>
        void OnDeath(Actor a);
    }
}
