using System;
using System.Collections.Generic;
using CyleMex.Model;
using CyleMex.Net;

namespace CyleMex.Server;

/// <summary>
/// One round in a room with its match runner: the runner and its load, the per-player input queues, the wire and the UI cache.<para/>
/// Created by <see cref="Queue"/>, ticked by <see cref="Tick"/> and disposed at the round's end. Errors are returned, not thrown; the caller decides
/// what they cost. The runner is attached only when <see cref="TryStartLoad"/> gets a load slot.
/// </summary>
internal sealed class RoomMatch : IDisposable
{
    private readonly RoomServices s;
    private readonly List<RunnerCommand> commands = [];
    /// <summary>
    /// Last UI value per player and key, replayed by SendUiTo to a member who needs the round's UI
    /// again.
    /// </summary>
    private readonly Dictionary<ushort, Dictionary<string, HudValue>> ui = [];
    private readonly List<ModeUiEntry> uiEntries = [];  // reused by every SendUi call
    /// <summary>
    /// Holds the start roster plus late spectators. Commands and UI updates from anyone outside it
    /// are dropped.
    /// </summary>
    private readonly HashSet<ushort> roster = [];
    private readonly Dictionary<ushort, InputQueue> seats = [];  // one per human; bots have no wire connection
    private readonly MatchSetup setup;
    private readonly RoomSaves? saves;
    private MatchWire? wire;
    private MatchInfo? info;
    private MatchSummary lastSummary;
    /// <summary>
    /// Kept as a field because the decoder fills it by ref on every packet.
    /// </summary>
    private Input staging;          // the decode target for incoming input packets
    /// <summary>
    /// Once set, every later call into the runner is skipped, and Status reports Faulted.
    /// </summary>
    private string? brokenBy;

    private RoomMatch(RoomServices services, MatchSetup setup, RoomSaves? saves)
    {
        s = services;
        this.setup = setup;
        this.saves = saves;
        foreach (RosterPlayer player in setup.Roster) roster.Add(player.PlayerId);
    }

    /// <summary>Queues a round. <paramref name="saves"/> keeps the runner's saves for the room, or is null.</summary>
    public static RoomMatch Queue(RoomServices services, MatchSetup setup, RoomSaves? saves = null) => new(services, setup, saves);

    /// <summary>Null until <see cref="TryStartLoad"/> gets a load slot.</summary>
    public IMatchRunner? Runner { get; private set; }
    public bool IsWaitingForSlot => Runner == null;
    /// <summary>Set by <see cref="TryStartLoad"/> when the runner starts loading.</summary>
    public double LoadStartedAt { get; private set; }
    public ushort Serial => setup.MatchSerial;
    public int RosterCount => roster.Count;
    public string Label => $"match {Serial}";
    /// <summary>Faulted once a call into the runner threw, else the runner's <see cref="IMatchRunner.Status"/>, or Loading while there is none.</summary>
    public RunnerStatus Status => brokenBy is { } message ? RunnerStatus.Faulted(RunnerFault.EngineError, message) : Runner?.Status ?? RunnerStatus.Loading;
    /// <summary>Ask for a load slot. <c>null</c> if the runner is already there, no slot is free, or the runner was created and started. A message
    /// if the runner could not be created or started.</summary>
    public string? TryStartLoad()
    {
        // A load slot taken here stays held when creation fails. Only Dispose releases it through
        // Loads.Release.
        if (Runner != null || !s.Loads.TryStart(this, s.Now)) return null;
        IMatchRunner? runner = null;
        try
        {
            // A null from the factory is turned into a throw, so it reports through the same
            // failure message.
            runner = s.Runners.Create(setup.PackageHash, setup.HasScripts) ?? throw new InvalidOperationException("the runner factory returned no runner");
            runner.Start(setup);
        }
        catch (Exception e)
        {
            // A runner that was created but failed to start is disposed here. Runner stays null,
            // so Dispose does not retire it too.
            if (runner != null) s.Loads.Dispose(runner, Label);
            return $"{Label}: the match runner could not start: {e}";
        }
        Runner = runner;
        LoadStartedAt = s.Now;
        s.Loads.Started(runner, Label, s.Now);
        return null;
    }
    public bool IsReady
    {
        get { RunnerState state = Status.State; return state is RunnerState.Ready or RunnerState.Running or RunnerState.Slow; }
    }
    /// <summary>When the first summary showing the round won arrived.</summary>
    public double? WonAt { get; private set; }
    public bool HasWinner => lastSummary.HasWinner;
    public bool SlowNoticeSent { get; set; }

    public bool InRoster(ushort playerId) => roster.Contains(playerId);
    /// <summary>The runner's statics blob. Valid once <see cref="Begin"/> returned null.</summary>
    public byte[]? Statics => info?.Statics;

    /// <summary>The runner is Ready: check its schema hash against the room's content and build the wire. A message back means the round cannot start.</summary>
    public string? Begin(GameTypeContent content)
    {
        // Called only once Status is Ready, so Runner is set by then.
        info = Runner!.Info;
        if (info == null) return "the runner is Ready but reported no match info";
        // A schema mismatch means snapshots would be encoded against a different index than
        // clients decode with.
        if (info.SchemaHash != content.Index.SchemaHash)
            return $"the runner's schema hash {info.SchemaHash:x16} is not the room's {content.Index.SchemaHash:x16}";
        wire = new MatchWire(Serial, content.QuantFor(setup.ArenaId), content.Index, setup.EventWindow, null, setup.CustomMode);
        foreach (RosterPlayer human in setup.Roster)
            if (!human.IsBot) seats[human.PlayerId] = new InputQueue(s.Now);
        return null;
    }
    /// <summary>The MatchStart for one human. Valid once <see cref="Begin"/> returned null.</summary>
    public MatchStart BuildStart(ushort roomId, ushort you, IReadOnlyList<RoomMember> members, GameTypeContent content, ServerConfig config)
    {
        MatchRules rules = setup.Rules;
        UnityEngine.Rect b = info!.Bounds;
        return new MatchStart
        {
            MatchSerial = Serial,
            RoomId = roomId,
            StartTick = info!.StartTick,
            YourPlayerId = you,
            ContentKey = content.ContentKey,
            SchemaHash = info!.SchemaHash,
            ArenaId = setup.ArenaId,
            MatchType = (int)rules.Type,
            CustomMode = setup.CustomMode ?? "",
            ScoreToWin = (ushort)rules.ScoreToWin,
            Lives = (byte)rules.Lives,
            RespawnTicks = (ushort)rules.RespawnTicks,
            Competitive = rules.Competitive,
            Mode = rules.Mode,
            BaseSizeMultiplier = content.Database.BaseSizeMultiplier,
            XMin = b.xMin,
            YMin = b.yMin,
            XMax = b.xMax,
            YMax = b.yMax,
            TickRate = 60,
            FullEvery = setup.FullEvery,
            EventWindow = setup.EventWindow,
            MinInterpTicks = config.MinInterpTicks,
            Quant = wire!.Quant,
            Roster = RosterOf(members),
            PredictAllowed = config.PredictsIn(setup.HasScripts),
            LagComp = false,
            LevelObjects = [],
        };
    }
    /// <summary>The round's start roster: every member holding a slot.</summary>
    private static RosterEntry[] RosterOf(IReadOnlyList<RoomMember> members)
    {
        List<RosterEntry> entries = new(members.Count);
        foreach (RoomMember m in members) if (m.Slot != 0) entries.Add(new() { PlayerId = m.PlayerId, Name = m.Name, ClassId = m.IsSeated ? m.ClassId : "", Slot = m.Slot, IsBot = m.IsBot });
        return [.. entries];
    }

    /// <summary>A client's input packet, decoded and queued. False means the sender must be dropped (an unknown kind, or a bad input sequence).</summary>
    public bool Receive(ushort playerId, in MatchPacket packet, out string? error)
    {
        error = null;
        // Packets before Begin or from players with no seat are ignored without dropping the
        // sender.
        if (wire == null || !seats.TryGetValue(playerId, out InputQueue? seat)) return true;
        MatchDecode decode = MessageCodec.TryDecodeMatch(packet, wire, ref staging, out error);
        if (decode == MatchDecode.UnknownKind) return false;
        // Stale or out-of-window input is counted and dropped, but the sender stays connected.
        if (decode != MatchDecode.Accepted) { s.Stats.StaleInputs++; return true; }
        // Only a bad input sequence from the queue costs the sender the connection.
        if (seat.Receive(in staging, s.Now) != InputVerdict.BadSeq) return true;
        error = "input seq";
        return false;
    }

    /// <summary>Advance one frame: take every seat's next input, collect the recipients and the queued commands, hand them to the runner, then forward its output.</summary>
    public void Tick(uint tick, IReadOnlyList<RoomMember> members, double now)
    {
        // Members who are in the roster but no longer listed in members give no input this tick.
        List<SeatInput> inputs = new(seats.Count);
        List<Recipient> recipients = new(members.Count);
        foreach (RoomMember m in members)
        {
            if (m.IsBot) continue;                                    // bots are driven by the runner itself
            if (seats.TryGetValue(m.PlayerId, out InputQueue? seat)) inputs.Add(NextInput(m, seat));
            // Seated players not yet in the match still give input, but are not sent frames.
            if (m.Session.State == SessionState.InMatch) recipients.Add(new(m.PlayerId, m.IsSpectator));
        }
        // Commands queued since the last tick go out with this one.
        RunnerCommand[]? tickCommands = commands.Count > 0 ? [.. commands] : null;
        commands.Clear();
        // If this call threw, or the runner faulted earlier, no output is drained this tick.
        if (!Call(() => Runner!.Tick(new(tick, inputs, recipients, tickCommands)), nameof(Tick))) return;

        while (Runner!.TryTakeOutput(out TickOutput output)) Forward(output, members, now);
    }
    /// <summary>One seat's input for this frame: the next wire frame, its prediction with the measured lead, and the queue stats.</summary>
    private static SeatInput NextInput(RoomMember m, InputQueue seat)
    {
        WireInputFrame wireInput = seat.Next();
        PredictedInput prediction = seat.LastPrediction;
        // A repeated frame drops the predicted position.
        if (seat.LastRepeat != InputRepeat.Zero) prediction = prediction.WithoutPos();
        if (prediction.Mode != PredMode.None)
            prediction = prediction.WithLead(LagCompensation.MeasuredLeadTicks(m.Session.Connection.RoundTrip, seat.Depth));
        return new(m.PlayerId, wireInput, prediction, SeatQueueStats.Of(seat));
    }
    /// <summary>Keep this frame's saves, pass UI updates on, note the summary and send each recipient in the match their frame.</summary>
    private void Forward(in TickOutput output, IReadOnlyList<RoomMember> members, double now)
    {
        saves?.Keep(output.Saves);
        if (output.Ui is { Count: > 0 }) SendUi(output.Ui, members);
        lastSummary = output.Summary;
        // WonAt keeps the first win time. Later won summaries do not move it.
        if (output.Summary.State == MatchState.Won && WonAt == null) WonAt = now;
        if (output.Frames == null) return;
        foreach (RecipientFrame recipient in output.Frames)
        {
            RoomMember? member = FindHuman(members, recipient.PlayerId);
            if (member == null || member.Session.State != SessionState.InMatch) continue;
            s.Outbox.SendBytes(member.Session, recipient.Bytes, Delivery.Sequenced);
        }
    }

    /// <summary>Queue a command for the runner's next tick, from a player in the roster who has a seat.</summary>
    public void QueueCommand(ushort playerId, string command, string arg)
    {
        // Needs a seat as well as a roster place, so bots and commands sent before Begin are
        // dropped.
        if (!roster.Contains(playerId) || !seats.ContainsKey(playerId)) return;
        commands.Add(new(playerId, command, arg));
    }

    /// <summary>Adds a spectator who joined after the round started: a seat, and the runner told.</summary>
    public void AddLateSpectator(RoomMember member)
    {
        // roster.Add fails for anyone already in the round, so a rejoining member never gets a
        // second seat.
        if (wire == null || member.IsBot || !member.IsSpectator || !roster.Add(member.PlayerId)) return;
        seats[member.PlayerId] = new(s.Now);
        Call(() => Runner!.AddSpectator(member.PlayerId, member.Name), nameof(Runner.AddSpectator));
    }
    /// <summary>Removes a member who left from the roster, their seat and the runner.</summary>
    public void MemberLeft(RoomMember member)
    {
        // Members outside the roster, or already removed, do nothing, so the runner is told only
        // once.
        if (!roster.Remove(member.PlayerId)) return;
        seats.Remove(member.PlayerId);
        Call(() => Runner!.RemovePlayer(member.PlayerId), nameof(Runner.RemovePlayer));
    }

    // --- helpers ---

    private bool Call(Action call, string what)
    {
        if (brokenBy != null) return false;
        try { call(); return true; }
        catch (Exception e)
        {
            brokenBy = $"{what} threw {e.GetType().Name}";
            s.Log.Error($"match {Serial}: the runner's {what} threw: {LogText.Clean(e.ToString(), 2000)}");
            return false;
        }
    }

    /// <summary>Mirror UI updates into the per-player cache, bounded per player, and send them on: each player's consecutive entries go out together.</summary>
    private void SendUi(IReadOnlyList<UiUpdate> updates, IReadOnlyList<RoomMember> members)
    {
        ushort current = 0;
        uiEntries.Clear();
        foreach (UiUpdate update in updates)
        {
            // Keys MatchUi rejects are neither cached nor sent.
            if (!roster.Contains(update.PlayerId) || !MatchUi.IsKey(update.Key)) continue;
            // Another player's update sends the entries gathered so far.
            if (update.PlayerId != current && uiEntries.Count > 0) { SendUiEntries(current, members); uiEntries.Clear(); }
            current = update.PlayerId;
            HudValue wire = ToHud(update.Value);
            if (!ui.TryGetValue(update.PlayerId, out Dictionary<string, HudValue>? player)) ui[update.PlayerId] = player = new(StringComparer.Ordinal);
            // An absent value deletes the cached key but still goes out, so clients clear it too.
            if (wire.Tag == HudTag.Absent) player.Remove(update.Key);
            else
            {
                // Each player caches at most 256 keys. A new key beyond that is neither cached nor
                // sent, while existing keys keep updating.
                if (player.Count >= 256 && !player.ContainsKey(update.Key)) continue;
                player[update.Key] = wire;
            }
            uiEntries.Add(new(update.Key, wire));
        }
        if (uiEntries.Count > 0) SendUiEntries(current, members);
    }
    /// <summary>One player's gathered entries, split into as many packets as needed.</summary>
    private void SendUiEntries(ushort playerId, IReadOnlyList<RoomMember> members)
    {
        RoomMember? member = FindHuman(members, playerId);
        if (member == null || member.Session.State != SessionState.InMatch) return;
        foreach (ModeUi chunk in ModeUi.Chunks(Serial, uiEntries)) s.Outbox.Send(member.Session, in chunk);
    }
    /// <summary>Send a member every UI value cached for them this round. No-op if there are none.</summary>
    public void SendUiTo(RoomMember member)
    {
        // A cache left from before a member rejoined is replayed whole. Chunks keeps each packet
        // within its size.
        if (member == null || member.IsBot || !ui.TryGetValue(member.PlayerId, out Dictionary<string, HudValue>? mine) || mine.Count == 0) return;
        List<ModeUiEntry> entries = new(mine.Count);
        foreach (KeyValuePair<string, HudValue> pair in mine) entries.Add(new(pair.Key, pair.Value));
        foreach (ModeUi chunk in ModeUi.Chunks(Serial, entries)) s.Outbox.Send(member.Session, in chunk);
    }

    private static HudValue ToHud(in UiValue value) => value.Kind switch
    {
        UiValue.Kinds.Bool => HudValue.Of(value.Bool),
        UiValue.Kinds.Number => HudValue.Of(value.Number),
        UiValue.Kinds.Text => HudValue.Of(value.Text, 240),
        _ => HudValue.Absent,
    };
    private static RoomMember? FindHuman(IReadOnlyList<RoomMember> members, ushort playerId)
    {
        foreach (RoomMember member in members) if (member.IsHuman && member.PlayerId == playerId) return member;
        return null;
    }

    /// <summary>The match is over: a winner only when it finished and the last summary had one.</summary>
    public MatchEnd BuildEnd(MatchEndReason reason)
    {
        // A round ended any other way reports no winner, even when the last summary had one.
        bool hasTeamWinner = reason == MatchEndReason.Finished && lastSummary.HasWinner;
        return new() { MatchSerial = Serial, Reason = reason,
            HasWinner = hasTeamWinner, WinTeam = hasTeamWinner ? (int)lastSummary.WinTeam : 0 };
    }

    /// <summary>Releases the round's load slot and retires its runner, if it has one.</summary>
    public void Dispose()
    {
        // Always releases the slot, since one may be held even when TryStartLoad failed to attach
        // a runner.
        s.Loads.Release(this);
        if (Runner != null) s.Loads.Retire(Runner, Label, s.Now);
    }
}
