/*
 * Bundles the clock, log, Standard content, match runners, game-type store, validation and base
 * content source, all fixed at construction. The clock is required, a missing log falls back to
 * NullServerLog, and the other services stay null when absent. ReportClientFault logs each
 * prediction fault and then raises ClientFaultReported.
 */
using System;
using GameCommons.CustomContent;
using CyleMex.Net;
using CyleMex.Scripting;

namespace CyleMex.Server
{
    /// <summary>
    /// The Unity-free server plugs.
    /// </summary>
    public sealed class ServerServices : IServerServices
    {
        public System.Action<GameCommons.CustomContent.Hash32, CyleMex.Net.PlayerKey, System.Net.IPAddress, CyleMex.Net.PredictionFaultKind> ClientFaultReported;

        public ServerServices(IServerClock clock, IServerLog log, StandardContent content = null,
                              IMatchRunnerFactory runners = null, IGameTypeStore gameTypes = null,
                              IValidationService validation = null,
                              IContentSource baseSource = null)
        {
            Clock = clock ?? throw new ArgumentNullException(nameof(clock));
            Log = log ?? NullServerLog.Instance;
            Content = content;
            Runners = runners;
            GameTypes = gameTypes;
            Validation = validation;
            BaseSource = baseSource;
        }

        public IServerClock Clock { get; }
        public IServerLog Log { get; }
        public StandardContent Content { get; }
        public IMatchRunnerFactory Runners { get; }
        public IGameTypeStore GameTypes { get; }
        public IValidationService Validation { get; }
        public IContentSource BaseSource { get; }

        public void ReportClientFault(Hash32 packageHash, PlayerKey playerKey, System.Net.IPAddress address,
                                      PredictionFaultKind kind)
        {
            // A zero package hash is logged as Standard.
            Log.Info($"prediction fault {kind} on game type {(packageHash.IsZero ? "Standard" : packageHash.Short)} from key {playerKey.Short} ({address})");
            // A handler that throws is logged as an error, and the exception does not reach the
            // caller.
            try { ClientFaultReported?.Invoke(packageHash, playerKey, address, kind); }
            catch (Exception e) { Log.Error("client fault handler failed: " + LogText.Clean(e.Message)); }
        }
    }
}
