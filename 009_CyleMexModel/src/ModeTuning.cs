/*
 * Holds a room's mode settings as raw integers and turns them into the values play uses: each
 * derived property reads 0 or less as "use the default", and the pause properties also read 16 or
 * more as no pause at all. A custom mode's own eight settings sit in private fields that Setting
 * and SetSetting reach by index. Because this is a struct made only of value fields, assigning it
 * copies all of these settings too, and a setter called on a copy changes only that copy.
 */
namespace CyleMex.Model
{
    /// <summary>
    /// A match's mode settings as the room chose them. 0 always means "the tuning's default";
    /// a pause of 16 or more means off.
    /// </summary>
    public struct ModeTuning
    {
        public const int SettingSlots = 8;
        public const int DefaultRangedPause = 3, DefaultMeleePause = 5, DefaultAttackerPause = 4;
        public const int DefaultFriendlyFirePercent = 50;
        public const int DefaultFogDegrees = 100, DefaultFogLength = 900;

        public int MountSpeedPercent;
        public int MountCastTicks;
        /// <summary>0 allows mounts where the mode does, 1 turns them on, 2 off.</summary>
        public int Mounts;
        public int RingAfterSeconds;
        public int RingCloseSeconds;
        public int RingDamagePerSecond;
        public int RoundWins;
        public int CleanSweep;
        public int ZoomLimitTenths;
        public int Fog;
        public int FogConeDegrees;
        public int FogConeLength;
        public int FriendlyFire;
        public int FriendlyFirePercent;
        public int HitPause;
        public int RangedPauseTicks;
        public int MeleePauseTicks;
        public int AttackerPauseTicks;

        // A custom mode's own settings, by slot.
        private int s0, s1, s2, s3, s4, s5, s6, s7;

        public bool FogOfWar => Fog > 0;
        public int FogDegrees => FogConeDegrees > 0 ? FogConeDegrees : DefaultFogDegrees;
        public int FogLength => FogConeLength > 0 ? FogConeLength : DefaultFogLength;
        public bool FriendlyFireOn => FriendlyFire > 0;
        /// <summary>
        /// Values above 100 are capped and 0 or less falls back to the default: 150 gives 100, 30
        /// gives 30, 0 gives 50.
        /// </summary>
        public int FriendlyFireDamage => FriendlyFirePercent > 0 ? System.Math.Min(100, FriendlyFirePercent) : DefaultFriendlyFirePercent;
        public bool HitPauseOn => HitPause > 0;
        public int RangedPause => Pause(RangedPauseTicks, DefaultRangedPause);
        public int MeleePause => Pause(MeleePauseTicks, DefaultMeleePause);
        public int AttackerPause => Pause(AttackerPauseTicks, DefaultAttackerPause);
        /// <summary>How far the camera may zoom out, as a scale.</summary>
        public float MinZoom => ZoomLimitTenths > 0 ? ZoomLimitTenths / 10f : 0.3f;

        /// <summary>
        /// Three cases: 0 or less uses the default, 16 and up gives 0 ticks, and anything between
        /// passes through. With RangedPauseTicks set to 0, 7 or 20, RangedPause is 3, 7 or 0.
        /// </summary>
        private static int Pause(int ticks, int usual) => ticks <= 0 ? usual : ticks >= 16 ? 0 : ticks;

        /// <summary>
        /// The invariant culture keeps the decimal point fixed whatever the machine's locale, so 15
        /// reads "1.5x". Any value of 0 or less reads "usual".
        /// </summary>
        public static string ZoomText(int tenths) =>
            tenths <= 0 ? "usual" : (tenths / 10f).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + "x";

        /// <summary>
        /// Indexes 0 to 7 match SettingSlots. Any other index reads 0, the same as an unset slot.
        /// </summary>
        public int Setting(int i)
        {
            switch (i)
            {
                case 0: return s0; case 1: return s1; case 2: return s2; case 3: return s3;
                case 4: return s4; case 5: return s5; case 6: return s6; case 7: return s7;
                default: return 0;
            }
        }

        /// <summary>
        /// An index outside 0 to 7 is ignored.
        /// </summary>
        public void SetSetting(int i, int value)
        {
            switch (i)
            {
                case 0: s0 = value; break; case 1: s1 = value; break; case 2: s2 = value; break;
                case 3: s3 = value; break; case 4: s4 = value; break; case 5: s5 = value; break;
                case 6: s6 = value; break; case 7: s7 = value; break;
            }
        }

        /// <summary>
        /// Only the custom slots are zeroed; the named tuning fields keep their values.
        /// </summary>
        public void ClearSettings()
        {
            s0 = s1 = s2 = s3 = s4 = s5 = s6 = s7 = 0;
        }
    }
}
