/*
 * Builds a sample fighter, the Bully, entirely by hand against a CreatorCatalog. Small helpers
 * make blank moves, steps and hits from the catalog's Moves definitions, then overwrite chosen
 * values by key. BullyFromScratch starts from a default CharacterRecipe and clears its moves. It
 * sets art, stats, one meter bar and poses, adds five moves, and calls Normalize last. Every
 * helper takes the same catalog c, so each blank piece comes from its definitions.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CyleMex.Scripting.Creator
{
    /// <summary>
    /// Example fighters for the creator.
    /// <para><c>BullyFromScratch</c> builds the Bully the way a player would build one:
    /// every field typed or set by hand.</para>
    /// </summary>
    public static class CreatorSamples
    {
        /// <summary>The Bully's sprite sheet.</summary>
        public const string BullySheet = "Sprites/Players/BullySpriteSheet(INPROGRESS).png";

        /// <summary>
        /// Size of one sheet frame; BullyFromScratch assigns it to both the frame width and the
        /// frame height.
        /// </summary>
        public const int BullyFrame = 140;

        /// <summary>Row 10 is the stunned pose.</summary>
        public const int BullyStunRow = 10;

        /// <summary>
        /// Starts from MoveRecipe.Blank for the given button, then applies the pairs in order
        /// through the indexer, so a repeated key keeps its last value.
        /// </summary>
        private static MoveRecipe Move(CreatorCatalog c, string name, string icon, string button, params (string, object)[] values)
        {
            var move = MoveRecipe.Blank(c.Moves, button);
            move.Name = name;
            move.Icon = icon;
            foreach (var (key, value) in values) move.Values[key] = value;
            return move;
        }

        private static StepRecipe Step(CreatorCatalog c, string kind, params (string, object)[] values)
        {
            var step = MoveRecipe.NewStep(c.Moves, kind);
            step.Hits.Clear();             // hits are added deliberately, below, or not at all
            foreach (var (key, value) in values) step.Values[key] = value;
            return step;
        }

        /// <summary>One hit: the condition to land it, then what the landing does.</summary>
        private static StepRecipe With(this StepRecipe step, CreatorCatalog c, params (string, string, object)[] hits)
        {
            // Each tuple becomes its own hit carrying a single value, so damage 55 and knockback 4
            // on the Bat are two separate hits on one step.
            foreach (var (kind, key, value) in hits)
            {
                var hit = MoveRecipe.NewHit(c.Moves, kind);
                hit.Values[key] = value;
                step.Hits.Add(hit);
            }
            return step;
        }

        /// <summary>
        /// A hit that needs two values goes through this overload, as with the hookshot's knockback
        /// and its "toward" flag; it returns the step so calls chain.
        /// </summary>
        private static StepRecipe With(this StepRecipe step, CreatorCatalog c, (string, string, object, string, object) hit)
        {
            var (kind, key, value, key2, value2) = hit;
            var item = MoveRecipe.NewHit(c.Moves, kind);
            item.Values[key] = value;
            item.Values[key2] = value2;
            step.Hits.Add(item);
            return step;
        }

        /// <summary>
        /// Resets every listed field to its Default first, so a field not named in pairs holds its
        /// default and not an earlier value; a pair whose key is not listed is still added.
        /// </summary>
        private static void Set(Dictionary<string, object> values, IReadOnlyList<MoveField> fields, params (string, object)[] pairs)
        {
            foreach (var f in fields) values[f.Key] = f.Default;
            foreach (var (key, value) in pairs) values[key] = value;
        }

        /// <summary>The Bully, built from nothing, the way a player would build him.</summary>
        public static CharacterRecipe BullyFromScratch(CreatorCatalog c)
        {
            var moves = c.Moves;
            var r = CharacterRecipe.New(c);            // every stat at its default
            r.Name = "Bully";
            r.Tagline = "Bat-swinging bruiser who gets BIG";
            r.Moves.Clear();                           // blank

            r.Art = "sheet";
            r.SheetFrameWidth = r.SheetFrameHeight = BullyFrame;
            r.SheetStunRow = BullyStunRow;

            // Stats, typed.
            r.Stats["max_health"] = 350;
            r.Stats["run_speed"] = 5;
            r.Stats["size_multiplier"] = 120;
            r.Stats["damage_multiplier"] = 100;

            // The shield's meter, in the pink accent swatch.
            var shield = new BarRecipe { Id = "b1", Name = "Shield", Icon = "shield",
                Color = c.SwatchesFor("accent").FirstOrDefault(s => s.Id == "pink")?.Id ?? "" };
            Set(shield.Values, moves.BarFields,
                ("max", 65d), ("start", "full"), ("regen", 12d), ("delay", 0d), ("empty_stun", 2.1));
            // The bar's Id "b1" is what the Shield move names as its "bar"; renaming one breaks
            // the link.
            r.Bars.Add(shield);

            // Which sheet row each move plays on.
            r.Poses["attack"] = (2, 5);
            // Each pose pairs the row and frame count its move also sets, e.g. guard (4, 4) with
            // the Shield's row 4 and frames 4; changing one without the other puts them out of
            // step.
            r.Poses["guard"]  = (4, 4);
            r.Poses["cast"]   = (9, 5);
            r.Poses["move"]   = (11, 1);
            r.Poses["ultimate"] = (1, 1);

            // Bat: LMB.
            var bat = Move(c, "Bat", "slash", "primary",
                ("trigger", "press"), ("cooldown", 0d), ("windup", 0d), ("recovery", 0.1),
                ("walk", 60d), ("pose", "attack"), ("row", 2d), ("frames", 5d),
                ("combo_window", 0.3));
            // One arc-shaped melee step with two hits: 55 damage and a knockback of 4.
            bat.Steps.Add(Step(c, "melee",
                ("shape", "arc"), ("reach", 40d), ("size", 120d), ("time", 0.15)).With(c,
                ("damage", "amount", 55d), ("knockback", "strength", 4d)));

            // The combo's second swing hits harder (65).
            var swing = new PartRecipe();
            // The combo swing is a PartRecipe and not a move, so Set fills it from VariantFields
            // instead of Move building it.
            Set(swing.Values, moves.VariantFields,
                ("walk", 150d), ("row", 6d), ("frames", 5d));
            swing.Steps.Add(Step(c, "melee",
                ("shape", "arc"), ("reach", 40d), ("size", 120d), ("time", 0.15)).With(c,
                ("damage", "amount", 65d), ("knockback", "strength", 4d)));
            bat.Combo.Add(swing);

            // The finisher charges, then sweeps around.
            bat.Finisher = new PartRecipe();
            // The finisher has its own charge row and frames (3, 4) next to its swing row and
            // frames (5, 4).
            Set(bat.Finisher.Values, moves.FinisherFields,
                ("charge", 1.05), ("charge_walk", 30d), ("walk", 100d),
                ("charge_row", 3d), ("charge_frames", 4d), ("row", 5d), ("frames", 4d));
            // Hits all around at reach 120, with deflect and a 170 lunge; damage is lower than the
            // combo swing (35 against 65), but knockback is 30 against 4.
            bat.Finisher.Steps.Add(Step(c, "melee",
                ("shape", "around"), ("reach", 120d), ("size", 100d), ("time", 0.25),
                ("deflect", true), ("lunge", 170d)).With(c,
                ("damage", "amount", 35d), ("knockback", "strength", 30d)));
            bat.Finisher.Steps.Add(Step(c, "repeat", ("count", 1d), ("gap", 0d))); // swings twice
            r.Moves.Add(bat);

            // Shield: RMB — a held block, drawing on the meter.
            var shield2 = Move(c, "Shield", "shield", "secondary",
                ("trigger", "press"), ("cooldown", 0d), ("windup", 0.08), ("recovery", 0.18),
                ("walk", 75d), ("pose", "guard"),
                ("bar", "b1"), ("bar_cost", 7d), ("bar_drain", 19d), ("row", 4d), ("frames", 4d));
            shield2.Steps.Add(Step(c, "block",
                ("time", 6d), ("front", true), ("hold", true), ("reflect", 0.25)));
            r.Moves.Add(shield2);

            // Baseball: E — charge, throw, catch.
            var ball = Move(c, "Baseball", "star", "e",
                ("trigger", "charge"), ("cooldown", 0d), ("windup", 0d), ("recovery", 0.2),
                ("walk", 60d), ("pose", "cast"), ("charge_max", 0.7), ("charge_power", 210d),
                ("row", 9d), ("frames", 5d));
            // A charged throw whose one projectile carries three hits: 21 damage, a 1 second stun
            // and a knockback of 3.
            ball.Steps.Add(Step(c, "projectile",
                ("look", "ball"), ("count", 1d), ("speed", 15d), ("range", 500d),
                ("size", 100d), ("after", "pickup")).With(c,
                ("damage", "amount", 21d), ("stun", "time", 1d), ("knockback", "strength", 3d)));
            r.Moves.Add(ball);

            // Hookshot: R.
            var hook = Move(c, "Hookshot", "jab", "mobility",
                ("trigger", "press"), ("cooldown", 4d), ("windup", 0d), ("recovery", 0.05),
                ("walk", 0d), ("pose", "move"), ("row", 11d), ("frames", 1d));
            // Uses both overloads: first a single knockback hit with two values (strength 20,
            // toward), then separate stun and slow hits.
            hook.Steps.Add(Step(c, "projectile",
                ("look", "hook"), ("count", 1d), ("speed", 17d), ("range", 300d), ("size", 125d),
                ("on_wall", "pull"), ("wait", true)).With(c,
                ("knockback", "strength", 20d, "toward", true)).With(c,
                ("stun", "time", 0.3), ("slow", "time", 0.8)));
            // The three-part With sets only one value per hit, so the slow's amount is added here;
            // First finds the slow hit added just above.
            hook.Steps[0].Hits.First(h => h.Kind == "slow").Values["amount"] = 35d;
            r.Moves.Add(hook);

            // BIG!: the ultimate, a buff step.
            var rage = Move(c, "BIG!", "berserk", "ultimate",
                ("trigger", "press"), ("windup", 0d), ("recovery", 0d), ("walk", 100d), ("pose", "ultimate"));
            // No cooldown is passed for the ultimate, so it keeps whatever MoveRecipe.Blank gives
            // it.
            rage.Steps.Add(Step(c, "buff",
                ("speed", 30d), ("damage", 200d), ("size", 150d), ("armor", 0d), ("force", 200d),
                ("lifesteal", 50d), ("time", 6.5), ("ult_drain", true), ("radius", 0d)));
            r.Moves.Add(rage);

            // Runs after every stat, bar, pose and move is in place, so it sees the finished
            // recipe.
            r.Normalize(c);
            return r;
        }
    }
}
