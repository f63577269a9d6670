using System.Collections.Generic;
using CyleMex.Model;
using CyleMex.Net;

namespace CyleMex.Server
{
    /// <summary>One tick's worth of input for the transport layer to fill in: who is in the room, what each
    /// of them did this tick.</summary>
    public readonly struct TickInput
    {
        /// <summary>The tick this describes.</summary>
        public readonly uint Tick;

        /// <summary>The input received from each seat for this tick.</summary>
        public readonly IReadOnlyList<SeatInput> Inputs;

        /// <summary>The connections that exist this tick.</summary>
        public readonly IReadOnlyList<Recipient> Recipients;

        /// <summary>Joins, leaves and settings due this tick.</summary>
        public readonly IReadOnlyList<RunnerCommand> Commands;

        /// <summary>
        /// Commands defaults to null, so a reader has to treat a missing list the same as a tick
        /// with no commands.
        /// </summary>
        public TickInput(uint tick, IReadOnlyList<SeatInput> inputs, IReadOnlyList<Recipient> recipients,
            IReadOnlyList<RunnerCommand> commands = null)
        {
            Tick = tick;
            Inputs = inputs;
            Recipients = recipients;
            Commands = commands;
        }
    }

    /// <summary>One team's running score the way <see cref="MatchSummary"/> carries it.</summary>
    public readonly struct TeamScore
    {
        /// <summary>
        /// The team this score belongs to; Scores lists are not keyed, so duplicates are not
        /// prevented here.
        /// </summary>
        public readonly Team Team;
        public readonly int Score;

        public TeamScore(Team team, int score)
        {
            Team = team;
            Score = score;
        }
    }

    /// <summary>What the HUD shows that is not a player or an ability, which a snapshot does not carry and
    /// which changes rarely.</summary>
    public readonly struct MatchSummary
    {
        /// <summary>Where the match is in its own run.</summary>
        public readonly MatchState State;

        /// <summary>The countdown in ticks.</summary>
        public readonly int Timer;

        /// <summary>Set once a match has ended.</summary>
        public readonly bool HasWinner;

        /// <summary>
        /// Only meaningful while HasWinner is set; before that it holds whatever value the builder
        /// passed.
        /// </summary>
        public readonly Team WinTeam;

        /// <summary>
        /// One entry per team being tracked, in the order the builder added them.
        /// </summary>
        public readonly IReadOnlyList<TeamScore> Scores;

        public MatchSummary(MatchState state, int timer, bool hasWinner, Team winTeam, IReadOnlyList<TeamScore> scores)
        {
            State = state;
            Timer = timer;
            HasWinner = hasWinner;
            WinTeam = winTeam;
            Scores = scores;
        }
    }

    /// <summary>One per-recipient wire frame produced for this tick: the datagram body to send, addressed
    /// to the connection of that player.</summary>
    public readonly struct RecipientFrame
    {
        /// <summary>
        /// Picks the connection the transport sends Bytes to; each recipient gets its own frame
        /// because the bodies differ per player.
        /// </summary>
        public readonly ushort PlayerId;

        public readonly byte[] Bytes;

        public RecipientFrame(ushort playerId, byte[] bytes)
        {
            PlayerId = playerId;
            Bytes = bytes;
        }
    }

    /// <summary>What a tick produced for the transport layer to act on: who to send what to, the saves and
    /// UI updates, and the match summary.</summary>
    public readonly struct TickOutput
    {
        /// <summary>The tick this came from.</summary>
        public readonly uint Tick;

        public readonly MatchSummary Summary;

        /// <summary>One frame per recipient, ready to send to its connection.</summary>
        public readonly IReadOnlyList<RecipientFrame> Frames;

        /// <summary>The saves written during this tick.</summary>
        public readonly IReadOnlyList<SaveWrite> Saves;

        /// <summary>What the scripts asked of the UI layer this tick.</summary>
        public readonly IReadOnlyList<UiUpdate> Ui;

        /// <summary>
        /// Saves and Ui default to null rather than empty lists, so consumers have to handle both.
        /// </summary>
        public TickOutput(uint tick, MatchSummary summary, IReadOnlyList<RecipientFrame> frames,
            IReadOnlyList<SaveWrite> saves = null, IReadOnlyList<UiUpdate> ui = null)
        {
            Tick = tick;
            Summary = summary;
            Frames = frames;
            Saves = saves;
            Ui = ui;
        }
    }
}
