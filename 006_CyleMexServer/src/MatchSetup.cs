using System.Collections.Generic;

using GameCommons.CustomContent;

using CyleMex.Model;

namespace CyleMex.Server
{
    public sealed class MatchSetup
    {
        public ushort MatchSerial;
        public Hash32 PackageHash;
        public byte[] PackageArchive;

        /// <summary>Whether the package carries scripts/.</summary>
        public bool HasScripts;

        public string ArenaId;
        public MatchRules Rules;
        public string CustomMode;
        public int Seed;
        public bool KeepsSaves;
        public readonly List<RosterPlayer> Roster = new List<RosterPlayer>();

        /// <summary>
        /// Unlike the EventLog constructor, these fields are not checked here.
        /// </summary>
        public int FullEvery = 2;
        /// <summary>
        /// EventLog refuses a window outside 1..8.
        /// </summary>
        public int EventWindow = 4;
    }

    public sealed class MatchInfo
    {
        public ulong SchemaHash;

        /// <summary>The arena's playable rectangle.</summary>
        public UnityEngine.Rect Bounds;

        public uint StartTick;
        public byte[] Statics;
    }

    /// <summary>A seat's input as the server decoded it from the wire, before it is resolved
    /// against a fighter.</summary>
    public struct WireInputFrame
    {
        /// <summary>
        /// The highest input action the host accepts.
        /// </summary>
        public const int MaxAction = 11;

        /// <summary>
        /// The seq of this input frame.
        /// </summary>
        public uint Seq;

        public sbyte MoveX;

        public sbyte MoveY;

        /// <summary>Kept a byte for the client's input-frame serialisation — the resolution is
        /// <c>InputFrame.FromWire</c>'s one clamp.</summary>
        public byte Action;

        public UnityEngine.Vector2 Aim;

        public InputFrame ToInputFrame(Fighter fighter, UnityEngine.Rect aimBounds)
        {
            return ToInputFrame(fighter, aimBounds, float.NaN);
        }

        public InputFrame ToInputFrame(Fighter fighter, UnityEngine.Rect aimBounds, float facing)
        {
            return InputFrame.FromWire(MoveX, MoveY, Action, MaxAction, Aim, facing, fighter, aimBounds);
        }
    }

    /// <summary>One seat's resolved input for a tick.</summary>
    public readonly struct SeatInput
    {
        public readonly ushort PlayerId;
        public readonly WireInputFrame Frame;

        /// <summary>
        /// A client's predicted input for this seat; <c>PredictedInput.None</c> when there is none.
        /// </summary>
        public readonly PredictedInput Prediction;

        /// <summary>Per-seat queue statistics this tick.</summary>
        public readonly SeatQueueStats Queue;

        public SeatInput(ushort playerId, WireInputFrame frame)
            : this(playerId, frame, PredictedInput.None, SeatQueueStats.None)
        {
        }

        public SeatInput(ushort playerId, WireInputFrame frame, PredictedInput prediction, SeatQueueStats queue)
        {
            PlayerId = playerId;
            Frame = frame;
            Prediction = prediction;
            Queue = queue;
        }
    }

    /// <summary>
    /// A place a view may be sent to — a player's own screen, or a spectator watching one; see
    /// <see cref="Visibility"/>.
    /// </summary>
    public readonly struct Recipient
    {
        public readonly ushort PlayerId;

        /// <summary>
        /// Whether this recipient watches from a spectator <i>slot</i> rather than from its own avatar.
        /// </summary>
        public readonly bool InSpectatorSlot;

        public Recipient(ushort playerId, bool inSpectatorSlot)
        {
            PlayerId = playerId;
            InSpectatorSlot = inSpectatorSlot;
        }
    }

    /// <summary>
    /// A command as it reaches the host loop — a slash command's name and argument, and the player
    /// it came from.
    /// </summary>
    public readonly struct RunnerCommand
    {
        public readonly ushort PlayerId;
        public readonly string Command;
        public readonly string Arg;

        public RunnerCommand(ushort playerId, string command, string arg)
        {
            PlayerId = playerId;
            Command = command;
            // A missing argument becomes an empty string, so handlers never see null.
            Arg = arg ?? "";
        }
    }
}
