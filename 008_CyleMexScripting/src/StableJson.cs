using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CyleMex.Scripting
{
	/// <summary>
	/// Two-space JSON with "/" not "\/" and a final newline. Diffing a game type's
	/// definition.json is how review works; if the writer changes its mind about whitespace on
	/// every save, that diff turns into 200 changed lines nobody can read.
	/// </summary>
	public static class StableJson
	{
		public static string Write(JToken token)
		{
			StringBuilder sb = new StringBuilder();
			Append(sb, token, 0);
			// The trailing newline keeps the last line from showing as changed when something is
			// appended later.
			sb.Append('\n');
			return sb.ToString();
		}

		private static void Append(StringBuilder sb, JToken token, int indent)
		{
			switch (token.Type)
			{
				case JTokenType.Object:
				{
					List<JProperty> props = ((JObject)token).Properties().ToList();
					// Empty objects stay "{}" on one line so an empty section doesn't become a
					// two-line block.
					if (props.Count == 0) { sb.Append("{}"); break; }
					sb.Append("{\n");
					for (int i = 0; i < props.Count; i++)
					{
						sb.Append(' ', (indent + 1) * 2);
						// Property names go through the same escaping as string values, so quotes
						// and control characters in a key stay valid JSON.
						sb.Append(JsonConvert.ToString(props[i].Name));
						sb.Append(": ");
						Append(sb, props[i].Value, indent + 1);
						if (i < props.Count - 1) { sb.Append(','); }
						sb.Append('\n');
					}
					sb.Append(' ', indent * 2);
					sb.Append('}');
					break;
				}
				// arrays go on one line: a textures array with twenty entries is twenty lines
				// of noise that someone has to read to find the four that changed
				case JTokenType.Array:
				{
					List<JToken> items = ((JArray)token).ToList();
					if (items.Count == 0) { sb.Append("[]"); break; }
					sb.Append('[');
					for (int i = 0; i < items.Count; i++)
					{
						if (i > 0) { sb.Append(", "); }
						Append(sb, items[i], indent + 1);
					}
					sb.Append(']');
					break;
				}
				case JTokenType.Integer:
					// Integers are read as long; values outside that range are not handled here.
					sb.Append(token.Value<long>().ToString(CultureInfo.InvariantCulture));
					break;
				case JTokenType.Float:
					sb.Append(Number(token.Value<double>()));
					break;
				case JTokenType.String:
					sb.Append(JsonConvert.ToString(token.Value<string>()));
					break;
				case JTokenType.Boolean:
					sb.Append(token.Value<bool>() ? "true" : "false");
					break;
				// Every other token type, including Null, Undefined, Date and Raw, is written as
				// null.
				default:
					sb.Append("null");
					break;
			}
		}

		/// <summary>
		/// Shortest round-trippable form. 0.30000000000000004 stays that; 0.3 becomes 0.3. Integral
		/// values have none of that ambiguity.
		/// </summary>
		public static string Number(double value)
		{
			// Whole values below 1e15 print as plain integers, so 3.0 becomes "3" rather than
			// "3.0"; beyond that a long cast could lose exactness, so larger values take the digit
			// search.
			if (Math.Abs(value) < 1e15 && value == Math.Floor(value)) { return ((long)value).ToString(CultureInfo.InvariantCulture); }
			// Tries G1, G2, ... up to G17 and keeps the first string that parses back to the same
			// double; 17 significant digits always round-trip a double, so "R" is only a fallback.
			for (int digits = 1; digits <= 17; digits++)
			{
				string candidate = value.ToString("G" + digits.ToString(), CultureInfo.InvariantCulture);
				if (double.Parse(candidate, CultureInfo.InvariantCulture) == value) { return candidate; }
			}
			return value.ToString("R", CultureInfo.InvariantCulture);
		}
	}
}
