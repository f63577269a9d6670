/*
 * Drives the character creator through a full rebuild of the Bully fighter from a sample recipe,
 * saves it with Save & Try It, and then tests each move in practice against a locked dummy before
 * cleaning up. Control passes through the look page (sprite sheet and 3D model), the stats page
 * (stats and one bar), and the moves page (the primary move built field by field, all other moves
 * cloned), with a screenshot after each settles. The creator, its Recipe and the live session are
 * shared state that later steps read after earlier ones set it. At the end the saved character and
 * the copied sheet are removed.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CyleMex.Client;
using CyleMex.Model;
using CyleMex.Scripting.Creator;
using UnityEngine;

namespace CyleMex.Game
{
    public sealed partial class AutoPilot : MonoBehaviour
    {
        /// <summary>
        /// The steps run in order across frames. If practice does not start or either fighter is
        /// missing, the coroutine ends early with yield break, and the cleanup at the bottom does
        /// not run.
        /// </summary>
        private IEnumerator RebuildEverythingInTheCreatorCoroutine(GameRoot root)
        {
            var lobby = root.MasterRoom;
            var view = root.MasterRoomView;
            var creator = lobby.Creator;
            var catalog = creator.Catalog;
            // The sample supplies every value typed in below, looked up by the same keys that the
            // catalog and the creator's field lists use.
            var bully = CreatorSamples.BullyFromScratch(catalog);

            creator.StartNew();
            creator.SetName("Rebuilt Bully");
            creator.ShowPage("look");
            creator.SetArtMode("sheet");
            // The sheet is copied into the creator's art folder, overwriting any earlier copy, so
            // Import reads it from there and the cleanup can delete it.
            var picked = Path.Combine(creator.ArtFolder, "rebuilt bully sheet.png");
            File.Copy(Path.Combine(Application.streamingAssetsPath, "Sprites/Players/BullySpriteSheet(INPROGRESS).png"), picked, true);
            Expect(creator.Import(picked), $"the Bully's sheet was not taken in: {creator.ArtNotice}");
            creator.SetSheetFrame(140, 140);
            creator.SetSheetStunRow(10);
            foreach (var pose in bully.Poses)
                creator.SetPose(pose.Key, pose.Value.Item1, pose.Value.Item2);
            // With 140 by 140 frames, the sheet must come out as exactly 5 columns by 11 rows.
            Expect(creator.Recipe.SheetColumns == 5 && creator.Recipe.SheetRows == 11, $"the sheet's layout is {creator.Recipe.SheetColumns} x {creator.Recipe.SheetRows}, not 5 x 11");

            creator.SetModelMode("file");
            // A null PosesJson counts as failure even when ImportModel returns true, because the
            // poses must come with the model.
            Expect(creator.ImportModel(Path.Combine(Application.streamingAssetsPath, "View3D", "Fighters", "bully.json")) && creator.Recipe.PosesJson != null, $"the Bully's model and poses were not taken in: {creator.ModelNotice}");
            yield return Frames(20);
            yield return Shot("cc_30_rebuilt_look");

            creator.ShowPage("stats");
            foreach (var knob in catalog.Stats) creator.SetStat(knob, bully.Stats[knob.Key]);
            var bar = creator.AddBar();
            var sampleBar = bully.Bars[0];
            creator.SetBarName(bar, sampleBar.Name);
            creator.SetBarIcon(bar, sampleBar.Icon);
            // An empty colour string is skipped, which leaves the bar with the colour it had after
            // AddBar.
            if (sampleBar.Color.Length > 0) creator.SetBarColor(bar, sampleBar.Color);
            foreach (var field in creator.Moves.BarFields) creator.SetBarValue(bar, field, sampleBar.Values[field.Key]);
            view.CreatorForm.Rebuild();
            yield return Frames(15);
            yield return Shot("cc_31_rebuilt_stats");

            creator.ShowPage("moves");
            // The existing primary move is removed before AddMove, so the rebuilt move is built
            // from AddMove's starting state.
            creator.RemoveMove("primary");
            var melee = creator.AddMove("primary");
            var swing = bully.MoveOn("primary");
            creator.SetMoveName(melee, swing.Name);
            creator.SetMoveIcon(melee, swing.Icon);
            foreach (var field in creator.Moves.MoveFields) creator.SetMoveValue(melee, field, swing.Values[field.Key]);
            var meleeStep = creator.AddStep(melee.Steps, "melee");
            // Only the sample's first step is copied. Each of its keys is resolved as a field of
            // the melee step.
            foreach (var pair in swing.Steps[0].Values) creator.SetStepValue(meleeStep, creator.Moves.Step("melee").Field(pair.Key), pair.Value);
            // The new step's hits are cleared so that only the sample's hits remain. Each hit
            // value's field is found by key with First, which throws if the effect has no field
            // with that key.
            meleeStep.Hits.Clear();
            foreach (var hit in swing.Steps[0].Hits)
            {
                var h = creator.AddHit(meleeStep, hit.Kind);
                foreach (var value in hit.Values) creator.SetHitValue(h, creator.Moves.Effect(hit.Kind).Fields.First(f => f.Key == value.Key), value.Value);
            }
            var variant = creator.AddComboSwing(melee);
            Expect(variant != null && variant.Steps.Count == 1, "a combo swing does not start as a copy of the first");
            foreach (var field in creator.Moves.VariantFields) creator.SetPartValue(variant, field, swing.Combo[0].Values[field.Key]);
            // The copied combo swing's damage hit is overridden to 65, set through the first field
            // of the damage effect.
            creator.SetHitValue(variant.Steps[0].Hits.First(h => h.Kind == "damage"), creator.Moves.Effect("damage").Fields[0], 65.0);
            var thrust = creator.SetFinisher(melee, true);
            Expect(thrust != null, "the bat has no charged follow-up");
            foreach (var field in creator.Moves.FinisherFields) creator.SetPartValue(thrust, field, swing.Finisher.Values[field.Key]);
            // The finisher's steps are replaced with clones of the sample's directly on the list,
            // without the setter methods, and Touch follows these direct edits.
            thrust.Steps.Clear();
            foreach (var step in swing.Finisher.Steps) thrust.Steps.Add(step.Clone());
            creator.Touch();
            // Every non-primary move is cloned whole from the sample after any move already on
            // that button is removed.
            foreach (var move in bully.Moves.Where(m => m.Button != "primary"))
            {
                creator.RemoveMove(move.Button);
                creator.Recipe.Moves.Add(move.Clone());
            }
            creator.Touch();
            view.CreatorForm.Rebuild();
            // WhyNotSave returns null when saving is allowed. Otherwise its text becomes the
            // failure message.
            Expect(creator.WhyNotSave() == null, $"the rebuilt Bully can't be saved: {creator.WhyNotSave()}");
            yield return Frames(15);
            yield return Shot("cc_32_rebuilt_bat");

            view.CreatorForm.OpenChooser("step:f");
            yield return Frames(15);
            yield return Shot("cc_33_rebuilt_whirlwind");
            // Passing null closes the chooser opened above.
            view.CreatorForm.OpenChooser(null);

            creator.SelectButton("secondary");
            yield return Frames(15);
            yield return Shot("cc_34_rebuilt_shield");
            view.CreatorForm.Show3D(true);
            yield return Frames(90);
            yield return Shot("cc_35_rebuilt_3d");
            view.CreatorForm.Show3D(false);

            // To the fight itself, against one who holds still.
            lobby.SaveCharacter(thenTry: true);
            // Waits up to 2400 frames for Save & Try It to produce a session.
            for (var i = 0; i < 2400 && root.Session == null; i++) yield return null;
            Expect(root.Session != null, $"Save & Try It did not start a practice with the rebuilt Bully: {lobby.Model.TopPopup?.Message ?? "no popup"}");
            if (root.Session == null) yield break;
            // From here the scripted input is an idle frame at the fighter's own position, so only
            // the command holds below drive him.
            ScriptedInput = f => InputFrame.Idle(f.Position, 0f);
            yield return Frames(30);
            var me = root.Session.LocalFighter;
            // The dummy is the first fighter in the match that is not the local one.
            var bot = root.Session.Match.Players.Select(p => p.Fighter).FirstOrDefault(f => f != me);
            Expect(me != null && bot != null && me.Def.Id == creator.Editing?.Id, "practice is not as the rebuilt Bully with a dummy");
            if (me == null || bot == null) yield break;
            // Movement, turning and dashing are locked so the dummy stays where it is placed.
            bot.Locks |= LockFlags.Move | LockFlags.Turn | LockFlags.Dash;
            var grid = root.Session.World.Navigation.Grid(30f);
            // Tries right, left, up and down, keeping the first direction in which the 80 px
            // segment ahead of him is blocked on the 30-unit navigation grid. FirstOrDefault
            // yields Vector2.zero when none is blocked, and right is then used. The dummy goes 60
            // px away in that direction.
            var toward = new[] { 0f, 180f, 90f, 270f }.Select(d => SimMath.Direction(d * Mathf.Deg2Rad)).FirstOrDefault(v => grid.Blocked(me.Position, me.Position + v * 80f));
            if (toward == Vector2.zero) toward = new Vector2(1, 0);
            Place(bot, me.Position + toward * 60f);
            // The centring state is remembered so the camera can be toggled back at the end only
            // if it was changed here.
            var centredBefore = ((IDebugMenu)root).CenteredCamera;
            if (!centredBefore) root.Run(DebugCommand.CenterCamera);

            // Sets both the simulated and the drawn direction, so moves aim where he appears to
            // face.
            void Face(float degrees)
            {
                var v = SimMath.Direction(degrees * Mathf.Deg2Rad);
                me.Direction = v;
                me.VisualDirection = v;
            }
            // Holds a bound command for the given number of frames. Passing false for release
            // leaves it held.
            IEnumerator Press(int button, int frames, bool release)
            {
                BoundInputs.HoldCommand(P1, button, true);
                yield return Frames(frames);
                if (release) BoundInputs.HoldCommand(P1, button, false);
            }
            IEnumerator Wait(int frames)
            {
                yield return Frames(frames);
            }
            Face(55);
            yield return Press(0, 12, true);
            var hpBefore = bot.Health;
            yield return Press(1, 6, true);
            yield return Wait(14);
            var hpAfterOne = bot.Health;
            yield return Press(1, 6, true);
            yield return Wait(20);
            yield return Shot("cc_36_rebuilt_combo");
            log.WriteLine($"rebuilt bat: {hpBefore:0} -> {hpAfterOne:0} -> {bot.Health:0}");
            // Health must fall strictly after each of the two quick presses, with one reading
            // taken after the first and one after the second.
            Expect(hpAfterOne < hpBefore && bot.Health < hpAfterOne, $"the forehand and the backhand did not both land ({hpBefore:0} -> {hpAfterOne:0} -> {bot.Health:0})");

            // A charged thrust: his position changes, and it hits what's in the way.
            Face(120);
            var spotBefore = me.Position;
            hpBefore = bot.Health;
            // Holding the button for 95 frames triggers the charged finisher. The checks require
            // more than 80 px of travel and lower dummy health.
            yield return Press(1, 95, true);
            yield return Wait(12);
            yield return Shot("cc_37_rebuilt_whirlwind");
            yield return Wait(30);
            log.WriteLine($"rebuilt whirlwind: moved {Vector2.Distance(spotBefore, me.Position):0} px, the dummy {hpBefore:0} -> {bot.Health:0}");
            Expect(Vector2.Distance(spotBefore, me.Position) > 80, "the whirlwind did not carry him forward");
            Expect(bot.Health < hpBefore, "the whirlwind did not hurt the dummy");

            // The shield, held until his bar runs dry: exhaustion stuns him.
            Face(200);
            var broken = false;
            // The secondary hold is reasserted on every input frame while the fighter otherwise
            // idles.
            ScriptedInput = f => { BoundInputs.HoldCommand(P1, BoundInputs.Secondary, true); return InputFrame.Idle(f.Position, 0f); };
            var start = root.Session.Sim.Tick;
            // Counts 240 simulation ticks rather than rendered frames, and records stun if it
            // appears on any tick. The screenshot is taken only if a frame lands exactly on tick
            // start + 40.
            while (root.Session.Sim.Tick < start + 240)
            {
                broken |= ((Entity)me).HasStatus("stun");
                if (root.Session.Sim.Tick == start + 40) yield return Shot("cc_38_rebuilt_shield");
                yield return null;
            }
            ScriptedInput = f => InputFrame.Idle(f.Position, 0f);
            // The hold is released both by restoring plain idle input and by an explicit release
            // call.
            BoundInputs.HoldCommand(P1, BoundInputs.Secondary, false);
            yield return Wait(150);
            Expect(broken, "holding the shield until its bar ran dry did not stun him");

            Face(220);
            hpBefore = bot.Health;
            yield return Press(3, 45, true);
            yield return Wait(40);
            yield return Shot("cc_39_rebuilt_baseball");
            log.WriteLine($"rebuilt baseball: the dummy {hpBefore:0} -> {bot.Health:0}");
            Expect(bot.Health < hpBefore, "the baseball did not hurt the dummy");
            var stolenBefore = bot.Health;
            yield return Press(3, 45, true);
            yield return Wait(40);
            // A second throw right after the first must deal no damage, because the ball has not
            // been picked up yet.
            Expect(bot.Health >= stolenBefore, "the baseball was thrown again before he picked it up");

            Face(240);
            // The dummy is unlocked only for the hookshot so it can be pulled, then locked again.
            // The pair must end more than 40 px closer than they started.
            bot.Locks &= ~(LockFlags.Move | LockFlags.Turn | LockFlags.Dash);
            var before = Vector2.Distance(me.Position, bot.Position);
            yield return Press(6, 6, true);
            yield return Wait(30);
            yield return Shot("cc_40_rebuilt_hookshot");
            var after = Vector2.Distance(me.Position, bot.Position);
            bot.Locks |= LockFlags.Move | LockFlags.Turn | LockFlags.Dash;
            log.WriteLine($"rebuilt hookshot: {before:0} -> {after:0} px apart");
            Expect(after < before - 40, $"the hookshot did not drag the dummy in ({before:0} -> {after:0} px)");

            // Energy is filled before BIG! is used. Both the width and the drawn scale must grow
            // to more than 1.8 times their earlier values.
            me.Energy = me.MaxEnergy;
            var width = me.Width;
            yield return Press(7, 6, true);
            yield return Wait(60);
            yield return Shot("cc_41_rebuilt_big");
            log.WriteLine($"rebuilt BIG!: {width:0} -> {me.Width:0} px wide, drawn x{me.VisualScale:0.00}, energy {me.Energy:0}");
            Expect(me.Width > width * 1.8f && me.VisualScale > 1.8f, $"BIG! did not grow him ({width:0} -> {me.Width:0} px)");

            // 3D.
            root.Run(DebugCommand.NextView);
            yield return Frames(90);
            yield return Shot("cc_42_rebuilt_big_3d");
            root.Run(DebugCommand.NextView);
            yield return Frames(5);
            if (!centredBefore) root.Run(DebugCommand.CenterCamera);

            ScriptedInput = null;
            root.GoToLobby();
            // Waits up to 600 frames for the session to end after returning to the lobby.
            for (var f = 0; f < 600 && root.Session != null; f++) yield return null;
            yield return Frames(20);
            // The id is read before Close. ToList materialises the matches so that deleting them
            // does not change the sequence while it is being iterated.
            var id = creator.Editing?.Id;
            creator.Close();
            foreach (var c in creator.InTarget().Where(c => c.Id == id).ToList()) creator.Delete(c);
            // Removes the copied sheet only if it is still there.
            if (File.Exists(picked)) File.Delete(picked);
        }
    }
}
