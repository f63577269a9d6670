/*
 * A log sink whose three methods discard every message; ServerServices uses Instance as its
 * default log.
 */
namespace CyleMex.Server
{
    /// <summary>The silent sink for tests.</summary>
    public sealed class NullServerLog : IServerLog
    {
        public static readonly NullServerLog Instance = new NullServerLog();
        public void Info(string message) { }
        public void Warn(string message) { }
        public void Error(string message) { }
    }
}
