using System;
using System.Collections.Generic;
using CyleMex.Client;
using CyleMex.Model;
using CyleMex.Presentation;
using CyleMex.Scripting;
using UnityEngine;

namespace CyleMex.Game;

/// <summary>
/// Runs one local match: steps the simulation at a fixed rate however fast rendering runs,
/// feeds it the local player's and the bots' input, and keeps what the game type saves and
/// shows on the HUD.
/// </summary>
public sealed class MatchSession
{
    /// <summary>What kind of session this is.</summary>
    public readonly SessionKind Kind;
    public readonly ContentDatabase Content;
    public readonly ArenaJson Arena;
    public readonly Simulation Sim;

    /// <summary>Which sim player this machine's keyboard drives. The host always owns the
    /// first one, so this starts there; <see cref="PossessNext"/> hands it on.</summary>
    public int LocalPlayerId { get; private set; } = HostPlayerId;
    public const int HostPlayerId = 1;

    public readonly List<SimEvent> Events = new List<SimEvent>();
    public readonly RenderInterpolation Interpolation = new RenderInterpolation();

    private float accumulator;
    /// <summary>Robustness, not behaviour: a hitch longer than this is dropped.</summary>
    private const int MaxStepsPerFrame = 5;

    private const float StepSeconds = 1f / 60f;
    private const float MaxFrameSeconds = 0.25f;

    private readonly Dictionary<int, BotBrain> bots = new Dictionary<int, BotBrain>();
    private readonly SaveStore saves;
    private readonly string saveSpace;
    private int nextPlayerId = 2;
    private int botsAdded;
    private bool paused;
    public readonly ModeUiState Ui = new ModeUiState();

    public MatchSession(SessionKind kind, ContentDatabase content, ArenaJson arena, MatchRules rules, SaveStore saves = null)
    {
        Kind = kind;
        Content = content;
        Arena = arena;

        WorldConfig config = new WorldConfig
        {
            BaseSizeMultiplier = content.BaseSizeMultiplier,
            Bounds = arena.Bounds
        };

        // Seeded from the tick count, so each local match plays out differently.
        Sim = content.CreateSimulation(config, rules, Environment.TickCount);
        // From here on a failure must end the simulation before it propagates, or script state
        // would leak into the next match.
        try
        {
        // The local player's saves, when the game type keeps any.
        GameTypeManifest manifest = content.Package?.Manifest;
        string space = saves != null && manifest != null && manifest.Saves
            ? Scripting.SaveStore.LocalSpace(manifest.Id) : null;
        if (space != null)
        {
            this.saves = saves;
            saveSpace = space;
            Sim.Match.Saves = new MatchSaves();
            // Only the host player's saves are loaded, under the fixed "local" key.
            Sim.Match.Saves.Seed(HostPlayerId, saves.Load(space, "local"));
        }

        Sim.Match.SpawnPoints.AddRange(arena.BuildSpawnPoints());
        ArenaObjects.Spawn(Sim.World, arena, content.Lua);
        }
        catch
        {
            // The world and the mode already own script state: ending them is what
            // guarantees the next match does not inherit it.
            content.EndSimulation(Sim);
            throw;
        }
    }

    public World World => Sim.World;
    public Match Match => Sim.Match;
    private readonly List<(string command, string arg)> commands = new List<(string, string)>();

    public Fighter LocalFighter => Match.FindPlayer(LocalPlayerId)?.Fighter;

    public bool Faulted => Content.Lua.Health.Faulted;

    /// <summary>A command the local player's keys asked the game type for, run on the
    /// next sim frame so it never reaches into settling state.</summary>
    public void QueueModeCommand(string command, string arg)
    {
        // Commands past 20 per tick are dropped silently, and a null arg becomes empty.
        if (commands.Count < 20) commands.Add((command, arg ?? ""));
    }

    /// <summary>Called once when the session ends: flushes every pending save, exit-only
    /// ones included, then ends the simulation.</summary>
    public void End()
    {
        KeepSaves(all: true);
        Content.EndSimulation(Sim);
    }

    private readonly List<SaveWrite> saveWrites = new List<SaveWrite>();

    /// <summary>Moves this tick's persist() calls to the local keyspace. <paramref name="all"/>
    /// takes exit-only saves too - only the final flush uses that.</summary>
    private void KeepSaves(bool all)
    {
        MatchSaves saves = Sim.Match.Saves;
        if (saves == null || this.saves == null || !saves.HasPending) return;
        saveWrites.Clear();
        // Exit-only saves are written when the match has ended or is celebrating, as well as on
        // the final flush.
        bool atEnd = all || Match.State == MatchState.Ended || Match.State == MatchState.Celebration;
        saves.TakeWrites(Sim.Tick, atEnd, saveWrites);
        foreach (SaveWrite w in saveWrites)
        {
            string refused = this.saves.Write(saveSpace, "local", w.Slot, w.Json);
            if (refused != null)
                Debug.LogWarning("[Saves] " + saveSpace + " slot '" + w.Slot + "' not kept: " + refused);
        }
    }

    /// <summary>Freezes the clock for the test scene's inspector. Test sessions only.</summary>
    public bool Paused
    {
        get => paused;
        set => paused = value && Kind == SessionKind.Test;
    }

    private float speed = 1;

    /// <summary>Simulation speed. Anything but a test session is pinned at 1.</summary>
    public float Speed
    {
        get => speed;
        set => speed = Kind == SessionKind.Test
            ? Mathf.Clamp(value, 0.05f, 1f) : 1;
    }

    public MatchPlayer AddLocal(string name, string classId, Team team) =>
        Match.AddPlayer(HostPlayerId, name, classId, team);

    public MatchPlayer AddBot(string classId, Team team, BotBrain brain, string name = null)
    {
        int id = nextPlayerId++;
        botsAdded++;
        MatchPlayer player = Match.AddPlayer(id, name ?? "Bot " + botsAdded, classId, team, true);
        bots[id] = brain;
        return player;
    }

    public void RemoveBot(int playerId)
    {
        bots.Remove(playerId);
        Match.RemovePlayer(playerId);
    }

    /// <summary>Hands the local keys to the next player's fighter. A bot's brain stops
    /// driving the body the local keys drive.</summary>
    public void PossessNext()
    {
        List<MatchPlayer> players = Match.Players;
        // With fewer than two players there is no one to hand to. An unknown current id gives
        // index -1, which wraps to the first player.
        if (players.Count < 2) return;

        int index = players.FindIndex(p => p.PlayerId == LocalPlayerId);
        LocalPlayerId = players[(index + 1) % players.Count].PlayerId;
    }

    public bool IsBot(int playerId) => bots.ContainsKey(playerId);

    /// <summary>
    /// Runs however many 60 Hz simulation steps have elapsed, independent of the monitor's
    /// refresh rate.
    /// </summary>
    /// <param name="localInput">Polled once per simulation step, so the device is read as
    /// fresh as the step that consumes it - not once up front and then reused by every
    /// catch-up step.</param>
    /// <returns>How many simulation steps ran this frame.</returns>
    public int Advance(float deltaSeconds, System.Func<Fighter, InputFrame> localInput)
    {
        if (paused)
        {
            // Pin the alpha so the most recently stepped frame renders exactly.
            Interpolation.Alpha = 1;
            return 0;
        }

        // A single frame adds at most 0.25 s, so a long stall cannot pile up an unbounded backlog;
        // speed scales the time fed in.
        accumulator += Mathf.Min(deltaSeconds, MaxFrameSeconds) * speed;

        int steps = 0;
        // Stops as soon as scripts fault, leaving the remaining backlog unstepped.
        while (accumulator >= StepSeconds && steps < MaxStepsPerFrame && !Faulted)
        {
            accumulator -= StepSeconds;
            RunTick(localInput);
            steps++;
        }

        // A frame that hit the step cap drops the rest of its backlog.
        if (steps == MaxStepsPerFrame) accumulator = 0;

        // The leftover fraction of a step, from 0 to just under 1, that rendering blends between
        // the captured and stepped states.
        Interpolation.Alpha = accumulator / StepSeconds;
        return steps;
    }

    /// <summary>Runs exactly one simulation step, regardless of wall time. Test scene only
    /// - the inspector's frame stepping. Gameplay never calls this.</summary>
    public void StepOnce(System.Func<Fighter, InputFrame> localInput)
    {
        if (Kind != SessionKind.Test || Faulted) return;
        RunTick(localInput);
        Interpolation.Alpha = 1;
    }

    private void RunTick(System.Func<Fighter, InputFrame> localInput)
    {
        Content.Lua.BeginTick();
        // Queued commands always run as the host player, even after PossessNext has moved the
        // local keys elsewhere.
        foreach ((string command, string arg) in commands) Match.RunModeCommand(HostPlayerId, command, arg);
        commands.Clear();

        Fighter fighter = LocalFighter;
        if (fighter != null)
            Sim.SetInput(LocalPlayerId, localInput(fighter));

        foreach (KeyValuePair<int, BotBrain> bot in bots)
        {
            // A bot the local keys have possessed is skipped so its brain does not overwrite the
            // local input set above.
            if (bot.Key == LocalPlayerId) continue;
            Fighter f = Match.FindPlayer(bot.Key)?.Fighter;
            if (f != null) Sim.SetInput(bot.Key, bot.Value.Think(f, World));
        }

        // Captured before Step so interpolation has the previous state to blend from.
        Interpolation.Capture(World);
        Sim.Step();
        Content.Lua.EndTick();
        Sim.DrainEvents(Events);
        KeepSaves(all: false);
        TakeUi();
    }

    private readonly List<UiUpdate> uiUpdates = new List<UiUpdate>();

    /// <summary>This machine's own HUD keys from whatever the game type set this frame.</summary>
    private void TakeUi()
    {
        MatchUi ui = Sim.Match.Ui;
        if (!ui.HasPending) return;
        uiUpdates.Clear();
        // Only the host player's keys reach this HUD; updates for other players are ignored.
        ui.TakeUpdates(Sim.Tick, true, uiUpdates);
        foreach (UiUpdate u in uiUpdates)
            if (u.PlayerId == HostPlayerId) Ui.Set(u.Key, ModeUiValues.ToHud(u.Value));
    }
}
