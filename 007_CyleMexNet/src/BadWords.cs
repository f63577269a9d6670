using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace CyleMex.Net
{
    /// <summary>
    /// A chat word filter: either one rule built from a plain word list, or an ordered
    /// list of regex rules with replacements read from XML.
    /// </summary>
    public sealed class BadWords
    {
        // A rule that runs past this budget counts as a match: the filter fails closed.
        private static readonly TimeSpan RuleTimeout = TimeSpan.FromMilliseconds(50);

        /// <summary>
        /// With no rules, Contains is false and Filter returns its input.
        /// </summary>
        public static readonly BadWords None = new BadWords(Array.Empty<Rule>(), 0);

        private sealed class Rule
        {
            public Regex Pattern = null!;
            /// <summary>
            /// Null only for the word-list rule, which stars hits. XML rules always get a string,
            /// so an empty replace deletes the hit but keeps its edge spaces.
            /// </summary>
            public string Replacement;
        }

        private readonly Rule[] rules;

        public BadWords(IEnumerable<string> words)
        {
            // Words are trimmed, blanks dropped and duplicates merged ignoring case. Count holds
            // the words, though they form a single rule.
            var distinct = (words ?? Array.Empty<string>()).Select(w => (w ?? "").Trim())
                .Where(w => w.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            Count = distinct.Count;
            if (distinct.Count == 0)
            {
                rules = Array.Empty<Rule>();
                return;
            }

            // Alternation takes the first alternative that matches at a position, so longer words
            // go first: "cats" must come before "cat" or only "cat" is replaced. Escaping keeps
            // each word literal.
            string alternation = string.Join("|", distinct.OrderByDescending(w => w.Length).Select(Regex.Escape));
            rules = new[]
            {
                // Longest words first, and a word only counts where it is not part of a
                // longer run of letters or digits.
                new Rule { Pattern = new Regex(@"(?<![\p{L}\p{N}])(?:" + alternation + @")(?![\p{L}\p{N}])",
                    RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, RuleTimeout) },
            };
        }

        private BadWords(Rule[] rules, int count)
        {
            this.rules = rules;
            Count = count;
        }

        /// <summary>How many distinct words or rules the filter holds.</summary>
        public int Count { get; }

        /// <summary>
        /// A file of one word per line, with # comments and blank lines, or the XML form,
        /// recognised by its content rather than by the file's extension.
        /// </summary>
        public static BadWords Load(string path)
        {
            string text = File.ReadAllText(path);
            // A byte-order mark and leading whitespace are skipped. Any file whose first text is
            // '<' is read as XML.
            if (text.TrimStart('\uFEFF', ' ', '\t', '\r', '\n').StartsWith("<", StringComparison.Ordinal))
            {
                return FromSaltXml(text);
            }

            // Trim also strips the '\r' of CRLF line ends.
            return new BadWords(text.Split('\n').Select(l => l.Trim())
                .Where(l => l.Length > 0 && !l.StartsWith("#", StringComparison.Ordinal)));
        }

        /// <summary>
        /// <c>badWord</c> records with a <c>regex</c> and a <c>replace</c>, in the order they
        /// are written: each rewrite runs after every one before it, so a later rule sees
        /// earlier replacements.
        /// </summary>
        public static BadWords FromSaltXml(string xml)
        {
            var rules = new List<Rule>();
            // Records count wherever they sit in the tree. Malformed XML or an invalid pattern
            // throws instead of being skipped.
            foreach (XElement element in XDocument.Parse(xml).Descendants("badWord"))
            {
                string expression = (string)element.Element("regex");
                if (string.IsNullOrEmpty(expression))
                {
                    continue;
                }

                rules.Add(new Rule
                {
                    Pattern = new Regex(expression, RegexOptions.CultureInvariant, RuleTimeout),
                    Replacement = (string)element.Element("replace") ?? "",
                });
            }

            return new BadWords(rules.ToArray(), rules.Count);
        }

        /// <summary>Whether any rule matches; a rule that times out counts as a match.</summary>
        public bool Contains(string text)
        {
            // Null or empty text never matches, even with rules.
            if (rules.Length == 0 || string.IsNullOrEmpty(text))
            {
                return false;
            }

            try
            {
                foreach (var rule in rules)
                {
                    if (rule.Pattern.IsMatch(text))
                    {
                        return true;
                    }
                }

                return false;
            }
            catch (RegexMatchTimeoutException)
            {
                return true;
            }
        }

        /// <summary>The text with every hit rewritten; if a rule times out, the whole text is starred.</summary>
        public string Filter(string text)
        {
            // On a timeout the stars keep the text's length, so nothing of the original shows.
            return TryFilter(text, out string filtered) ? filtered : new string('*', text.Length);
        }

        /// <summary>
        /// The same rewrite, and whether it ran to completion. On a timeout
        /// <paramref name="filtered"/> is null.
        /// </summary>
        public bool TryFilter(string text, out string filtered)
        {
            filtered = text;
            if (rules.Length == 0 || string.IsNullOrEmpty(text))
            {
                return true; // there was nothing to run, which is a success, not a timeout
            }

            try
            {
                foreach (var rule in rules)
                {
                    // Each rule runs on the previous rule's output, not on the original text.
                    filtered = rule.Pattern.Replace(filtered, m => Replace(rule, m));
                }

                return true;
            }
            catch (RegexMatchTimeoutException)
            {
                filtered = null;
                return false;
            }
        }

        /// <summary>
        /// A rule without a replacement stars every character of the hit. Otherwise the
        /// replacement takes the place of the hit, while spaces at either edge of the hit
        /// are kept, so a rewrite never swallows the spacing around a word.
        /// </summary>
        private static string Replace(Rule rule, Match m)
        {
            if (rule.Replacement == null)
            {
                return new string('*', m.Length);
            }

            string matched = m.Value;
            // Example: the hit " foo " with replacement "x" becomes " x ".
            int leading = 0;
            while (leading < matched.Length && matched[leading] == ' ')
            {
                leading++;
            }

            int trailing = 0;
            // Bounded by what leading left, so a hit made only of spaces is counted once, not
            // twice.
            while (trailing < matched.Length - leading && matched[matched.Length - 1 - trailing] == ' ')
            {
                trailing++;
            }

            // Result expands group references such as $1 in the replacement.
            return matched.Substring(0, leading) + m.Result(rule.Replacement) + matched.Substring(matched.Length - trailing);
        }
    }
}
