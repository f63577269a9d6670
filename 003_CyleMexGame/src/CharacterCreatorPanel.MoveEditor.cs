/*
 * Builds the move-editing part of the character creator page as stacked blocks: the move's header
 * row, an optional icon or preset chooser, the fields that apply to its button, its step list, its
 * combo swings and, for press moves, a charged follow-up. Each step card can carry a list of
 * on-hit effects, with its own effect chooser. Which chooser is open is held in the shared
 * `chooser` string. Step lists use the keys "step:"+scope and hit lists use
 * "hit:"+scope+":"+index, so only one chooser is open at a time. Edits go through `Creator`, and
 * lambdas added to `refreshers` copy model values back into widgets that stay on screen.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using CyleMex.Net;
using CyleMex.Presentation;
using CyleMex.Scripting.Creator;
using CyleMex.Model;
using UnityEngine;
using UnityEngine.UI;

namespace CyleMex.Game {
	public sealed partial class CharacterCreatorPanel : MonoBehaviour {
		/// <summary>
		/// Which ready-made moves can be put on a button: the ones made for that button first, then
		/// the rest; picking one fills the move in with it (every field is still yours to change).
		/// </summary>
		void PresetChooser(MoveButton button) {
			// The header goes in first, so the last child of pageContent at this point is that
			// section's block, and it is recorded as chooserBlock.
			Section("PICK A READY-MADE MOVE", "Everything about it can be changed once it's on the button. The ones made for this button come first.");
			chooserBlock = (UnityEngine.RectTransform)pageContent.GetChild(pageContent.childCount - 1);
			// OrderBy is a stable sort, so presets made for this button (key 0) come first and
			// both groups keep their catalog order.
			var presets = Moves.Presets.OrderBy((JObject p) => MoveCatalog.Str(p, "button", "") == button.Id ? 0 : 1).ToList();
			// Four presets per row. For example, 9 presets give rows r = 0, 1, 2 because 2*4 < 9
			// and 3*4 ≥ 9. The last row holds only preset 8.
			for (var r = 0; r * 4 < presets.Count; r++) {
				var block = Block("Presets_" + r, 60);
				for (var i = 0; i < 4 && r * 4 + i < presets.Count; i++) {
					var preset = presets[r * 4 + i];
					var id = MoveCatalog.Str(preset, "id", "");
					var cell = LobbyStyle.Panel("Preset_" + id, block, Card);
					// Cells are 186 wide on a 192 stride, so the four columns start at x = 0, 192,
					// 384 and 576.
					UIFactory.Place(cell.rectTransform, new Vector2(0, 1), new Vector2(0, 1), new Vector2(i * 192, 0), new Vector2(186, 54));
					Hoverable.Add(cell, Card, CardHover);
					var pick = cell.gameObject.AddComponent<Button>();
					pick.targetGraphic = cell;
					// Picking a preset closes the chooser and bumps rebuilds before adding the
					// move to this button.
					pick.onClick.AddListener(()=>{ chooser = null; rebuilds++; Creator.AddMove(button.Id, id); });
					var name = MoveCatalog.Str(preset, "name", "");
					// The recipe is built once when the chooser is built. The tooltip lambda only
					// formats it when the tip is shown.
					var summary = MoveRecipe.FromJson(Moves, preset, button.Id);
					HoverTip.Add(pick, ()=>summary.Name+": "+CharacterFiles.Describe(Moves, summary));
					var icon = UIFactory.Image("Icon", cell.transform, Tint(),
						assets?.Frame("Creator/Icons", 48, 48, Moves.IconColumn(MoveCatalog.Str(preset, "icon", "")), 0));
					icon.raycastTarget = false;
					UIFactory.Place(icon.rectTransform, new Vector2(0, 0.5f), new Vector2(0, 0.5f), new Vector2(6, 0), new Vector2(40, 40));
					UIFactory.Place(LobbyStyle.Text("Name", cell.transform, name, 16).rectTransform,
						new Vector2(0, 0.5f), new Vector2(0, 0.5f), new Vector2(52, 0), new Vector2(130, 54));
				}
			}
			// Cancel only closes the chooser. The move is left as it was.
			Small(Block("PresetCancel", 40), "Cancel", "Cancel", 0, 2, 120, ()=>OpenChooser(null));
		}

		/// <summary>The open move: its name, icon and button, the fields its button uses, what it does in turn, the combo swings.</summary>
		void BuildMoveEditor(MoveRecipe move, MoveButton button, OriginalMove original) {
			// The top row is 128 high and holds three lines: name/icon/button at y 10, the
			// start-over and remove buttons at y 58, and the summary at y 96.
			var topRow = Block("MoveTop", 128, StepFill);
			Words(topRow, "NameLabel", "Name", 12, 10, 70, 34, 18, Color.white);
			var nameBox = LobbyStyle.Input("MoveName", topRow, move.Name, 24, 18, "name it");
			nameBox.lineType = InputField.LineType.SingleLine;
			UIFactory.Place(nameBox.transform as UnityEngine.RectTransform, new Vector2(0, 1), new Vector2(0, 1), new Vector2(84, -10), new Vector2(250, 34));
			// Every keystroke goes straight to the model through SetMoveName.
			nameBox.onValueChanged.AddListener(t=>Creator.SetMoveName(move, t));
			HoverTip.Add(nameBox, ()=>"What its tooltip on the ability bar calls it");
			// The box is not overwritten while it has focus, so a refresh never fights the
			// player's typing. An unfocused box that differs from move.Name is resynced without
			// firing onValueChanged, which would loop back into SetMoveName.
			refreshers.Add(() => { if (!nameBox.isFocused && nameBox.text != move.Name) nameBox.SetTextWithoutNotify(move.Name); });

			Words(topRow, "IconLabel", "Icon", 352, 10, 50, 34, 18, Color.white);
			var icon = UIFactory.Image("Icon", topRow, Tint(),
				assets?.Frame("Creator/Icons", 48, 48, Moves.IconColumn(move.Icon), 0));
			icon.raycastTarget = false;
			UIFactory.Place(icon.rectTransform, new Vector2(0, 1), new Vector2(0, 1), new Vector2(404, -6), new Vector2(42, 42));
			// The icon picture and tint are reread on every refresh, so a new icon shows without
			// rebuilding the row.
			refreshers.Add(() => { icon.sprite = assets?.Frame("Creator/Icons", 48, 48, Moves.IconColumn(move.Icon), 0); icon.color = Tint(); });
			// The same button toggles the icon chooser: "Change" opens it and "Done" closes it.
			Small(topRow, "ChangeIcon", chooser == "icon" ? "Done" : "Change", 452, 10, 100,
				()=>OpenChooser(chooser == "icon" ? null : "icon"), ()=>"Pick the picture its ability-bar icon shows");

			Words(topRow, "ButtonLabel", "On", 562, 10, 30, 34, 18, Color.white);
			// Both arrows wrap around this list and step from the index of the move's current
			// button.
			var buttons = Moves.Buttons.ToList();
			Small(topRow, "ButtonPrev", "◄", 592, 10, 34,
				()=>Creator.SetMoveButton(move, buttons[(buttons.FindIndex(b=>b.Id==move.Button)+buttons.Count-1)%buttons.Count].Id),
				()=>"Move it to another button (what's there swaps over)");
			var onBox = LobbyStyle.Panel("OnBox", topRow, LobbyStyle.Hex("00000059"), false);
			UIFactory.Place(onBox.rectTransform, new Vector2(0, 1), new Vector2(0, 1), new Vector2(630, -10), new Vector2(92, 34));
			UIFactory.Stretch(LobbyStyle.Text("Text", onBox.transform, button.Label, 16, Color.white, TextAnchor.MiddleCenter).rectTransform, 0f);
			Small(topRow, "ButtonNext", "►", 726, 10, 34,
				()=>Creator.SetMoveButton(move, buttons[(buttons.FindIndex(b=>b.Id==move.Button)+1)%buttons.Count].Id),
				()=>"Move it to another button (what's there swaps over)");
			Small(topRow, "StartOver", "Start over from a ready-made move", 12, 58, 330,
				()=>OpenChooser(chooser == "preset" ? null : "preset"), ()=>"Replaces this move with a ready-made one");
			// When there is an original move, the label and its tooltip name what this button
			// falls back to. Otherwise the button is left empty.
			var removeText = original != null ? "Remove it (the " + original.Title + " comes back)" : "Remove this move";
			Small(topRow, "RemoveMove", removeText, 352, 58, 330, () => Creator.RemoveMove(button.Id),
				() => original != null ? button.Label + " plays the " + Creator.Base?.Name + "'s " + original.Title + " again" : button.Label + " gets nothing");
			var summary = Words(topRow, "Summary", "", 12, 96, 770, 30, 13, Soft, TextAnchor.UpperLeft);
			// The summary text is rebuilt from the move on every refresh.
			refreshers.Add(()=>SafeText.Set(summary, CharacterFiles.Describe(Moves, move)));

			// The chooser blocks are inserted right under the header row, before the field
			// sections.
			if (chooser == "icon") IconChooser(move);
			if (chooser == "preset") PresetChooser(button);

			var flags = Recipe.FlagsFor(move);
			Section("HOW IT FIRES", Recipe.Bars.Count == 0 ? "A move can spend from a bar: add bars on the Stats page." : null);
			// Only fields whose Applies check passes for the move's values, button and flags are
			// shown. Changing a value can therefore change which fields appear on the next build.
			var fields = Moves.MoveFields.Where(f=>f.Applies(move.Values, move.Button, flags)).ToList();
			FieldGrid("MoveFields", fields, f=>move.Values.TryGetValue(f.Key, out var v) ? v : f.Default, (f,v)=>Creator.SetMoveValue(move, f, v), StepFill);

			// With combo swings, the move's own steps become swing 1, so the title says so.
			var opening = move.Combo.Count > 0;
			Section(opening ? "SWING 1: WHAT IT DOES, IN ORDER" : "WHAT IT DOES, IN ORDER",
				"Its steps play one after another when the move fires. Steps that hit someone have a list of what happens to them.");
			// Scope "m" keeps this list's block names and chooser key apart from the swing lists
			// ("c0", "c1", ...) and the follow-up list ("f").
			StepList(move, move.Steps, "m");

			Section("COMBO", "Press the button again soon after a swing ends and the next swing plays; after the last, the first again. Each swing has steps of its own.");
			// Each combo entry is drawn as swing index+2, because swing 1 is the move's own step
			// list.
			for (var c = 0; c < move.Combo.Count; c++) ComboSwing(move, c, flags);
			var add = Small(Block("AddSwing", 46), "AddSwingButton", "+  Add a combo swing", 0, 4, 260,
				()=>Creator.AddComboSwing(move), ()=>move.Combo.Count>=4?string.Format("A combo has at most {0} swings", 5):"A next swing, starting as a copy of the first (the Bully's forehand, then backhand)", 38f);
			add.interactable = move.Combo.Count < 4;

			// Only a press move gets the charged follow-up.
			if (move.Choice("trigger","press") == "press") {
				// Nothing in this section is drawn for other trigger kinds, even if move.Finisher
				// is set.
				Section("CHARGED FOLLOW-UP", "Keep holding the button after it (after any combo swing) and it charges; let go fully charged and these steps play (the Bully's whirlwind).");
				var has = Block("FinisherOn", 44, StepFill);
				Words(has, "Label", "Has one", 16, 4, 130, 34, 15, Color.white);
				// Option index 1 is "Yes", so selecting it asks Creator to give the move a
				// finisher, and "No" asks to take it away.
				UIFactory.Place(LobbyStyle.Options("FinisherToggle", has, new[] { "No", "Yes" }, move.Finisher != null ? 1 : 0, i=>Creator.SetFinisher(move, i == 1), 70).transform as UnityEngine.RectTransform,
					new Vector2(0, 1), new Vector2(0, 0.5f), new Vector2(146, -21), new Vector2(146, 32));
				// The follow-up's fields and steps appear only while it exists.
				if (move.Finisher != null) {
					var part = move.Finisher;
					// The follow-up draws its fields from FinisherFields but filters them against
					// the whole move's button and flags.
					FieldGrid("FinisherFields", Moves.FinisherFields.Where(f=>f.Applies(part.Values, move.Button, flags)).ToList(),
						f=>part.Values.TryGetValue(f.Key, out var v) ? v : f.Default, (f,v)=>Creator.SetPartValue(part, f, v), StepFill);
					StepList(move, part.Steps, "f");
				}
			}
		}

		/// <summary>One combo swing: its speed and what it does.</summary>
		void ComboSwing(MoveRecipe move, int index, HashSet<string> flags) {
			// The card's lambdas capture this part, not the index, so removing the swing removes
			// exactly this entry.
			var part = move.Combo[index];
			var card = Block("Swing_" + index, 40, ButtonCard);
			Words(card, "Title", string.Format("SWING {0}", index + 2), 16, 3, 300, 34, 19, Heading).fontStyle = FontStyle.Bold;
			// The cross removes this swing from move.Combo through Creator.
			var remove = LobbyStyle.CloseX("RemoveSwing", card, ()=>Creator.RemoveComboSwing(move, part), LobbyStyle.ErrorText);
			UIFactory.Place(remove.transform as UnityEngine.RectTransform, new Vector2(0, 1), new Vector2(0, 1), new Vector2(728, -3), new Vector2(40, 34));
			HoverTip.Add(remove, ()=>string.Format("Take swing {0} out of the combo", index + 2));
			// Swing fields come from VariantFields and are filtered with the flags computed once
			// in BuildMoveEditor.
			FieldGrid("SwingFields_" + index, Moves.VariantFields.Where(f=>f.Applies(part.Values, move.Button, flags)).ToList(),
				f=>part.Values.TryGetValue(f.Key, out var v) ? v : f.Default, (f,v)=>Creator.SetPartValue(part, f, v), StepFill);
			StepList(move, part.Steps, "c" + index);
		}

		/// <summary>One list of steps (the move's own, or a combo swing's, or the charged follow-up's) with its add block under them.</summary>
		void StepList(MoveRecipe move, List<StepRecipe> steps, string scope) {
			// One card per step, in list order. Cards whose step kind is unknown draw nothing.
			for (var i = 0; i < steps.Count; i++) StepCard(move, steps, i, scope);
			// An empty list still shows a line saying the move does nothing, followed by the add
			// block.
			if (steps.Count == 0) Words(Block("NoSteps_" + scope, 40), "Text", "No steps yet: it does nothing. Add one below.", 0f, 4f, 760f, 30f, 18, LobbyStyle.Status);
			var key = "step:" + scope;
			// The button toggles this list's own chooser key, so opening it closes any other
			// chooser.
			var add = Small(Block("AddStep_" + scope, 46), "AddStepButton", chooser == key ? "Close" : "+  Add a step", 0, 4, 220,
				()=>OpenChooser(chooser == key ? null : key), ()=>steps.Count>=Moves.MaxSteps?string.Format("At most {0} steps", Moves.MaxSteps):"Something more for it to do: shoot, strike, dash, heal, wait...", 38f);
			// Both the add button and the tooltip text key off Moves.MaxSteps.
			add.interactable = steps.Count < Moves.MaxSteps;
			if (chooser != key) add.targetGraphic.color = Picked;
			// The step chooser is drawn under the add button only while this list's key is open.
			if (chooser == key) StepChooser(steps);
		}

		/// <summary>The picture chooser: every icon, the move's own one marked.</summary>
		void IconChooser(MoveRecipe move) {
			// Fourteen icons per row on a 54 stride with 50-wide cells. For example, 30 icons give
			// rows of 14, 14 and 2.
			for (var r = 0; r * 14 < Moves.Icons.Count; r++) {
				var block = Block("Icons_" + r, 54);
				if (r == 0) chooserBlock = block;
				for (var i = 0; i < 14 && r * 14 + i < Moves.Icons.Count; i++) {
					var id = Moves.Icons[r * 14 + i];
					// The move's current icon uses CardPicked as both its resting and
					// hover-restore colour, so it stays marked.
					var cell = LobbyStyle.Panel("IconCell_" + id, block, id == move.Icon ? CardPicked : Card);
					UIFactory.Place(cell.rectTransform, new Vector2(0, 1), new Vector2(0, 1), new Vector2(i * 54, 0), new Vector2(50, 50));
					Hoverable.Add(cell, id == move.Icon ? CardPicked : Card, CardHover);
					var pick = cell.gameObject.AddComponent<Button>();
					pick.targetGraphic = cell;
					// Picking an icon closes the chooser, bumps rebuilds and sets the icon.
					pick.onClick.AddListener(()=>{ chooser = null; rebuilds++; Creator.SetMoveIcon(move, id); });
					HoverTip.Add(pick, () => CharacterCreator.Words(id));
					var shown = UIFactory.Image("Icon", cell.transform, Tint(),
						assets?.Frame("Creator/Icons", 48, 48, Moves.IconColumn(id), 0));
					shown.raycastTarget = false;
					UIFactory.Stretch(shown.rectTransform, 3f);
				}
			}
		}

		/// <summary>Step n of a move's list: what it does, its numbers, and where it sits.</summary>
		void StepCard(MoveRecipe move, List<StepRecipe> steps, int index, string scope) {
			var step = steps[index];
			// A step whose kind the catalog does not know gets no card at all.
			var kind = Moves.Step(step.Kind);
			if (kind == null) return;
			var card = Block(string.Format("Step_{0}_{1}", scope, index), 44, StepFill);
			var pic = UIFactory.Image("Icon", card, Tint(), assets?.Frame("Creator/Icons", 48, 48, Moves.IconColumn(kind.Icon), 0));
			pic.raycastTarget = false;
			UIFactory.Place(pic.rectTransform, new Vector2(0, 1), new Vector2(0, 1), new Vector2(8, -4), new Vector2(36, 36));
			Words(card, "Title", string.Format("{0}.  {1}", index + 1, kind.Name), 50f, 4f, 240f, 36f, 19, Color.white).fontStyle = FontStyle.Bold;
			Words(card, "Blurb", kind.Blurb, 230f, 4f, 320f, 36f, 13, Soft);
			// Up is disabled on the first step and down on the last. ShiftStep is given the step
			// itself, not its index.
			var up = Small(card, "Up", "▲", 560, 5, 40, ()=>Creator.ShiftStep(steps, step, -1), ()=>"Do it earlier"); up.interactable = index > 0;
			var down = Small(card, "Down", "▼", 604, 5, 40, ()=>Creator.ShiftStep(steps, step, +1), ()=>"Do it later"); down.interactable = index < steps.Count - 1;
			var copy = Small(card, "Copy", "Copy", 648, 5, 66, ()=>Creator.DuplicateStep(steps, step), ()=>"The same step again, right after this one");
			copy.interactable = steps.Count < Moves.MaxSteps;
			// Removing a step also clears chooser, because open chooser keys such as
			// "hit:scope:index" carry step indexes, which shift after a removal.
			var remove = LobbyStyle.CloseX("Remove", card, ()=>{ chooser = null; Creator.RemoveStep(steps, step); }, LobbyStyle.ErrorText);
			UIFactory.Place(remove.transform as UnityEngine.RectTransform, new Vector2(0, 1), new Vector2(0, 1), new Vector2(728, -5), new Vector2(40, 34));
			HoverTip.Add(remove, ()=>"Remove this step");
			// Flags are recomputed here for each card, rather than passed in as the swings do.
			FieldGrid(string.Format("StepFields_{0}_{1}", scope, index), kind.Fields.Where(f=>f.Applies(step.Values, move.Button, Recipe.FlagsFor(move))).ToList(),
				f=>step.Values.TryGetValue(f.Key, out var v) ? v : f.Default, (f,v)=>Creator.SetStepValue(step, f, v), StepFill);

			// A step that hits someone: what happens on a hit.
			if (!kind.Hits) return;
			var head = Block(string.Format("HitsHead_{0}_{1}", scope, index), 34, StepFill);
			Words(head, "Title", "When it hits someone:", 16, 2, 300, 30, 16, Heading);
			// The key carries the list scope and the step index, so each hitting step has its own
			// effect chooser.
			var hitChooser = string.Format("hit:{0}:{1}", scope, index);
			var addHit = Small(head, "AddHit", chooser == hitChooser ? "Close" : "+ Add", 680, 1, 90, ()=>OpenChooser(chooser == hitChooser ? null : hitChooser), ()=>step.Hits.Count >= Moves.MaxHits ? string.Format("At most {0} things happen on a hit", Moves.MaxHits) : "Something more that happens to whoever it hits", 30f);
			addHit.interactable = step.Hits.Count < Moves.MaxHits;
			// With no hits, a placeholder sits in the header between the title and the add button.
			if (step.Hits.Count == 0) Words(head, "None", "nothing yet (it touches them and that's it)", 230, 2, 440, 30, 14, LobbyStyle.Timestamp);
			for (var h = 0; h < step.Hits.Count; h++) HitRow(step, string.Format("{0}_{1}", scope, index), h);
			// The effect chooser is drawn after the existing hit rows.
			if (chooser == hitChooser) EffectChooser(step);
		}

		/// <summary>One line of a hitting step: the effect, then whatever fields it has, then the cross.</summary>
		void HitRow(StepRecipe step, string where, int hitIndex) {
			var hit = step.Hits[hitIndex];
			var effect = Moves.Effect(hit.Kind);
			// A hit whose effect the catalog does not know is skipped, with no row.
			if (effect == null) return;
			var row = Block(string.Format("Hit_{0}_{1}", where, hitIndex), 42, StepFill);
			var label = Words(row, "Name", "•  " + effect.Name, 16, 4, 120, 34, 17, Color.white);
			// The label is made raycastable so its hover tip can fire.
			label.raycastTarget = true;
			HoverTip.Add(label, () => effect.Blurb);
			// The effect's fields sit right after its name.
			var x = 140f;
			// Each field is 290 wide on a 292 stride. Two fields sit at x = 140 and 432. The
			// remove cross is placed at x 736 whatever the field count.
			foreach (var field in effect.Fields) {
				var f = field;
				// The getter falls back to the field's default when the hit has no stored value
				// for it.
				FieldWidget(row, f, x, 4, 290, ()=>hit.Values.TryGetValue(f.Key, out var v) ? v : f.Default, v=>Creator.SetHitValue(hit, f, v), 80f);
				x += 292f;
			}
			// The cross removes this hit object from the step's hit list through Creator.
			var remove = LobbyStyle.CloseX("Remove", row, ()=>Creator.RemoveHit(step, hit), LobbyStyle.ErrorText, 20);
			UIFactory.Place(remove.transform as UnityEngine.RectTransform, new Vector2(0, 1), new Vector2(0, 1), new Vector2(736, -6), new Vector2(34, 30));
			HoverTip.Add(remove, ()=>"Take this out");
		}

		/// <summary>What a step can do on a hit, in a chooser.</summary>
		void EffectChooser(StepRecipe step) {
			var effects = Moves.Effects.ToList();
			// Five effects per row, 146 wide on a 150 stride from x 16. The first row is recorded
			// as chooserBlock.
			for (var r = 0; r * 5 < effects.Count; r++) {
				var block = Block("Effects_" + r, 40, StepFill);
				if (r == 0) chooserBlock = block;
				for (var i = 0; i < 5 && r * 5 + i < effects.Count; i++) {
					var effect = effects[r * 5 + i];
					// Clicking an effect closes the chooser and appends that effect to the step's
					// hits.
					var cell = Small(block, "Effect_" + effect.Id, effect.Name, 16f + i * 150f, 0, 146, () => { chooser = null; Creator.AddHit(step, effect.Id); }, () => effect.Blurb, 36f);
					cell.targetGraphic.color = LobbyStyle.Hex("D9F7D8");
				}
			}
		}
	}
}
