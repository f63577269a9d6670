using MoonSharp.Interpreter;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace CyleMex.Game {
    /// <summary>One control option. An empty string means it has nothing bound.</summary>
    public sealed class BindingJson {
        public string id, label;
        /// <summary>Physical keys. Empty for a control with nothing bound.</summary>
        public string keyboard, gamepad;
    }

    /// <summary>The control layout, and which stick does what.</summary>
    public sealed class ControlSettings {
        /// <summary>How far the aim reaches past the body with a non-spinning weapon, whose cursor is clamped here.</summary>
        public float aimDistance = 350f;
        /// <summary>The aim distance used while no aim input has arrived.</summary>
        public float aimNeutralDistance = 40f;
        /// <summary>Stick travel below which the aim input counts as released.</summary>
        public float aimDeadzone = 0.35f;
        /// <summary>Stick travel below which the move input counts as released.</summary>
        public float moveDeadzone = 0.3f;
        public List<BindingJson> bindings = new List<BindingJson>();

        public static ControlSettings Load(string dataRoot) {
            string path = Path.Combine(dataRoot, "System", "controls.json");
            ControlSettings? s = null;
            try {
                // The file is missing, unreadable or not valid JSON: defaults are used and nothing
                // is bound.
                if (File.Exists(path)) s = JsonConvert.DeserializeObject<ControlSettings>(File.ReadAllText(path));
                else Debug.LogError($"[Controls] Missing {path}: nothing is bound");
            } catch (System.Exception x) { Debug.LogError($"[Controls] Bad {path}: {x.Message}"); }
            // DeserializeObject returns null for JSON holding only null.
            s ??= new ControlSettings();
            s.bindings ??= new List<BindingJson>();

            // Null entries and entries with no id are dropped, so the loop below can use b.id.
            s.bindings.RemoveAll(b => string.IsNullOrEmpty(b?.id));
            // Unknown ids only get logged and remain in the list.
            foreach (BindingJson b in s.bindings) if (System.Array.IndexOf(ControlBindings.Ids, b.id) < 0) Debug.LogError($"[Controls] {path}: unknown control '{b.id}'");
            return s;
        }
    }
}
