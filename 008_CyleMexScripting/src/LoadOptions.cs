using System;
using System.Collections.Generic;
using GameCommons.Lua;
using MoonSharp.Interpreter;
using Newtonsoft.Json;
using CyleMex.Model;

namespace CyleMex.Scripting
{
    /// <summary>
    /// How far a content load runs.
    /// </summary>
#if LEGACY_LOAD_MODE // the copy in ContentLoadMode.cs is the one its callers use
    public enum ContentLoadMode
    {
        Both,

        Headless,

        Coherence,
    }
#endif

    /// <summary>
    /// Reports completed Lua files out of a known total. Progress is read from
    /// another thread, hence the atomics.
    /// </summary>
    public sealed class ContentLoadProgress
    {
        private int done;
        private int total;
        /// <summary>
        /// An int flag, 0 or 1, read and written only through Volatile.
        /// </summary>
        private int finished;

        public int Done
        {
            get { return System.Threading.Volatile.Read(ref done); }
        }

        public int Total
        {
            get { return System.Threading.Volatile.Read(ref total); }
        }

        public bool Finished
        {
            get { return System.Threading.Volatile.Read(ref finished) != 0; }
        }

        // Per file, capped below 1 until the load finishes.
        public float Fraction
        {
            // Capped at 0.99 until Finish, so a bar never reads full early; Done past Total caps
            // too. E.g. 50 of 50 gives 0.99, and a total of 0 gives 0.
            get
            {
                if (Finished) return 1f;
                int expected = Total;
                if (expected <= 0) return 0f;
                return Math.Min(0.99f, (float)Done / expected);
            }
        }

        internal void Expect(int luaFiles)
        {
            System.Threading.Volatile.Write(ref total, luaFiles);
        }

        internal void Ran()
        {
            // Interlocked makes the read-modify-write atomic; the other setters are plain
            // publishing writes.
            System.Threading.Interlocked.Increment(ref done);
        }

        internal void Finish()
        {
            System.Threading.Volatile.Write(ref finished, 1);
        }
    }

#if LEGACY_ISSUE_SEVERITY // the copy in IssueSeverity.cs is the one its callers use
    public enum IssueSeverity
    {
        Warning,
        Error,
    }
#endif

    public sealed class ContentIssue
    {
        public IssueSeverity Severity;
        public string Path;
        public string Message;

        public override string ToString()
        {
            // Path is left out; the messages the loader writes already embed the path.
            return string.Format("{0}: {1}", Severity, Message);
        }
    }

    /// <summary>
    /// Collects load problems and logs each one.
    /// </summary>
    public sealed class ContentLoadReport
    {
        private readonly List<ContentIssue> issues = new List<ContentIssue>();
        private readonly ILuaLog log;

        internal ContentLoadReport(ILuaLog log) { this.log = log; }

        public IReadOnlyList<ContentIssue> Issues { get { return issues; } }

        /// <summary>
        /// Any Error makes the load unusable; warnings never do, and an empty report is usable.
        /// </summary>
        public bool IsUsable { get { return !issues.Exists(delegate(ContentIssue i) { return i.Severity == IssueSeverity.Error; }); } }

        internal void Error(string path, string message)
        {
            issues.Add(new ContentIssue { Severity = IssueSeverity.Error, Path = path, Message = message });
            // Path is kept on the issue but not logged; the message text carries it.
            log.Error("[Content] " + message);
        }

        internal void Warning(string path, string message)
        {
            issues.Add(new ContentIssue { Severity = IssueSeverity.Warning, Path = path, Message = message });
            log.Warning("[Content] " + message);
        }
    }
}
