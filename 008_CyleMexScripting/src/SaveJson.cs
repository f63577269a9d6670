using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using MoonSharp.Interpreter;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CyleMex.Scripting
{
    // The JSON a save is written as and read from, with a Lua table on the other side of it.
    public static class SaveJson
    {
        // A Lua table is written at most this deep; one more and the value is refused, not truncated.
        public const int MaxDepth = 8;

        // And at most this many characters in any one string.
        public const int MaxStringChars = 4096;

        // The Lua table as JSON, provided every part of it is representable, else null with the reason in problem.
        // Only what JSON holds: nil, numbers, strings, booleans, and a table (an array from 1, an object otherwise).
        // A key that is a table or a boolean is refused rather than written mangled; so is a number that is not
        // finite, and so is a value that is a function, a userdata or a thread — those have no place in a save.
        public static string FromLua(DynValue value, out string problem)
        {
            // problem stays null on success, so a caller can tell a refusal from valid output.
            problem = null;
            StringBuilder sb = new StringBuilder();
            using (StringWriter stringWriter = new StringWriter(sb, CultureInfo.InvariantCulture))
            using (JsonTextWriter writer = new JsonTextWriter(stringWriter) { Formatting = Formatting.None })
                if (!Write(writer, value, 0, ref problem)) return null;
            return sb.ToString();
        }

        private static bool Write(JsonWriter w, DynValue v, int depth, ref string problem)
        {
            switch (v == null ? DataType.Nil : v.Type)
            {
                case DataType.Boolean:
                    w.WriteValue(v.Boolean);
                    return true;
                case DataType.Number:
                    double n = v.Number;
                    if (double.IsNaN(n) || double.IsInfinity(n))
                    {
                        problem = "a number that isn't finite (NaN or infinity) can't be saved";
                        return false;
                    }
                    // Whole numbers below 9e15 fit exactly in a long; 3.0 is written as 3, while
                    // 2.5 and 1e16 are written as doubles.
                    if (n == Math.Floor(n) && Math.Abs(n) < 9e15) w.WriteValue((long)n);   // 3 stays 3, not 3.0
                    else w.WriteValue(n);
                    return true;
                case DataType.String:
                    if (v.String.Length > MaxStringChars)
                    {
                        problem = "a text of " + v.String.Length + " characters; a saved text holds at most "
                            + MaxStringChars;
                        return false;
                    }
                    w.WriteValue(v.String);    // always a string, never a number, whatever it looks like
                    return true;
                case DataType.Table:
                    // The depth limit also catches a table that contains itself, which would
                    // otherwise recurse forever.
                    if (depth >= MaxDepth)
                    {
                        problem = "tables nested more than " + MaxDepth + " deep (or a table inside itself)";
                        return false;
                    }
                    return WriteTable(w, v.Table, depth, ref problem);
                default:
                    problem = "a " + TypeName(v) + " can't be saved (only numbers, text, true/false and tables of them)";
                    return false;
            }
        }

        private static bool WriteTable(JsonWriter w, Table t, int depth, ref string problem)
        {
            int count = 0;
            bool array = true;
            List<(string, DynValue)> keyed = new List<(string, DynValue)>();

            foreach (TablePair pair in t.Pairs)
            {
                DynValue key = pair.Key;
                if (pair.Value.IsNil()) continue;            // setting a key to nil means it isn't there
                count++;
                if (key.Type == DataType.String)
                {
                    array = false;
                    keyed.Add((key.String, key));
                }
                else if (key.Type == DataType.Number && key.Number == Math.Floor(key.Number)
                         && Math.Abs(key.Number) < 9e15)
                {
                    // A key of 0 or below makes the table an object, because a JSON array here
                    // always starts at 1.
                    if (key.Number < 1) array = false;       // a 0 or a negative index — an object, not 1..n
                    keyed.Add((((long)key.Number).ToString(CultureInfo.InvariantCulture), key));
                }
                else
                {
                    problem = "a table key that is a " + TypeName(key)
                        + " can't be saved (keys are text or whole numbers)";
                    return false;
                }
            }

            // Keys 1..count must all be present for an array; {1, nil, 3} has count 2 but no key
            // 2, so it is written as an object.
            if (array) for (int i = 1; i <= count; i++) if (t.Get(i).IsNil()) { array = false; break; }

            // An empty table falls through and is written as {}.
            if (array && count > 0)
            {
                w.WriteStartArray();
                for (int i = 1; i <= count; i++)
                    if (!Write(w, t.Get(i), depth + 1, ref problem)) return false;
                w.WriteEndArray();
                return true;
            }

            // An object, whether it had text keys or is an array with holes or from 0: the keys in name order, so the
            // same table always comes out the same bytes.
            keyed.Sort((a, b) => string.CompareOrdinal(a.Item1, b.Item1));
            w.WriteStartObject();
            string previous = null;
            foreach ((string name, DynValue key) in keyed)
            {
                // After the sort, a text key "1" and a number key 1 sit next to each other with
                // the same name, and this refuses them.
                if (name == previous) { problem = "the table has the key '" + name + "' twice (as text and as a number)"; return false; }
                previous = name;
                w.WritePropertyName(name);
                // The value is looked up by the original key, so a number key still finds its
                // value.
                if (!Write(w, t.Get(key), depth + 1, ref problem)) return false;
            }
            w.WriteEndObject();
            return true;
        }

        private static string TypeName(DynValue v)
        {
            return v == null ? "nil" : v.Type == DataType.UserData ? "game object" : v.Type.ToString().ToLowerInvariant();
        }

        // A saved file turned back into Lua data. null in means nil out, and so does text that does not parse.
        public static DynValue ToLua(LuaHost host, string json)
        {
            if (string.IsNullOrEmpty(json)) return DynValue.Nil;

            JToken token;
            try
            {
                // The reader's depth is MaxDepth + 2 so that anything FromLua could write is
                // accepted. Date and float handling are pinned so strings stay strings and numbers
                // become doubles.
                using (JsonTextReader reader = new JsonTextReader(new StringReader(json)) { MaxDepth = MaxDepth + 2, DateParseHandling = DateParseHandling.None, FloatParseHandling = FloatParseHandling.Double })
                    token = JToken.ReadFrom(reader);
            }
            catch (Exception) { return DynValue.Nil; }

            return Convert(host, token);
        }

        private static DynValue Convert(LuaHost host, JToken token)
        {
            switch (token.Type)
            {
                case JTokenType.Object:
                    Table table = host.NewTable();
                    foreach (var pair in (JObject)token)
                    {
                        DynValue v = Convert(host, pair.Value);
                        // A JSON null is left out, as if the key were unset in Lua.
                        if (v.IsNil()) continue;
                        // A name written from a whole-number key turns back into that number key.
                        long k;
                        if (long.TryParse(pair.Key, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out k)
                            && k.ToString(CultureInfo.InvariantCulture) == pair.Key)
                            table.Set(DynValue.NewNumber(k), v);
                        else table.Set(pair.Key, v);
                    }
                    return DynValue.NewTable(table);
                case JTokenType.Array:
                    Table list = host.NewTable();
                    int i = 1;
                    foreach (JToken child in (JArray)token)
                    {
                        DynValue v = Convert(host, child);
                        // The index still advances past a null, so [1, null, 3] keeps 3 at index 3
                        // with a hole at 2.
                        if (!v.IsNil()) list.Set(i, v);
                        i++;
                    }
                    return DynValue.NewTable(list);
                case JTokenType.Integer:
                case JTokenType.Float:
                    return DynValue.NewNumber(token.Value<double>());
                case JTokenType.String:
                    return DynValue.NewString(token.Value<string>());
                case JTokenType.Boolean:
                    return DynValue.NewBoolean(token.Value<bool>());
                default:
                    return DynValue.Nil;   // null inside, or a token that is never written
            }
        }

        // True when the text is a single JSON value, with nothing after it but comments, and no larger than a save
        // may be. The whole thing is parse-checked, not just glanced at.
        public static bool IsSaveJson(string json)
        {
            // Text over 16384 UTF-8 bytes is refused before it is parsed.
            if (string.IsNullOrEmpty(json) || Encoding.UTF8.GetByteCount(json) > 16384) return false;
            try
            {
                using (JsonTextReader reader = new JsonTextReader(new StringReader(json)) { MaxDepth = MaxDepth + 2, DateParseHandling = DateParseHandling.None, FloatParseHandling = FloatParseHandling.Double })
                {
                    JToken.ReadFrom(reader);
                    // Anything after the first value other than a comment makes this false, so "1
                    // 2" is not a save.
                    while (reader.Read())
                        if (reader.TokenType != JsonToken.Comment) return false;   // a second thing is not a save
                }
                return true;
            }
            catch (Exception) { return false; }
        }
    }
}
