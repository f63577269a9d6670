/*
 * Declares the hooks a fighter behaviour implements: init, per-tick stages, interrupts, contact
 * callbacks, death and respawn, and a HUD state read, each handed the fighter explicitly.
 */
namespace CyleMex.Model
{
    /// <summary>
    /// The fighter behaviour contract. Every hook takes the fighter explicitly.
    /// </summary>
    public interface IFighterBehaviour
    {
        void OnInit(Fighter f);

        void OnPreTick(Fighter f);

        void OnAct(Fighter f);

        void OnPostTick(Fighter f);

        void OnInterrupt(Fighter f);

        void OnHardInterrupt(Fighter f);

        bool AllowHit(Fighter f, Entity other, Contact contact);

        void OnTouch(Fighter f, Entity other, Contact contact);

        void OnOverlap(Fighter f, Entity other, Contact contact);

        void OnHit(Fighter f, Entity other, Contact contact);

        void OnDeath(Fighter f);

        void OnRespawn(Fighter f);

        /// <summary>
        /// Returns plain object, so whatever reads it must know the concrete type each behaviour
        /// hands back.
        /// </summary>
        object GetHudState(Fighter f);
    }
}
