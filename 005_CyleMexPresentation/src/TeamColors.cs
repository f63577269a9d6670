using CyleMex.Model;
using UnityEngine;
using M = CyleMex.Model;

namespace CyleMex.Presentation
{
    /// <summary>
    /// The shipped palette: one colour per colour team, everywhere the game paints a team.
    /// </summary>
    public static class TeamColors
    {
        /// <summary>
        /// The label colour: a named base per team, warmed towards yellow and drawn at 0.7 alpha.
        /// P1 is pushed towards red, P0 is plain white, and P5 is pinkened and stays opaque.
        /// </summary>
        public static Color Label(M.Team team)
        {
            // The named bases are only the starting point; every team but P0 is warmed below, so
            // the final label never matches these exactly.
            Color c;
            switch (team)
            {
                case M.Team.P3: c = Cyan; break;
                case M.Team.P6: c = LimeGreen; break;
                case M.Team.P4: c = DarkOrange; break;
                case M.Team.P5: c = Purple; break;
                case M.Team.P1: c = Pink; break;
                case M.Team.P2: c = Color.yellow; break;
                default: c = Color.white; break;
            }
            // A quarter of the way to yellow: white becomes (1, 1, 0.75), cyan becomes (0.25, 1,
            // 0.75).
            c = Color.Lerp(c, Color.yellow, 0.25f);
            // Applied after the warming, so P1's warmed pink moves 65% of the rest of the way to
            // red.
            if (team == M.Team.P1) c = Color.Lerp(c, Color.red, 0.65f);
            // Overrides the warming, so P0's label stays pure white.
            if (team == M.Team.P0) c = Color.white;
            // Returns before the alpha is set, so P5 keeps full opacity while every other team
            // draws at 0.7.
            if (team == M.Team.P5) return Color.Lerp(c, Pink, 0.5f);
            c.a = 0.7f;
            return c;
        }

        /// <summary>
        /// The dot in the scoreboard and the score panel: its own colours, with P0 black and P3 cyan.
        /// </summary>
        public static Color Point(M.Team team)
        {
            // P3 has no case here; its default white is replaced by cyan after the warming.
            Color c;
            switch (team)
            {
                case M.Team.P6: c = Color.green; break;
                case M.Team.P4: c = DarkOrange; break;
                case M.Team.P5: c = Purple; break;
                case M.Team.P1: c = Color.red; break;
                case M.Team.P2: c = Color.yellow; break;
                default: c = Color.white; break;
            }
            c = Color.Lerp(c, Color.yellow, 0.25f);
            // Set after the warming, so P0 and P3 get their colours unwarmed.
            if (team == M.Team.P0) c = Color.black;
            else if (team == M.Team.P3) c = Cyan;
            return c;
        }

        /// <summary>
        /// The chevron: the team's swatch, with P0's dark grey swapped for a silver grey so the arrow
        /// reads on a dark floor.
        /// </summary>
        public static Color Accent(M.Team team) =>
            team == M.Team.P0 ? BlackAccent : Swatch(team);

        /// <summary>The team's blood splat colour.</summary>
        public static Color32 Blood(M.Team team) => BloodColors[(int)team % BloodColors.Length];

        /// <summary>The team's HUD colour.</summary>
        public static Color Swatch(M.Team team)
        {
            // Anything that is not P0 to P5, P6 included, falls through to the green.
            switch (team)
            {
                case M.Team.P0: return new Color(0.16f, 0.16f, 0.16f);
                case M.Team.P1: return new Color(0.67f, 0f, 0f);
                case M.Team.P2: return new Color(1f, 0.95f, 0f);
                case M.Team.P3: return new Color(0f, 0.64f, 0.91f);
                case M.Team.P4: return new Color(0.9f, 0.34f, 0f);
                case M.Team.P5: return new Color(0.64f, 0.29f, 0.64f);
                default: return new Color(0.11f, 0.52f, 0.23f);
            }
        }

        /// <summary>A lobby setting's hex spelling, over a fallback.</summary>
        public static Color Parse(string hex, Color fallback) =>
            !string.IsNullOrEmpty(hex) && ColorUtility.TryParseHtmlString(hex, out var c) ? c : fallback;

        /// <summary>
        /// The label and point palettes draw from these; Swatch and Blood use their own values.
        /// </summary>
        static readonly Color Pink = new Color(1f, 0.753f, 0.796f);
        static readonly Color Cyan = new Color(0f, 1f, 1f);
        static readonly Color LimeGreen = new Color(0.196f, 0.804f, 0.196f);
        static readonly Color DarkOrange = new Color(1f, 0.549f, 0f);
        static readonly Color Purple = new Color(0.502f, 0f, 0.502f);

        /// <summary>The splat colours, indexed by team.</summary>
        static readonly Color32[] BloodColors =
        {
            new Color32(35, 35, 35, 255), new Color32(251, 0, 6, 255), new Color32(255, 242, 0, 255), new Color32(0, 162, 232, 255),
            new Color32(202, 81, 0, 255), new Color32(116, 52, 116, 255), new Color32(16, 143, 22, 255),
        };

        /// <summary>
        /// The chevron's P0: lifted until the arrow reads on a dark floor at a glance.
        /// </summary>
        static readonly Color BlackAccent = new Color(0.72f, 0.745f, 0.784f);
    }
}
