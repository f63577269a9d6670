namespace CyleMex.Scripting
{
    /// <summary>
    /// A playable class.
    /// </summary>
    public sealed class ClassJson : EntityJson
    {
        // character constants, promoted to data
        public float? runSpeed;
        /// <summary>
        /// These stay null when absent, distinct from an authored zero.
        /// </summary>
        public float? maxHealth;
        public float? maxEnergy;
        public float? chargeTime;
        public float? damageMultiplier;

        public int stunRow;

        public bool nonCombatant;

        public bool bothButtons;

        public string deathEffect;

        /// <summary>
        /// Lobby class-select panel.
        /// </summary>
        public string description;
        public string tagline;
        public string menuColor;      // "#rrggbb"

        public string testArena;

        /// <summary>
        /// Lobby picker order.
        /// </summary>
        public int menuOrder;

        /// <summary>
        /// Both default to true when the JSON omits them; every other bool here defaults to false.
        /// </summary>
        public bool inheritBaseCollision = true;
        public bool playable = true;
    }
}
