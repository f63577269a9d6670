/*
 * Classifies package paths into file kinds, explains why a rejected path is rejected, and
 * pre-scans Lua source for nesting, operator chains and long lines. KindOf is the main classifier:
 * IsModel, PathProblem and the snapshot's overlay and summary rely on its verdict. IsImage and
 * ImageKey test the sprites prefix and the .png suffix directly. PreScanLua walks the text once,
 * keeping a stack of per-bracket counters plus a block depth, and returns the first problem as a
 * line-numbered message. No state is kept between calls.
 */
using System;
using System.Collections.Generic;
namespace CyleMex.Scripting
{
    /// <summary>What the rules say about which paths a game type may and may not have.</summary>
    /// <remarks>
    /// No state, so sizes and folders can be checked before a package is built.
    /// </remarks>
    public static class PackageRules
    {
        /// <summary>
        /// The manifest and the readme are the only root-level files KindOf accepts; every other
        /// path needs at least one folder.
        /// </summary>
        public const string ManifestPath = "gametype.json";
        public const string ReadmePath = "readme.md";
        /// <summary>
        /// This is the one JSON file under system/ other than fighter_base.json that a package may
        /// hold; KindOf classifies it as TuningPatch rather than Content.
        /// </summary>
        public const string TuningPatchPath = "system/tuning.patch.json";
        public const string SpritesFolder = "sprites/";
        public const string ModelsFolder = "view3d/";
        /// <summary>
        /// These are PreScanLua's limits. MaxNesting caps open block keywords and open brackets
        /// together, MaxUnaryRun caps consecutive unary operators, MaxChainOperands caps binary
        /// operators at one bracket level, and MaxPostfix caps calls, indexes and field accesses
        /// chained onto one operand.
        /// </summary>
        public const int MaxNesting = 200;
        public const int MaxUnaryRun = 16;
        public const int MaxChainOperands = 256;
        public const int MaxPostfix = 64;
        /// <summary>
        /// A package cannot supply these system files; PathProblem points the author at the tuning
        /// patch instead.
        /// </summary>
        static bool IsForbiddenSystemFile(string path)
        {
            return path == "system/tuning.json" || path == "system/content.json" || path == "system/tuning.limits.json" || path == "system/assets.json" || path == "system/controls.json";
        }
        /// <summary>
        /// Order matters here. The manifest, readme and tuning patch are matched first, and the png
        /// and md tests come before the folder switch. So an image outside sprites/ or a stray
        /// markdown file is Forbidden whatever folder it sits in. For example,
        /// view3d/fighters/knight.json splits into three parts, is JSON and names a model folder,
        /// so it is Model, while view3d/knight.json is Forbidden.
        /// </summary>
        public static PackageFileKind KindOf(string path)
        {
            if (!ContentPath.IsValidPackagePath(path)) return PackageFileKind.Forbidden;
            if (path == ManifestPath || path == ReadmePath) return PackageFileKind.Metadata;
            if (path == TuningPatchPath) return PackageFileKind.TuningPatch;
            if (path.EndsWith(".png", StringComparison.Ordinal))
                return path.StartsWith(SpritesFolder, StringComparison.Ordinal) ? PackageFileKind.Image : PackageFileKind.Forbidden;
            if (path.EndsWith(".md", StringComparison.Ordinal)) return PackageFileKind.Forbidden;
            if (IsForbiddenSystemFile(path)) return PackageFileKind.Forbidden;
            string[] parts = path.Split('/');
            // A single part means a file at the root that is neither the manifest nor the readme.
            if (parts.Length < 2) return PackageFileKind.Forbidden;
            bool json = path.EndsWith(".json", StringComparison.Ordinal);
            bool flat = parts.Length == 2;
            switch (parts[0])
            {
                // system/ takes only flat files, and of those only fighter_base.json may be JSON;
                // the tuning patch was already matched above.
                case "system":     return flat && (path == "system/fighter_base.json" || !json) ? PackageFileKind.Content : PackageFileKind.Forbidden;
                case "classes":
                case "statuses":
                case "bots":
                case "modes":      return flat ? PackageFileKind.Content : PackageFileKind.Forbidden;
                case "view3d":     return parts.Length == 3 && json && IsModelFolder(parts[1]) ? PackageFileKind.Model : PackageFileKind.Forbidden;
                // actors/ is the only folder whose files may sit in deeper folders and have any
                // extension the path check accepts.
                case "actors":     return PackageFileKind.Content;
                case "arenas":
                case "huds":
                case "effects":
                case "sounds":     return flat && json ? PackageFileKind.Content : PackageFileKind.Forbidden;
                default:           return PackageFileKind.Forbidden;
            }
        }
        /// <summary>
        /// For a path to be a model, its second segment under view3d/ must be one of these names.
        /// </summary>
        public static bool IsModelFolder(string folder)
        {
            return folder == "fighters" || folder == "poses" || folder == "actors" || folder == "statuses" || folder == "effects" || folder == "arenas";
        }
        public static bool IsModel(string path) { return KindOf(path) == PackageFileKind.Model; }
        /// <summary>
        /// Unlike IsModel, this does not go through KindOf. It tests only the prefix and the
        /// suffix, and it returns false for null.
        /// </summary>
        public static bool IsImage(string path) { return path != null && path.EndsWith(".png", StringComparison.Ordinal) && path.StartsWith(SpritesFolder, StringComparison.Ordinal); }
        /// <summary>
        /// Expects a path that passes IsImage and strips the folder and the extension. For example,
        /// sprites/hero/idle.png has 21 characters, so Substring(8, 9) gives hero/idle. A path
        /// shorter than the prefix plus the suffix makes Substring throw.
        /// </summary>
        public static string ImageKey(string path)
        {
            return path.Substring(SpritesFolder.Length, path.Length - SpritesFolder.Length - ".png".Length);
        }

        /// <summary>Why a package path isn't one the game lets a game type have, or null if it is.</summary>
        public static string PathProblem(string path)
        {
            // A path that fails the syntax check is reported first. Only paths KindOf rejects
            // reach the messages below, which are tried from most to least specific.
            if (!ContentPath.IsValidPackagePath(path))
                return string.Format("'{0}' is not a valid package path (lower-case letters, digits, '_' and '-', at most 5 folders, .json/.lua/.png/.md, {1} characters)",
                                     path, 96);
            if (KindOf(path) != PackageFileKind.Forbidden) return null;
            if (path.EndsWith(".png", StringComparison.Ordinal)) return "'" + path + "': images go under " + SpritesFolder;
            if (path.StartsWith("menus/", StringComparison.Ordinal)) return "'" + path + "': menus can't be changed by a game type";
            if (path.StartsWith(ModelsFolder, StringComparison.Ordinal)) return "'" + path + "': 3D models go in view3d/fighters, poses, actors, statuses, effects or arenas, one .json file each";
            if (IsForbiddenSystemFile(path)) return "'" + path + "' can't be replaced (change tuning numbers in " + TuningPatchPath + ")";
            return "'" + path + "' is not a file a game type may hold";
        }

        /// <summary>
        /// Holds the counters for one bracket level. PreScanLua keeps a stack of these, starting
        /// with a base level for the chunk itself, so operators inside parentheses are counted
        /// apart from the enclosing expression.
        /// </summary>
        sealed class Level
        {
            public int ChainOperators;
            public int Postfix;
        }

        /// <summary>
        /// The kind of the previous token. It tells a binary minus from a unary one, and a call or
        /// index from a new parenthesised expression.
        /// </summary>
        enum Tok
        {
            None,
            Name,
            Keyword,
            Number,
            String,
            Open,
            Close,
            Dot,
            Colon,
            Operator,
            Separator,
        }

        /// <summary>
        /// One token at a time over Lua source, looking for nesting, operator chains and lines longer
        /// than the checker takes. Strings and comments are skipped.
        /// </summary>
        /// <returns>A problem to report, or null.</returns>
        public static string PreScanLua(string text, int maxLineChars = 4096)
        {
            if (text == null) return null;
            // The base level is never popped, so levels.Count - 1 is the number of brackets open
            // and depth is the number of blocks open.
            List<Level> levels = new List<Level> { new Level() };
            int depth = 0;
            int line = 1, lineStart = 0;
            string Problem(string what) { return "line " + line + ": " + what; }

            int unaryRun = 0;
            Tok last = Tok.None;
            int i = 0, n = text.Length;
            while (i < n)
            {
                char ch = text[i];
                // A line's length counts the characters before the newline, a carriage return
                // included. It is checked only when the newline is reached; the last line is
                // checked after the loop.
                if (ch == '\n') if (i - lineStart > maxLineChars) return Problem("the line is longer than " + maxLineChars + " characters"); else { line++; lineStart = i + 1; i++; continue; }
                if (ch == ' ' || ch == '\t' || ch == '\r' || ch == '\f' || ch == '\v') { i++; continue; }
                // The tokens below update the counters of the innermost open bracket.
                Level top = levels[levels.Count - 1];

                // A comment leaves last and the counters as they were. A short comment stops
                // before its newline, so the check at the top of the loop still counts that line.
                if (ch == '-' && i + 1 < n && text[i + 1] == '-')
                {
                    i += 2;
                    int eq = LongBracketLevel(text, i);
                    if (eq < 0) { while (i < n && text[i] != '\n') i++; continue; }
                    string problem = SkipLong(text, ref i, eq, ref line, ref lineStart, maxLineChars);
                    if (problem != null) return Problem(problem);
                    continue;
                }
                // A quoted string ends at its matching quote or at a raw newline, which is left
                // for the main loop to count. A backslash skips the next character, and an escaped
                // newline advances the line count here instead.
                if (ch == '"' || ch == '\'')
                {
                    i++;
                    for (; i < n && text[i] != ch && text[i] != '\n'; i++)
                        if (text[i] == '\\' && i + 1 < n)
                        {
                            if (text[i + 1] == '\n') { line++; lineStart = i + 2; }
                            i++;
                        }
                    if (i < n && text[i] == ch) i++;
                    last = Operand(top, last, Tok.String, ref unaryRun);
                    continue;
                }
                // A [ that does not open [[ or [=[ falls through to the bracket handling below as
                // an index.
                if (ch == '[')
                {
                    int eq = LongBracketLevel(text, i);
                    if (eq >= 0)
                    {
                        string problem = SkipLong(text, ref i, eq, ref line, ref lineStart, maxLineChars);
                        if (problem != null) return Problem(problem);
                        last = Operand(top, last, Tok.String, ref unaryRun);
                        continue;
                    }
                }

                if (char.IsLetter(ch) || ch == '_')
                {
                    int start = i; while (i < n && (char.IsLetterOrDigit(text[i]) || text[i] == '_')) i++;
                    string word = text.Substring(start, i - start);
                    switch (word)
                    {
                        case "function":
                        case "do":
                        case "if":
                        case "repeat":
                            // Block keywords share the nesting budget with brackets. For example,
                            // 150 open blocks plus 51 open brackets gives 201, which is over
                            // MaxNesting.
                            if (++depth + levels.Count - 1 > MaxNesting) return Problem("blocks and brackets nest deeper than " + MaxNesting);
                            ResetLevel(top); unaryRun = 0; last = Tok.Keyword;
                            break;
                        case "end":
                        case "until":
                            // An unmatched end or until does not take depth below zero.
                            if (depth > 0) depth--;
                            ResetLevel(top); unaryRun = 0; last = Tok.Keyword;
                            break;
                        case "not":
                            if (++unaryRun > MaxUnaryRun) return Problem("more than " + MaxUnaryRun + " unary operators in a row");
                            last = Tok.Operator;
                            break;
                        case "and":
                        case "or":
                            Level level = top;
                            // This counts operators, not operands: the 256th operator at one level
                            // means 257 operands, which is reported.
                            if (++level.ChainOperators >= MaxChainOperands) return Problem("more than " + MaxChainOperands + " operands in one expression");
                            top.Postfix = 0; unaryRun = 0;
                            last = Tok.Operator;
                            break;
                        case "nil":
                        case "true":
                        case "false":
                            last = Operand(top, last, Tok.Name, ref unaryRun);
                            break;
                        default:
                            // Other keywords such as local, return or then begin a new statement
                            // or clause, so the counts at this level start over.
                            if (IsKeyword(word)) { ResetLevel(top); unaryRun = 0; last = Tok.Keyword; break; }
                            // a name after . or : is a field
                            if (last == Tok.Dot || last == Tok.Colon) { last = Tok.Name; break; }
                            last = Operand(top, last, Tok.Name, ref unaryRun);
                            break;
                    }
                    continue;
                }
                // Numbers are consumed loosely: letters, digits and dots run together. An e, E, p
                // or P followed by a sign takes the sign too, so 1e-5 is one token rather than 1e
                // minus 5.
                if (char.IsDigit(ch) || (ch == '.' && i + 1 < n && char.IsDigit(text[i + 1])))
                {
                    i++;
                    while (i < n)
                    {
                        char c = text[i];
                        bool exponent = (c == 'e' || c == 'E' || c == 'p' || c == 'P') && i + 1 < n && (text[i + 1] == '+' || text[i + 1] == '-');
                        if (exponent) i += 2;
                        else if (char.IsLetterOrDigit(c) || c == '.') i++;
                        else break;
                    }
                    last = Operand(top, last, Tok.Number, ref unaryRun); continue;
                }

                switch (ch)
                {
                    case '(': case '[': case '{':
                        // After an operand, an opening bracket is a call or index and extends the
                        // postfix chain; otherwise it starts a fresh expression and the chain is
                        // cleared. Either way a new level is pushed before the combined nesting is
                        // checked.
                        if (EndsOperand(last) && ++top.Postfix > MaxPostfix) return Problem("more than " + MaxPostfix + " calls or fields in a row");
                        if (!EndsOperand(last)) top.Postfix = 0;
                        unaryRun = 0;
                        levels.Add(new Level());
                        if (levels.Count - 1 + depth > MaxNesting) return Problem("blocks and brackets nest deeper than " + MaxNesting);
                        last = Tok.Open; i++;
                        continue;
                    case ')': case ']': case '}':
                        // A closer with only the base level open is ignored, so the base level
                        // stays.
                        if (levels.Count > 1) levels.RemoveAt(levels.Count - 1);
                        unaryRun = 0; last = Tok.Close; i++;
                        continue;
                    case '.':
                        // Three dots are the vararg operand; two dots are concatenation and count
                        // as a chain operator.
                        if (i + 1 < n && text[i + 1] == '.')
                        {
                            int dots = i + 2 < n && text[i + 2] == '.' ? 3 : 2;
                            i += dots;
                            if (dots == 3) last = Operand(top, last, Tok.Name, ref unaryRun);
                            else
                            {
                                if (++top.ChainOperators >= MaxChainOperands) return Problem("more than " + MaxChainOperands + " operands in one expression");
                                top.Postfix = 0; unaryRun = 0;
                                last = Tok.Operator;
                            }
                            break;
                        }
                        // A single dot is a field access and extends the postfix chain.
                        if (++top.Postfix > MaxPostfix) return Problem("more than " + MaxPostfix + " calls or fields in a row");
                        last = Tok.Dot; i++;
                        break;
                    case ':':
                        // A double colon marks a goto label, so it ends the expression. A single
                        // colon is a method call and counts as postfix.
                        if (i + 1 < n && text[i + 1] == ':') { i += 2; ResetLevel(top); last = Tok.Separator; break; }
                        if (++top.Postfix > MaxPostfix) return Problem("more than " + MaxPostfix + " calls or fields in a row");
                        last = Tok.Colon; i++;
                        break;
                    case ',': case ';':
                        ResetLevel(top); unaryRun = 0;
                        last = Tok.Separator; i++;
                        break;
                    default:
                    {
                        // A lone = is assignment and separates expressions. == falls through to
                        // OperatorLength, which returns 2 for it.
                        if (ch == '=' && (i + 1 >= n || text[i + 1] != '=')) { ResetLevel(top); unaryRun = 0; last = Tok.Separator; i++; break; }
                        int op = OperatorLength(text, i);
                        if (op > 0)
                        {
                            // Only a single -, # or ~ after something that is not an operand is
                            // unary. In a - -b, the first minus is binary and the second is unary.
                            bool unary = (ch == '-' || ch == '#' || ch == '~') && op == 1 && !EndsOperand(last);
                            if (unary) { if (++unaryRun > MaxUnaryRun) return Problem("more than " + MaxUnaryRun + " unary operators in a row"); }
                            else
                            {
                                if (++top.ChainOperators >= MaxChainOperands) return Problem("more than " + MaxChainOperands + " operands in one expression");
                                top.Postfix = 0; unaryRun = 0;
                            }
                            last = Tok.Operator; i += op;
                        }
                        else i++;
                        break;
                    }
                }
            }
            // The last line has no newline to trigger the check inside the loop.
            if (n - lineStart > maxLineChars) return Problem("the line is longer than " + maxLineChars + " characters");
            return null;
        }

        /// <summary>
        /// Any operand ends a unary run. A string right after an operand is a call with a string
        /// argument and extends the postfix chain. Any other operand after an operand must begin a
        /// new statement, so the level's counts are reset.
        /// </summary>
        static Tok Operand(Level level, Tok last, Tok token, ref int unaryRun)
        {
            unaryRun = 0;
            if (token == Tok.String && EndsOperand(last)) { level.Postfix++; return token; }
            if (EndsOperand(last)) ResetLevel(level);
            return token;
        }
        /// <summary>
        /// After these tokens, a following bracket or string is a call, and a following minus is
        /// binary.
        /// </summary>
        static bool EndsOperand(Tok t) { return t == Tok.Name || t == Tok.Number || t == Tok.String || t == Tok.Close; }
        static void ResetLevel(Level level) { level.ChainOperators = 0; level.Postfix = 0; }
        /// <summary>
        /// Returns the number of = signs in a long bracket starting at i, so [==[ gives 2. Returns
        /// -1 if the text at i is not a [, then any number of =, then another [.
        /// </summary>
        static int LongBracketLevel(string text, int i)
        {
            if (i >= text.Length || text[i] != '[') return -1;
            int j = i + 1, eq = 0;
            while (j < text.Length && text[j] == '=') { eq++; j++; }
            return j < text.Length && text[j] == '[' ? eq : -1;
        }
        /// <summary>
        /// Expects i at the opening [ and moves it past the closer with the same number of = signs.
        /// Text with no closer runs to the end and returns null, leaving i at the text length.
        /// Newlines inside are counted and their lines checked as in the main loop.
        /// </summary>
        static string SkipLong(string text, ref int i, int eq, ref int line, ref int lineStart, int maxLineChars)
        {
            i += eq + 2;
            string closer = "]" + new string('=', eq) + "]";
            while (i < text.Length)
            {
                if (text[i] == '\n') { if (i - lineStart > maxLineChars) return "the line is longer than " + maxLineChars + " characters"; line++; lineStart = i + 1; }
                else if (text[i] == ']' && string.CompareOrdinal(text, i, closer, 0, closer.Length) == 0) { i += closer.Length; return null; }
                i++;
            }
            return null;
        }

        // Lua's operators, two characters where there are two
        static int OperatorLength(string text, int i)
        {
            // b is NUL past the end, so a final character still gets a length.
            char a = text[i], b = i + 1 < text.Length ? text[i + 1] : '\0';
            switch (a)
            {
                case '=': case '~': case '<': case '>':
                    // A lone = gives 0 because PreScanLua handles assignment itself. ~, < and >
                    // are one character unless followed by =, and << and >> are shifts.
                    return b == '=' || (a == '<' && b == '<') || (a == '>' && b == '>') ? 2 : (a == '=' ? 0 : 1);
                case '/': return b == '/' ? 2 : 1;
                case '+': case '-': case '*': case '%': case '^': case '#': case '&': case '|': return 1;
                // Anything that is not an operator returns 0, and the caller skips that character.
                default: return 0;
            }
        }
        /// <summary>
        /// These are the keywords PreScanLua treats only as clause breaks. not, and, or, nil, true,
        /// false and the block keywords are matched before this is called.
        /// </summary>
        static bool IsKeyword(string word)
        {
            switch (word)
            {
                case "break": case "else": case "elseif": case "for": case "goto": case "in": case "local":
                case "return": case "then": case "while": return true;
                default: return false;
            }
        }
    }
}
