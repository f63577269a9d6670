// Stand-in for the maker's GameCommons library (GameCommons.Lua): where scripts' log lines go.
using System.Collections.Generic;

namespace GameCommons.Lua
{
    public interface ILuaLog
    {
        void Info(string message);
        void Warning(string message);
        void Error(string message);
    }

    /// <summary>Writes to the engine's debug log.</summary>
    public sealed class DebugLuaLog : ILuaLog
    {
        public void Info(string message) => UnityEngine.Debug.Log(message);
        public void Warning(string message) => UnityEngine.Debug.LogWarning(message);
        public void Error(string message) => UnityEngine.Debug.LogError(message);
    }

    /// <summary>Keeps every line, for a report or a test to read.</summary>
    public sealed class CollectingLuaLog : ILuaLog
    {
        public enum Level { Info, Warning, Error }

        private readonly List<(Level Level, string Message)> lines = new List<(Level, string)>();

        public IReadOnlyList<(Level Level, string Message)> Lines => lines;

        public void Info(string message) { lock (lines) lines.Add((Level.Info, message)); }
        public void Warning(string message) { lock (lines) lines.Add((Level.Warning, message)); }
        public void Error(string message) { lock (lines) lines.Add((Level.Error, message)); }
    }
}
