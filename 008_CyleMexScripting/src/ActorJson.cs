using Newtonsoft.Json;

namespace CyleMex.Scripting
{
    /// <summary>
    /// An actor: everything the engine needs to spawn, fire, and render an entity.
    ///
    /// Per-type policy lives in the optional Lua module next to this file.
    /// </summary>
    public sealed class ActorJson : EntityJson
    {
        // combat
        public float? damage;
        /// <summary>
        /// Nullable combat values stay null when the JSON omits them, so an absent field differs
        /// from an authored zero.
        /// </summary>
        public float? energy;
        public float? force;
        public float? forceDecay;
        public float? time;
        public float? speed;
        public int? immunityTime;
        /// <summary>
        /// Plain bools are false when absent; only guardable below starts true.
        /// </summary>
        public bool reflectable;

        /// <summary>
        /// How the actor moves.
        /// </summary>
        public string movement;

        /// <summary>
        /// Which hitbox the owner's size setting scales.
        /// </summary>
        public string ownerSize;

        /// <summary>
        /// Expire the moment the actor leaves the arena bounds.
        /// </summary>
        public bool boundsCheck;

        public bool persistentImmunity;

        public bool singleSidedSelfHit;

        /// <summary>
        /// The hitbox keeps its authored size regardless of its owner's size setting.
        /// </summary>
        public bool absoluteSize;

        public bool solid;

        // rendering
        /// <summary>
        /// The object draws for ghosts too.
        /// </summary>
        public bool ghostVisible;

        /// <summary>
        /// The @ escapes the C# keyword; the JSON field is still named "static".
        /// </summary>
        public bool @static;

        public bool predictContact;

        public bool touchesInvulnerable;

        /// <summary>
        /// A guarding victim can block this object. Default true.
        /// </summary>
        public bool guardable = true;
    }
}
