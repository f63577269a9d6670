/*
 * Applies members' room commands and runs a match from countdown to end. Command finds the sender
 * and stores its Seq, Apply checks host rights and phase and dispatches to a handler returning
 * Result, and the result is sent back as a CommandResult unless it is Pending. Lobby handlers
 * change members, teams and settings and call MarkDirty so the next Flush sends state; a settings
 * change to a game type the server lacks waits for an upload and replies from its callback.
 * StartMatch leads to BeginCountdown, Tick drives TickCountdown until BeginMatch, then TickMatch
 * until EndMatch returns the room to the lobby. EngineError and RunnerFailed handle failures and
 * can close the room.
 */
using CyleMex.Model;
using CyleMex.Net;
using CyleMex.Scripting;

namespace CyleMex.Server
{
    public sealed partial class Room
    {
        /// <summary>
        /// A sender who isn't a member gets BadMessage; any command from the host, failed or not,
        /// counts as activity.
        /// </summary>
        public void Command(Session from, in RoomCommand command)
        {
            var me = Find(from);
            // Stored before Apply so UpdateSettings can capture the Seq for a reply sent after an
            // upload.
            commandSeq = command.Seq;
            var result = me == null ? Result.Fail(ErrorCode.BadMessage) : Apply(me, in command);
            if (me != null) NoteActivity(from);
            if (result.IsPending) return;
            s.Outbox.Send(from, new CommandResult
            {
                Seq = command.Seq,
                Code = result.Code,
                Detail = result.Detail ?? "",
            });
        }

        private Result Apply(RoomMember me, in RoomCommand c)
        {
            // Host rights are checked before the phase, so a non-host sending Kick during a match
            // gets NotHost.
            if (IsHostCommand(c.Kind) && me != Host) return Result.Fail(ErrorCode.NotHost);
            var wrongTime = PhaseError(c.Kind);
            if (wrongTime != ErrorCode.Ok) return Result.Fail(wrongTime);

            switch (c.Kind)
            {
                case RoomCommandKind.SetClass:    return SetClass(me, c.ClassId);
                case RoomCommandKind.JoinSlot:    return JoinSlot(me, c.Slot);
                case RoomCommandKind.SetReady:    return SetReady(me, c.Ready);
                case RoomCommandKind.MovePlayer:  return MovePlayer(c.PlayerId, c.Slot);
                case RoomCommandKind.AddTeam:     return AddTeam((Team)c.Team);
                case RoomCommandKind.RemoveTeam:  return RemoveTeam((Team)c.Team);
                case RoomCommandKind.LockTeams:   return LockTeams(c.Locked);
                case RoomCommandKind.Kick:        return Kick(me, c.PlayerId);
                case RoomCommandKind.AddBot:      return AddBot(c.Slot, c.ClassId);
                case RoomCommandKind.SetBotClass: return SetBotClass(c.PlayerId, c.ClassId);
                case RoomCommandKind.UpdateSettings: return UpdateSettings(c.Settings, c.PasswordMode, c.Password);
                case RoomCommandKind.StartMatch:  return StartMatch();
                case RoomCommandKind.CancelStart: CancelCountdown("the host cancelled it"); return Result.Ok;
                // The phase check guarantees match is set here; a match with a winner ends as
                // Completed, otherwise as HostEnded.
                case RoomCommandKind.EndMatch:
                    EndMatch(match.HasWinner ? MatchEndReason.Completed : MatchEndReason.HostEnded, "The host ended the match.");
                    return Result.Ok;
                case RoomCommandKind.TransferHost: return TransferHost(me, c.PlayerId);
                default: return Result.Fail(ErrorCode.BadMessage);
            }
        }

        /// <summary>
        /// Only these three kinds are open to every member; all other kinds, unknown ones included,
        /// need the host.
        /// </summary>
        private static bool IsHostCommand(RoomCommandKind kind)
            => kind != RoomCommandKind.SetClass && kind != RoomCommandKind.JoinSlot && kind != RoomCommandKind.SetReady;

        /// <summary>
        /// Kick and TransferHost work in any phase, CancelStart needs a countdown, EndMatch a
        /// match, and the rest the lobby. The error names the phase the room is in: SetReady during
        /// a countdown gets StartingNow, AddBot in a match gets MatchInProgress, CancelStart in the
        /// lobby gets BadMessage.
        /// </summary>
        private ErrorCode PhaseError(RoomCommandKind kind)
        {
            RoomPhase? wanted = kind switch
            {
                RoomCommandKind.Kick => null,
                RoomCommandKind.TransferHost => null,
                RoomCommandKind.CancelStart => RoomPhase.Countdown,
                RoomCommandKind.EndMatch => RoomPhase.InMatch,
                _ => RoomPhase.Lobby,
            };
            if (wanted == null || wanted == Phase) return ErrorCode.Ok;
            return Phase == RoomPhase.Countdown ? ErrorCode.StartingNow
                 : Phase == RoomPhase.InMatch   ? ErrorCode.MatchInProgress
                                                : ErrorCode.BadMessage;
        }

        // ---------------------------------------------------------------- lobby

        private Result SetClass(RoomMember me, string classId)
        {
            // A ready member can't change class; they must un-ready first.
            if (me.Ready) return Result.Fail(ErrorCode.AlreadyReady);
            // Null when the type doesn't offer this class; otherwise the id as the content knows
            // it, which is what gets stored.
            var id = Content.PlayableClassId(classId);
            if (id == null)
                return Result.Fail(ErrorCode.BadClass, $"'{classId}' is not a class you can play.");
            if (id == me.ClassId) return Result.Ok;
            me.ClassId = id;
            MarkDirty();
            return Result.Ok;
        }

        private Result JoinSlot(RoomMember me, int slot)
        {
            if (me.Ready) return Result.Fail(ErrorCode.AlreadyReady);
            if (slot == me.Slot) return Result.Ok;
            // While teams are locked only the host may switch themself.
            if (TeamsLocked && me != Host) return Result.Fail(ErrorCode.TeamsLocked);
            var check = CheckSeat(me, slot);
            if (check.Code != ErrorCode.Ok) return check;
            me.Slot = slot;
            Say($"{me.Name} switched to {TeamOrder.SlotName(slot)}.");
            MarkDirty();
            return Result.Ok;
        }

        private Result SetReady(RoomMember me, bool ready)
        {
            // Un-readying needs no checks.
            if (ready == me.Ready) return Result.Ok;
            if (ready)
            {
                // Readying needs a slot, a class when seated, and the game type's content on hand;
                // a spectator needs no class.
                if (me.Slot == RoomSlot.Unassigned) return Result.Fail(ErrorCode.BadMessage, "Join a team first.");
                if (me.IsSeated && me.ClassId.Length == 0) return Result.Fail(ErrorCode.BadClass, "Pick a class first.");
                if (me.Content != MemberContent.Ready) return Result.Fail(ErrorCode.NotReadyToPlay);
            }
            me.Ready = ready;
            Say($"{me.Name}" + (ready ? " is READY." : " is NOT READY."));
            MarkDirty();
            return Result.Ok;
        }

        private Result CheckSeat(RoomMember member, int slot)
        {
            // A team slot counts only when its team is active.
            if (RoomSlot.IsTeam(slot) && !TeamOrder.IsActive(ActiveTeams, RoomSlot.TeamOf(slot)))
                return Result.Fail(ErrorCode.BadSlot);
            if (slot == RoomSlot.Spectator && !Settings.AllowSpectators)
                return Result.Fail(ErrorCode.SpectatingNotAllowed);
            // Only a move out of spectating adds a player: with MaxPlayers 8 and eight players, a
            // spectator can't take a seat, but an unassigned player can still move onto a team
            // because the count doesn't change.
            if (member.IsSpectator && slot != RoomSlot.Spectator && PlayerCount >= Settings.MaxPlayers)
                return Result.Fail(ErrorCode.PlayersFull, "The game is full.");
            return Result.Ok;
        }

        /// <summary>
        /// The host's move skips the team lock and any ready state of the target; a moved human is
        /// made not ready.
        /// </summary>
        private Result MovePlayer(ushort playerId, int slot)
        {
            var member = Find(playerId);
            if (member == null) return Result.Fail(ErrorCode.UnknownMember);
            // Bots may only sit on a team, never unassigned or spectating.
            if (member.IsBot && !RoomSlot.IsTeam(slot))
                return Result.Fail(ErrorCode.BadMessage, "Bots play on a team.");
            if (slot == member.Slot) return Result.Ok;
            var check = CheckSeat(member, slot);
            if (check.Code != ErrorCode.Ok) return check;
            member.Slot = slot;
            if (member.IsHuman) member.Ready = false;
            Say($"{Host.Name} moved {member.Name} to {TeamOrder.SlotName(slot)}.");
            MarkDirty();
            return Result.Ok;
        }

        private Result AddTeam(Team team)
        {
            // Adding a team that is already active is refused.
            if (TeamOrder.IsActive(ActiveTeams, team)) return Result.Fail(ErrorCode.TeamLimit);
            var mode = RoomModes.From(Content.Database, Settings.MatchType, Settings.CustomMode);
            // A mode played by a fixed number of teams allows no extra team.
            var fixedTeams = MatchModes.FixedTeams(mode.Type, mode.Custom);
            if (fixedTeams > 0)
                return Result.Fail(ErrorCode.BadSettings,
                    fixedTeams == 1
                        ? $"{mode.DisplayName} is played by one team."
                        : $"{mode.DisplayName} is played by {fixedTeams} teams.");
            // Sets the team's bit in the active set.
            ActiveTeams |= TeamOrder.Bit(team);
            Say($"{TeamOrder.SlotName(RoomSlot.ForTeam(team))} added.");
            MarkDirty();
            return Result.Ok;
        }

        private Result RemoveTeam(Team team)
        {
            if (!TeamOrder.IsActive(ActiveTeams, team)) return Result.Fail(ErrorCode.BadSlot);
            // At least two teams stay active.
            if (TeamOrder.CountActive(ActiveTeams) <= 2) return Result.Fail(ErrorCode.TooFewTeams);
            DropTeam(team);
            MarkDirty();
            return Result.Ok;
        }

        /// <summary>
        /// Clears the team's bit; its bots are removed and its humans become unassigned and not
        /// ready. The loop runs over a copy because RemoveBot edits members.
        /// </summary>
        private void DropTeam(Team team)
        {
            ActiveTeams &= ~TeamOrder.Bit(team);
            var slot = RoomSlot.ForTeam(team);
            foreach (var member in members.ToArray())
            {
                if (member.Slot != slot) continue;
                if (member.IsBot) RemoveBot(member);
                else { member.Slot = RoomSlot.Unassigned; member.Ready = false; }
            }
            Say(TeamOrder.SlotName(slot) + " removed.");
        }

        /// <summary>A mode that is played by a fixed number of teams allows no
        /// others: whatever the setting did, those are the teams now.</summary>
        private void FixTeams(int count)
        {
            // Example: count 2 with four teams active drops the third and fourth through DropTeam,
            // so their members are handled; the mask then becomes the first two even if one of
            // them was inactive before.
            var wanted = TeamOrder.FirstTeams(count);
            foreach (var team in TeamOrder.Teams)
                if (TeamOrder.IsActive(ActiveTeams, team) && !TeamOrder.IsActive(wanted, team)) DropTeam(team);
            ActiveTeams = wanted;
        }

        private Result LockTeams(bool locked)
        {
            // Repeating the current lock state says nothing.
            if (locked == TeamsLocked) return Result.Ok;
            TeamsLocked = locked;
            Say(locked ? $"Host {Host.Name} has locked teams. Players cannot switch teams until teams are unlocked."
                       : $"Host {Host.Name} has unlocked teams. Players can now switch teams freely.");
            MarkDirty();
            return Result.Ok;
        }

        private Result Kick(RoomMember me, ushort playerId)
        {
            // The host can't kick themself.
            var member = Find(playerId);
            if (member == null) return Result.Fail(ErrorCode.UnknownMember);
            if (member == me) return Result.Fail(ErrorCode.CantKickSelf);
            // A bot is removed without a ban.
            if (member.IsBot)
            {
                Say($"{member.Name} was removed by the host.");
                RemoveBot(member);
                return Result.Ok;
            }
            // The ban comes first, so the kicked person can't rejoin by key or by address.
            Ban(member.Session);
            Leave(member.Session, LeaveCause.Kicked);
            return Result.Ok;
        }

        /// <summary>
        /// Checks in order: the mode must allow bots, the room must have space (bots count as
        /// players), the slot's team must be active, and the class must be playable; an empty class
        /// id picks one at random.
        /// </summary>
        private Result AddBot(int slot, string classId)
        {
            var reason = WhyNoBots();
            if (reason != null) return Result.Fail(ErrorCode.BadSettings, reason + ".");
            if (IsFull) return Result.Fail(ErrorCode.RoomFull);
            if (!TeamOrder.IsActive(ActiveTeams, RoomSlot.TeamOf(slot))) return Result.Fail(ErrorCode.BadSlot);
            var chosen = string.IsNullOrEmpty(classId) ? RandomClass() : Content.PlayableClassId(classId);
            if (chosen == null)
                return Result.Fail(ErrorCode.BadClass, $"'{classId}' is not a class you can play.");
            var id = s.PlayerIds.Allocate();
            // Allocate returning 0 means no player id is free.
            if (id == 0) return Result.Fail(ErrorCode.ServerBusy, "No player id is free.");
            // Each bot gets its own seed from SecureRandom, passed into the match roster as
            // BotSeed.
            var bot = new RoomMember(id, BotName(), SecureRandom.NextInt())
            {
                Slot = slot,
                ClassId = chosen,
            };
            members.Add(bot);
            Say(bot.Name + " joined " + TeamOrder.SlotName(slot) + ".");
            MarkDirty();
            return Result.Ok;
        }

        private Result SetBotClass(ushort playerId, string classId)
        {
            var member = Find(playerId);
            if (member == null) return Result.Fail(ErrorCode.UnknownMember);
            if (!member.IsBot) return Result.Fail(ErrorCode.NotABot);
            // An empty class id picks a random class; the bot's ready state isn't checked.
            var id = string.IsNullOrEmpty(classId) ? RandomClass() : Content.PlayableClassId(classId);
            if (id == null)
                return Result.Fail(ErrorCode.BadClass, $"'{classId}' is not a class you can play.");
            member.ClassId = id;
            MarkDirty();
            return Result.Ok;
        }

        private Result TransferHost(RoomMember me, ushort playerId)
        {
            // On a Hosted server the host role can't move.
            if (s.Config.Kind == ServerKind.Hosted)
                return Result.Fail(ErrorCode.BadMessage, "The game runs on the host's PC, so the host can't change.");
            var member = Find(playerId);
            if (member == null) return Result.Fail(ErrorCode.UnknownMember);
            if (member.IsBot) return Result.Fail(ErrorCode.UnknownMember, "Bots can't host.");
            // Naming the current host is accepted and changes nothing.
            SetHost(member, null);
            return Result.Ok;
        }

        private string RandomClass()
        {
            // Null when the type offers no playable class, which callers report as BadClass.
            var classes = Content.PlayableClasses;
            if (classes.Count == 0) return null;
            return classes[botRandom.Next(classes.Count)];
        }

        /// <summary>
        /// Picks the lowest free number, so with "Bot 1" and "Bot 3" present the next bot is "Bot
        /// 2"; the loop ends because members is finite.
        /// </summary>
        private string BotName()
        {
            for (int number = 1; ; number++)
            {
                var name = "Bot " + number;
                var taken = false;
                foreach (var member in members) if (member.Name == name) taken = true;
                if (!taken) return name;
            }
        }

        /// <summary>
        /// Same-type changes and types already on the server apply at once; another type needs an
        /// upload from the host, and only one may be in flight.
        /// </summary>
        private Result UpdateSettings(RoomSettings wanted, PasswordMode mode, string newPassword)
        {
            // A settings save doesn't change the team count: keep the current setting.
            wanted.TeamCount = Settings.TeamCount;
            // Same game type: apply at once.
            if (wanted.GameType == Content.PackageHash)
                return ApplySettings(wanted, mode, newPassword, null);
            if (typeChangePending)
                return Result.Fail(ErrorCode.TooSoon,
                                   "The last game type change is still being uploaded.");
            if (s.GameTypes == null)
                return Result.Fail(ErrorCode.UploadUnavailable,
                                   "This server only runs Standard.");
            // why and needsUpload are filled by CheckUsable; a problem code is passed straight
            // back with its text.
            var problem = s.GameTypes.CheckUsable(wanted.GameType, out var why, out var needsUpload);
            if (problem != ErrorCode.Ok)
                return Result.Fail(problem, why);
            if (!needsUpload)
            {
                // Already on hand: apply at once.
                var hosted = s.GameTypes.ContentFor(wanted.GameType);
                if (hosted == null)
                    return Result.Fail(ErrorCode.UploadFailed,
                                       "That game type can't be loaded on this server.");
                return ApplySettings(wanted, mode, newPassword, hosted);
            }
            // Otherwise the host uploads the package; the type changes once the
            // upload is accepted.
            var host_ = Host.Session;
            var seq = commandSeq;
            problem = s.GameTypes.BeginUpload(host_, wanted.GameType, outcome =>
                {
                    // Cleared first so another type change may follow whatever the outcome.
                    typeChangePending = false;
                    Result result;
                    // An accepted upload is still refused when the room closed, the host changed
                    // or a countdown or match began while it was running.
                    if (!outcome.Accepted)
                        result = Result.Fail(outcome.Code, outcome.Detail);
                    else if (IsClosed || Host?.Session != host_ || Phase != RoomPhase.Lobby)
                        result = Result.Fail(ErrorCode.BadMessage,
                                             "The room changed while the game type uploaded.");
                    else result = ApplySettings(wanted, mode, newPassword, outcome.Content);
                    s.Outbox.Send(host_, new CommandResult
                    {
                        Seq = seq, Code = result.Code, Detail = result.Detail ?? "",
                    });
                }, out why);
            if (problem != ErrorCode.Ok)
                return Result.Fail(problem, why);
            // Set only once BeginUpload has succeeded; Pending makes Command hold back the reply.
            typeChangePending = true;
            return Result.Pending;
        }

        /// <summary>Applies wanted settings. newContent, when given, is the game
        /// type the room moves to.</summary>
        private Result ApplySettings(RoomSettings wanted, PasswordMode mode, string newPassword,
                                     GameTypeContent newContent)
        {
            // target is the content the settings will run under: the new type, or the current one.
            var target = newContent ?? Content;
            // A new type must offer the arena it moves to.
            if (newContent != null && target.SelectableArenaId(wanted.ArenaId) == null)
                wanted.ArenaId = target.DefaultArenaId() ?? wanted.ArenaId;
            // Nor a mode its rules exclude.
            if (newContent != null) KeepModePlayable(ref wanted, target);
            // Normalize checks the rest against the target content and the current PlayerCount; a
            // returned text means the settings are refused and nothing has changed yet.
            var problem = RoomSettingsRules.Normalize(ref wanted, target,
                                                      s.Config.BadWords, PlayerCount);
            if (problem != null) return Result.Fail(ErrorCode.BadSettings, problem);
            // Spectating can't be turned off while someone is spectating.
            if (!wanted.AllowSpectators && Count(m => m.IsSpectator) > 0)
                return Result.Fail(ErrorCode.BadSettings, "Move the spectators out first.");
            wanted.GameType = target.PackageHash;
            // The change lines compare old and new settings, each with its own database, so this
            // runs before Settings and Content are replaced.
            var lines = RoomChanges.Describe($"Host {Host.Name}", Settings, Content.Database,
                                              wanted, target.Database, mode);
            Settings = wanted;
            foreach (var line in lines) Say(line);
            var fixedTeams = MatchModes.FixedTeams((MatchType)wanted.MatchType, target.Database.GetMode(wanted.CustomMode));
            if (fixedTeams > 0) FixTeams(fixedTeams);
            // Open removes the password and Set replaces it; any other mode keeps it.
            if (mode == PasswordMode.Open) password = null;
            else if (mode == PasswordMode.Set) password = RoomPassword.From(newPassword);
            // The type changes after the settings are stored, then bots the new setup bars are
            // removed.
            if (newContent != null) ChangeType(newContent);
            DropBarredBots();
            MarkDirty();
            return Result.Ok;
        }

        /// <summary>Why the current setup can't use bots, or null.</summary>
        private string WhyNoBots()
            => RoomModes.WhyNoBots(Content.Database, Settings.MatchType, Settings.CustomMode);

        /// <summary>After a new game type or mode: bots its rules reject go.</summary>
        private void DropBarredBots()
        {
            // When the setup bars bots, every bot goes and one line explains why.
            var reason = WhyNoBots();
            if (reason == null) return;
            var barred = new System.Collections.Generic.List<RoomMember>();
            foreach (var member in members) if (member.IsBot) barred.Add(member);
            if (barred.Count == 0) return;
            foreach (var bot in barred) RemoveBot(bot);
            Say(reason + ": the bots left.");
        }

        /// <summary>Falls back to the arena's default mode when the wanted one
        /// isn't offered there.</summary>
        private static void KeepModePlayable(ref RoomSettings wanted, GameTypeContent content)
        {
            // An unknown arena is left for Normalize to refuse; a mode the arena doesn't offer
            // becomes the arena's default, with its mode settings cleared.
            var database = content.Database;
            var arena = database.Arenas.Get(wanted.ArenaId);
            if (arena == null
                || RoomModes.Offers(database, arena, RoomModes.From(database, wanted.MatchType, wanted.CustomMode))) return;
            var fallback = RoomModes.Default(database, arena);
            wanted.MatchType = (int)fallback.Type;
            wanted.CustomMode = fallback.CustomId;
            wanted.Mode.ClearSettings();
        }

        // ------------------------------------------------------------- starting

        /// <summary>Fewest teams the match's rules allow.</summary>
        private int MinTeams => MatchModes.FixedTeams((MatchType)Settings.MatchType,
                                                      Content.Database.GetMode(Settings.CustomMode)) == 1 ? 1 : 2;

        /// <summary>
        /// Checks in order: the server isn't draining, can run matches, has room for a scripted
        /// match when the type has scripts, the start conditions hold, and the restart budget
        /// allows it. A budget wait of 2.3 s is shown as "wait 3 s".
        /// </summary>
        private Result StartMatch()
        {
            if (s.Draining) return Result.Fail(ErrorCode.ServerClosing);
            if (s.Runners == null) return Result.Fail(ErrorCode.ServerBusy, "This server can't run matches.");
            if (!s.Runners.CanStart(Content.HasScripts))
                return Result.Fail(ErrorCode.ServerBusy,
                                   "The server is running as many custom-script matches as it can. Try again shortly.");
            var problem = StartConditions.FirstProblem(members, Host, Settings.RequireAllReady, MinTeams);
            if (problem != null) return Result.Fail(ErrorCode.CannotStart, problem);
            var wait = RestartWaitSeconds();
            if (wait > 0)
            {
                s.Stats.StartsTooSoon++;
                return Result.Fail(ErrorCode.TooSoon, $"The countdown was cancelled too often: wait {System.Math.Ceiling(wait):0} s.");
            }
            return BeginCountdown();
        }

        private Result BeginCountdown()
        {
            // The match only becomes the room's after its load started without error; on error the
            // room stays in the lobby.
            var setup = BuildSetup(out var saves);
            var pending = RoomMatch.Queue(s, setup, saves);
            var error = pending.TryStartLoad();
            if (error != null)
            {
                s.Stats.EngineErrors++;
                s.Log.Error($"room {Id}: {LogText.Clean(error, 2000)}");
                return Result.Fail(ErrorCode.ServerBusy, "The match could not be started.");
            }
            match = pending;
            Phase = RoomPhase.Countdown;
            var now = s.Now;
            // Seconds announced are counted from countdownEndsAt.
            countdownEndsAt = now + s.Config.CountdownSeconds;
            countdownShown = 0;
            startingShown = false;
            AnnounceCountdown(now);
            MarkDirty();
            return Result.Ok;
        }

        /// <summary>
        /// The start conditions are rechecked every tick, so a player un-readying or leaving
        /// cancels the countdown. The match begins only after the countdown has run out and the
        /// runner reports ready; past GiveUpAt the attempt is abandoned.
        /// </summary>
        private void TickCountdown(double now)
        {
            var problem = StartConditions.FirstProblem(members, Host, Settings.RequireAllReady, MinTeams);
            if (problem != null) { CancelCountdown(problem); return; }
            if (!StartLoadIfWaiting()) return;
            var status = match.Status;
            if (status.IsFaulted) { RunnerFailed(status); return; }
            if (now < countdownEndsAt) { AnnounceCountdown(now); return; }
            if (match.IsReady) { BeginMatch(); return; }
            if (now >= GiveUpAt()) { GiveUpStarting(); return; }
            if (!startingShown) { startingShown = true; Say("Starting…"); }
        }

        /// <summary>False when the engine refused to launch: the countdown ends.</summary>
        private bool StartLoadIfWaiting()
        {
            // With no load waiting for a slot it returns true; otherwise it retries the start and
            // returns false only when that fails, which also ends the countdown.
            if (!match.IsWaitingForSlot) return true;
            var error = match.TryStartLoad();
            if (error == null) return true;
            s.Log.Error($"room {Id}: {LogText.Clean(error, 2000)}");
            EngineError("the match runner could not start");
            return false;
        }

        /// <summary>When to stop waiting for a match that hasn't started.</summary>
        private double GiveUpAt()
        {
            var architecture = countdownEndsAt + s.Config.RunnerReadySeconds;
            if (match.IsWaitingForSlot) return architecture;
            return System.Math.Max(architecture,
                                   match.LoadStartedAt + s.Config.CountdownSeconds + s.Config.RunnerReadySeconds);
        }

        private void GiveUpStarting()
        {
            // A match that never got a slot is cancelled as busy; one that loaded too slowly
            // counts as an engine error.
            if (match.IsWaitingForSlot)
            {
                CancelCountdown("the server is busy, try again shortly");
                return;
            }
            EngineError("the match took too long to load");
        }

        private void AnnounceCountdown(double now)
        {
            var left = CountdownSecondsLeft(now);
            // Each whole second is announced once, and zero isn't announced.
            if (left == countdownShown || left <= 0) return;
            countdownShown = left;
            Say(left == 1 ? "Game starts in 1 second..." : $"Game starts in {left} seconds...");
            MarkDirty();
        }

        /// <summary>
        /// Rounds up and clamps to 0–9: 2.3 s left shows 3, and 2.0 shows 2 because the tiny
        /// epsilon keeps floating-point noise from pushing it to 3; anything above 9 s shows 9.
        /// </summary>
        private int CountdownSecondsLeft(double now)
            => System.Math.Max(0, System.Math.Min(9, (int)System.Math.Ceiling(countdownEndsAt - now - 1e-9)));

        /// <summary>Stops a countdown and keeps the room in the lobby.</summary>
        public void CancelCountdown(string why)
        {
            if (Phase != RoomPhase.Countdown) return;
            // The restart budget is spent only when a load had begun; a match still waiting for a
            // slot costs nothing.
            if (!match.IsWaitingForSlot) restarts.Spend(s.Now);
            DisposeMatch();
            Phase = RoomPhase.Lobby;
            Say("The countdown was cancelled: " + why + ".");
            MarkDirty();
        }

        private MatchSetup BuildSetup(out RoomSaves saves)
        {
            // saves may be null, which sets KeepsSaves to false and gives seated players no save
            // seed.
            saves = RoomSaves.For(s, Content, Host);
            var setup = new MatchSetup
            {
                MatchSerial = s.NextMatchSerial(),
                PackageHash = Content.PackageHash,
                PackageArchive = Content.Package?.ToArchive(),
                HasScripts = Content.HasScripts,
                ArenaId = Settings.ArenaId,
                CustomMode = Settings.MatchType == (int)MatchType.Custom ? Settings.CustomMode : null,
                Rules = new MatchRules
                {
                    Type = (MatchType)Settings.MatchType,
                    ScoreToWin = Settings.ScoreToWin,
                    Lives = Settings.Lives,
                    RespawnTicks = Settings.RespawnSeconds * 60,
                    Competitive = true,
                    Mode = Settings.Mode,
                },
                Seed = SecureRandom.NextInt(),
                FullEvery = s.Config.FullEvery,
                EventWindow = s.Config.EventWindow,
                KeepsSaves = saves != null,
            };
            // The roster holds seated members and spectators; spectators get no class and
            // Team.None, and unassigned members aren't in the match at all.
            foreach (var member in members)
                if (member.IsSeated || member.IsSpectator)
                    setup.Roster.Add(new RosterPlayer
                    {
                        PlayerId = member.PlayerId, Name = member.Name,
                        ClassId = member.IsSeated ? member.ClassId : "",
                        Team = member.IsSeated ? RoomSlot.TeamOf(member.Slot) : Team.None,
                        IsBot = member.IsBot, BotSeed = member.BotSeed,
                        Saves = member.IsSeated ? saves?.Seed(member) : null,
                    });
            return setup;
        }

        private void BeginMatch()
        {
            var error = match.Begin(Content);
            // The store is told about the package's use only when the match began and the type
            // isn't Standard.
            if (error == null && !Content.IsStandard) s.GameTypes?.Store?.Used(Content.PackageHash);
            if (error != null)
            {
                s.Log.Error($"room {Id}: the match could not begin: {error}");
                EngineError(error);
                return;
            }
            Phase = RoomPhase.InMatch;
            s.Stats.MatchesStarted++;
            // Bots and members without the content are skipped by StartMatchFor; those humans stay
            // InRoom and StartLateMembers picks them up on a later Flush.
            foreach (var member in members) StartMatchFor(member);
            MarkDirty();
            s.Log.Info($"room {Id}: match {match.Serial} began with {match.RosterCount} in the roster");
        }

        private void StartMatchFor(RoomMember member)
        {
            // The member is registered with the match before the start message, statics and UI are
            // sent; the InMatch state is what StartLateMembers and Input check.
            if (member.IsBot || member.Content != MemberContent.Ready) return;
            match.AddLateSpectator(member);
            s.Outbox.Send(member.Session, match.BuildStart(Id, member.PlayerId, members, Content, s.Config));
            if (match.Statics != null)
                s.Outbox.SendBytes(member.Session, match.Statics, Delivery.ReliableOrdered);
            member.Session.State = SessionState.InMatch;
            match.SendUiTo(member);
        }

        // ----------------------------------------------------------- in a match

        public ushort MatchSerial => match?.Serial ?? 0;

        internal IMatchRunner Runner => match?.Runner;

        private void TickMatch(uint tick, double now)
        {
            // The runner is checked before and after the match tick, so a fault in either place
            // stops this tick.
            if (CheckRunner()) return;
            match.Tick(tick, members, now);
            if (CheckRunner()) return;
            NoticeIfSlow();

            // A won match returns to the lobby AutoReturnSeconds after the win.
            if (match.WonAt.HasValue && now - match.WonAt.Value >= s.Config.AutoReturnSeconds)
                EndMatch(MatchEndReason.Completed, "The match is over.");
        }

        private void StartLateMembers()
        {
            if (Phase != RoomPhase.InMatch) return;
            // Humans still InRoom during a match, late joiners or members whose content just
            // finished, are started on each Flush.
            foreach (var member in members)
                if (member.IsHuman && member.Session.State == SessionState.InRoom)
                    StartMatchFor(member);
        }

        private void NoticeIfSlow()
        {
            // The slow notice goes out once per match.
            if (match.SlowNoticeSent || match.Status.State != RunnerState.Slow) return;
            match.SlowNoticeSent = true;
            s.Outbox.Broadcast(HumanSessions(), new ServerNotice
            {
                Kind = NoticeKind.Slow,
                Text = "This match is running slowly.",
            });
            s.Log.Warn($"room {Id}: match {match.Serial} is running slowly");
        }

        private bool CheckRunner()
        {
            var status = match.Status;
            if (!status.IsFaulted) return false;
            RunnerFailed(status);
            return true;
        }

        /// <summary>
        /// A fault that doesn't close the room counts as an engine error; one that does ends the
        /// match, marks a non-Standard package as faulted and closes the room.
        /// </summary>
        private void RunnerFailed(RunnerStatus status)
        {
            s.Log.Error($"room {Id}: match {match.Serial} runner {status}");
            if (!status.ClosesRoom) { EngineError(status.Text); return; }
            if (Phase == RoomPhase.InMatch) EndMatch(MatchEndReason.RunnerFailed, null);
            if (!Content.IsStandard)
                s.GameTypes?.Store?.Faulted(Content.PackageHash, status.Text);
            Close(GameLeftReason.MatchFailed,
                  $"Game type '{GameType.Name}' was stopped: {status.Text}");
        }

        /// <summary>
        /// During a match the match ends; during a countdown the room goes back to the lobby
        /// without spending the restart budget. With MaxEngineErrors 3, the third error in the
        /// room's life closes it.
        /// </summary>
        private void EngineError(string text)
        {
            s.Stats.EngineErrors++;
            engineErrors++;
            s.Log.Error($"room {Id}: engine error {engineErrors}/{s.Config.MaxEngineErrors}: {LogText.Clean(text, 400)}");
            if (Phase == RoomPhase.InMatch)
                EndMatch(MatchEndReason.EngineError, "The match stopped because of a server error.");
            else if (Phase == RoomPhase.Countdown)
            {
                DisposeMatch();
                Phase = RoomPhase.Lobby;
                Say("The match could not start because of a server error.");
                MarkDirty();
            }
            if (engineErrors >= s.Config.MaxEngineErrors)
                Close(GameLeftReason.AllLeft, "The game was closed after repeated server errors.");
        }

        /// <summary>
        /// Does nothing outside a match. Every human is made not ready, but only those in the match
        /// get the end message and go back to InRoom.
        /// </summary>
        private void EndMatch(MatchEndReason reason, string line)
        {
            if (Phase != RoomPhase.InMatch) return;
            var end = match.BuildEnd(reason);
            foreach (var member in members)
            {
                if (member.IsBot) continue;
                member.Ready = false;
                if (member.Session.State == SessionState.InMatch)
                {
                    s.Outbox.Send(member.Session, end);
                    member.Session.State = SessionState.InRoom;
                }
            }
            DisposeMatch();
            Phase = RoomPhase.Lobby;
            s.Stats.MatchesEnded++;
            if (line != null) Say(line);
            MarkDirty();
        }

        private void EndMatchWithRoom()
        {
            if (Phase != RoomPhase.InMatch) return;
            // Nobody is sent a MatchEnd: the room's GameLeft ends the match for them.
            Phase = RoomPhase.Lobby;
            s.Stats.MatchesEnded++;
        }

        private double RestartWaitSeconds() => restarts.WaitSeconds(s.Now);

        /// <summary>Called when the server is stopping: ends a running match for
        /// everyone, then sends each member away.</summary>
        public void ShutDown() => ShutDown(GameLeftReason.Closing, "The server is restarting.");

        /// <summary>Ends a room for a reason and words of the caller's own, so a
        /// stop can be told apart from "The server is restarting.".</summary>
        public void ShutDown(GameLeftReason reason, string text)
        {
            // A running match is ended first, so its players get the match end before the
            // GameLeft.
            if (Phase == RoomPhase.InMatch) EndMatch(MatchEndReason.HostEnded, null);
            Close(reason, text);
        }

        private void DisposeMatch()
        {
            match?.Dispose();
            match = null;
        }

        public bool Input(Session from, in MatchPacket packet, out string error)
        {
            error = null;
            // Input arriving when the room or session isn't in a match is counted as stale and
            // accepted without error.
            if (Phase != RoomPhase.InMatch || from.State != SessionState.InMatch)
            {
                s.Stats.StaleInputs++;
                return true;
            }
            return match.Receive(from.PlayerId, in packet, out error);
        }

        public void ModeCommand(Session from, in ModeCommand command)
        {
            if (Phase != RoomPhase.InMatch || from.State != SessionState.InMatch || match == null) return;
            // Commands for another match serial, or over the session's rate limit, are dropped
            // silently.
            if (command.MatchSerial != match.Serial || !from.Limits.TryModeCommand(s.Now)) return;
            match.QueueCommand(from.PlayerId, command.Command, command.Arg);
        }

        public void PredictionFault(Session from, in PredictionFault fault)
        {
            if (Phase != RoomPhase.InMatch || from.State != SessionState.InMatch) return;
            // Only faults for the running type's hash are reported, and each session reports at
            // most once per match serial.
            if (fault.PackageHash != GameType.ContentHash || from.FaultReportedForMatch == match.Serial) return;
            from.FaultReportedForMatch = match.Serial;
            s.Stats.ClientFaultsReported++;
            s.Services.ReportClientFault(GameType.ContentHash, from.Key, from.Address, fault.Kind);
        }

        /// <summary>
        /// One address's wrong-password record: misses since the last lock, time of the last miss,
        /// and when the lock ends.
        /// </summary>
        private sealed class PasswordStrikes
        {
            public int Count;
            public double LastAt;
            public double LockedUntil;
        }
    }
}
