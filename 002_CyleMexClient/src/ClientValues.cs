using System;
using System.Collections.Generic;
using CyleMex.Model;
using CyleMex.Net;

namespace CyleMex.Client
{
    /// <summary>How this client left a room.</summary>
    public sealed class RoomExit
    {
        public RoomExit(ushort roomId, bool fromServer, GameLeftReason reason, string text, string message)
        {
            RoomId = roomId;
            FromServer = fromServer;
            Reason = reason;
            Text = text ?? "";
            Message = message;
        }

        public ushort RoomId { get; }
        /// <summary>False when the connection dropped and nothing was confirmed.</summary>
        public bool FromServer { get; }
        public GameLeftReason Reason { get; }
        /// <summary>The server's own words.</summary>
        public string Text { get; }
        /// <summary>What to tell the player, or null when there is nothing to say.</summary>
        public string Message { get; }
    }

    /// <summary>Why a connection ended, in the player's words, and whether it is retried.</summary>
    public sealed class DisconnectInfo
    {
        /// <summary>The reason's code: "name", "banned", "version", "timed out", …</summary>
        public string Code;
        public string Message;
        public bool Retry;
        /// <summary>Set when a retry was scheduled.</summary>
        public double RetryInSeconds;

        public static DisconnectInfo Left() =>
            new DisconnectInfo { Code = "left", Message = "You're offline." };

        /// <summary>A problem found before anything was sent: retrying would not help.</summary>
        public static DisconnectInfo Local(string code, string message) =>
            new DisconnectInfo { Code = code, Message = message };

        /// <summary>From a transport or server reason ("code: detail").</summary>
        public static DisconnectInfo FromReason(string reason, string label, string buildId, bool wasOnline)
        {
            string code = Reasons.CodeOf(reason);
            string detail = code == (reason ?? "") ? "" : Reasons.DetailOf(reason).Trim();
            string where = string.IsNullOrEmpty(label) ? "the server" : label;
            var info = new DisconnectInfo { Code = code, Retry = true };
            switch (code)
            {
                case "name":
                    info.Message = detail.Length > 0 ? detail : "That name can't be used.";
                    info.Retry = false;
                    break;
                case "banned":
                    info.Message = "You can't join " + where + ".";
                    info.Retry = false;
                    break;
                case "version":
                case "content":
                case "hello":
                    info.Message = where + " runs another version of CyleMex (this is "
                        + (string.IsNullOrEmpty(buildId) ? "an unnamed build" : buildId) + "): " + detail;
                    info.Retry = false;
                    break;
                case "duplicate":
                    info.Message = "You're already online on " + where + " from another place.";
                    break;
                case "shutdown":
                case "host_quit":
                    info.Message = where + " closed: " + detail;
                    break;
                case "busy":
                case "full":
                    info.Message = where + " is busy: " + detail;
                    break;
                default:
                    info.Message = (wasOnline ? "Lost the connection to " : "Couldn't connect to ")
                        + where + (detail.Length > 0 ? " (" + detail + ")." : ".");
                    break;
            }
            return info;
        }
    }

    /// <summary>How long to wait before reconnecting: soon at first, backing off to half a minute.</summary>
    public static class ReconnectPolicy
    {
        static readonly double[] Delays = { 1, 2, 4, 8, 15, 30 };

        public static double Delay(int failedAttempts) =>
            Delays[Math.Max(0, Math.Min(failedAttempts, Delays.Length - 1))];
    }

    /// <summary>One entity's pose at a stored frame.</summary>
    public struct PoseSample
    {
        public float X, Y;
        public float Rotation;
        public int FrameCol, FrameRow;
    }

    /// <summary>What the scene does for an online match: the GameRoot drives OnlineMatchDriver.Frame with it.</summary>
    public interface IOnlineMatchView
    {
        /// <summary>Run before each simulated tick, or null.</summary>
        Action<World> BeforeTick { get; }
        /// <summary>Hands the match's events to the renderers and the sound.</summary>
        void Route(List<SimEvent> events, Fighter local);
        /// <summary>True while a menu or overlay takes the input.</summary>
        bool InputBlocked { get; }
        InputFrame ReadInput(Fighter own, World world);
    }

    /// <summary>Observes OwnPredictor's ticks and reconciliations (diagnostics and tests).</summary>
    public interface IOwnPredictionTrace
    {
        void Ticked(OwnPredictor predictor, uint seq, bool live);
        void Reconciling(OwnPredictor predictor, OwnStateMessage message);
        void Reconciled(OwnPredictor predictor, OwnStateMessage message);
    }
}
