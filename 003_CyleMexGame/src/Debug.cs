using UnityEngine;
using System.Collections.Generic;
using CyleMex.Presentation;

namespace CyleMex.Game
{
    /// <summary>The debug layers are independent so they can stack. These options hold
    /// which layers are on and flip them.</summary>
    public sealed class DebugOptions
    {
        /// <summary>The hitbox layers as one toggle. Toggling off remembers the layers you
        /// left, so switching it back on restores that view instead of snapping to the
        /// default.</summary>
        public const DebugLayers HitboxView = DebugLayers.Hitboxes | DebugLayers.HitboxShapes | DebugLayers.Sensors;

        /// <summary>The layers the HitboxView toggle brings back after being switched off;
        /// the whole hitbox view until something else was left on.</summary>
        private DebugLayers lastHitboxView = HitboxView;

        public DebugLayers Layers { get; private set; }

        public bool Has(DebugLayers layer) => (Layers & layer) != 0;

        /// <summary>
        /// Setting an already-set layer or clearing an unset one changes nothing, so Set can be
        /// called repeatedly.
        /// </summary>
        public void Set(DebugLayers layer, bool on) => Layers = on ? Layers | layer : Layers & ~layer;

        public void Toggle(DebugLayers layer) => Set(layer, !Has(layer));

        /// <summary>Flips the hitbox view on or off, remembering the layers you left
        /// when turning it off, so the toggle restores the view you had.</summary>
        public void ToggleHitboxView()
        {
            // Only the hitbox bits are looked at, so other layers stay on through the toggle. If
            // any hitbox layer is on, that partial set is what the next toggle-on brings back.
            DebugLayers current = Layers & HitboxView;
            // Clearing with ~HitboxView drops all three hitbox layers at once and leaves every
            // other layer as it was.
            if (current != 0) { lastHitboxView = current; Layers &= ~HitboxView; }
            else Layers |= lastHitboxView;
        }
    }

    /// <summary>A debug-menu command as data: its id and the key or keys that fire it.
    /// Several keys can trigger one command, so a command can be bound to the digit
    /// row and the numpad both.</summary>
    public static class DebugCommands
    {
        private static readonly Dictionary<DebugCommand, KeyCode[]> keys = new() {
            [DebugCommand.OpenMenu] = new[] { KeyCode.F1 },
            [DebugCommand.HitboxView] = new[] { KeyCode.H },
            [DebugCommand.CenterCamera] = new[] { KeyCode.RightControl },
            [DebugCommand.NetworkView] = new[] { KeyCode.F3 },
            [DebugCommand.NextView] = new[] { KeyCode.F2 },
            [DebugCommand.Pause] = new[] { KeyCode.Comma },
            [DebugCommand.Step] = new[] { KeyCode.Period },
            [DebugCommand.NextClass] = new[] { KeyCode.O },
            [DebugCommand.NextTeam] = new[] { KeyCode.L },
            [DebugCommand.AddEnergy] = new[] { KeyCode.K },
            [DebugCommand.TakeOverNext] = new[] { KeyCode.I },
            [DebugCommand.AddDummy] = new[] { KeyCode.B, KeyCode.P },
            [DebugCommand.AddEasyBot] = new[] { KeyCode.Alpha1, KeyCode.Keypad1 },
            [DebugCommand.AddMediumBot] = new[] { KeyCode.Alpha2, KeyCode.Keypad2 },
            [DebugCommand.AddHardBot] = new[] { KeyCode.Alpha3, KeyCode.Keypad3 },
            [DebugCommand.AddAnotherBot] = new[] { KeyCode.N },
            [DebugCommand.AddBotOfYourClass] = new[] { KeyCode.M },
            [DebugCommand.RemoveBot] = new[] { KeyCode.Backspace },
        };

        /// <summary>
        /// This relies on the enum order: Pause and every command declared after it count as
        /// practice-only, so a new command's position in the enum decides whether it is restricted.
        /// </summary>
        public static bool PracticeOnly(DebugCommand command) => command >= DebugCommand.Pause;
        /// <summary>
        /// Throws KeyNotFoundException for a command missing from the table, so each enum value
        /// needs an entry here.
        /// </summary>
        public static KeyCode[] Keys(DebugCommand command) => keys[command];

        /// <summary>The keys as the menu spells them.</summary>
        public static string KeyName(KeyCode key) => key switch {
            KeyCode.Comma => ",",
            KeyCode.Period => ".",
            KeyCode.RightControl => "R CTRL",
            KeyCode.Backspace => "BACKSPACE",
            _ => Spelled(key.ToString())
        };

        /// <summary>
        /// Example: "Alpha1" becomes "1", "Keypad3" becomes "NUM 3", and anything else is
        /// upper-cased.
        /// </summary>
        private static string Spelled(string s) =>
            s.StartsWith("Alpha") ? s[5..]
            : s.StartsWith("Keypad") ? "NUM " + s[6..]
            : s.ToUpperInvariant();

        /// <summary>Enumeration order, which is the fixed order of the rows.</summary>
        public static readonly DebugCommand[] All = (DebugCommand[])System.Enum.GetValues(typeof(DebugCommand));
    }
}
