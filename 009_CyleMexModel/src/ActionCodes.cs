namespace CyleMex.Model
{
    /// <summary>
    /// Action codes on the fighter action track; FighterDef.AttackTypes maps each to an ability.
    /// </summary>
    public static class ActionCodes
    {
        /// <summary>
        /// Codes are plain ints rather than an enum, so any value outside this set passes silently;
        /// 0 means no action.
        /// </summary>
        public const int None = 0;
        public const int Primary = 1;
        public const int Secondary = 2;
        public const int AbilityE = 3;
        public const int AbilityR = 4;
        public const int AbilityQ = 5;
        public const int Mobility = 6;
        /// <summary>The ultimate ability's key, distinct from the base three.</summary>
        public const int Ultimate = 7;
        public const int MobilityPrimary = 8;
        public const int MobilitySecondary = 9;
        /// <summary>The mount key.</summary>
        public const int Mount = 10;

        /// <summary>
        /// Both and Freeze sit outside the ability keys; Freeze is set far from the sequential
        /// range.
        /// </summary>
        public const int Both = 11;
        public const int Freeze = 127;
    }
}
