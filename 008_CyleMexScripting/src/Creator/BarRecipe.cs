using System.Collections.Generic;

namespace CyleMex.Scripting.Creator
{
    /// Flat, nameable, persistable: id + name + colour + icon + traits.
    /// Traits are an open dictionary of named values.
    public sealed class BarRecipe
    {
        public const int MaxNameChars = 20;

        public string Id = "b1", Name = "Bar", Color = "", Icon = "shield";
        public readonly Dictionary<string, object> Values =
            new Dictionary<string, object>();

        /// A copy — the working recipe must not mutate the saved one.
        public BarRecipe Clone()
        {
            // Strings are immutable, so copying these references is enough for independence.
            var c = new BarRecipe { Id = Id, Name = Name, Color = Color, Icon = Icon };
            // Only the dictionary is new; a mutable value object stored in it is still shared with
            // the original.
            foreach (var kv in Values) c.Values[kv.Key] = kv.Value;
            return c;
        }

        /// <summary>
        /// Only a boxed double is returned; an int or a string stored under the key gives the
        /// fallback.
        /// </summary>
        public double Number(string key, double fallback = 0) =>
            Values.TryGetValue(key, out var v) && v is double d ? d : fallback;
    }
}
