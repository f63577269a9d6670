using System;
using System.Collections.Generic;
using GameCommons.CustomContent;
using CyleMex.Model;
using CyleMex.Net;
using CyleMex.Scripting;
using Random = System.Random;

namespace CyleMex.Client
{
    /// <summary>
    /// Turns one frame of read input into the sample sent to the server: the move axes reduced to
    /// -1, 0 or 1, an unknown action dropped, and a non-finite aim replaced by a fallback.
    /// </summary>
    public static class OnlineInput
    {
        public static InputSample ToSample(in InputFrame frame, UnityEngine.Vector2 fallbackAim)
        {
            // A NaN or infinite component in either axis swaps in the whole fallback aim.
            UnityEngine.Vector2 aim = IsFinite(frame.Aim) ? frame.Aim : fallbackAim;
            InputSample sample = new InputSample { MoveX = Axis(frame.MoveX), MoveY = Axis(frame.MoveY) };
            // Action numbers outside 0..11 are sent as 0.
            sample.Action = frame.Action >= 0 && frame.Action <= 11 ? frame.Action : 0;
            sample.AimX = aim.x;
            sample.AimY = aim.y;
            return sample;
        }

        /// <summary>
        /// Nothing pressed, standing still. Used while the view blocks input.
        /// </summary>
        public static InputSample Idle(Fighter own)
        {
            InputFrame frame = InputFrame.Idle(own.Position, own.Rotation);
            // Standing still aims at the fighter's own position.
            return ToSample(in frame, own.Position);
        }

        private static int Axis(float value)
        {
            // Only the sign counts: 0.3 gives 1, -0.01 gives -1; NaN fails both comparisons and
            // gives 0.
            return value > 0f ? 1 : value < 0f ? -1 : 0;
        }

        private static bool IsFinite(UnityEngine.Vector2 v)
        {
            return !float.IsNaN(v.x) && !float.IsInfinity(v.x) && !float.IsNaN(v.y) && !float.IsInfinity(v.y);
        }
    }

    /// <summary>
    /// Drives the match running on this client and carries it between matches. It has no scene of its
    /// own: the scene calls <see cref="Frame"/> from Update.
    /// </summary>
    public sealed class OnlineMatchDriver : IDisposable
    {
        private readonly ClientSession session;
        private ContentDatabase content;
        private Hash32 contentKey;
        private PendingRequest playAgain;
        private bool disposed;

        // What the camera follows when no fighter is watched: the leading player, kept while they still play.
        private readonly SpectatorFocus spectator = new SpectatorFocus();

        // Content for the client's own scripted simulation, built when full prediction is asked for.
        private readonly PredictionContent luaContent = new PredictionContent();
        private bool predictOwnFighter = true;
        private bool predictAbilities = true;
        private bool predictShots = true;

        /// <summary>The session's custom-mode overlay entries.</summary>
        public readonly ModeUiState ModeUi = new ModeUiState();

        public OnlineMatchDriver(ClientSession session)
        {
            this.session = session ?? throw new ArgumentNullException(nameof(session));
            Subscribe(true);
        }

        /// <summary>The running game on this client, or null at the menu.</summary>
        public RemoteMatch Match { get; private set; }
        public bool Active => Match != null;
        public bool IsHost { get; private set; }

        /// <summary>
        /// Run this player's own fighter from their inputs and correct it when the host disagrees.
        /// Defaults on; turning it off falls back to drawing the host's fighter as it last arrived.
        /// </summary>
        public bool PredictOwnFighter
        {
            get { return predictOwnFighter; }
            set
            {
                predictOwnFighter = value;
                Match?.EnablePrediction(value);
                // Full mode needs prediction on; switching it on from off asks for it now.
                if (Match != null && value && predictAbilities) { TryFullPrediction(Match); }
            }
        }

        /// <summary>
        /// Run the client's own simulation *with its content scripts*, so its own abilities appear
        /// instantly too. Defaults on.
        /// </summary>
        public bool PredictAbilities
        {
            get { return predictAbilities; }
            set
            {
                predictAbilities = value;
                if (Match == null) { return; }
                // Turning abilities off drops full prediction only; own-fighter prediction keeps
                // running.
                if (!value) { Match.DisableFullPrediction(); return; }
                // Full mode also needs the own fighter predicted.
                if (predictOwnFighter) { TryFullPrediction(Match); }
            }
        }

        /// <summary>Whether own shots appear at once rather than after the host's next snapshot.
        /// Defaults on.</summary>
        public bool PredictShots
        {
            get { return predictShots; }
            set
            {
                predictShots = value;
                if (Match != null) { Match.PredictShots = value; }
            }
        }

        /// <summary>The fighter the camera should centre on: the watched fighter, else the one already
        /// followed while it still plays, else the scoring leader, else any combatant.</summary>
        public Fighter CameraTarget { get; private set; }

        /// <summary>The middle of the arena.</summary>
        public UnityEngine.Vector2 ArenaCenter => Match == null ? UnityEngine.Vector2.zero : Match.World.Config.Bounds.center;

        public InputSample LastSample { get; private set; }
        public long InputsSent { get; private set; }
        public long InvalidPackets { get; private set; }

        public event Action<RemoteMatch> Started;
        public event Action<RemoteMatch, MatchEnd> Ended;
        /// <summary>A match that could not be run here (a content pack missing or mismatched). The game
        /// has already been left.</summary>
        public event Action<string> Failed;

        /// <summary>The content matches are presented with, and the content key a match is expected
        /// to carry.</summary>
        public void SetContent(ContentDatabase presentation, Hash32 expectedContentKey)
        {
            content = presentation;
            contentKey = expectedContentKey;
        }

        /// <summary>
        /// One presentation frame: run what the server has sent so far and route it to the scene's
        /// renderers, then read this frame's inputs and send them.
        /// </summary>
        public void Frame(float dt, IOnlineMatchView view)
        {
            RemoteMatch match = Match;
            if (match == null) { return; }

            // PingMs is a whole round trip in milliseconds; 80 becomes 0.08 seconds.
            match.RoundTripSeconds = session.PingMs / 1000.0;
            // Retried every frame while both settings are on and the match has no full prediction
            // yet.
            if (predictOwnFighter && predictAbilities && match.Full == null) { TryFullPrediction(match); }
            match.Update(dt, view.BeforeTick);
            view.Route(match.Events, match.LocalFighter);
            // Events are cleared once routed so they are never routed twice.
            match.Events.Clear();

            // Route can end the match; stop if it did.
            if (!ReferenceEquals(Match, match)) { return; }

            CameraTarget = spectator.Pick(match);

            // With no own fighter, as when spectating, no input is sent.
            if (match.LocalFighter == null) { return; }
            match.SendInput(dt, () => Sample(match, view), Send);

            // Sending can raise events of its own; route them unless the match changed.
            if (match.Events.Count == 0 || !ReferenceEquals(Match, match)) { return; }
            view.Route(match.Events, match.LocalFighter);
            match.Events.Clear();
        }

        /// <summary>
        /// This frame's input: the view's readings, or standing still while the view blocks input.
        /// </summary>
        private InputSample Sample(RemoteMatch match, IOnlineMatchView view)
        {
            Fighter own = match.LocalFighter;
            // Without an own fighter the last sample is returned unchanged.
            if (own == null) { return LastSample; }
            if (!view.InputBlocked)
            {
                InputFrame frame = view.ReadInput(own, match.World);
                LastSample = OnlineInput.ToSample(in frame, own.Position);
            }
            else
            {
                LastSample = OnlineInput.Idle(own);
            }
            return LastSample;
        }

        /// <summary>The failure from the last attempt to build this game's scripted world.</summary>
        public string FullPredictionError => luaContent.Error;

        /// <summary>
        /// Full prediction runs the match's scripts on this client: the base content, with the room's
        /// package on top when there is one. Only for matches that allow it.
        /// </summary>
        private void TryFullPrediction(RemoteMatch match)
        {
            // Nothing is built when the match forbids it or already has full prediction.
            if (!match.Start.PredictAllowed || match.Full != null) { return; }
            ContentDatabase db = luaContent.Get(match.Start.ContentKey, () =>
            {
                ClientContent composition = session.Content;
                // Without base content nothing is built, and the next frame tries again.
                if (composition.BaseSource == null) { return null; }
                if (composition.RoomPackage == null) { return composition.BaseSource; }
                return ContentSources.ForGameType(composition.BaseSource, composition.RoomPackage);
            });
            if (db != null) { match.EnableFullPrediction(db); }
        }

        private void Send(byte[] input)
        {
            // Only sends the session accepts are counted.
            if (session.SendInput(input)) { InputsSent++; }
        }

        /// <summary>Ask the server to run the game again. Host only; returns null otherwise. A request
        /// still pending, or one that succeeded, is returned again rather than resent.</summary>
        public PendingRequest PlayAgain()
        {
            if (Match == null || !IsHost) { return null; }
            // Only a request that failed is sent again.
            if (playAgain != null && (!playAgain.IsDone || playAgain.Result.Succeeded)) { return playAgain; }
            playAgain = session.SendRoomCommand(new RoomCommand { Kind = RoomCommandKind.PlayAgain });
            return playAgain;
        }

        public void Leave()
        {
            session.LeaveGame();
            // The game is left before the match ends locally with the Left reason.
            if (Match != null) { End(new MatchEnd { MatchSerial = Match.Start.MatchSerial, Reason = MatchEndReason.Left }); }
        }

        private void OnMatchStarted(MatchStart start)
        {
            ModeUi.Clear(); // a fresh game; the old one's overlay means nothing in it
            if (!RemoteMatch.TryCreate(in start, content, contentKey, out RemoteMatch match, out string error))
            {
                // The server asked for a pack this install does not have, or one that does not match:
                // nothing here can play it, so the game is left rather than half-run.
                session.LeaveGame();
                Failed?.Invoke(error);
                return;
            }

            // The old match is disposed only after the new one was created; a failed start leaves
            // it in place.
            Match?.Dispose();
            Match = match;
            // Presentation choices that outlive a game.
            match.PredictShots = predictShots;
            match.EnablePrediction(predictOwnFighter);
            if (predictOwnFighter && predictAbilities) { TryFullPrediction(match); }
            // Per-match counters, the last sample and the camera choice start fresh with each
            // match.
            playAgain = null;
            LastSample = default;
            InputsSent = 0;
            InvalidPackets = 0;
            spectator.Reset();
            CameraTarget = null;
            Started?.Invoke(match);
        }

        private void OnMatchPacket(MatchPacket packet)
        {
            // With no match, or a packet that decodes as anything but Invalid, nothing is counted
            // or reported.
            if (Match == null || Match.Receive(in packet) != MatchDecode.Invalid) { return; }
            InvalidPackets++;
            session.ReportBadMatchPacket("a snapshot did not decode");
        }

        private void OnMatchEnded(MatchEnd end)
        {
            // An end carrying another match's serial is ignored.
            if (Match != null && Match.Start.MatchSerial == end.MatchSerial) { End(end); }
        }

        private void End(MatchEnd end)
        {
            RemoteMatch ended = Match;
            // Match is cleared before Ended runs and the ended match is disposed after it, so
            // handlers can still read it while Active is false.
            Match = null;
            playAgain = null;
            CameraTarget = null;
            Ended?.Invoke(ended, end);
            ended?.Dispose();
        }

        private void OnRoomJoined(GameJoined joined)
        {
            IsHost = joined.IsHost;
        }

        // The host can pass the room to another player; the room state says who holds it now.
        private void OnRoomState(RoomState state)
        {
            // A HostPlayerId of 0 never makes this client the host.
            IsHost = state.HostPlayerId != 0 && state.HostPlayerId == session.Welcome.PlayerId;
        }

        private void OnRoomLeft(RoomExit exit)
        {
            IsHost = false;
            // The match itself is left running until its own end arrives.
        }

        public void Dispose()
        {
            if (disposed) { return; }
            disposed = true;
            Subscribe(false);
            Match?.Dispose();
            Match = null;
        }

        /// <summary>
        /// Ask the server to run one of the active mode's own commands, with <paramref name="arg"/>.
        /// </summary>
        public bool SendModeCommand(string command, string arg)
        {
            return session.SendModeCommand(command, arg);
        }

        private void OnModeUi(ModeUi ui)
        {
            if (ui.Entries == null) { return; }
            // Entries are set one key at a time; keys not in this message keep their values.
            foreach (ModeUiEntry e in ui.Entries) { ModeUi.Set(e.Key, e.Value); }
        }

        private void Subscribe(bool on)
        {
            if (on)
            {
                session.ModeUiReceived += OnModeUi;
                session.MatchStarted += OnMatchStarted;
                session.MatchPacketReceived += OnMatchPacket;
                session.MatchEnded += OnMatchEnded;
                session.RoomJoined += OnRoomJoined;
                session.RoomStateReceived += OnRoomState;
                session.RoomLeft += OnRoomLeft;
            }
            else
            {
                session.ModeUiReceived -= OnModeUi;
                session.MatchStarted -= OnMatchStarted;
                session.MatchPacketReceived -= OnMatchPacket;
                session.MatchEnded -= OnMatchEnded;
                session.RoomJoined -= OnRoomJoined;
                session.RoomStateReceived -= OnRoomState;
                session.RoomLeft -= OnRoomLeft;
            }
        }

        internal void ReceiveForTest(in MatchPacket packet) { OnMatchPacket(packet); }
    }

    /// <summary>
    /// Picks the fighter the camera follows: the watched fighter, else the one already followed while it
    /// still plays, else the scoring leader, else any combatant.
    /// </summary>
    public sealed class SpectatorFocus
    {
        private int followedId;

        public Fighter Pick(RemoteMatch match)
        {
            Fighter watched = match.WatchedFighter;
            if (watched != null)
            {
                // Forgetting the followed fighter makes the pick start fresh once no fighter is
                // watched.
                followedId = 0;
                return watched;
            }

            Fighter followed = match.World.Find(followedId) as Fighter;
            if (followed != null && Plays(followed)) { return followed; }

            Fighter next = Leader(match.World, match.Match) ?? AnyCombatant(match.World);
            // The pick is remembered, or 0 when there is none, so the next frame keeps it while it
            // plays.
            followedId = next?.Id ?? 0;
            return next;
        }

        public void Reset()
        {
            followedId = 0;
        }

        private static bool Plays(Fighter fighter)
        {
            return !fighter.IsDead && !fighter.IsGhost && !fighter.Def.NonCombatant;
        }

        /// <summary>The playing fighter whose team scores most, the lowest id breaking ties.</summary>
        private static Fighter Leader(World world, Match match)
        {
            Fighter best = null;
            int bestScore = 0;
            foreach (Fighter fighter in world.Fighters)
            {
                if (!Plays(fighter)) { continue; }
                // A team with no score entry counts as 0.
                int score = match.Scores.TryGetValue(fighter.Team, out int teamScore) ? teamScore : 0;
                // Example: teams both on 3, fighters 7 and 4 playing; fighter 4 leads, as the
                // lower id.
                if (best == null || score > bestScore || score == bestScore && fighter.Id < best.Id)
                {
                    best = fighter;
                    bestScore = score;
                }
            }
            return best;
        }

        /// <summary>The combatant with the lowest id, dead or not.</summary>
        private static Fighter AnyCombatant(World world)
        {
            Fighter found = null;
            foreach (Fighter fighter in world.Fighters)
            {
                // Dead and ghost fighters count here, so the camera still has a target when nobody
                // plays.
                if (fighter.Def.NonCombatant) { continue; }
                if (found == null || fighter.Id < found.Id) { found = fighter; }
            }
            return found;
        }
    }

    /// <summary>
    /// What a fighter may do in its movement tick.
    /// </summary>
    public struct MovementRegime
    {
        public bool CanMove;
        public bool CanRotate;
        /// <summary>Distance moved per tick at full input.</summary>
        public float TickSpeed;
        public bool Ghost;
        public bool Invulnerable;

        public static MovementRegime Free(float tickSpeed) => new MovementRegime { CanMove = true, CanRotate = true, TickSpeed = tickSpeed };
    }

    /// <summary>One tick's input: the move axes and the facing to turn to.</summary>
    public struct MoveInput
    {
        public int MoveX;
        public int MoveY;
        public float Facing;

        public MoveInput(int moveX, int moveY, float facing)
        {
            MoveX = moveX;
            MoveY = moveY;
            Facing = facing;
        }
    }

    /// <summary>
    /// A fighter's movement state: position, facing, the tick budget, forces, and the hit region.
    /// </summary>
    public sealed class MovementBody
    {
        public UnityEngine.Vector2 Position;
        public float Rotation;
        /// <summary>Simulation time owed, in ticks.</summary>
        public float UpdateBudget;
        public int HitPauseTicks;
        public readonly List<ForceState> Forces = new List<ForceState>();

        // The hit region.
        public ShapeKind Shape = ShapeKind.Circle;
        public UnityEngine.Vector2 BoxCenter;
        public float BoxRotation;
        public UnityEngine.Vector2 BaseSize;
        public float FinalSize = 1f;
        public float HitBoxResize = 1f;
        public CollisionProfile Collision = CollisionProfile.None;
        public Team Team;

        // How far the fighter's own size may be off the grown size and still be taken as it.
        public const float ReplicaSizeStep = 1f / 256f;

        /// <summary>
        /// Copies a fighter's shape, size, collision and team.
        /// </summary>
        public void TakeShape(Fighter fighter, float baseSizeMultiplier)
        {
            Shape = fighter.Shape;
            BaseSize = fighter.BaseSize;
            HitBoxResize = fighter.HitBoxResize;
            Collision = fighter.Collision;
            Team = fighter.Team;
            // The base multiplier and the fighter's own size multiplier are combined, then capped.
            float grown = CapSize(baseSizeMultiplier * fighter.Def.SizeMultiplier);
            float current = fighter.FinalSizeMultiplier;
            // Within one step of the grown size, the grown size stands; otherwise the fighter's own.
            FinalSize = UnityEngine.Mathf.Abs(grown - current) <= ReplicaSizeStep ? grown : current;
        }

        /// <summary>Keeps a size within 0..16; a size that is not a number becomes 1.</summary>
        private static float CapSize(float size)
        {
            // NaN fails every comparison and becomes 1; 20 becomes 16 and -2 becomes 0.
            if (size >= 0f && size <= 16f) { return size; }
            if (size > 16f) { return 16f; }
            return size < 0f ? 0f : 1f;
        }

        /// <summary>The hit region at its last refresh.</summary>
        public HitShape HitBox => new HitShape
        {
            Kind = Shape,
            Center = BoxCenter,
            Rotation = BoxRotation,
            HalfWidth = UnityEngine.Mathf.Floor(BaseSize.x * FinalSize * HitBoxResize) / 2f,
            HalfLength = UnityEngine.Mathf.Floor(BaseSize.y * FinalSize * HitBoxResize) / 2f,
        };

        /// <summary>The end-of-tick refresh: the region follows the position.</summary>
        public void UpdateHitBox()
        {
            // The region only follows the body when this is called; moving Position alone leaves
            // it behind.
            BoxCenter = Position;
            BoxRotation = Rotation;
        }
    }

    /// <summary>
    /// The phases of a movement tick and the arena clamp, once, here for every fighter.
    /// </summary>
    public static class MovementModel
    {
        /// <summary>
        /// One presentation frame: a hit pause stops time for it, the frame's time scale is added to
        /// the tick budget and every whole tick owed is run, then the body is clamped to the arena and
        /// the end-of-tick pushes and incoming forces are applied. Returns the number of ticks run.
        /// </summary>
        public static int Step(MovementBody body, in MoveInput input, in MovementRegime regime,
            float timeScale, IReadOnlyList<ForceState> extForces, MovementScene scene)
        {
            // A hit pause uses up one pause tick per frame, not per tick, and runs that frame with
            // a time scale of 0.
            if (body.HitPauseTicks > 0)
            {
                body.HitPauseTicks--;
                timeScale = 0f;
            }

            body.UpdateBudget = AddToBudget(body.UpdateBudget, timeScale);

            int ticks = 0;
            // Example: a budget of 0.6 plus a scale of 0.6 makes 1.2, so one tick runs and 0.2 is
            // kept for later frames.
            while (body.UpdateBudget >= 1f)
            {
                Update(body, in input, in regime);
                body.UpdateBudget -= 1f;
                ticks++;
            }

            // The arena clamp runs once after all the frame's ticks, before the end-of-tick
            // pushes.
            Clamp(body, scene.Bounds);

            EndTick(body, in regime, extForces, scene);

            return ticks;
        }

        /// <summary>
        /// One tick: the body's forces are applied, it turns and moves as the regime allows, and the
        /// hit box is refreshed from the position.
        /// </summary>
        public static void Update(MovementBody body, in MoveInput input, in MovementRegime regime)
        {
            // Forces move the body before it turns and before input moves it.
            ForceReplay.ApplyForces(body.Forces, ref body.Position);

            if (regime.CanRotate) { body.Rotation = input.Facing; }

            if (regime.CanMove)
            {
                // The input is normalized, so a diagonal (1, 1) moves TickSpeed, not about 1.41
                // times it.
                body.Position += SimMath.NormalizeOrZero(new UnityEngine.Vector2(input.MoveX, input.MoveY))
                    * regime.TickSpeed;
            }

            body.UpdateHitBox();
        }

        /// <summary>
        /// The end of a frame's ticks: a solid body is pushed out of solids and apart from other
        /// fighters; a ghost or invulnerable one only lets the others' pending pushes settle. Then the
        /// forces received from outside are added.
        /// </summary>
        public static void EndTick(MovementBody body, in MovementRegime regime,
            IReadOnlyList<ForceState> extForces, MovementScene scene)
        {
            // Ghost or invulnerable bodies are never pushed, but the others' pending pushes still
            // settle.
            if (!regime.Ghost && !regime.Invulnerable)
            {
                // The box is read once, so PushApart compares with the region as it was before
                // PushOut moved the body.
                HitShape box = body.HitBox;
                PushOut(body, in box, scene.Solids);
                PushApart(body, in box, scene.Fighters);
                EscapeSolids(body, scene);
            }
            else
            {
                MoveFighters(scene.Fighters);
            }

            if (extForces != null)
            {
                foreach (ForceState force in extForces) { AddForce(body.Forces, in force); }
            }
        }

        /// <summary>
        /// What one presentation frame adds to the tick budget, capped at 600 ticks owed.
        /// </summary>
        public static float AddToBudget(float budget, float timeScale)
        {
            budget += SimLimits.ClampTimeScale(timeScale);
            // However long the frame, the budget never exceeds 600 owed ticks.
            return budget > 600f ? 600f : budget;
        }

        /// <summary>
        /// Keeps the body inside the arena's bounds, refreshing the hit box when it was moved.
        /// </summary>
        public static void Clamp(MovementBody body, UnityEngine.Rect b)
        {
            bool moved = false;
            if (body.Position.x < b.xMin) { body.Position.x = b.xMin; moved = true; }
            if (body.Position.x > b.xMax) { body.Position.x = b.xMax; moved = true; }
            if (body.Position.y < b.yMin) { body.Position.y = b.yMin; moved = true; }
            if (body.Position.y > b.yMax) { body.Position.y = b.yMax; moved = true; }
            if (moved) { body.UpdateHitBox(); }
        }

        /// <summary>
        /// Pushes a fighter out of every solid it can collide with, along the contact normal by the
        /// penetration depth.
        /// </summary>
        public static void PushOut(MovementBody body, in HitShape box, IReadOnlyList<SolidShape> solids)
        {
            for (int i = 0; i < solids.Count; i++)
            {
                SolidShape solid = solids[i];
                // Invulnerable solids and ones the collision profiles keep apart are skipped.
                if (solid.Invulnerable || !CollisionProfile.CanCollide(solid.Collision, body.Collision, solid.Team == body.Team)) { continue; }
                if (Collision.Intersect(in solid.Box, in box, out var normal, out float pen))
                {
                    // The body moves against the contact normal by the full penetration depth.
                    body.Position += new UnityEngine.Vector2(-normal.x * pen, -normal.y * pen);
                }
            }
        }

        /// <summary>
        /// Moves a fighter still stuck in solids to a free place, if the scene's escape finds one.
        /// </summary>
        public static void EscapeSolids(MovementBody body, MovementScene scene)
        {
            var boxes = scene.EscapeShapes;
            // The scene's escape list is a buffer reused across calls, so it is cleared first.
            boxes.Clear();
            IReadOnlyList<SolidShape> solids = scene.Solids;
            for (int i = 0; i < solids.Count; i++)
            {
                SolidShape s = solids[i];
                if (s.Invulnerable || !CollisionProfile.CanCollide(s.Collision, body.Collision, s.Team == body.Team)) { continue; }
                boxes.Add(s.Box);
            }
            HitShape box = body.HitBox;
            // The pushes above moved Position without refreshing the hit box, so its centre is set
            // here.
            box.Center = body.Position;
            if (scene.Escape.TryEscape(ref box, boxes, scene.Bounds, out UnityEngine.Vector2 escaped))
            {
                body.Position = escaped;
            }
        }

        /// <summary>
        /// Crowding: each overlap with another fighter is split evenly, half moving this body and half
        /// left pending on the other fighter.
        /// </summary>
        public static void PushApart(MovementBody body, in HitShape box, List<SolidShape> fighters)
        {
            // The other fighters' pending pushes are applied before the comparison.
            MoveFighters(fighters);
            for (int i = 0; i < fighters.Count; i++)
            {
                SolidShape other = fighters[i];
                if (other.Invulnerable || !CollisionProfile.CanCollide(body.Collision, other.Collision, body.Team == other.Team)) { continue; }
                if (Collision.Intersect(in box, in other.Box, out var normal, out float pen))
                {
                    UnityEngine.Vector2 push = normal * pen;
                    // Example: a penetration of 4 moves this body 2 now and leaves 2 pending on
                    // the other fighter.
                    body.Position += push * 0.5f;
                    other.Moved -= push * 0.5f;
                    // The entry is written back so the pending push is kept in the list.
                    fighters[i] = other;
                }
            }
        }

        private static void MoveFighters(List<SolidShape> fighters)
        {
            for (int i = 0; i < fighters.Count; i++)
            {
                SolidShape other = fighters[i];
                // Fighters with no pending push are left untouched.
                if (other.Moved == UnityEngine.Vector2.zero) { continue; }
                other.Box.Center += other.Moved;
                other.Moved = UnityEngine.Vector2.zero;
                fighters[i] = other;
            }
        }

        /// <summary>
        /// Adds a copy of a force with a non-zero speed, as long as the list holds fewer than 64.
        /// </summary>
        public static void AddForce(List<ForceState> forces, in ForceState f)
        {
            // Zero-speed forces are dropped, and none are added once 64 are held.
            if (f.Speed == 0f || forces.Count >= 64) { return; }
            // A new force is stored rather than the caller's.
            forces.Add(new ForceState(f.Direction, f.Speed, f.Decay));
        }
    }
}
