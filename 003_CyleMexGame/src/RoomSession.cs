/*
 * Keeps the lobby's picture of one game room, offline or online, in a single set of shapes.
 * RoomSettings describes the game, RoomMember is one roster row, and RoomSlots names where a
 * member can sit. OfflineRoom holds the roster and team list itself: most actions first ask their
 * matching WhyNot check, then change state and call Changed, which bumps Version and can raise a
 * SystemLine. OnlineRoom only mirrors a Client.RoomModel. Refresh rebuilds its lists when a
 * flattened signature of the model changes, and its WhyNot checks hand off to the model's Can
 * methods.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GameCommons.CustomContent;
using CyleMex.Model;
using CyleMex.Scripting;

namespace CyleMex.Game
{
    /// <summary>
    /// The shared description of a game/room. The host edits a working copy of
    /// it and everyone else gets a copy; offline and online rooms both describe
    /// themselves with it, so the lobby screen never has to know which one it is.
    /// </summary>
    public sealed class RoomSettings
    {
        public string Name = "";
        public string ArenaId = "arena";
        public MatchType Type = MatchType.FirstTo;
        /// <summary>
        /// Only looked up as a mode id when Type is Custom; Summary shows ModeName in its place
        /// when that is set.
        /// </summary>
        public string CustomMode = "";
        public string ModeName = "";
        public bool RequireAllReady = false;
        public ModeTuning Mode = new ModeTuning();
        public int ScoreToWin = 15;
        public int Lives = 1;
        /// <summary>
        /// ToRules turns this into ticks at 60 per second, so 8 seconds becomes 480 ticks.
        /// </summary>
        public int RespawnSeconds = 8;
        public int MaxPlayers = 16;
        public int Teams = 2;                 // 2 to 7
        public bool AllowSpectators = true;
        public HostMode Host = HostMode.Offline;
        public string Password = "";
        public bool ListOnline = true;
        /// <summary>
        /// ApplySettings sets this from the package snapshot's hash, or an empty Hash32 when there
        /// is none, and compares it to spot a game type change.
        /// </summary>
        public Hash32 GameType = new Hash32();
        public Hash32 Map = new Hash32();

        /// <summary>The number of team boxes in the lobby: how many teams this
        /// mode runs. Supplied modes decide their own count; everything else uses
        /// the host's choice.</summary>
        public int TeamCountIn(ContentDatabase content)
        {
            // FixedTeams returns a positive count when the mode fixes how many teams it runs. The
            // custom definition is only fetched for Custom, and a null content passes null
            // instead.
            var fixedCount = MatchModes.FixedTeams(Type,
                Type == MatchType.Custom ? content?.GetMode(CustomMode) : null);
            // Otherwise the host's Teams value is clamped to 2..7, so 9 gives 7 and 0 gives 2.
            return fixedCount > 0 ? fixedCount : Math.Max(2, Math.Min(7, Teams));
        }

        /// <summary>The mode this room will run, whichever package supplied it.</summary>
        public RoomMode ModeIn(ContentDatabase content)
        {
            return RoomModes.From(content, (int)Type, CustomMode);
        }

        /// <summary>Make this room run the given mode and describe it as such.</summary>
        public void SetMode(RoomMode mode)
        {
            Type = mode.Type;
            CustomMode = mode.CustomId;
            // Built-in modes clear ModeName so a stale custom name can't linger in Summary.
            ModeName = mode.IsCustom ? mode.DisplayName : "";
        }

        public bool HostOnline
        {
            get { return Host == HostMode.Server; }
            // Setting false always yields Offline, whatever other HostMode the field held before.
            set { Host = value ? HostMode.Server : HostMode.Offline; }
        }

        /// <summary>
        /// Shallow member-by-member copy. OfflineRoom clones on construction and in ApplySettings,
        /// so it never edits the caller's instance.
        /// </summary>
        public RoomSettings Clone() { return (RoomSettings)MemberwiseClone(); }

        /// <summary>The rules a match starts under: the host's scoring over this
        /// arena, with the mode's own tuning where the package has one.</summary>
        public MatchRules ToRules(ContentDatabase content)
        {
            // WithMode layers the named custom mode's tuning over these host values; for example
            // RespawnSeconds 8 becomes RespawnTicks 480.
            return content.WithMode(new MatchRules
            {
                Type = Type,
                ScoreToWin = ScoreToWin,
                Lives = Lives,
                RespawnTicks = RespawnSeconds * 60,
                Competitive = true,
                Mode = Net.ModeTuningWire.Clamped(ref Mode),
            }, CustomMode);
        }

        public string Summary(string arenaName)
        {
            var lives = Lives == 1 ? "1 life" : Lives + " lives";
            switch (Type)
            {
                case MatchType.FirstTo:
                    // When the mode scores round wins, the count gets a unit: "first to 3 rounds",
                    // or "first to 1 round".
                    if (MatchModes.ScoresRoundWins(Type, ref Mode))
                        return "Rounds · first to " + ScoreToWin + " " + (ScoreToWin == 1 ? "round" : "rounds") + " · " + lives + " · " + arenaName;
                    return "Rounds · first to " + ScoreToWin + " · " + lives + " · " + arenaName;
                case MatchType.Stock:
                    return "Stock · " + lives + " · last team standing · " + arenaName;
                case MatchType.Custom:
                    // Falls back to the raw mode id when no display name was recorded.
                    return (string.IsNullOrEmpty(ModeName) ? CustomMode : ModeName) + " · first to " + ScoreToWin + " · " + arenaName;
                default:
                    // Any match type not listed above is described as a kill race.
                    return "Deathmatch · first to " + ScoreToWin + " kills · " + arenaName;
            }
        }
    }

    /// <summary>
    /// One line on the lobby's roster — identical shape whether it's a bot, a
    /// local person, or someone else's player delivered by the net. Slot is
    /// unassigned, the spectators, or one of the teams.
    /// </summary>
    public sealed class RoomMember
    {
        public int Id;
        public string Name;
        public bool IsBot;
        public bool IsHost;
        public string ClassId;
        public int Slot;            // RoomSlots.Unassigned, RoomSlots.Spectators, or a team slot
        public bool Ready;

        /// <summary>One player's part of the game-type download, phrased for the
        /// row; null when there's nothing to report.</summary>
        public string ContentNote;

        public bool OnTeam { get { return Net.RoomSlot.IsTeam(Slot); } }
        /// <summary>
        /// Reports Red for spectators and unassigned members too, so callers should check OnTeam
        /// before trusting it.
        /// </summary>
        public Team Team { get { return OnTeam ? Net.RoomSlot.TeamOf(Slot) : Team.Red; } }

        // Bot-only flair; ignored for everyone else.
        public string Skill = RoomSlots.Skills[1];
    }

    /// <summary>
    /// The lobby's vocabulary for a member's whereabouts.
    /// </summary>
    public static class RoomSlots
    {
        /// <summary>
        /// Team slots are whatever Net.RoomSlot.ForTeam produces; these two values mark the
        /// non-team places.
        /// </summary>
        public const int Unassigned = 0;
        public const int Spectators = 1;
        public static int Of(Team team) { return Net.RoomSlot.ForTeam(team); }
        public static string Name(int slot)
        {
            if (slot == Spectators) return "Spectators";
            if (slot == Unassigned) return "Unassigned";
            // Any slot that is neither special nor a team is shown as "?".
            return Net.RoomSlot.IsTeam(slot) ? Net.RoomSlot.TeamOf(slot).ToString() : "?";
        }
        /// <summary>
        /// CycleSkill steps through this order and wraps: Easy, Medium, Hard, then Easy again.
        /// </summary>
        public static readonly string[] Skills = { "Easy", "Medium", "Hard" };

        /// <summary>The team boxes in the order they appear.</summary>
        public static readonly Team[] TeamOrder = Client.RoomModel.TeamOrder;
    }

    /// <summary>
    /// The host's editable copy of a game. Tracks who's in which team locally.
    /// </summary>
    public sealed class OfflineRoom : IRoomView
    {
        /// <summary>
        /// Always a clone, replaced wholesale by ApplySettings, never the caller's object.
        /// </summary>
        public RoomSettings Settings { get; private set; }
        /// <summary>The package snapshot behind a custom mode, when there is one.</summary>
        public ContentDatabase Content { get; set; }

        /// <summary>The game type in use, when one is.</summary>
        public PackageSnapshot Package { get; private set; }
        /// <summary>The rules content a match resolves modes against: the game
        /// type's if there is one, otherwise the base package.</summary>
        public ContentDatabase RulesContent
            => Content ?? baseContent;

        /// <summary>The supplied mode this room runs, if it runs one.</summary>
        private ModeDef CustomMode => Settings.Type == MatchType.Custom
            ? RulesContent?.GetMode(Settings.CustomMode) : null;

        /// <summary>Whether this mode runs a single team against the game.</summary>
        private bool Coop => MatchModes.FixedTeams(Settings.Type, CustomMode) == 1;
        public IReadOnlyList<Team> ActiveTeams { get { return activeTeams; } }
        public IReadOnlyList<RoomMember> Members { get { return members; } }
        public RoomMember Local { get; }        // the host themselves
        /// <summary>
        /// Bumped on every Changed call, with or without a line, so the view can tell when to
        /// redraw.
        /// </summary>
        public int Version { get; private set; }
        public bool IsOnline { get { return false; } }
        public bool IsHost { get { return true; } }
        public bool TeamsLocked { get { return false; } }
        public bool CountingDown { get { return false; } }
        public bool Started { get { return false; } }
        public string PhaseLabel { get { return "LOBBY"; } }
        public string HostLine { get { return "On this PC · " + members.Count + " / " + Settings.MaxPlayers + " players"; } }

        public event Action<string> SystemLine;

        private readonly Random random = new Random();
        private readonly List<Team> activeTeams = new List<Team>();
        private readonly List<RoomMember> members = new List<RoomMember>();
        private readonly Func<List<string>> playableClasses;
        /// <summary>
        /// Ids start at 1 and the host takes the first. botsAdded only grows, so names aren't
        /// reused: after Bot 1 and Bot 2, removing Bot 1 makes the next one Bot 3.
        /// </summary>
        private int nextId = 1, botsAdded;
        /// <summary>
        /// New bots copy the skill last picked with CycleSkill.
        /// </summary>
        private string lastSkill = RoomSlots.Skills[1];

        public OfflineRoom(RoomSettings settings, string hostName, string hostClass,
                           Func<List<string>> playableClasses,
                           ContentDatabase content = null, PackageSnapshot package = null,
                           ContentDatabase baseContent = null)
        {
            this.playableClasses = playableClasses;
            Content = content;
            Package = package;
            // Must be set before the team count below, because RulesContent falls back to it when
            // content is null.
            this.baseContent = baseContent;
            Settings = settings.Clone();
            // Activates the first N teams in TeamOrder; N can be 1 for a mode that fixes a single
            // team.
            for (var i = 0; i < Settings.TeamCountIn(RulesContent); i++)
                activeTeams.Add(RoomSlots.TeamOrder[i]);
            // The host starts on the first active team rather than unassigned.
            Local = new RoomMember { Id = nextId++, Name = hostName, IsHost = true, ClassId = hostClass,
                                      Slot = RoomSlots.Of(activeTeams[0]) };
            members.Add(Local);
        }

        private readonly ContentDatabase baseContent;

        public RoomMember Find(int id) { return members.FirstOrDefault(m => m.Id == id); }
        public IEnumerable<RoomMember> InSlot(int slot) { return members.Where(m => m.Slot == slot); }
        public bool IsFull { get { return members.Count >= Settings.MaxPlayers; } }

        private void Changed(string line = null)
        {
            Version++;
            // The line is only raised when someone listens; Version still moves either way.
            if (line != null && SystemLine != null) SystemLine(line);
        }

        private bool IsActive(int slot)
        {
            return Net.RoomSlot.IsTeam(slot) && activeTeams.Contains(Net.RoomSlot.TeamOf(slot));
        }

        public string WhyNotJoin(int slot)
        {
            // Null means allowed. Moving to Unassigned passes every check here.
            if (Local.Slot == slot) return "You're already there.";
            if (slot == RoomSlots.Spectators) return Settings.AllowSpectators ? null : "This game doesn't allow spectators.";
            if (slot != RoomSlots.Unassigned && !IsActive(slot)) return "That team isn't in this game.";
            return null;
        }

        public string WhyNotStart()
        {
            // Anyone unassigned blocks the start. The host reads "Join a team or the spectators
            // first", while a bot reads "Bot 2 has no team".
            var stray = members.FirstOrDefault(m => m.Slot == RoomSlots.Unassigned);
            if (stray != null) return (stray == Local ? "Join a team or the spectators" : stray.Name + " has no team") + (stray == Local ? " first" : "");

            // Only team members need a class; spectators may have none.
            var noClass = members.FirstOrDefault(m => m.OnTeam && string.IsNullOrEmpty(m.ClassId));
            if (noClass != null) return (noClass == Local ? "Pick a class" : noClass.Name + " has no class") + (noClass == Local ? " first" : "");

            // Counts distinct team slots with at least one fighter: three on one team and one on
            // another gives 2.
            var teamsWithFighters = members.Where(m => m.OnTeam).Select(m => m.Slot).Distinct().Count();
            if (Coop && teamsWithFighters < 1) return "Needs fighters on the team";
            if (!Coop && teamsWithFighters < 2)
            {
                // Suggests adding a bot unless the mode runs no bots, in which case it points to
                // hosting for other players.
                var why = WhyNoBots();
                return why == null
                    ? "Needs fighters on at least two teams: add a bot"
                    : "Needs fighters on at least two teams. " + why + ": host it for other players";
            }
            return null;
        }

        /// <summary>Why this game doesn't run bots, or null when it does.</summary>
        private string WhyNoBots()
        {
            return RoomModes.WhyNoBots(RulesContent, (int)Settings.Type, Settings.CustomMode);
        }

        /// <summary>
        /// A mode without bots is reported first, then a full room, then an inactive team. A null
        /// team means the bot is placed automatically.
        /// </summary>
        public string WhyNotAddBot(Team? team)
        {
            var why = WhyNoBots();
            if (why != null) return why;
            if (IsFull) return "The game is full.";
            if (team.HasValue && !activeTeams.Contains(team.Value)) return "That team isn't in this game.";
            return null;
        }

        public string WhyNotAddTeam()
        {
            // Modes with a fixed team count never take extra teams.
            var fixedCount = MatchModes.FixedTeams(Settings.Type, CustomMode);
            if (fixedCount > 0)
                return Client.LobbyTexts.FixedTeams(
                    MatchModes.DisplayName(Settings.Type, CustomMode), fixedCount);
            // No inactive team left means every team in TeamOrder is already active.
            return NextInactiveTeam != null ? null : "All seven teams are in the game.";
        }

        public string WhyNotRemoveTeam(Team team)
        {
            if (!activeTeams.Contains(team)) return "That team isn't in this game.";
            // Removing is refused once only two teams remain.
            return activeTeams.Count > 2 ? null : "A game needs at least two teams.";
        }

        public string WhyNotMove(int memberId, int slot)
        {
            var member = Find(memberId);
            if (member == null) return "That player isn't in the game anymore.";
            if (member.Slot == slot) return "You're already there.";
            // Unlike WhyNotJoin, bots are kept out of the spectators.
            if (slot == RoomSlots.Spectators)
                return member.IsBot ? "Bots play on a team." : (Settings.AllowSpectators ? null : "This game doesn't allow spectators.");
            if (slot != RoomSlots.Unassigned && !IsActive(slot)) return "That team isn't in this game.";
            return null;
        }

        public string WhyNotRemove(int memberId)
        {
            var member = Find(memberId);
            if (member == null) return "That player isn't in the game anymore.";
            return member.IsBot ? null : "Only bots can be removed.";
        }

        public string WhyNotPickClass(int memberId)
        {
            var member = Find(memberId);
            if (member == null)
                return "That player isn't in the game anymore.";
            // Any member other than the host may always change class; the host must be on a team
            // first.
            if (member != Local || member.OnTeam)
                return null;
            return "Join a team first.";
        }

        public string WhyNotEditSettings() { return null; }
        public string WhyNotReady() { return "Only online games have a ready check."; }
        public string WhyNotLock() { return "Only online games lock their teams."; }

        public bool Move(int memberId, int slot)
        {
            // After this check passes, Find is known to return a member.
            if (WhyNotMove(memberId, slot) != null) return false;
            var member = Find(memberId);
            member.Slot = slot;
            Changed(member.Name + " moved to " + RoomSlots.Name(slot));
            return true;
        }

        public RoomMember AddBot(Team? team = null)
        {
            if (WhyNotAddBot(team) != null) return null;
            // The class list is fetched on every call; an empty list means no bot is added.
            var playable = playableClasses();
            if (playable.Count == 0) return null;
            // Unplaced bots take the smallest active team (roster order breaks ties).
            var target = team ?? activeTeams
                .OrderBy(t => members.Count(m => m.Slot == RoomSlots.Of(t)))
                .ThenBy(t => activeTeams.IndexOf(t))
                .First();
            var newBot = new RoomMember
            {
                Id = nextId++, Name = "Bot " + (++botsAdded), IsBot = true,
                ClassId = playable[random.Next(playable.Count)],
                Slot = RoomSlots.Of(target),
                Skill = lastSkill,
            };
            members.Add(newBot);
            Changed(newBot.Name + " joined " + target);
            return newBot;
        }

        public void Remove(int memberId)
        {
            var member = Find(memberId);
            // A missing member or a non-bot is ignored silently, with no Version change.
            if (member == null || !member.IsBot) return;
            members.Remove(member);
            Changed(member.Name + " was removed");
        }

        public void CycleSkill(int memberId)
        {
            var member = Find(memberId);
            if (member == null || !member.IsBot) return;
            // A skill not in the list has index -1, so it wraps to the first entry, "Easy".
            member.Skill = RoomSlots.Skills[(Array.IndexOf(RoomSlots.Skills, member.Skill) + 1) % RoomSlots.Skills.Length];
            lastSkill = member.Skill;
            Changed(member.Name + " is now " + member.Skill.ToLowerInvariant());
        }

        public void SetClass(int memberId, string classId)
        {
            var member = Find(memberId);
            // An unchanged class returns early without bumping Version.
            if (member == null || member.ClassId == classId) return;
            member.ClassId = classId;
            Changed(null);
        }

        public Team? NextInactiveTeam
        {
            // Cast to Team? so an exhausted list gives null rather than the default Team value.
            get { return RoomSlots.TeamOrder.Where(t => !activeTeams.Contains(t)).Cast<Team?>().FirstOrDefault(); }
        }

        public void AddTeam()
        {
            var next = NextInactiveTeam;
            if (next == null) return;
            activeTeams.Add(next.Value);
            // Keeps activeTeams in TeamOrder, so AddBot's tie-break and the box layout follow
            // display order.
            activeTeams.Sort((a, b) => Array.IndexOf(RoomSlots.TeamOrder, a).CompareTo(Array.IndexOf(RoomSlots.TeamOrder, b)));
            Changed("Team " + next + " added");
        }

        public void RemoveTeam(Team team)
        {
            if (WhyNotRemoveTeam(team) != null) return;
            activeTeams.Remove(team);
            // Members of the dropped team go to Unassigned, and WhyNotStart blocks until they are
            // placed again.
            foreach (var member in members.Where(m => m.Slot == RoomSlots.Of(team))) member.Slot = RoomSlots.Unassigned;
            Changed("Team " + team + " removed");
        }

        public void ApplySettings(RoomSettings s)
        {
            // Keeps the current content and package and only swaps the settings.
            ApplySettings(s, Content, Package);
        }

        public void ApplySettings(RoomSettings s, ContentDatabase content, PackageSnapshot package)
        {
            var next = s.Clone();
            // The game type hash follows the package passed in, and Map is always reset.
            next.GameType = package?.Hash ?? new Hash32();
            next.Map = new Hash32();
            // The limit never drops below the current roster: five members and a new limit of 4
            // gives 5.
            next.MaxPlayers = Math.Max(next.MaxPlayers, members.Count);
            // Both the old wire form and the old rules content are captured before Content
            // changes, because RulesContent reads Content; Describe compares old against new.
            var previousWire = WireSettings.ToWire(Settings);
            var previousContent = RulesContent;
            var packageChanged = next.GameType != Settings.GameType;
            Content = content;
            Package = package;
            var nextWire = WireSettings.ToWire(next);
            var lines = Server.RoomChanges.Describe("You", ref previousWire, previousContent,
                                                   ref nextWire, RulesContent,
                                                   Net.PasswordMode.Keep);
            // When spectators are turned off, existing spectators move to Unassigned rather than
            // being removed.
            if (!next.AllowSpectators)
                foreach (var spectator in members.Where(m => m.Slot == RoomSlots.Spectators)) spectator.Slot = RoomSlots.Unassigned;
            Settings = next;
            // Classes are rechecked only when the game type hash actually changed.
            if (packageChanged) KeepPlayableClasses();
            // Described lines go straight to listeners, so Version is bumped once, by the Changed
            // call at the end.
            foreach (var line in lines) { if (SystemLine != null) SystemLine(line); }
            var fixedTeams = MatchModes.FixedTeams(next.Type, next.Type == MatchType.Custom
                ? RulesContent?.GetMode(next.CustomMode) : null);
            // Fixed-count modes force the roster onto the first N teams of TeamOrder.
            if (fixedTeams > 0) FixTeams(next.TeamCountIn(RulesContent));
            var noBots = WhyNoBots();
            // If the new mode runs no bots, every bot is removed and one explanatory line is
            // posted; the early return avoids a second Changed.
            if (noBots != null && members.RemoveAll(m => m.IsBot) > 0)
            {
                Changed(noBots + ": the bots left");
                return;
            }
            Changed();
        }

        /// <summary>Clear any class the new game type's package doesn't carry.
        /// Bots are rolled again from the ones that remain, the same way they are
        /// when they join.</summary>
        private void KeepPlayableClasses()
        {
            var playable = playableClasses();
            foreach (var member in members)
            {
                // Members with no class, or a class still offered, keep it.
                if (string.IsNullOrEmpty(member.ClassId) || playable.Contains(member.ClassId)) continue;
                // Bots draw a new class when one is left, while people are set to null so
                // WhyNotStart asks them to pick again.
                member.ClassId = member.IsBot && playable.Count > 0
                    ? playable[random.Next(playable.Count)]
                    : null;
            }
        }

        private void FixTeams(int count)
        {
            // Members on teams outside the first count are sent to Unassigned before the active
            // list is replaced.
            var wanted = RoomSlots.TeamOrder.Take(count).ToList();
            foreach (var member in members.Where(m => m.OnTeam && !wanted.Contains(m.Team)))
                member.Slot = RoomSlots.Unassigned;
            activeTeams.Clear();
            activeTeams.AddRange(wanted);
        }

        /// <summary>Posts a finished match's line to the room.</summary>
        public void NoteMatchResult(string line) { Changed(line); }

        /// <summary>Marks the room as changed without a line.</summary>
        public void Touch() { Changed(); }
    }

    /// <summary>An online room as the lobby sees it: the server picks the members,
    /// classes and ready state; this layer only translates the current state into
    /// the UI's vocabulary and turns UI intents back into server calls.</summary>
    public sealed class OnlineRoom : IRoomView
    {
        /// <summary>
        /// Starts null, so the first Refresh always rebuilds, even before the model has state (when
        /// Signature returns "").
        /// </summary>
        private string signature;
        private readonly List<RoomMember> members = new List<RoomMember>();
        private readonly List<Team> activeTeams = new List<Team>();
        /// <summary>
        /// Stands in until the server's settings arrive on the first Refresh that has state.
        /// </summary>
        public RoomSettings Settings { get; private set; } = new RoomSettings { HostOnline = true };
        public string HostLine { get; private set; } = "Waiting for the room…";
        public OnlineRoom(Client.RoomModel room)
        {
            Model = room;
            // Builds the first view at once; after that, the owner must call Refresh to pick up
            // model changes.
            Refresh();
        }

        public Client.RoomModel Model { get; }
        public bool IsOnline { get { return true; } }
        public int Version { get; private set; }
        public IReadOnlyList<Team> ActiveTeams { get { return activeTeams; } }
        public IReadOnlyList<RoomMember> Members { get { return members; } }
        public RoomMember Local { get; private set; }
        public bool IsHost { get { return Model.IsHost; } }
        public bool TeamsLocked { get { return Model.TeamsLocked; } }
        /// <summary>
        /// Both phase flags read false until the model has state.
        /// </summary>
        public bool CountingDown { get { return Model.HasState && Model.Phase == Net.RoomPhase.Countdown; } }
        public bool Started { get { return Model.HasState && Model.Phase != Net.RoomPhase.Lobby; } }
        /// <summary>Where the server is for HostLine to say, if it reported it.</summary>
        public string Where { get; set; }
        /// <summary>What the server's package currently holds, in words for it.</summary>
        public string TypeState { get; set; }
        public string PhaseLabel
        {
            get
            {
                if (!Model.HasState) return "JOINING";
                switch (Model.Phase)
                {
                    case Net.RoomPhase.Countdown: return "STARTING IN " + Model.CountdownSeconds;
                    case Net.RoomPhase.InGame: return "IN MATCH";
                    default: return "LOBBY";
                }
            }
        }
        public Team? NextInactiveTeam
        {
            get
            {
                var inactive = Model.InactiveTeams();
                // The model's first inactive team, or null when all are active.
                return inactive.Count > 0 ? inactive[0] : (Team?)null;
            }
        }

        public void Refresh()
        {
            var next = Signature();
            // An unchanged signature means nothing shown has changed, so lists and Version stay as
            // they are.
            if (next == signature) return;
            signature = next;
            Version++;
            members.Clear();
            activeTeams.Clear();
            // Local stays null when there is no state yet or our id isn't among the players.
            Local = null;
            if (!Model.HasState) return;
            var wire = Model.Settings;
            Settings = WireSettings.FromWire(in wire);
            activeTeams.AddRange(Model.ActiveTeams());
            foreach (var p in Model.Players)
            {
                var member = new RoomMember
                {
                    Id = p.PlayerId,
                    Name = p.Name,
                    IsBot = p.IsBot,
                    IsHost = p.PlayerId == Model.HostPlayerId,
                    ClassId = string.IsNullOrEmpty(p.ClassId) ? null : p.ClassId,
                    Slot = p.Slot,
                    Ready = p.Ready,
                    Skill = null,
                    ContentNote = ContentNote(in p),
                };
                members.Add(member);
                if (p.PlayerId == Model.MyPlayerId) Local = member;
            }
            // Uses Where when it has been set and the host's name otherwise; a password adds " ·
            // password".
            HostLine = (Where != null
                ? Where + " · " + Model.PlayerCount + " / " + Settings.MaxPlayers + " players"
                : "Online · hosted by " + Model.HostName + " · " + Model.PlayerCount + " / " + Settings.MaxPlayers + " players")
                + (Model.HasPassword ? " · password" : "");
        }

        /// <summary>Everything the lobby shows, flattened so Refresh can tell
        /// whether anything changed.</summary>
        private string Signature()
        {
            if (!Model.HasState) return "";
            var builder = new System.Text.StringBuilder(256);
            var settings = Model.Settings;
            // Where and TypeState are set from outside, so they are included here; changing them
            // and calling Refresh rebuilds the HostLine.
            builder.Append(Where).Append('|').Append(TypeState).Append('|');
            builder.Append(Model.IsCurrent).Append(Model.IsLeaving).Append('|').Append(Model.HostPlayerId).Append('|')
                   .Append(Model.Phase).Append(Model.CountdownSeconds).Append('|')
                   .Append(settings.Name).Append('|').Append(settings.ArenaId).Append('|')
                   .Append(settings.MatchType).Append(settings.ScoreToWin).Append(',').Append(settings.Lives).Append(',')
                   .Append(settings.RespawnSeconds).Append(',').Append(settings.MaxPlayers).Append(',')
                   .Append(settings.AllowSpectators).Append(settings.RequireAllReady).Append('|')
                   .Append(settings.Mode).Append('|')
                   .Append(Model.HasPassword).Append(Model.ActiveTeamMask).Append(Model.TeamsLocked);
            foreach (var p in Model.Players)
                builder.Append('|').Append(p.PlayerId).Append(',').Append(p.Name).Append(',').Append(p.IsBot).Append(p.Slot)
                       .Append(',').Append(p.ClassId).Append(',').Append(p.Ready).Append(p.Content)
                       .Append(p.Content == Net.MemberContent.Working ? p.Percent : 0);
            return builder.ToString();
        }

        /// <summary>Phrased for the row: null when there's nothing to show.</summary>
        private static string ContentNote(in Net.RoomPlayer p)
        {
            // Bots and members whose content is ready show no note.
            if (p.IsBot) return null;
            switch (p.Content)
            {
                case Net.MemberContent.Ready: return null;
                case Net.MemberContent.Working: return "downloading " + p.Percent + "%";
                case Net.MemberContent.Failed: return "couldn't load the game type";
                // Any other content state reads as not yet having the game type.
                default: return "no game type yet";
            }
        }

        public string WhyNotJoin(int slot)
        {
            string reason;
            return Model.CanJoinSlot(slot, out reason) ? null : reason;
        }

        public string WhyNotStart()
        {
            string reason;
            return Model.CanStart(out reason) ? null : reason;
        }

        public string WhyNotAddBot(Team? team)
        {
            // A negative slot, from the automatic pick, is reported as the team not being in the
            // game.
            var slot = team != null ? Net.RoomSlot.ForTeam(team.Value) : Model.AutoBotSlot();
            if (slot < 0) return "That team isn't in this game.";
            string reason;
            return Model.CanAddBot(slot, out reason) ? null : reason;
        }

        public string WhyNotAddTeam()
        {
            string reason;
            return Model.CanAddTeam(out reason) ? null : reason;
        }

        public string WhyNotRemoveTeam(Team team)
        {
            string reason;
            return Model.CanRemoveTeam(team, out reason) ? null : reason;
        }

        public string WhyNotMove(int memberId, int slot)
        {
            string reason;
            return Model.CanMovePlayer(ToId(memberId), slot, out reason) ? null : reason;
        }

        public string WhyNotRemove(int memberId)
        {
            string reason;
            return Model.CanKick(ToId(memberId), out reason) ? null : reason;
        }

        public string WhyNotEditSettings()
        {
            string reason;
            return Model.CanHostEdit(out reason) ? null : reason;
        }

        public string WhyNotReady()
        {
            string reason;
            return Model.CanReady(out reason) ? null : reason;
        }

        public string WhyNotLock()
        {
            // Locking teams is allowed exactly when the host may edit settings.
            string reason;
            return Model.CanHostEdit(out reason) ? null : reason;
        }

        public string WhyNotPickClass(int memberId)
        {
            // Leaving or stale rooms are refused before the state check.
            if (!Model.IsCurrent || Model.IsLeaving) return "You're not in a game room.";
            if (!Model.HasState) return "Waiting for the room…";
            Net.RoomPlayer me = default(Net.RoomPlayer);
            // For another member, only bots can have their class set, and only by someone allowed
            // to edit the room.
            if (memberId != Model.MyPlayerId)
            {
                Net.RoomPlayer target = default(Net.RoomPlayer);
                if (!Model.TryGetPlayer(ToId(memberId), out target))
                    return "That player isn't in the game anymore.";
                if (!target.IsBot)
                    return "Players pick their own class.";
                string reason;
                return Model.CanHostEdit(out reason) ? null : reason;
            }
            if (!Model.TryGetMe(out me))
                return "Waiting for the room…";
            // Your own class is frozen during the countdown, in game, and while you are marked
            // ready.
            if (Model.Phase == Net.RoomPhase.Countdown)
                return "The game is already starting.";
            if (Model.Phase == Net.RoomPhase.InGame)
                return "The game has started.";
            return !me.Ready ? null : "Unready first.";
        }

        private static ushort ToId(int memberId)
        {
            // Ids outside 1..65535 become 0, so 70000 and -3 both map to 0.
            return memberId > 0 && memberId <= ushort.MaxValue ? (ushort)memberId : (ushort)0;
        }
    }
}
