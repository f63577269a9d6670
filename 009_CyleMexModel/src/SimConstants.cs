namespace CyleMex.Model
{
    /// <summary>
    /// The simulation's timing constants.
    /// </summary>
    public static class SimConstants
    {
        /// <summary>
        /// 1/60 s is about 16.67 ms; TickMs truncates to 16, SecondsPerTick keeps the fraction.
        /// </summary>
        public const int TicksPerSecond = 60;
        public const int TickMs = 16;
        public const float SecondsPerTick = 0.016666668f;
    }
}
