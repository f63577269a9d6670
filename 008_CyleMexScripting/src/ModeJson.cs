using System.Globalization;
using Newtonsoft.Json.Linq;
using CyleMex.Model;

namespace CyleMex.Scripting
{
    /// <summary>
    /// A lobby game mode: its picker entry, rules, HUD and settings.
    /// </summary>
    public sealed class ModeJson : BaseJson
    {
        // Lobby chrome: the card and its place in the picker menu.
        public string displayName;
        public string description;
        public int menuOrder;

        public int teams;

        public bool killsScore;
        public bool lives;
        public int roundLives;
        public string lastStanding;
        public bool scoreEndsRound;

        public bool sides;
        public bool shuffleSpawns;

        public string respawn;
        public bool waitAtBase;
        public bool deathRing;

        public string scoreLabel;
        public string[] scoreUnit;

        public string help;
        public string victoryText;
        public string defeatText;

        // The HUD is data too.
        public ClassHudJson hud;
        public ModeScreenJson[] screens;
        /// <summary>
        /// The @ escapes the keyword; the JSON field is "lock".
        /// </summary>
        public JObject @lock;

        public ModeSettingJson[] settings;

        /// <summary>
        /// mounts and bots default to true; the other bools here default to false.
        /// </summary>
        public bool mounts = true;
        public bool bots = true;
        /// <summary>Mobility mounts as the mount key does (<see cref="PayloadRule.InteractOnMobility"/>).</summary>
        public bool interactOnMobility;

        // Scoring.
        public int score = 1;
        public int scoreStep = 1;
    }

    /// <summary>
    /// One HUD screen a mode draws only while its open gate holds.
    /// </summary>
    public sealed class ModeScreenJson
    {
        public string id;
        public string openWhen;
        public string title;
        public string key;
        public string anchor;
        public float x, y;
        public float width = 800f, height = 520f;
        public float[] color;
        public HudWidgetJson[] widgets;
    }

    /// <summary>
    /// One tunable mode setting and how its value is shown.
    /// </summary>
    public sealed class ModeSettingJson
    {
        public string id, label, format, unit = "";
        /// <summary>
        /// Absent bounds are 1 to 100 in steps of 1; factor defaults to 1.
        /// </summary>
        public int min = 1, max = 100, step = 1;
        public string[] set, scale;
        public double factor = 1;
        public string tooltip;

        /// <summary>
        /// The value as shown: tenths, a m:ss clock, or the plain number with its unit.
        /// </summary>
        public string Shown(int value)
        {
            switch (format)
            {
                case "tenths":
                    // E.g. 125 gives "12.5" plus unit; InvariantCulture keeps the dot separator on
                    // every locale.
                    return (value / 10f).ToString("0.0", CultureInfo.InvariantCulture) + unit;
                case "clock":
                    // E.g. 125 gives "2:05"; no unit is appended.
                    return (value / 60) + ":" + (value % 60).ToString("00");
                default:
                    // E.g. 7 with unit " s" gives "7 s"; the default unit is empty, so nothing
                    // trails.
                    return value.ToString(CultureInfo.InvariantCulture) + unit;
            }
        }
    }
}
