using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using GameCommons.CustomContent;
using GameCommons.Lua;

namespace CyleMex.Scripting
{
	/// <summary>
	/// Everything the validator can complain about, in human words.
	/// </summary>
	public sealed class ValidationReport
	{
		public readonly List<string> Errors = new List<string>();
		public readonly List<string> Warnings = new List<string>();
		public ValidationLevel Level;
		public GameTypeSummary Summary;
		public ContentSmokeTest.Result Smoke;

		/// <summary>
		/// Warnings never cause a rejection; only errors do.
		/// </summary>
		public bool Accepted { get { return Errors.Count == 0; } }

		public string ToText()
		{
			StringBuilder sb = new StringBuilder();
			// The level is printed as its numeric value, not its name.
			sb.Append(Accepted ? "Accepted" : "Rejected").Append(" (level ").Append((int)Level).Append(")\n");
			foreach (string e in Errors) { sb.Append("error: ").Append(e).Append('\n'); }
			foreach (string w in Warnings) { sb.Append("warning: ").Append(w).Append('\n'); }
			if (Smoke != null)
			{
				sb.Append(string.Format("smoke: {0} ticks, p99 {1:0.00} ms/tick, peak {2} actors, ",
					Smoke.Ticks, Smoke.P99TickMs, Smoke.PeakActors));
				sb.Append(string.Format("peak {0:N0} instructions/call and {1:N0}/tick\n",
					Smoke.PeakCallInstructions, Smoke.PeakTickInstructions));
			}
			return sb.ToString();
		}

		/// <summary>
		/// Errors and warnings, capped: once the next line would take the UTF-8 size past
		/// maxBytes less a small margin, an ellipsis ends the text.
		/// </summary>
		public string ToShortText(int maxBytes = 2000)
		{
			StringBuilder sb = new StringBuilder();
			List<string> lines = new List<string>();
			foreach (string e in Errors) { lines.Add("error: " + e); }
			foreach (string w in Warnings) { lines.Add("warning: " + w); }
			foreach (string line in lines)
			{
				string piece = line + "\n";
				// The 8-byte margin leaves room for the "…\n" marker, which is 4 bytes in UTF-8,
				// so the result stays under maxBytes.
				if (Encoding.UTF8.GetByteCount(sb.ToString() + piece) > maxBytes - 8)
				{
					sb.Append("…\n");
					break;
				}
				sb.Append(piece);
			}
			// Lines that come after the cut-off are dropped, even a shorter one that would still
			// fit.
			return sb.ToString().TrimEnd('\n');
		}

		/// <summary>
		/// Adding the same message twice keeps one copy, so a rule firing on several paths does not
		/// repeat itself in the report.
		/// </summary>
		internal void Error(string message) { if (!Errors.Contains(message)) { Errors.Add(message); } }
		internal void Warning(string message) { if (!Warnings.Contains(message)) { Warnings.Add(message); } }
	}

	/// <summary>
	/// What validation checks beyond the schema: does the Lua parse, do the images decode, do the
	/// files fit in budgets.
	/// </summary>
	public sealed class ValidationOptions
	{
		public PackageLimits Limits = PackageLimits.Protocol;
		public bool ParseLua = true;
		public bool DecodeImages = true;
		public LuaLimits LuaLimits = LuaLimits.Default;
		public ILuaLog Log;
		public ContentSmokeTest.Options Smoke = new ContentSmokeTest.Options();

		/// <summary>
		/// Rules beyond the schema, supplied by the host rather than hard-coded into a shared validator.
		/// </summary>
		public Func<ContentDatabase, IEnumerable<string>> ExtraChecks;

		/// <summary>
		/// Texture ids the host promises are present even when no file lists them.
		/// </summary>
		public ICollection<string> KnownBaseTextures;
	}
}
