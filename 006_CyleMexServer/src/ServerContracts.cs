/*
 * Declares the contracts the server host works through: a clock, a log, the base content, a
 * factory for match runners, a store of uploaded game types and a validation service, all reached
 * through IServerServices, plus the state enums shared across the server. The game type store
 * gives each package hash a StoredState through Lookup, and both of its default methods build on
 * that lookup alone. Several enums give one value more than one name. Aliased names share the same
 * number, so a switch cannot have a case for both.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using GameCommons.CustomContent;
using CyleMex.Net;
using CyleMex.Scripting;

namespace CyleMex.Server
{
    /// <summary>
    /// Messages go out at three levels, and each implementation chooses where they end up;
    /// ConsoleLog in the start program writes them to standard output.
    /// </summary>
    public interface IServerLog
    {
        void Info(string message);
        void Warn(string message);
        void Error(string message);
    }

    /// <summary>Now is monotonic seconds; UnixTime is the wall clock.</summary>
    public interface IServerClock
    {
        double Now { get; }
        uint UnixTime { get; }
    }

    public interface IServerServices
    {
        IServerClock Clock { get; }
        IServerLog Log { get; }
        StandardContent Content { get; }
        IMatchRunnerFactory Runners { get; }
        IGameTypeStore GameTypes { get; }
        IValidationService Validation { get; }
        IContentSource BaseSource { get; }
        void ReportClientFault(Hash32 packageHash, PlayerKey playerKey, IPAddress address, PredictionFaultKind kind);
    }

    public interface IMatchRunner : IDisposable
    {
        RunnerStatus Status { get; }
        MatchInfo Info { get; }
        void Start(MatchSetup setup);
        void Tick(in TickInput input);
        bool TryTakeOutput(out TickOutput output);
        void RemovePlayer(ushort playerId);
        void AddSpectator(ushort playerId, string name);
    }

    public interface IMatchRunnerFactory
    {
        IMatchRunner Create(Hash32 packageHash, bool hasScripts);
        bool CanStart(bool hasScripts);
    }

    public interface IGameTypeStore
    {
        GameTypePolicy Policy { get; }
        PackageLimits Limits { get; }
        IReadOnlyList<StoredGameType> Listed { get; }
        /// <summary>
        /// Returns the hash's state and, through entry, its stored record; Publish and IsBlocked
        /// decide only on the state this returns.
        /// </summary>
        StoredState Lookup(Hash32 hash, out StoredGameType entry);
        void Accept(PackageSnapshot package, GameTypeSummary summary, Uploader uploader, string report);
        IReadOnlyList<PackageSnapshot> StalePublished();
        void Renew(PackageSnapshot package, GameTypeSummary summary, bool accepted, string report);
        void Reject(PackageSnapshot package, Uploader uploader, string report);
        void Hold(PackageSnapshot package, Uploader uploader, string reason);
        void Used(Hash32 hash);
        void Faulted(Hash32 hash, string text);
        bool Report(Hash32 hash, Uploader reporter, ReportReason reason, string text);
        bool IsUploadBanned(PlayerKey key, IPAddress address);
        IReadOnlyList<Hash32> PollBlocked(double now);

        /// <summary>Puts an accepted type on the list, once; its first publisher is kept.</summary>
        void Publish(Hash32 hash, Uploader publisher)
        {
            // Unknown, rejected, blocked and held hashes are left alone, and an entry that is
            // already published returns here, so a repeat call changes nothing.
            if (Lookup(hash, out var stored) != StoredState.Accepted || stored.Published) return;
            stored.Published = true;
            // The publish time comes from the UTC wall clock, not from IServerClock.
            stored.PublishedAt = DateTime.UtcNow;
            stored.PublisherName = publisher.Name;
            stored.PublisherKey = publisher.Key.ToString();
        }

        /// <summary>A package is blocked when it, or any part of it (its images), is.</summary>
        bool IsBlocked(Hash32 hash, IEnumerable<Hash32> parts)
            => Lookup(hash, out _) == StoredState.Blocked || parts.Any(p => Lookup(p, out _) == StoredState.Blocked);
    }

    public interface IValidationService
    {
        bool Submit(PackageSnapshot package, Action<ValidationUpdate> onUpdate, out string refusal);
        void Poll();
    }

    /// <summary>
    /// Unknown comes first, so a default StoredState is Unknown.
    /// </summary>
    public enum StoredState { Unknown, Accepted, Rejected, Blocked, Held }

    public enum RunnerState { Loading, Ready, Running, Slow, Faulted }

    /// <summary>Sent as a byte over the worker pipe; 0 means no fault.</summary>
    public enum RunnerFault : byte { None, EngineError, Lua, Timeout, WorkerExited }

    /// <summary>How a seat's input for a tick came about; Zero (fresh input) repeats nothing.</summary>
    public enum InputRepeat : byte { Fresh, Starved, Cleared, Zero = Fresh }

    public enum InputVerdict { Accepted, BadSeq }

    /// <summary>
    /// Listen is another name for Lan, so the enum has a single value, 0.
    /// </summary>
    public enum ListenMode { Lan, Listen = Lan }

    /// <summary>
    /// Open and Bound both equal Listed, so the enum has four distinct values: Connecting 0, Listed
    /// 1, Offline 2 and Refused 3.
    /// </summary>
    public enum RendezvousState { Connecting, Listed, Offline, Refused, Open = Listed, Bound = Listed }

    public enum Admission { Ok, Drop, Flood }

    /// <summary>Connected is the lobby (browsing, no room); Ended is final.</summary>
    public enum SessionState { Connected, InRoom, InMatch, Ended, Online = Connected, Browsing = Connected }
}
