using RunMode = CyleMex.Model.WorldMode;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace CyleMex.Model
{
    /// <summary>
    /// The match flow state machine: Lobby -> RoundStart -> Fighting -> RoundOver ->
    /// (GameOver -> Win | RoundStart). All timing is tick-based and driven from the fixed tick only.
    /// </summary>
    public sealed partial class Match
    {
        public const int RoundStartTicks = 200;
        public const int RoundOverTicks = 60;
        public const int RoundOverPace = 3;       // the corpse pile drifts at a third the speed
        public const int SweepOverTicks = 180;
        public const int GameOverTicks = 60;
        public const int SpawnEtheralTicks = 75;

        public readonly World World;
        public readonly MatchRules Rules;

        /// <summary>What an eliminated player watches as, when set.</summary>
        public FighterDef SpectatorClass;
        private int ringTicks;
        private bool roundSettling;
        private int lastRoundKiller;
        /// <summary>The mode script's own state.</summary>
        public object ModeState;
        public MatchSaves Saves;
        private bool modeStarted;
        /// <summary>The team a one-team mode's match goes to when everyone is down.</summary>
        public const Team CoopDefeatTeam = Team.Black;

        public MatchState State { get; private set; }
        public int Timer { get; private set; }
        /// <summary>0..1 progress through the current timed state.</summary>
        public float TimePercent { get; private set; }
        public Team WinTeam { get; private set; }

        /// <summary>A clean sweep was just scored: the round-over pause runs longer.</summary>
        public bool Sweeping { get; private set; }

        /// <summary>Passes a verb a client typed to the match's mode script. Returns false when
        /// there is no script, the words aren't valid, or the player is a bot or has no fighter.</summary>
        public bool RunModeCommand(int playerId, string command, string arg)
        {
            if (World.Mode != RunMode.Authoritative || Rules.ModeScript == null) return false;
            // A missing argument is treated as an empty string, both for the check and for the
            // script.
            if (!ModeCommands.IsCommand(command) || !ModeCommands.IsArg(arg ?? "")) return false;
            var player = FindPlayer(playerId);
            if (player == null || player.IsBot || player.Fighter == null) return false;
            Rules.ModeScript.OnCommand(this, player.Fighter, command, arg ?? "");
            return true;
        }
        public int Round { get; private set; }

        public readonly List<MatchPlayer> Players = new List<MatchPlayer>();
        public readonly Dictionary<Team, int> Scores = new Dictionary<Team, int>();
        /// <summary>A team's score's fraction, in sixtieths of a point: 60 is one whole one. A
        /// deathring kill's point is shared out in these.</summary>
        public readonly Dictionary<Team, int> ScoreSixtieths = new Dictionary<Team, int>();
        public readonly MatchStats Stats = new MatchStats();
        public readonly List<Vector2> SpawnPoints = new List<Vector2>();

        // The deathring's kills this tick: their point is split.
        private readonly HashSet<Fighter> ringKills = new HashSet<Fighter>();
        // Cleanliness, tallied from each round's deaths: who killed, and who lost a fighter.
        private readonly HashSet<Team> roundKillers = new HashSet<Team>();
        private readonly HashSet<Team> roundLosers = new HashSet<Team>();
        private readonly Dictionary<Team, int> roundStartParts = new Dictionary<Team, int>();

        public readonly MatchUi Ui = new MatchUi();

        public Match(World world, MatchRules rules)
        {
            World = world;
            Rules = rules;
            // A custom match needs its ModeDef only on the host. Replicas don't run the mode
            // script.
            if (rules.Type == MatchType.Custom && rules.Custom == null
                && world.Mode == RunMode.Authoritative)
                throw new System.ArgumentException(
                    "a custom mode's match needs its ModeDef (MatchRules.Custom)", nameof(rules));
            // Casual matches skip the lobby and go straight to fighting.
            State = rules.Competitive ? MatchState.Lobby : MatchState.Fighting;
            World.Harmless = State == MatchState.Lobby;
            World.ApplyMode(rules);
            // A replica's replayed tape fills its own stats, never this match's.
            if (world.Mode == RunMode.Authoritative) world.Match = this;
            if (world.Mode == RunMode.Authoritative) world.Stats = Stats;
            Stats.Recording = State == MatchState.Fighting;
        }

        public MatchPlayer FindPlayer(int playerId) =>
            Players.FirstOrDefault(p => p.PlayerId == playerId);

        public MatchPlayer AddPlayer(int playerId, string name, string classId, Team team, bool isBot = false)
        {
            var player = new MatchPlayer
            {
                PlayerId = playerId,
                Name = name,
                ClassId = classId,
                Team = team,
                IsBot = isBot,
            };
            Players.Add(player);
            SpawnFighter(player, SpawnPointFor(team));
            RefreshScoreTeams();
            return player;
        }

        public void RemovePlayer(int playerId)
        {
            var player = FindPlayer(playerId);
            if (player == null) return;
            if (player.Fighter != null) World.RemoveFighter(player.Fighter);
            Players.Remove(player);
            RefreshScoreTeams();
        }

        public void ChangeLoadout(int playerId, string classId, Team team)
        {
            var player = FindPlayer(playerId);
            if (player == null) return;
            // A fighter that changes loadout respawns where it was standing. A player with no
            // fighter spawns at the team's spawn point instead.
            var position = player.Fighter?.Position ?? SpawnPointFor(team);
            if (player.Fighter != null) World.RemoveFighter(player.Fighter);
            player.ClassId = classId;
            player.Team = team;
            SpawnFighter(player, position);
            RefreshScoreTeams();
        }

        private void SpawnFighter(MatchPlayer player, Vector2 position)
        {
            var def = World.Content.GetFighter(player.ClassId);
            if (def == null)
            {
                Debug.LogError($"[Match] Unknown fighter class '{player.ClassId}'");
                return;
            }
            player.Fighter = World.AddFighter(def, player.Team, player.PlayerId, player.Name, position);
            player.Fighter.RespawnTotal = Rules.RespawnTicks;
            if (Rules.UsesLives) { player.Fighter.Lives = LivesEachRound; player.Fighter.ShowLives = true; }
            player.Eliminated = false;
            player.WatchesWhileDead = false;
            if (!def.NonCombatant) ModeSpawned(player.Fighter);
        }

        /// <summary>
        /// Tells the mode script a fighter has spawned, on the host only.
        /// </summary>
        private void ModeSpawned(Fighter f)
        {
            if (World.Mode == RunMode.Authoritative) Rules.ModeScript?.OnSpawn(this, f);
        }

        // Scores are kept parallel to the teams actually playing, so the HUD shows only those.
        private void RefreshScoreTeams()
        {
            // Spectators don't count, so a team made up only of watchers has no score.
            var playing = new HashSet<Team>(Players
                .Where(p => !p.IsSpectator(World.Content)).Select(p => p.Team));
            foreach (var team in playing)
            {
                if (!Scores.ContainsKey(team)) Scores[team] = 0;
            }
            foreach (var team in Scores.Keys.ToList())
            {
                if (!playing.Contains(team))
                {
                    // Dropping a team also drops its fraction, so a team that comes back starts
                    // from zero.
                    Scores.Remove(team);
                    ScoreSixtieths.Remove(team);
                }
            }
        }

        /// <summary>
        /// Whole points plus the fraction. 3 whole and 30 sixtieths reads as 3.5.
        /// </summary>
        public float ScoreOf(Team team) =>
            (Scores.TryGetValue(team, out var whole) ? whole : 0)
            + (ScoreSixtieths.TryGetValue(team, out var part) ? part : 0) / (float)ScoreParts;

        public string ScoreLabel(Team team) =>
            ScoreOf(team).ToString("0.##", CultureInfo.InvariantCulture);
        public const int ScoreParts = 60;

        /// <summary>Where a team spawns: with sides, the attackers take the red spawn and the
        /// defenders the blue one.</summary>
        public Vector2 SpawnPointFor(Team team)
        {
            // With no spawn points, everyone spawns at the center of the bounds.
            if (SpawnPoints.Count == 0) return World.Config.Bounds.center;
            if (Rules.HasSides && (team == Team.Red || team == Team.Blue))
                team = team == Attackers ? Team.Red : Team.Blue;
            // Spawns wrap by team number. For example, with 2 points, team 3 takes index 1.
            return SpawnPoints[(int)team % SpawnPoints.Count];
        }

        /// <summary>Lives each round: the rules', or the custom mode's own when it sets one.</summary>
        private int LivesEachRound => Rules.Type == MatchType.Custom && Rules.Custom != null
            && Rules.Custom.RoundLives > 0 ? Rules.Custom.RoundLives : Rules.Lives;

        /// <summary>Red when the match has no sides; otherwise MatchModes picks it from the
        /// rounds played.</summary>
        public Team Attackers =>
            !Rules.HasSides ? Team.Red : MatchModes.SideAttackers(Rules.ScoreToWin, RoundsPlayed);

        public int RoundsPlayed =>
            (Scores.TryGetValue(Team.Red, out var red) ? red : 0)
            + (Scores.TryGetValue(Team.Blue, out var blue) ? blue : 0);

        /// <summary>
        /// Hands a replica the host's own state and timer.
        /// </summary>
        public void ApplyReplica(MatchState state, int timer, Team winTeam)
        {
            if (World.Mode == RunMode.Authoritative)
                throw new System.InvalidOperationException("an authoritative match runs its own states");
            State = state;
            Timer = timer;
            WinTeam = winTeam;
            // Only RoundStart has a progress value on a replica. Every other state reads 0.
            TimePercent = state == MatchState.RoundStart ? timer / (float)RoundStartTicks : 0f;
            World.Harmless = state == MatchState.Lobby;
            // Mode scripts and powerup pickups read World state the host owns in the flesh.
            World.MatchState = state;
            World.Attackers = Attackers;
        }

        /// <summary>
        /// Zeroes the scores and starts the rounds. From Lobby this begins the match; from
        /// Win it is the host's rematch.
        /// </summary>
        public void BeginRounds()
        {
            if (State != MatchState.Lobby && State != MatchState.Win) return;
            // Scores are zeroed, not removed, so the teams that are playing stay in the HUD.
            foreach (var team in Scores.Keys.ToList()) Scores[team] = 0;
            ScoreSixtieths.Clear();
            Stats.Clear();
            SetState(MatchState.RoundStart);
        }

        /// <summary>
        /// Back to the top for the next session: scores, stats and the mode's state cleared and
        /// every fighter made fresh, so nothing carries over from the last match.
        /// </summary>
        public void ReturnToLobby()
        {
            foreach (var team in Scores.Keys.ToList()) Scores[team] = 0;
            ScoreSixtieths.Clear();
            Stats.Clear();
            ModeState = null;
            Round = 0;
            World.ClearNpcs();
            World.ClearActors();
            foreach (var player in Players)
            {
                if (player.Fighter != null) World.RemoveFighter(player.Fighter);
                SpawnFighter(player, SpawnPointFor(player.Team));
            }
            SetState(Rules.Competitive ? MatchState.Lobby : MatchState.Fighting);
            World.Attackers = Attackers;
        }

        private void SetState(MatchState state)
        {
            State = state;
            Timer = 0;
            TimePercent = 0f;
            World.Harmless = state == MatchState.Lobby;
            Stats.Recording = state == MatchState.Fighting;
            ringTicks = 0;
            ringKills.Clear();
            roundSettling = false;
            // Sweeping lasts only through RoundOver. Any other state clears it.
            if (state != MatchState.RoundOver) Sweeping = false;
            if (state == MatchState.Fighting) BeginRoundTally();
            // Going into Lobby or RoundStart re-arms the mode script, so the next fight calls its
            // start again and counts a new Round.
            if (state == MatchState.Lobby || state == MatchState.RoundStart) modeStarted = false;
            World.Ring = default;
            World.MatchState = state;
            World.Events.Push(new SimEvent { Type = SimEventType.MatchState, Id = state.ToString() });
        }

        public void Tick()
        {
            World.MatchState = State;
            World.Attackers = Attackers;
            CountObjectiveScores();
            switch (State)
            {
                case MatchState.Lobby: LobbyTick(); break;
                case MatchState.RoundStart: RoundStartTick(); break;
                case MatchState.RoundOver: RoundOverTick(); break;
                case MatchState.GameOver: GameOverTick(); break;
                case MatchState.Win: WinTick(); break;
                default: FightingTick(); break;
            }
            // Outside the fight NPCs hold still but stay registered.
            if (State != MatchState.Fighting) HoldNpcs();
            TickSpectators();
            TickDeadWatchers();
        }

        /// <summary>
        /// The players with a fighter still in it: not eliminated, and not a non-combatant.
        /// </summary>
        private IEnumerable<MatchPlayer> ActivePlayers =>
            Players.Where(p => p.Fighter != null && !p.Eliminated && !p.Fighter.Def.NonCombatant);

        /// <summary>
        /// Drives every player who joined watching: they move freely but stay in bounds.
        /// </summary>
        private void TickSpectators()
        {
            foreach (var player in Players)
            {
                var f = player.Fighter;
                if (f == null || !f.Def.NonCombatant) continue;
                World.UpdateFighter(f);
                World.ClampToBounds(f);
            }
        }

        /// <summary>
        /// A dead player waiting at base can watch a teammate still standing: one attack steps
        /// back through them, the other forward, and a move stops watching. Only a fresh press
        /// steps, so a held button doesn't keep stepping. Bots don't watch.
        /// </summary>
        private void TickDeadWatchers()
        {
            foreach (var player in Players)
            {
                var f = player.Fighter;
                int action = f?.Input.Action ?? 0;
                // The held action is recorded every tick, even for players skipped below, so a
                // press already held before a player starts watching never counts as fresh.
                bool pressed = action != player.HeldAction; player.HeldAction = action;

                if (f == null || f.Def.NonCombatant) { player.WatchesWhileDead = false; continue; }
                if (!f.IsGhost || !World.GhostsWaitAtBase || player.IsBot)
                {
                    if (player.WatchesWhileDead) StopWatching(player);
                    continue;
                }
                int step = !pressed ? 0 : action switch
                {
                    2 or 11 => -1,
                    1 => 1,
                    _ => 0,
                };
                // A move ends the watching.
                if (f.Input.MoveX != 0f || f.Input.MoveY != 0f)
                {
                    if (player.WatchesWhileDead) StopWatching(player);
                    continue;
                }
                if (step != 0)
                {
                    WatchTeammate(player, step);
                }
                // The one being watched went down or left: move on to a teammate still up.
                else if (player.WatchesWhileDead)
                {
                    var target = World.Find(f.ViewTargetId) as Fighter;
                    if (target == null || !WatchableBy(f, target)) WatchTeammate(player, 1);
                }
            }
        }

        /// <summary>Someone still up on this fighter's own side, and not themselves.</summary>
        private static bool WatchableBy(Fighter f, Fighter other) =>
            other != f && other.Team == f.Team && !other.Def.NonCombatant
            && !other.IsDead && !other.IsGhost;

        /// <summary>
        /// Steps through this player's teammates in list order, starting from whoever they're
        /// already watching.
        /// </summary>
        private void WatchTeammate(MatchPlayer p, int step)
        {
            var f = p.Fighter; var all = World.Fighters; int n = all.Count;
            // A fresh pick starts one past an end, so the first candidate is index 0 when stepping
            // forward and index n - 1 when stepping back.
            int from = step > 0 ? -1 : n;                    // a fresh pick starts from an end
            if (p.WatchesWhileDead)
                for (int i = 0; i < n; i++) if (all[i].Id == f.ViewTargetId) from = i;

            // Tries each fighter at most once, which also covers n = 0. When no teammate
            // qualifies, the loop ends without a pick.
            for (int k = 1; k <= n; k++)
            {
                // Wraps both ways, since from + step * k runs from -n to 2n - 1. With n = 5, from
                // = 0 and step -1, k = 1 gives ((-1 % 5) + 5) % 5 = 4, the last fighter.
                var cand = all[((from + step * k) % n + n) % n];
                if (!WatchableBy(f, cand)) continue;
                f.ViewTargetId = cand.Id; p.WatchesWhileDead = true; return;
            }
            if (p.WatchesWhileDead) StopWatching(p);         // they've all gone
        }

        private static void StopWatching(MatchPlayer p)
        {
            p.WatchesWhileDead = false;
            if (p.Fighter != null) p.Fighter.ViewTargetId = 0;
        }

        /// <summary>The lobby: health held full, free movement.</summary>
        private void LobbyTick()
        {
            // A copy of the list is taken because updates can change the players' fighters.
            foreach (var player in ActivePlayers.ToList())
            {
                var f = player.Fighter;
                // Health is refilled before and after the update, so lobby hits never leave a
                // mark.
                f.Health = f.MaxHealth;
                World.UpdateFighterOnce(f);
                f.Health = f.MaxHealth;
                if (Rules.UsesLives) f.Lives = LivesEachRound;
                World.ClampToBounds(f);
                World.Register(f);
                World.UpdateOwnedActors(f);
            }
        }

        /// <summary>The start of a round: spawn and freeze. Ticks down to when the round begins.</summary>
        private void RoundStartTick()
        {
            // Timer 0 is the first tick of RoundStart, because SetState resets Timer to 0.
            if (Timer == 0)
            {
                // A fresh round: clear NPCs and actors and respawn every fighter while
                // everyone is frozen.
                World.ClearNpcs();
                World.ClearActors();
                foreach (var player in Players)
                {
                    // Spectators keep their watcher fighter between rounds.
                    if (player.IsSpectator(World.Content)) continue;   // they watch, they don't respawn
                    if (player.Fighter != null) World.RemoveFighter(player.Fighter);
                    player.Fighter = null;
                    player.Eliminated = false;
                    SpawnFighter(player, SpawnPointFor(player.Team));
                }
                RefreshScoreTeams();
            }

            foreach (var player in ActivePlayers)
            {
                var f = player.Fighter;
                // Every fighter is locked completely during the countdown. Input, act and rotate
                // are released after it, so any other lock flags stay set.
                f.Locks |= LockFlags.All;
                if (Rules.UsesLives) f.Lives = LivesEachRound;
                World.Register(f);
                World.UpdateFighterOnce(f);
            }

            Timer++;
            TimePercent = Timer / (float)RoundStartTicks;
            // The fight begins on tick RoundStartTicks + 1, after TimePercent has passed 1.
            if (Timer > RoundStartTicks)
            {
                SetState(MatchState.Fighting);
                // Spawn them back at their bases, unlock, and take a few seconds of immunity.
                var etheral = World.Content.GetStatus("etheral");
                foreach (var player in ActivePlayers)
                {
                    var f = player.Fighter;
                    // Fighters are moved back to their spawn points after the frozen countdown.
                    f.Position = SpawnPointFor(f.Team);
                    f.Locks &= ~(LockFlags.Input | LockFlags.Act | LockFlags.Rotate);
                    if (etheral != null) f.AddStatus(etheral, f, SpawnEtheralTicks);
                }
            }
        }

        private void FightingTick()
        {
            TickMode();
            // The mode's start or tick can end the round, and then nothing else runs this tick.
            if (State != MatchState.Fighting) return;
            TickDeathRing();
            // A copy of the list is taken because Eliminate swaps or removes fighters during the
            // loop.
            foreach (var player in ActivePlayers.ToList())
            {
                var f = player.Fighter;
                bool wasGhost = f.IsGhost;
                var result = World.UpdateFighter(f);
                AwardPendingPoint(f);
                if (result == FighterTickResult.Died)
                {
                    // A ghost until it respawns; out of the match once out of lives.
                    f.StartGhost(RespawnDelay());
                    // The position is set after StartGhost, so a waiting ghost stays at its base.
                    if (World.GhostsWaitAtBase) f.Position = SpawnPointFor(f.Team);
                    // Free matches never eliminate anyone, even when lives run out.
                    if (Rules.Type != MatchType.Free && Rules.UsesLives && f.Lives <= 0) Eliminate(player);
                    CheckWinState();
                }
                else if (wasGhost && !f.IsGhost) ModeSpawned(f);
                if (!player.Eliminated)
                {
                    if (Rules.UsesLives) f.ShowLives = true;
                    World.ClampToBounds(f);
                    if (!f.IsGhost) World.Register(f);
                    World.UpdateOwnedActors(f);
                }
            }
            TickNpcs();
            // Settling waits until all fighters and NPCs have updated, so deaths later in the same
            // tick still count.
            if (roundSettling) SettleRound();   // once the round's own work has played out
        }

        /// <summary>Runs the mode's script, on the host only: started once each round, then ticked.</summary>
        private void TickMode()
        {
            var script = Rules.ModeScript;
            if (script == null || World.Mode != RunMode.Authoritative) return;
            if (!modeStarted)
            {
                modeStarted = true;
                Round++;
                script.OnStart(this);
                // A mode that ends the round at its start skips its first tick.
                if (State != MatchState.Fighting) return;
            }
            script.OnTick(this);
        }

        // Each NPC thinks, then acts exactly like a fighter, and if it dies, goes.
        private void TickNpcs()
        {
            var npcs = World.Npcs;
            if (npcs.Count == 0) return;
            // A copy is iterated because dead NPCs are removed during the loop.
            foreach (var npc in npcs.ToArray())
            {
                if (npc.IsDead) { World.RemoveNpc(npc); continue; } // a mode killed
                var brain = World.BrainOf(npc);
                // A controlled one takes no input from its brain till it's released.
                if (brain != null && !npc.IsControlled)
                    npc.RawInput = brain.Think(npc, World);
                var result = World.UpdateFighter(npc);
                if (result == FighterTickResult.Died || npc.IsGhost) { NpcDied(npc); continue; }
                World.ClampToBounds(npc);
                World.Register(npc);
                World.UpdateOwnedActors(npc);
            }
        }

        /// <summary>Outside the fight: NPCs hold still but stay registered.</summary>
        private void HoldNpcs()
        {
            foreach (var npc in World.Npcs)
            {
                if (!npc.IsDead && !npc.IsGhost) World.Register(npc);
            }
        }

        private void NpcDied(Fighter f)
        {
            // Clearing the flag first keeps an NPC's death from ever reaching AwardPendingPoint.
            f.PendingPoint = false; // NPC kills are score-neutral by design
            // The kill still goes into the stats and to the mode's death hook.
            var killer = KillerOf(f);
            if (World.Mode == RunMode.Authoritative) Stats.Death(f, f.LastHitByPlayer, f.LastHitBy);
            World.RemoveNpc(f);
            if (World.Mode == RunMode.Authoritative) Rules.ModeScript?.OnDeath(this, f, killer);
        }

        /// <summary>The player's fighter that last hit this one, when that isn't itself.</summary>
        private Fighter KillerOf(Fighter f) =>
            f.LastHitByPlayer == 0 || f.LastHitByPlayer == f.PlayerId ? null
            : FindPlayer(f.LastHitByPlayer)?.Fighter;

        /// <summary>
        /// A custom mode's own end: the team that's won is WinTeam, and the match goes to
        /// game over as a stock-style win does.
        /// </summary>
        public void EndMatchCustom(Team winner)
        {
            if (Rules.Type != MatchType.Custom || State != MatchState.Fighting) return;
            WinTeam = winner;
            SetState(MatchState.GameOver);
        }

        /// <summary>The round end a custom mode asks for: a team won it, or nobody did.</summary>
        public void EndRoundCustom(Team? winner)
        {
            if (Rules.Type != MatchType.Custom || State != MatchState.Fighting) return;
            if (winner is Team t && Scores.ContainsKey(t))
            {
                Scores[t]++;
                World.Events.Push(new SimEvent { Type = SimEventType.Scored, Team = t });
            }
            // A custom round win can end the game on the spot, and then there is no round-over
            // pause.
            if (Scores.Count > 0 && Scores.Values.Max() >= Rules.ScoreToWin) EndGame();
            else SetState(MatchState.RoundOver);
        }

        /// <summary>Standing fighters still in the fight: a team's, or every team's.</summary>
        public int PlayersInFight(Team? team = null)
        {
            int n = 0;
            foreach (var p in ActivePlayers)
                if (!p.IsSpectator(World.Content) && (team is not Team t || p.Team == t)) n++;
            return n;
        }

        /// <summary>Between rounds: a pause, longer after a clean sweep.</summary>
        private void RoundOverTick()
        {
            Timer++;
            // Slow motion: a full update only every RoundOverPace ticks.
            bool fullStep = Timer % RoundOverPace == 0;
            foreach (var player in ActivePlayers)
            {
                var f = player.Fighter;
                if (fullStep) World.UpdateFighterOnce(f); else f.PreTick();
                World.ClampToBounds(f);
                if (!f.IsGhost) World.Register(f);
                World.UpdateOwnedActors(f, fullStep);
            }

            // A sweep stretches the pause from 60 to 180 ticks.
            if (Timer > (Sweeping ? SweepOverTicks : RoundOverTicks))
            {
                // A sweep's bonus may have won the game.
                if (Sweeping && Scores.Count > 0 && Scores.Values.Max() >= Rules.ScoreToWin) EndGame();
                else
                {
                    SetState(MatchState.RoundStart);
                    // Spawns are always shuffled, except in custom modes that don't ask for it.
                    if (Rules.Type != MatchType.Custom || Rules.Custom is { ShuffleSpawns: true })
                        ShuffleSpawnPoints();
                }
            }
        }

        /// <summary>Game over: a short pause with everyone at half health, then the win screen.</summary>
        private void GameOverTick()
        {
            Timer++;
            RestoreEliminated();
            foreach (var player in ActivePlayers)
            {
                var f = player.Fighter;
                f.Health = f.MaxHealth / 2f;
                World.UpdateFighterOnce(f);
                World.ClampToBounds(f);
                if (!f.IsGhost) World.Register(f);
                World.UpdateOwnedActors(f);
            }
            if (Timer > GameOverTicks) SetState(MatchState.Win);
        }

        /// <summary>Losers freeze and slowly spin; the winners are scaled up (to 2x).</summary>
        private void WinTick()
        {
            RestoreEliminated();
            foreach (var player in ActivePlayers)
            {
                var f = player.Fighter;
                if (f.Team != WinTeam)
                {
                    f.TickLocks |= LockFlags.Act | LockFlags.Rotate;
                    f.Locks |= LockFlags.Act | LockFlags.Rotate;
                    // Wrapping keeps the spin angle bounded however long the win screen stays up.
                    f.SpriteSpin = SimMath.WrapAngle(f.SpriteSpin + 0.05f);
                }
                else
                {
                    f.IsWinner = true;
                    // Each tick moves the size 1/101 of the way toward 2, so it eases up and never
                    // overshoots. From 1, the next value is (100 + 2) / 101, about 1.0099.
                    if (f.SizeMultiplier <= 2f) f.SizeMultiplier = (f.SizeMultiplier * 100f + 2f) / 101f;
                }
                if (World.UpdateFighterOnce(f) == FighterTickResult.Died)
                {
                    f.StartGhost(Rules.RespawnTicks);
                    // A winner's screen death must not leave a fighter with no lives, so it can
                    // still respawn as a ghost.
                    if (f.Lives <= 0) f.Lives = 1;
                }
                World.ClampToBounds(f);
                if (!f.IsGhost) World.Register(f);
                World.UpdateOwnedActors(f);
            }
        }

        // --- The deathring ---

        private void TickDeathRing()
        {
            // Cleared every fighting tick, so a fighter is counted as a ring kill only in the tick
            // it died to the ring.
            ringKills.Clear();
            var tuning = World.Config.DeathRing;
            bool on = Rules.Type == MatchType.Custom ? Rules.UsesLives && (Rules.Custom?.DeathRing == true)
                : Rules.UsesLives;
            if (!on || tuning == null || !tuning.Enabled) return;
            ringTicks++;
            // The ring waits StartTicks before it starts to close, then shrinks over CloseTicks.
            int delay = ringTicks - tuning.StartTicks;
            if (delay <= 0) return;

            var bounds = World.Config.Bounds;
            // Half the bounds' diagonal, so at the start the ring reaches every corner.
            float widest = new Vector2(bounds.width, bounds.height).magnitude / 2f;
            // Clamped to 1, so after CloseTicks the radius holds at the minimum. It never goes
            // below the widest radius either.
            float t = Mathf.Clamp01(delay / (float)tuning.CloseTicks);
            World.Ring = new DeathRing
            {
                Active = true,
                Center = bounds.center,
                Radius = Mathf.Lerp(widest, Mathf.Min(tuning.MinRadius, widest), t),
            };

            // Damage lands only every DamageEveryTicks ticks after the ring starts closing.
            if (delay % tuning.DamageEveryTicks != 0) return;
            foreach (var player in ActivePlayers)
            {
                var f = player.Fighter;
                if (f.IsGhost || !World.Ring.Outside(f.Position)) continue;
                // Only the hit that takes a fighter from alive to dead counts as a ring kill.
                bool wasAlive = f.Health > 0f;
                // The damage is credited to whoever last hit the fighter, and it pushes outward
                // from the center.
                f.TakeDamage(tuning.HitDamage, f.LastHitBy,
                    SimMath.NormalizeOrZero(f.Position - World.Ring.Center), 0);
                if (wasAlive && f.Health <= 0f) ringKills.Add(f);
            }
        }

        /// <summary>
        /// A ring kill's point is split evenly among the teams that share it.
        /// </summary>
        private void SplitRingKill(Fighter f)
        {
            var killers = RingShareTeams(f);
            if (killers.Count == 0) return;
            // Each sharing team gets an equal number of sixtieths. Two teams get 30 each, three
            // get 20 each.
            int share = ScoreParts / killers.Count;
            foreach (var team in killers)
            {
                AddParts(team, share);
                World.Events.Push(new SimEvent { Type = SimEventType.Scored, Team = team });
            }
        }

        /// <summary>A score counted in sixtieths, so a shared kill is exact.</summary>
        private int PartsOf(Team team) =>
            (Scores.TryGetValue(team, out var w) ? w : 0) * ScoreParts
            + (ScoreSixtieths.TryGetValue(team, out var p) ? p : 0);

        /// <summary>Adds parts of a point, a whole point when enough accumulates.</summary>
        private void AddParts(Team team, int parts)
        {
            // Carries overflow into whole points. 50 sixtieths plus 20 makes 70, so the team gets
            // 1 point and 10 sixtieths stay.
            int part = (ScoreSixtieths.TryGetValue(team, out var p) ? p : 0) + parts;
            Scores[team] += part / ScoreParts;
            ScoreSixtieths[team] = part % ScoreParts;
        }

        /// <summary>Scores a death this tick to whoever last hit them.</summary>
        private void AwardPendingPoint(Fighter f)
        {
            if (!f.PendingPoint) return;
            f.PendingPoint = false;
            if (World.Mode == RunMode.Authoritative)
            {
                Stats.Death(f, f.LastHitByPlayer, f.LastHitBy);
                Rules.ModeScript?.OnDeath(this, f, KillerOf(f));
            }
            // The tally runs before the early returns below, so deaths count for cleanliness even
            // in modes where kills don't score.
            if (Rules.CleanSweeps) TallyDeath(f);
            // Custom counts kills only when its mode says so, and only while fighting;
            // rules that score round wins don't count them.
            if (Rules.Type == MatchType.Custom)
            {
                if (Rules.Custom?.KillsScore != true || State != MatchState.Fighting) return;
            }
            else if (Rules.ScoresRoundWins) return;
            // A ring kill's point is split.
            if (ringKills.Remove(f)) { SplitRingKill(f); return; }

            var killer = KillerOf(f);
            // A fighter's own hit scores nothing.
            if (f.LastHitByPlayer != 0 && f.LastHitByPlayer == f.PlayerId) return;
            // Friendly fire only docks the team's score and shows no plus-one effect.
            if (killer != null && killer.Team == f.Team)
            {
                // Friendly fire docks a point.
                if (Scores.ContainsKey(killer.Team))
                {
                    Scores[killer.Team]--;
                    World.Events.Push(new SimEvent { Type = SimEventType.Scored, Team = killer.Team });
                }
                return;
            }

            World.Events.Effect("plus_one", new Vector2(f.Position.x - 10f, f.Position.y - 50f),
                0f, 1f, f.LastHitBy);

            // Another team's kill: a point to the team that last hit them.
            if (Scores.ContainsKey(f.LastHitBy))
            {
                Scores[f.LastHitBy]++;
                World.Events.Push(new SimEvent { Type = SimEventType.Scored, Team = f.LastHitBy });
            }
        }

        /// <summary>Points an objective mode queued in <see cref="World.PendingScores"/>: counted
        /// while fighting, dropped otherwise.</summary>
        private void CountObjectiveScores()
        {
            var pending = World.PendingScores;
            if (pending.Count == 0) return;
            bool counting = MatchModes.IsObjective(Rules.Type) && State == MatchState.Fighting;
            foreach (var (team, parts) in pending)
            {
                if (!counting || !Scores.ContainsKey(team)) continue;
                // Objective scores never go below zero.
                Scores[team] = System.Math.Max(0, Scores[team] + parts);
                World.Events.Push(new SimEvent { Type = SimEventType.Scored, Team = team });
            }
            // Queued points are always emptied, so points from outside the fight never count
            // later.
            pending.Clear();
            if (!counting) return;
            CheckWinState();
            if (Rules.Type == MatchType.Custom && Rules.Custom is { ScoreEndsRound: true }
                && State == MatchState.Fighting)
                SetState(MatchState.RoundOver);
        }

        private int RespawnDelay()
        {
            int wave = World.RespawnWaveTicks;
            if (wave <= 0) return Rules.RespawnTicks;

            int left = World.TicksToNextWave;
            // Pushes the respawn out by whole waves until it is at least SweepOverTicks away, so
            // it still lands on a wave tick. With wave 60 and left 40: (180 - 40 + 59) / 60 = 3
            // waves, so 40 + 180 = 220.
            if (left < SweepOverTicks) left += (SweepOverTicks - left + wave - 1) / wave * wave;
            return left;
        }

        private void Eliminate(MatchPlayer p)
        {
            p.Eliminated = true;
            if (p.Fighter == null) return;
            var spot = p.Fighter.Position;
            World.RemoveFighter(p.Fighter);
            // A bot is left with no fighter. A human becomes a watcher only when SpectatorClass is
            // set.
            p.Fighter = SpectatorClass != null && !p.IsBot
                ? World.AddFighter(SpectatorClass, p.Team, p.PlayerId, p.Name, spot)
                : null;
        }

        private void RestoreEliminated()
        {
            foreach (var player in Players)
            {
                if (!player.Eliminated || player.IsSpectator(World.Content)) continue;
                if (player.Fighter != null) World.RemoveFighter(player.Fighter);
                SpawnFighter(player, SpawnPointFor(player.Team));
            }
        }

        // --- Win checks while fighting ---

        private void CheckWinState()
        {
            if (Rules.Type == MatchType.Free) return;
            var activeTeams = new HashSet<Team>(ActivePlayers
                .Where(p => !p.IsSpectator(World.Content)).Select(p => p.Team));
            bool lastTeamStanding = activeTeams.Count <= 1;
            int best = Scores.Count > 0 ? Scores.Values.Max() : 0;
            switch (Rules.Type)
            {
                case MatchType.Deathmatch:
                    if (best >= Rules.ScoreToWin) EndGame();
                    break;
                case MatchType.Rounds:
                    if (Rules.ScoresRoundWins || Rules.CleanSweeps)
                    {
                        // The round stays open until it settles; then it goes to whoever's left.
                        roundSettling |= lastTeamStanding && State == MatchState.Fighting;
                        // When rounds are won by the last team standing, kills give no points, so
                        // the target is checked only once the round settles.
                        if (!roundSettling && !Rules.ScoresRoundWins && best >= Rules.ScoreToWin) EndGame();
                    }
                    else if (best >= Rules.ScoreToWin) EndGame();
                    else if (lastTeamStanding) SetState(MatchState.RoundOver);
                    break;
                case MatchType.Stock:
                    if (lastTeamStanding) EndGame();
                    break;
                case MatchType.Custom:
                    CheckCustomWin(best, activeTeams);
                    break;
            }
        }

        private void CheckCustomWin(int best, HashSet<Team> remainingTeams)
        {
            if (State != MatchState.Fighting) return;
            if (Scores.Count > 0 && best >= Rules.ScoreToWin) { EndGame(); return; }

            var custom = Rules.Custom;
            if (custom == null || !custom.UsesLives || custom.LastStanding == ModeEnding.Never) return;
            // A one-team mode is down when nobody's left; otherwise when one team is.
            bool everyoneDown = custom.Teams == 1 ? remainingTeams.Count == 0 : remainingTeams.Count <= 1;
            if (!everyoneDown) return;

            if (custom.LastStanding == ModeEnding.Round)
            {
                roundSettling = true;
                return;
            }
            // When nobody is left in a one-team mode, the match goes to CoopDefeatTeam.
            if (custom.Teams == 1) { WinTeam = Team.Black; SetState(MatchState.GameOver); }
            else EndGame();
        }

        private void SettleRound()
        {
            roundSettling = false;
            if (State != MatchState.Fighting) return;
            var standing = ActivePlayers.Where(p => !p.IsSpectator(World.Content))
                .Select(p => p.Team).Distinct().ToList();
            // A respawn after the flag was set can bring back a second team and keep the round
            // open.
            if (standing.Count > 1) return; // more than one team still stands
            // A one-team mode with someone still standing isn't over.
            if (Rules.Type == MatchType.Custom && Rules.Custom?.Teams == 1 && standing.Count == 1) return;

            if (standing.Count == 1 && Scores.ContainsKey(standing[0]))
            {
                // Rounds where kills score take no point for standing last; the kills were the
                // round's points.
                if (Rules.Type != MatchType.Rounds || Rules.ScoresRoundWins)
                {
                    Scores[standing[0]]++;
                    World.Events.Push(new SimEvent { Type = SimEventType.Scored, Team = standing[0] });
                }
                if (Rules.CleanSweeps) JudgeCleanSweep(standing[0]);
            }
            // If the round's point reached the target, it is game over.
            if (!Sweeping && Scores.Count > 0 && Scores.Values.Max() >= Rules.ScoreToWin) EndGame();
            else SetState(MatchState.RoundOver);
        }

        // --- Cleanliness: a bonus for a round won without a scratch ---

        private void BeginRoundTally()
        {
            roundKillers.Clear();
            roundLosers.Clear();
            roundStartParts.Clear();
            lastRoundKiller = 0;
            // Snapshots every team's score in sixtieths at the fight's start, so a sweep can
            // measure what was earned this round.
            foreach (var team in Scores.Keys) roundStartParts[team] = PartsOf(team);
        }

        private void TallyDeath(Fighter f)
        {
            roundLosers.Add(f.Team);
            // A ring kill credits every team that shares its point as a killer, which spoils a
            // sweep for anyone else.
            if (ringKills.Contains(f))
            {
                foreach (var team in RingShareTeams(f)) roundKillers.Add(team);
                return;
            }
            roundKillers.Add(f.LastHitBy);
            // Self-hits and unattributed deaths leave lastRoundKiller alone, so it always names
            // another player's strike.
            if (KillerOf(f) != null) lastRoundKiller = f.LastHitByPlayer;
        }

        /// <summary>
        /// A round won without losing a fighter, with this team the only killer, doubles what the
        /// team earned that round, and delays the next round.
        /// </summary>
        private void JudgeCleanSweep(Team team)
        {
            // A clean sweep needs three things: the team lost nobody, and it is the one and only
            // team that killed this round.
            if (roundLosers.Contains(team) || roundKillers.Count != 1 || !roundKillers.Contains(team)) return;
            if (Scores.Count < 3) return; // only with three or more teams
            // Earned is the team's sixtieths now minus its sixtieths when the fight began.
            // AddParts then adds that amount again, which doubles the round's gain. For example, a
            // gain of 90 sixtieths becomes 180.
            int earned = PartsOf(team)
                - (roundStartParts.TryGetValue(team, out var before) ? before : 0);
            if (earned <= 0) return;      // nothing earned this round
            AddParts(team, earned);
            Sweeping = true;             // the next round begins by itself, after a delay
            World.Events.Push(new SimEvent { Type = SimEventType.Scored, Team = team });
            World.Events.Sound("cleanSweep");
            World.Events.Push(new SimEvent
            {
                Type = SimEventType.CleanSweep, Team = team, A = earned / (float)ScoreParts,
                EntityId = Sweeper(team)?.Id ?? 0,
            });
        }

        /// <summary>Who swept, to show off: whoever struck last for the team, else a teammate still standing.</summary>
        private Fighter Sweeper(Team team)
        {
            var killer = FindPlayer(lastRoundKiller);
            if (killer?.Fighter != null && killer.Team == team) return killer.Fighter;
            return ActivePlayers.FirstOrDefault(p => p.Team == team && !p.IsSpectator(World.Content))?.Fighter;
        }

        private void EndGame()
        {
            WinTeam = LeadingTeam();
            SetState(MatchState.GameOver);
        }

        /// <summary>
        /// The team the match goes to: whoever's score actually leads, or the side that
        /// still stood on its own, whichever the ending rule points to.
        /// </summary>
        public Team LeadingTeam()
        {
            var team = WinTeam;
            float best = float.MinValue;
            // Only a strictly higher score replaces the leader, so on a tie the first team in the
            // sorted order wins. With no scores at all, the current WinTeam is kept.
            foreach (var t in Scores.Keys.OrderByDescending(ScoreOf))
                if (ScoreOf(t) > best) { best = ScoreOf(t); team = t; }
            if (Rules.Type == MatchType.Stock
                || (Rules.Type == MatchType.Custom && Rules.Custom is { UsesLives: true,
                    LastStanding: ModeEnding.Match } && Rules.Custom.Teams != 1))
            {
                var standing = ActivePlayers.Where(p => !p.IsSpectator(World.Content))
                    .Select(p => p.Team).Distinct().ToList();
                // In a last-standing ending, a single surviving team wins whatever the scores say.
                if (standing.Count == 1) team = standing[0];
            }
            return team;
        }

        /// <summary>Swaps the spawn points around between rounds.</summary>
        private void ShuffleSpawnPoints()
        {
            for (int i = 0; i < SpawnPoints.Count; i++)
            {
                int a = World.Random.Range(0, SpawnPoints.Count - 1);
                int b = World.Random.Range(0, SpawnPoints.Count - 1);
                (SpawnPoints[a], SpawnPoints[b]) = (SpawnPoints[b], SpawnPoints[a]);
            }
        }
    }
}
