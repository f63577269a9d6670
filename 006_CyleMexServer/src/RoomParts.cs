/*
 * Holds the pieces rooms are built from. These are the shared RoomServices bundle, members
 * (players or bots), an optional password, team bit masks, the start check, settings
 * normalization, per-room saves and the roster seat handed to the match runner. Normalize applies
 * the game type's locks before it checks the arena and mode and clamps the numbers, so the locked
 * values are the ones validated. RoomSaves writes a player's saves in Keep only after Seed has
 * recorded that player's id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CyleMex.Model;
using CyleMex.Net;
using CyleMex.Scripting;

namespace CyleMex.Server
{
    /// <summary>What every room shares: config, plugs, the outbox, the id pools and the stats.</summary>
    public sealed class RoomServices
    {
        /// <summary>
        /// Called on every Draining read, so rooms see the current value rather than one fixed at
        /// construction.
        /// </summary>
        private readonly Func<bool> draining;
        /// <summary>
        /// One counter serves every room that shares this instance.
        /// </summary>
        private ushort matchSerial;

        public RoomServices(ServerConfig config, IServerServices services, Outbox outbox, IdAllocator playerIds,
                            ServerStats stats, Func<bool> draining)
        {
            Config = config;
            Services = services;
            Outbox = outbox;
            PlayerIds = playerIds;
            Stats = stats;
            this.draining = draining;
            Loads = new MatchLoads(stats, services.Log);
        }

        public ServerConfig Config { get; }
        public IServerServices Services { get; }
        public Outbox Outbox { get; }
        public IdAllocator PlayerIds { get; }
        public ServerStats Stats { get; }
        public MatchLoads Loads { get; }
        public IServerClock Clock => Services.Clock;
        /// <summary>
        /// Falls back to NullServerLog.Instance when the services supply no log, so callers can log
        /// without a null check.
        /// </summary>
        public IServerLog Log => Services.Log ?? NullServerLog.Instance;
        public double Now => Services.Clock.Now;
        public bool Draining => draining();
        /// <summary>The standard content rooms open with; null on a server that hosts no games.</summary>
        public GameTypeContent Content => Services.Content;
        public IMatchRunnerFactory Runners => Services.Runners;
        /// <summary>The game-type service, set once it exists (null without one).</summary>
        public ContentService GameTypes { get; set; }

        /// <summary>A match serial, never 0.</summary>
        public ushort NextMatchSerial()
        {
            // Worked example: at 65535 the increment wraps to 0, which becomes 1, so serials run
            // 1..65535 and then repeat.
            if (++matchSerial == 0) matchSerial = 1;
            return matchSerial;
        }
    }

    /// <summary>Someone in a room: a session's player, or a bot.</summary>
    public sealed class RoomMember
    {
        /// <summary>
        /// PlayerId and Name are copied from the session once, when the member is made.
        /// </summary>
        public RoomMember(Session session)
        {
            Session = session;
            PlayerId = session.PlayerId;
            Name = session.Name;
        }

        /// <summary>
        /// Bots start ready and with their content ready, so the start check only needs them to
        /// have a class; IsBot is true because they have no session.
        /// </summary>
        public RoomMember(ushort botId, string name, int botSeed)
        {
            PlayerId = botId;
            Name = name;
            BotSeed = botSeed;
            Ready = true;
            Content = MemberContent.Ready;
        }

        public Session Session { get; }
        public ushort PlayerId { get; }
        public string Name { get; }
        public int BotSeed { get; }
        public bool IsBot => Session == null;
        public bool IsHuman => Session != null;
        public int Slot { get; set; }
        public bool IsSeated => RoomSlot.IsTeam(Slot);
        public bool IsSpectator => Slot == RoomSlot.Spectator;
        public string ClassId { get; set; } = "";
        public bool Ready { get; set; }
        public MemberContent Content { get; set; }
        public int ContentPercent { get; set; }
        public int ShownPingMs { get; set; }

        /// <summary>
        /// Session, BotSeed and ShownPingMs are not part of the wire form.
        /// </summary>
        public RoomPlayer ToWire() => new RoomPlayer
        {
            PlayerId = PlayerId, Name = Name, ClassId = ClassId, Slot = Slot, IsBot = IsBot,
            Ready = Ready, Content = Content, Percent = ContentPercent,
        };
    }

    /// <summary>A room's password; a room without one has none (From gives null).</summary>
    public sealed class RoomPassword
    {
        private readonly string text;

        private RoomPassword(string text) => this.text = text;

        /// <summary>
        /// An empty string counts as no password, so a room without one holds null.
        /// </summary>
        public static RoomPassword From(string password)
            => string.IsNullOrEmpty(password) ? null : new RoomPassword(password);

        /// <summary>
        /// Both sides become UTF-8 bytes for FixedTimeEquals, whose running time does not depend on
        /// where equal-length inputs differ. A null guess compares as empty and never matches,
        /// because From never keeps an empty password.
        /// </summary>
        public bool Matches(string given)
        {
            var a = System.Text.Encoding.UTF8.GetBytes(text);
            var b = System.Text.Encoding.UTF8.GetBytes(given ?? "");
            return System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(a, b);
        }
    }

    /// <summary>The seven teams as a room lays them out, and the bit mask of those in play.</summary>
    public static class TeamOrder
    {
        public static readonly IReadOnlyList<Team> Teams = new[]
        {
            Team.Red, Team.Blue, Team.Orange, Team.Brown, Team.Green, Team.Violet, Team.Pink
        };

        /// <summary>
        /// A mask bit follows the Team's numeric value, not its position in Teams.
        /// </summary>
        public static int Bit(Team team) => 1 << (int)team;

        public static bool IsActive(int mask, Team team) => (mask & Bit(team)) != 0;

        /// <summary>
        /// Only the seven listed teams are counted; any other set bits are ignored.
        /// </summary>
        public static int CountActive(int mask)
        {
            int count = 0;
            foreach (var team in Teams) if (IsActive(mask, team)) count++;
            return count;
        }

        /// <summary>The first <paramref name="count"/> teams in layout order (1..7).</summary>
        public static int FirstTeams(int count)
        {
            int mask = 0;
            // Worked example: count 3 gives the bits of Red, Blue and Orange. A count of 0 or
            // below still gives Red, and counts above 7 stop at all seven.
            for (int i = 0; i < Teams.Count && i < Math.Max(1, count); i++) mask |= Bit(Teams[i]);
            return mask;
        }

        /// <summary>
        /// A team slot reads as the team name plus " team"; any other unknown slot gives "?".
        /// </summary>
        public static string SlotName(int slot)
        {
            if (slot == RoomSlot.Spectator) return "Spectators";
            if (slot == RoomSlot.Unassigned) return "Unassigned";
            return RoomSlot.IsTeam(slot) ? RoomSlot.TeamOf(slot) + " team" : "?";
        }
    }

    /// <summary>Why a room can't start now, or null when it can.</summary>
    public static class StartConditions
    {
        /// <summary>
        /// Members are checked in list order and the first problem found is returned, so the
        /// message names that one player. Members not in a team slot are skipped entirely.
        /// </summary>
        public static string FirstProblem(List<RoomMember> members, RoomMember host, bool requireAllReady, int minTeams)
        {
            var teams = new HashSet<int>();
            foreach (var member in members)
            {
                if (!member.IsSeated) continue;
                teams.Add(member.Slot);
                if (member.ClassId.Length == 0) return member.Name + " has no class yet";
                if (member.Content != MemberContent.Ready) return member.Name + " is still getting the game type";
                // The host is exempt, and the ready check applies only when requireAllReady is
                // set.
                if (requireAllReady && member != host && !member.Ready) return member.Name + " is not ready";
            }
            // Teams counts distinct slots. Worked example: two players both in the Red slot with
            // minTeams 2 gives "at least 2 teams need players".
            if (teams.Count == 0) return "nobody is on a team";
            if (teams.Count < minTeams) return minTeams == 1 ? "a team needs players" : $"at least {minTeams} teams need players";
            return null;
        }
    }

    /// <summary>Room settings made playable: what the wire and the content allow, the type's locks and a clean name.</summary>
    public static class RoomSettingsRules
    {
        /// <summary>Fixes the settings in place; returns why they can't be used, or null.</summary>
        public static string Normalize(ref RoomSettings settings, GameTypeContent content, BadWords badWords, int minPlayers = 0)
        {
            // The name is cut to the wire's byte and char limits and then trimmed. An empty or
            // bad-worded name fails before settings are touched, but failures further down return
            // after earlier fixes are already written into settings.
            var name = WireText.Clean(settings.Name ?? "", Limits.RoomNameBytes, Limits.RoomNameMaxChars).Trim();
            if (name.Length == 0) return "The game needs a name.";
            if (badWords != null && badWords.Contains(name)) return "That game name isn't allowed.";
            settings.Name = name;
            var database = content.Database;
            // Locks go first, so a locked arena, mode or count is what gets checked and clamped
            // below.
            ApplyLocks(ref settings, database);
            // An arena that can't be selected falls back to the content's default, and null from
            // both means there is no arena.
            settings.ArenaId = content.SelectableArenaId(settings.ArenaId) ?? content.DefaultArenaId();
            if (settings.ArenaId == null) return "This game type has no arena to play on.";
            if (settings.MatchType < 0 || settings.MatchType > Limits.MaxMatchType) return "Unknown match type.";
            var arena = database.Arenas.Get(settings.ArenaId);
            var mode = RoomModes.From(database, settings.MatchType, settings.CustomMode);
            if (!RoomModes.Offers(database, arena, mode))
                return $"{mode.DisplayName} can't be played on {content.ArenaName(settings.ArenaId)}.";
            // CustomMode is rewritten from the resolved mode, so it matches what Offers approved.
            settings.CustomMode = mode.CustomId;
            settings.ScoreToWin = Math.Clamp(settings.ScoreToWin, Limits.MinScoreToWin, Limits.MaxScoreToWin);
            settings.Lives = Math.Clamp(settings.Lives, Limits.MinLives, Limits.MaxLives);
            settings.RespawnSeconds = Math.Clamp(settings.RespawnSeconds, Limits.MinRespawnSeconds, Limits.MaxRespawnSeconds);
            // Having fewer slots than the current player count fails rather than clamping. Worked
            // example: minPlayers 3 with MaxPlayers 2 fails, and MaxPlayers 3 is then kept only if
            // it lies within MinRoomPlayers..MaxRoomPlayers.
            if (settings.MaxPlayers < minPlayers) return $"There are already {minPlayers} players.";
            settings.MaxPlayers = Math.Clamp(settings.MaxPlayers, Math.Max(Limits.MinRoomPlayers, minPlayers), Limits.MaxRoomPlayers);
            var fixedTeams = MatchModes.FixedTeams(mode.Type, mode.Custom);
            // A mode with fixed teams overrides the requested count. Otherwise the count is
            // clamped to 2..MaxTeams.
            settings.TeamCount = fixedTeams > 0 ? fixedTeams : Math.Clamp(settings.TeamCount, 2, Limits.MaxTeams);
            return null;
        }

        /// <summary>Pins what the game type (and its mode's config) locks.</summary>
        public static void ApplyLocks(ref RoomSettings settings, ContentDatabase database)
        {
            // Once a mode is locked, the locks are read again for that mode, since the mode's own
            // config can lock further settings. A locked built-in mode sets MatchType with an
            // empty CustomMode, and any other name becomes a Custom match with that id.
            var locks = SettingLocks.For(database?.Package?.Manifest, database?.Modes.GetJson(settings.CustomMode));
            if (locks.Mode != null)
            {
                var builtIn = SettingLocks.BuiltInMode(locks.Mode);
                settings.MatchType = (int)(builtIn ?? MatchType.Custom);
                settings.CustomMode = builtIn.HasValue ? "" : locks.Mode;
                locks = SettingLocks.For(database?.Package?.Manifest, database?.Modes.GetJson(settings.CustomMode));
            }
            if (locks.Arena != null) settings.ArenaId = locks.Arena;
            if (locks.ScoreToWin != null) settings.ScoreToWin = locks.ScoreToWin.Value;
            if (locks.Lives != null) settings.Lives = locks.Lives.Value;
            if (locks.RespawnSeconds != null) settings.RespawnSeconds = locks.RespawnSeconds.Value;
            if (locks.MaxPlayers != null) settings.MaxPlayers = locks.MaxPlayers.Value;
            if (locks.Teams != null) settings.TeamCount = locks.Teams.Value;
            if (locks.Spectators != null) settings.AllowSpectators = locks.Spectators.Value;
            if (locks.RequireAllReady != null) settings.RequireAllReady = locks.RequireAllReady.Value;
            // Mode-config locks are applied last, into settings.Mode, from the mode now in force.
            locks.ApplyTo(ref settings.Mode, database?.Modes.GetJson(settings.CustomMode));
        }
    }

    /// <summary>A room's saves for a game type that keeps them: loaded per player into the match, written back as it saves.</summary>
    public sealed class RoomSaves
    {
        private readonly SaveStore store;
        private readonly string space;
        private readonly RoomMember host;
        private readonly IServerLog log;
        private readonly Dictionary<ushort, string> players = new Dictionary<ushort, string>();

        private RoomSaves(SaveStore store, string space, RoomMember host, IServerLog log)
        {
            this.store = store;
            this.space = space;
            this.host = host;
            this.log = log;
        }

        /// <summary>Null unless the server keeps saves and the game type asks for them.</summary>
        public static RoomSaves For(RoomServices services, GameTypeContent content, RoomMember host)
        {
            var manifest = content.Package?.Manifest;
            // Saves are kept only when the config has a save store and the manifest asks for them;
            // the save space comes from the manifest id.
            var space = services.Config.Saves != null && manifest != null && manifest.Saves ? SaveStore.LocalSpace(manifest.Id) : null;
            return space == null ? null : new RoomSaves(services.Config.Saves, space, host, services.Log);
        }

        /// <summary>The host's saves are the PC's own ("local"); everyone else's go under their player key.</summary>
        public List<KeyValuePair<string, string>> Seed(RoomMember member)
        {
            // A bot has no session and gets null here, so it neither loads nor writes saves.
            var player = member == host ? "local" : member.Session?.Key.Short;
            if (player == null) return null;
            // Recording the id here is what lets Keep write this player's saves later.
            players[member.PlayerId] = player;
            return store.Load(space, player);
        }

        public void Keep(IReadOnlyList<SaveWrite> writes)
        {
            // Writes for player ids that were never seeded are dropped. A failed write is logged,
            // and the remaining writes still go ahead.
            if (writes == null) return;
            foreach (var write in writes)
            {
                if (!players.TryGetValue(write.PlayerId, out var player)) continue;
                var error = store.Write(space, player, write.Slot, write.Json);
                if (error != null) log.Warn($"save '{LogText.Clean(write.Slot, 60)}' of player {write.PlayerId} not kept: {error}");
            }
        }
    }

    /// <summary>One seat of a match's roster, as the runner gets it.</summary>
    public struct RosterPlayer
    {
        public ushort PlayerId;
        public string Name;
        public string ClassId;
        public Team Team;
        public bool IsBot;
        public int BotSeed;
        /// <summary>The player's saves (slot, JSON), or null.</summary>
        public List<KeyValuePair<string, string>> Saves;
    }
}
