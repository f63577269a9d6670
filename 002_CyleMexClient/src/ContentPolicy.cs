using System;
using System.Collections.Generic;
using GameCommons.CustomContent;

namespace CyleMex.Client
{
    /// <summary>
    /// Choices the player's options hold about other people's content.
    /// </summary>
    public sealed class ContentPolicy
    {
        /// <summary>At most this many types rest; the oldest may try again.</summary>
        public const int MaxCrashBlocked = 64;
        /// <summary>
        /// Kept as a list rather than a set so insertion order decides which entry drops out first
        /// when the cap is passed.
        /// </summary>
        private readonly List<Hash32> crashBlocked = new List<Hash32>();

        /// <summary>Guess what a locally driven player's character does instead of waiting for the next correction.</summary>
        public bool PredictMyActions { get; set; } = true;

        /// <summary>How much of the move a local prediction reads: just walking, or class abilities too.</summary>
        public bool PredictMyAbilities { get; set; } = true;

        /// <summary>Whether local prediction also covers shots.</summary>
        public bool PredictMyShots { get; set; }

        /// <summary>How much local prediction a person chose: nothing, walking, walking plus class abilities, or
        /// everything including shots.</summary>
        public PredictionLevel Prediction
        {
            // Each level needs every flag before it: abilities without actions still reads as Off,
            // so the four levels come from three flags in this fixed order.
            get => !PredictMyActions ? PredictionLevel.Off
                : !PredictMyAbilities ? PredictionLevel.Walking
                : !PredictMyShots ? PredictionLevel.Abilities
                : PredictionLevel.Everything;
            set
            {
                PredictMyActions = value != PredictionLevel.Off;
                // Relies on the enum's declared order putting Abilities and Everything above
                // Walking; reordering PredictionLevel changes which flags this sets.
                PredictMyAbilities = value >= PredictionLevel.Abilities;
                PredictMyShots = value == PredictionLevel.Everything;
            }
        }

        /// <summary>Never run scripts that custom content brings.</summary>
        public bool BlockCustomScripts { get; set; }

        /// <summary>Types kept from running after they crashed, oldest first.</summary>
        public IReadOnlyList<Hash32> CrashBlocked => crashBlocked;

        /// <summary>True when this type crashed before and is kept from running.</summary>
        public bool IsCrashBlocked(Hash32 packageHash)
        {
            // A zero hash never counts as blocked, so content with no hash is judged only by
            // BlockCustomScripts.
            return !packageHash.IsZero && crashBlocked.Contains(packageHash);
        }

        /// <summary>Rests a type that crashed; past <see cref="MaxCrashBlocked"/> entries the oldest drops out.
        /// Returns false when the hash is zero or already listed.</summary>
        public bool BlockCrashed(Hash32 packageHash)
        {
            // Duplicates are refused so the same type cannot take two of the 64 places and push
            // out a different one early.
            if (packageHash.IsZero || crashBlocked.Contains(packageHash))
                return false;
            crashBlocked.Add(packageHash);
            // Only one entry is added per call, so this drops at most one; with 65 entries the
            // first-added goes and 64 remain.
            while (crashBlocked.Count > MaxCrashBlocked)
                crashBlocked.RemoveAt(0);
            return true;
        }

        /// <summary>
        /// Returns false when the hash was not listed; a zero hash can never be listed, so it
        /// always gives false.
        /// </summary>
        public bool UnblockCrashed(Hash32 packageHash) => crashBlocked.Remove(packageHash);

        /// <summary>
        /// Whether custom art is asked about, hidden or shown.
        /// </summary>
        public CustomArtMode CustomArt { get; set; } = CustomArtMode.Ask;

        /// <summary>
        /// Either setting alone stops scripts: the global switch wins even for types never seen
        /// crashing.
        /// </summary>
        public bool AllowsScriptsOf(Hash32 packageHash) => !BlockCustomScripts && !IsCrashBlocked(packageHash);

        /// <summary>
        /// Any mode not named here, including Ask, is written as "ask", which ParseArt reads back
        /// as Ask.
        /// </summary>
        public static string ArtName(CustomArtMode mode) => mode switch
        {
            CustomArtMode.Hide => "hide",
            CustomArtMode.Show => "show",
            _ => "ask",
        };

        /// <summary>
        /// Null, blank or unknown text falls back to Ask, so a damaged setting asks rather than
        /// shows.
        /// </summary>
        public static CustomArtMode ParseArt(string text) => (text ?? "").Trim().ToLowerInvariant() switch
        {
            "show" => CustomArtMode.Show,
            "hide" => CustomArtMode.Hide,
            _ => CustomArtMode.Ask,
        };

        /// <summary>Builds a policy from its persisted pieces: the prediction choice, the modes by name, and crash entries only when they parse as hex hashes.</summary>
        public static ContentPolicy From(bool predictMyActions, bool blockCustomScripts, string customArt, IEnumerable<string> crashBlockedTypes)
        {
            // Only the first prediction flag is persisted; the ability and shot flags keep their
            // defaults (on and off), giving Abilities when actions are on.
            var policy = new ContentPolicy {
                PredictMyActions = predictMyActions,
                BlockCustomScripts = blockCustomScripts,
                CustomArt = ParseArt(customArt),
            };
            if (crashBlockedTypes != null) {
                foreach (var raw in crashBlockedTypes) {
                    // Entries that fail to parse are skipped silently; duplicates and zero hashes
                    // are dropped by BlockCrashed, and past 64 the earliest in the input are lost.
                    if (Hash32.TryParseHex((raw ?? "").Trim(), out var hash))
                        policy.BlockCrashed(hash);
                }
            }
            return policy;
        }

        /// <summary>The rest list as lowercase hex text.</summary>
        public List<string> CrashBlockedHex()
        {
            // Lowercased so the saved list reads the same whatever case ToHex uses; From trims but
            // parses it back either way.
            var result = new List<string>(crashBlocked.Count);
            foreach (Hash32 hash in crashBlocked)
                result.Add(hash.ToHex().ToLowerInvariant());
            return result;
        }
    }
}
