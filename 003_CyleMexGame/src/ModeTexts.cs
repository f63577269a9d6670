using System;
using GameCommons.Unity;
using CyleMex.Client;
using CyleMex.Model;
using CyleMex.Net;
using CyleMex.Scripting;
using UnityEngine;

namespace CyleMex.Game
{
    /// <summary>
    /// Human copy for a match's rules. The HUD, the menu’s host card and the results screen
    /// all say the same sentence — defended once, here, instead of inlined in each view.
    ///
    /// An odd-shaped `scoreUnit` from the mode’s own JSON degrades to the default wording,
    /// never throws mid-frame.
    /// </summary>
    public static class ModeTexts
    {
        /// <summary>The match’s objective and target in prose. Falls back to the rule numbers
        /// alone when the mode is unknown to the content database.</summary>
        public static string Summary(Match match, ContentDatabase content, bool upper = false)
        {
            // A null match gives an empty line; Rules is read without a null check.
            if (match == null) return "";
            var rules = match.Rules;
            string s;
            switch (rules.Type)
            {
                case MatchType.TimedRounds:
                    s = rules.ScoresRoundWins
                        ? "Rounds  ·  first to " + UITheme.Plural(rules.ScoreToWin, "round", "rounds")
                        : "Rounds  ·  first to a score of " + rules.ScoreToWin;
                    break;
                case MatchType.TeamElimination:
                    s = "Last team standing  ·  " + UITheme.Plural(rules.Lives, "life", "lives");
                    break;
                case MatchType.FreeForAll:
                    s = "Deathmatch  ·  first to " + UITheme.Plural(rules.ScoreToWin, "kill", "kills");
                    break;
                case MatchType.Custom:
                    // A custom mode without a display name is shown as "Custom mode".
                    s = (rules.Custom?.DisplayName ?? "Custom mode") + "  ·  " + Target(rules, content);
                    break;
                default:
                    s = "Practice";
                    break;
            }
            return upper ? s.ToUpperInvariant() : s;
        }

        static string Target(MatchRules rules, ContentDatabase content)
        {
            var unit = rules.Custom != null ? content?.Modes.GetJson(rules.Custom.Id)?.scoreUnit : null;
            // scoreUnit needs at least two non-blank entries, singular then plural, e.g. ["flag",
            // "flags"]. Anything shorter or blank uses the default wording.
            if (unit != null && unit.Length >= 2 && !String.IsNullOrWhiteSpace(unit[0]) && !String.IsNullOrWhiteSpace(unit[1]))
                return "first to " + UITheme.Plural(rules.ScoreToWin, unit[0], unit[1]);
            // A ScoreToWin of 1 or less reads "one goal".
            return rules.ScoreToWin > 1 ? "first to a score of " + rules.ScoreToWin : "one goal";
        }

        /// <summary>True for a custom MODE the server has stamped exactly solo (Teams==1): the
        /// PvE form that ends on victory or defeat rather than a versus score.</summary>
        public static bool IsCoop(Match match)
            => match != null && match.Rules.Type == MatchType.Custom && match.Rules.Custom?.Teams == 1;

        /// <summary>
        /// Only a Team.A win counts as victory; any other WinTeam reads as defeat.
        /// </summary>
        public static bool CoopWon(Match match) => match.WinTeam == Team.A;

        /// <summary>The mode’s own victory/defeat line (`victoryText` / `defeatText` in its JSON),
        /// trimmed; "Victory" or "Defeat" when the mode declares none.</summary>
        public static string CoopTitle(Match match, ContentDatabase content)
        {
            var json = match.Rules.Custom != null ? content?.Modes.GetJson(match.Rules.Custom.Id) : null;
            bool won = CoopWon(match);
            var chosen = won ? json?.victoryText : json?.defeatText;
            // A whitespace-only line counts as none declared.
            if (!String.IsNullOrWhiteSpace(chosen)) return chosen.Trim();
            return won ? "Victory" : "Defeat";
        }

        /// <summary>The banner line for a finished match: the mode's own words for co-op,
        /// "<team> wins!" for everything else.</summary>
        public static string Result(Match match, ContentDatabase content)
        {
            // The enum name is used as is, e.g. Team.A gives "A wins!".
            if (!IsCoop(match)) return match.WinTeam + " wins!";
            string title = CoopTitle(match, content);
            // CoopTitle returns either a trimmed non-blank line or a fallback word, so title
            // always has a last character.
            char last = title[title.Length - 1];
            // Existing closing punctuation is kept; "Mission complete" becomes "Mission
            // complete!".
            return last == '!' || last == '.' || last == '?' ? title : title + "!";
        }
    }

    /// <summary>
    /// One player's view of the current custom mode, as the HUD and screen panels read it: that
    /// player's OWN channels (client side — invisible to everyone else) over its team's
    /// SHARED ones. A bare team view is the right answer whenever there is no client state yet.
    /// </summary>
    public sealed class ModeUiValues : IHudValues
    {
        ModeUiState own;
        IHudValues team;

        /// <summary>
        /// This rebinds the same instance and returns it, so one object can be reused each frame;
        /// earlier bindings are replaced.
        /// </summary>
        public ModeUiValues Of(ModeUiState player, IHudValues teamValues)
        {
            own = player;
            team = teamValues;
            return this;
        }

        public bool TryGet(string key, out HudValue value)
        {
            // For the same key, the player's own channel shadows the team's.
            if (own != null && own.TryGet(key, out value)) return true;
            if (team != null && team.TryGet(key, out value)) return true;
            value = HudValue.Absent;
            return false;
        }

        public static HudValue ToHud(UiValue v)
        {
            switch (v.Kind)
            {
                case UiValue.Kinds.Bool: return HudValue.Of(v.Bool);
                case UiValue.Kinds.Number: return HudValue.Of(v.Number);
                // Text values are passed on with a limit of 240.
                case UiValue.Kinds.Text: return HudValue.Of(v.Text, 240);
                default: return HudValue.Absent;
            }
        }
    }
}
