/*
 * Drives one computer-controlled fighter, one tick at a time. Think resets itself when it is
 * handed a different fighter object, looks up that class's tactics once, and notes who last hurt
 * it. It then refreshes BotSenses and picks a target: a forced one, or else the nearest visible
 * living foe. Next the tactics, or the plain Fight routine, fill the shared BotIntent. Dodge may
 * then override the movement, and Input turns the intent into one InputFrame. BotSenses keeps a
 * track per fighter with estimated velocity, and rebuilds its threat list every tick from moving
 * actors, standing hazards and the strike zones foes' tactics report. The public queries give
 * tactics code range, line and danger checks built on those senses.
 */
using System.Collections.Generic;
using UnityEngine;

namespace CyleMex.Model
{
    /// <summary>
    /// The standard bot driver: it senses fighters and threats, lets its class's tactics decide
    /// (or fights plainly: keep range, lead the target, fire on a clear shot), dodges what is
    /// about to hit it, and turns its intent into one input a tick.
    /// </summary>
    public sealed class PlayerBot : BotBrain
    {
        private readonly IBotKnowledge knowledge;
        private IBotTactics tactics;
        private bool started;
        /// <summary>
        /// The tick at which a forced target expires. 0 means it never expires.
        /// </summary>
        private int forcedUntil;
        private Fighter forced;
        /// <summary>
        /// An aim offset that is redrawn every 20 ticks and scaled by distance in Input.
        /// </summary>
        private Vector2 aimNoise;
        /// <summary>
        /// Either 1 or -1. It sets the side for circling in Stance and for turning aside when the
        /// way ahead is blocked.
        /// </summary>
        private float strafeSign = 1f;

        public Fighter Self { get; private set; }
        public World World { get; private set; }
        public int Tick { get; private set; }
        public readonly SimRandom Random;
        public readonly BotSkill Skill;
        public readonly BotPersonality Personality;
        public BotStyle Style { get; private set; } = new BotStyle();
        public BotMode Mode = BotMode.Fight;
        public readonly BotIntent Intent = new BotIntent();
        public readonly BotSenses Senses;
        public BotTrack Target { get; private set; }
        /// <summary>The tactics' own state.</summary>
        public object ScriptState;
        /// <summary>
        /// Starts far below any real tick, so the first hit reported with a positive LastHitTick
        /// always counts as new.
        /// </summary>
        public int LastHurtTick = int.MinValue / 2;
        public Fighter LastHurtByFighter;

        public PlayerBot(IBotKnowledge knowledge, BotSkill skill, int seed)
        {
            this.knowledge = knowledge;
            Skill = skill ?? BotSkill.Default;
            Random = new SimRandom(seed);
            // The seed drives all of the bot's randomness, starting with these draws, so the same
            // seed gives the same personality. Aggression falls between -0.2 and 0.2.
            Personality = new BotPersonality { Aggression = Random.Range(-0.2f, 0.2f), Patience = Random.Value() };
            Senses = new BotSenses(this);
        }

        /// <summary>Whether its teammates' hits would hurt: friendly fire is on.</summary>
        public bool MindsFriendlyFire => World != null && World.FriendlyFirePercent > 0;

        public override InputFrame Think(Fighter self, World world)
        {
            // A new fighter object forces tactics Start to run again and drops the old target.
            if (self != Self)
            {
                Self = self;
                started = false;
                Target = null;
            }
            World = world;
            Tick = world.Tick;
            // Runs once per fighter. With no knowledge or no tactics for the class, the bot uses a
            // default BotStyle and the plain Fight routine.
            if (!started)
            {
                started = true;
                tactics = knowledge?.Tactics(self.Def.Id);
                Style = tactics?.Style?.Clone() ?? new BotStyle();
                tactics?.Start(this);
            }
            // Only a hit tick newer than the last recorded one is taken. LastHurtByFighter becomes
            // null when there is no match or the player is not found.
            if (self.LastHitTick > LastHurtTick && self.LastHitTick > 0)
            {
                LastHurtTick = self.LastHitTick;
                LastHurtByFighter = world.Match?.FindPlayer(self.LastHitByPlayer)?.Fighter;
            }
            // This order matters: the senses update before a target is picked, and the intent is
            // cleared so nothing from the last tick carries over.
            Senses.Sense();
            Intent.Clear();
            Target = PickTarget();
            // These modes still sense and keep a target, but they send an idle frame that keeps
            // the current cursor and rotation.
            if (Mode == BotMode.Disabled || Mode == BotMode.Idle || Mode == BotMode.Locked)
                return InputFrame.Idle(self.Cursor, self.Rotation);

            if (tactics != null) tactics.Tick(this);
            else Fight();
            // Runs after the tactics so a triggered dodge replaces their movement. Tactics can opt
            // out with NoDodge, and ghosts never dodge.
            if (!Intent.NoDodge && Mode != BotMode.Ghost) Dodge();
            // When the fighter cannot act, the tactics are told to Abort and the action is
            // dropped. Movement and aim are still sent.
            if (Intent.Action != 0 && !self.CanAct)
            {
                tactics?.Abort(this);
                Intent.Action = 0;
            }
            return Input();
        }

        private BotTrack PickTarget()
        {
            // A forced target holds until it expires, dies or becomes a ghost, even when it cannot
            // be seen. Otherwise the choice is the closest visible, unfriendly, living track by
            // squared distance.
            if (forced != null && (Tick < forcedUntil || forcedUntil == 0) && !forced.IsDead && !forced.IsGhost)
                return Senses.Track(forced);
            forced = null;
            BotTrack best = null;
            float bestD = float.MaxValue;
            foreach (var t in Senses.Tracks)
            {
                if (!t.Visible || World.Friendly(t.Fighter, Self) || t.Fighter.IsGhost || t.Fighter.IsDead) continue;
                float d = (t.Position - Self.Position).sqrMagnitude;
                if (d < bestD) { bestD = d; best = t; }
            }
            return best;
        }

        // The plain fight: keep the range, lead and fire when the shot is clear.
        private void Fight()
        {
            if (Target == null) return;
            // Style.Lead is used as the shot speed, with no firing delay.
            Vector2 aim = Lead(Target, Style.Lead, 0f);
            Intent.HasAim = true;
            Intent.Aim = aim;
            float d = (Target.Position - Self.Position).magnitude;
            // Fires Primary only within Reach, and only along a line clear of solids 6 units wide
            // with no teammate in a 24-wide lane up to the aim point.
            if (d <= Style.Reach && ClearShot(aim, 6f) && AllyInLine(aim, 24f, 0f) == null)
                Intent.Action = ActionCodes.Primary;
        }

        private void Dodge()
        {
            // Rolled every tick. With a DodgeChance of 0.3, a dodge is considered on roughly 30%
            // of ticks.
            if (Random.Value() > Skill.DodgeChance) return;
            // Takes a threat noticed after the reaction delay that lands within 30 ticks. Zone
            // threats are included.
            var urgent = Senses.Urgent(Tick, Skill.ReactionTicks, 30, true);
            if (urgent == null) return;
            // The threat's heading comes from its line or its velocity. For a still hazard it is
            // zero, and the bot steps straight away from the hazard instead.
            Vector2 dir = urgent.Line ? urgent.LineDirection : SimMath.NormalizeOrZero(urgent.Velocity);
            Vector2 side = dir == Vector2.zero ? SimMath.NormalizeOrZero(Self.Position - urgent.Position)
                : new Vector2(-dir.y, dir.x);
            // Chooses the perpendicular that points away from the threat. For example, with a
            // threat moving along +x and the bot below it, side flips from (0,1) to (0,-1).
            if (Vector2.Dot(side, Self.Position - urgent.Position) < 0f) side = -side;
            Intent.Move = BotMoveMode.Direction;
            Intent.MoveVector = side;
        }

        private InputFrame Input()
        {
            Vector2 move = Vector2.zero;
            switch (Intent.Move)
            {
                case BotMoveMode.Direction:
                    move = SimMath.NormalizeOrZero(Intent.MoveVector);
                    break;
                case BotMoveMode.Point:
                    Vector2 to = Intent.MoveVector - Self.Position;
                    // Moves only while the target point is farther than one tick's travel, so the
                    // bot does not step past it and back.
                    if (to.sqrMagnitude > Self.TickSpeed * Self.TickSpeed) move = SimMath.NormalizeOrZero(to);
                    break;
                case BotMoveMode.Stance:
                    move = Stance();
                    break;
            }
            // Probes 24 units ahead. If that spot is blocked, the bot turns 90° toward strafeSign;
            // the new direction is not checked again.
            if (move != Vector2.zero && Senses.Blocked(Self.Position + move * 24f, Self.HitBox.Radius))
                move = new Vector2(-move.y, move.x) * strafeSign;

            // The aim falls back from the intent's aim, to the target's position, to the current
            // cursor.
            Vector2 aim = Intent.HasAim ? Intent.Aim : Target?.Position ?? Self.Cursor;
            if (!Intent.SnapAim)
            {
                // The noise has a random direction and a length between 0 and 1. Multiplied by
                // distance × tan(AimError), an AimError of 0.1 at 300 units gives an offset of up
                // to about 30 units. SnapAim skips the noise.
                if (Tick % 20 == 0) aimNoise = SimMath.Direction(Random.Range(-Mathf.PI, Mathf.PI)) * Random.Value();
                float dist = (aim - Self.Position).magnitude;
                aim += aimNoise * dist * Mathf.Tan(Mathf.Clamp(Skill.AimError, 0f, 1f));
            }
            // Keeps the current rotation when the aim point sits exactly on the fighter, where no
            // angle exists.
            var facing = aim != Self.Position ? SimMath.Angle(aim - Self.Position) : Self.Rotation;
            // Rounding makes each move component -1, 0 or 1: (0.7, 0.7) becomes (1, 1) and (0.38,
            // 0.92) becomes (0, 1).
            return new InputFrame
            {
                MoveX = Mathf.Round(move.x), MoveY = Mathf.Round(move.y), Action = Intent.Action, Aim = aim, Facing = facing,
            };
        }

        // Hold the range to the target, circling it.
        private Vector2 Stance()
        {
            if (Target == null || Mode == BotMode.Ghost) return Vector2.zero;
            // An intent range above 0 overrides the style's range.
            float range = Intent.Range > 0f ? Intent.Range : Style.Range;
            Vector2 to = Target.Position - Self.Position;
            float d = to.magnitude;
            Vector2 dir = SimMath.NormalizeOrZero(to);
            Vector2 move = Vector2.zero;
            // A ±20 band around the range, kept within MinRange and MaxRange. With a range of 200,
            // the bot closes in beyond 220, backs off under 180, and otherwise only circles.
            if (d > Mathf.Min(range + 20f, Style.MaxRange)) move = dir;
            else if (d < Mathf.Max(range - 20f, Style.MinRange)) move = -dir;
            // Every 90 ticks there is a 30% chance that the circling direction flips.
            if (Tick % 90 == 0 && Random.Value() < 0.3f) strafeSign = -strafeSign;
            // The sideways part is scaled by Style.Strafe before normalising: 0 gives a straight
            // approach or retreat, and inside the band it gives pure circling.
            move += new Vector2(-dir.y, dir.x) * strafeSign * Style.Strafe;
            return SimMath.NormalizeOrZero(move);
        }

        // ---- queries for tactics ----

        public void Enemies(List<BotTrack> into)
        {
            // Uses the same filter as PickTarget.
            into.Clear();
            foreach (var t in Senses.Tracks)
                if (t.Visible && !World.Friendly(t.Fighter, Self) && !t.Fighter.IsGhost && !t.Fighter.IsDead) into.Add(t);
        }

        public void Allies(List<BotTrack> into)
        {
            into.Clear();
            // Unlike Enemies, this has no visibility check, so allies out of sight are included.
            foreach (var t in Senses.Tracks)
                if (t.Fighter != Self && World.Friendly(t.Fighter, Self) && !t.Fighter.IsGhost && !t.Fighter.IsDead) into.Add(t);
        }

        /// <summary>Where to aim to meet a target with a shot of the given speed, fired after delay ticks.</summary>
        public Vector2 Lead(BotTrack target, float speed, float delay)
        {
            // LeadAccuracy scales the target's velocity. A speed of 0 leaves only the delay.
            // Example: a target 200 away, a speed of 10, a velocity of (2,0) and an accuracy of 1
            // give t = 20 and an aim 40 units ahead.
            if (target == null) return Self.Cursor;
            Vector2 v = target.Velocity * Skill.LeadAccuracy;
            float t = delay;
            if (speed > 0f) t += (target.Position - Self.Position).magnitude / speed;
            return target.Position + v * t;
        }

        /// <summary>Whether a shot of the given width gets to the point without a solid in the way.</summary>
        public bool ClearShot(Vector2 to, float width)
        {
            Vector2 from = Self.Position;
            float length = (to - from).magnitude;
            // Checks every 16 units from just past the shooter up to the point, each check a
            // circle of half the width.
            int n = Mathf.Max(1, Mathf.CeilToInt(length / 16f));
            for (int i = 1; i <= n; i++)
                if (Senses.Blocked(Vector2.Lerp(from, to, i / (float)n), width * 0.5f)) return false;
            return true;
        }

        /// <summary>A teammate in the way of a shot towards the point (reach 0: as far as the point).</summary>
        public Fighter AllyInLine(Vector2 to, float width, float reach)
        {
            Vector2 from = Self.Position;
            Vector2 dir = SimMath.NormalizeOrZero(to - from);
            float length = reach > 0f ? reach : (to - from).magnitude;
            foreach (var f in World.Fighters)
            {
                if (f == Self || !World.Friendly(f, Self) || f.IsGhost || f.IsDead) continue;
                Vector2 rel = f.Position - from;
                // along is the distance ahead along the shot, and the test below uses the sideways
                // distance, widened by the ally's radius.
                float along = Vector2.Dot(rel, dir);
                if (along < 0f || along > length) continue;
                if (Mathf.Abs(Vector2.Dot(rel, new Vector2(-dir.y, dir.x))) <= width * 0.5f + f.HitBox.Radius) return f;
            }
            return null;
        }

        public Fighter AllyNear(Vector2 p, float radius)
        {
            // Returns the first match in the world's fighter order, not the nearest one.
            foreach (var f in World.Fighters)
                if (f != Self && World.Friendly(f, Self) && !f.IsGhost && !f.IsDead
                    && (f.Position - p).sqrMagnitude <= radius * radius) return f;
            return null;
        }

        /// <summary>How far the point is from the nearest edge of the arena or solid.</summary>
        public float WallDistance(Vector2 p)
        {
            var b = World.Config.Bounds;
            // Starts from the distance to the closest arena edge, then takes each blocker's centre
            // distance minus HitBox.Radius. Points outside the arena or inside a blocker end up at
            // 0.
            float d = Mathf.Min(Mathf.Min(p.x - b.xMin, b.xMax - p.x), Mathf.Min(p.y - b.yMin, b.yMax - p.y));
            foreach (var a in World.LevelObjects)
                if (SightLines.Blocks(a)) d = Mathf.Min(d, (a.Position - p).magnitude - a.HitBox.Radius);
            return Mathf.Max(0f, d);
        }

        /// <summary>How much harm the noticed threats bring to a point, by weight.</summary>
        public float DangerAt(Vector2 p)
        {
            float danger = 0f;
            float r = Self.HitBox.Radius;
            foreach (var th in Senses.Threats)
            {
                // Only threats the bot has had time to notice add danger.
                if (!th.Noticed(Tick, Skill.ReactionTicks)) continue;
                float reach = r + (th.Actor != null ? th.Actor.HitBox.Radius : 0f);
                Vector2 closest = th.Position;
                // The danger point is the closest point on the threat's line (never behind its
                // origin), on its forward path, or its current position. Its Weight is added when
                // that point lies within reach + 8.
                if (th.Line)
                {
                    float along = Mathf.Max(0f, Vector2.Dot(p - th.LineOrigin, th.LineDirection));
                    closest = th.LineOrigin + th.LineDirection * along;
                }
                else if (th.Velocity != Vector2.zero)
                {
                    Vector2 v = th.Velocity;
                    float t = Mathf.Max(0f, Vector2.Dot(p - th.Position, v) / v.sqrMagnitude);
                    closest = th.Position + v * t;
                }
                if ((closest - p).magnitude <= reach + 8f) danger += th.Weight;
            }
            return danger;
        }

        /// <summary>The safest open point about distance away, off the threats' lines.</summary>
        public Vector2 EscapePoint(float distance)
        {
            Vector2 best = Self.Position;
            float bestScore = float.MaxValue;
            // Tries 16 directions, 22.5° apart. Danger × 1000 dominates, so the distance from
            // walls only breaks ties, favouring open space. If every candidate is rejected, the
            // bot's own position is returned.
            for (int i = 0; i < 16; i++)
            {
                Vector2 p = Self.Position + SimMath.Direction(i * Mathf.PI / 8f) * distance;
                var b = World.Config.Bounds;
                if (!b.Contains(p) || Senses.Blocked(p, Self.HitBox.Radius)) continue;
                float score = DangerAt(p) * 1000f - WallDistance(p) * 0.01f;
                if (score < bestScore) { bestScore = score; best = p; }
            }
            return best;
        }

        public void ForceTarget(Fighter f, int ticks)
        {
            forced = f;
            // A tick count of 0 or less forces the target with no expiry.
            forcedUntil = ticks > 0 ? Tick + ticks : 0;
        }

        public void ClearForcedTarget() => forced = null;

        /// <summary>
        /// Falls back to the default hint when the bot has no knowledge.
        /// </summary>
        internal BotThreatHint KnowledgeHint(string actorId) => knowledge?.Hint(actorId) ?? BotThreatHint.Default;

        internal IBotTactics KnowledgeTactics(string classId) => knowledge?.Tactics(classId);
    }

    /// <summary>What a bot knows: tracks of every fighter and the threats coming its way.</summary>
    public sealed class BotSenses
    {
        private readonly PlayerBot bot;
        /// <summary>
        /// The dictionary finds tracks by fighter, and the list keeps them in creation order for
        /// iteration. Both must be changed together.
        /// </summary>
        private readonly Dictionary<Fighter, BotTrack> tracks = new Dictionary<Fighter, BotTrack>();
        private readonly List<BotTrack> trackList = new List<BotTrack>();
        private readonly List<BotZone> zones = new List<BotZone>();
        /// <summary>
        /// The tick each threat source first appeared. Entries are pruned at the end of Sense once
        /// their entity is dead or gone.
        /// </summary>
        private readonly Dictionary<Entity, int> firstSeen = new Dictionary<Entity, int>();
        private readonly SightLines sight = new SightLines();
        private Vector2 lastSelf;

        public readonly List<BotThreat> Threats = new List<BotThreat>();
        public Vector2 SelfVelocity { get; private set; }
        public IReadOnlyList<BotTrack> Tracks => trackList;

        internal BotSenses(PlayerBot bot) => this.bot = bot;

        public BotTrack Track(Fighter f)
        {
            if (f == null) return null;
            if (!tracks.TryGetValue(f, out var t))
            {
                // SeenTick starts at the current tick, so See keeps the velocity at zero that tick
                // instead of measuring from a stale position. A new track is not Visible until See
                // runs.
                tracks[f] = t = new BotTrack { Fighter = f, Position = f.Position, SeenTick = bot.Tick };
                trackList.Add(t);
            }
            return t;
        }

        /// <summary>Whether a body of radius r at p would stand in a solid or outside the arena.</summary>
        public bool Blocked(Vector2 p, float r)
        {
            var world = bot.World;
            var b = world.Config.Bounds;
            // Points beyond the arena bounds count as blocked. Otherwise a circle of radius r is
            // tested against every blocking object.
            if (p.x < b.xMin || p.x > b.xMax || p.y < b.yMin || p.y > b.yMax) return true;
            var probe = new HitShape { Kind = ShapeKind.Circle, Center = p, HalfWidth = r, HalfLength = r };
            foreach (var a in world.LevelObjects)
                if (SightLines.Blocks(a) && Collision.Overlaps(ref probe, ref a.HitBox)) return true;
            return false;
        }

        /// <summary>The most pressing noticed threat landing within window ticks, or null.</summary>
        public BotThreat Urgent(int tick, int reaction, float window, bool zones)
        {
            BotThreat best = null;
            foreach (var th in Threats)
            {
                // Keeps only threats that are noticed, land within the window, are predicted to
                // hit (Miss ≤ 0) and are not from an ally.
                if (!th.Noticed(tick, reaction) || th.Eta > window || th.Miss > 0f || th.FromAlly) continue;
                if (!zones && th.Zone && !th.Telegraph) continue;
                // Ranks by Eta/Weight, lowest first: an eta of 10 with weight 2 scores 5 and beats
                // an eta of 6 with weight 1, which scores 6.
                if (best == null || th.Eta / th.Weight < best.Eta / best.Weight) best = th;
            }
            return best;
        }

        internal void Sense()
        {
            var self = bot.Self;
            var world = bot.World;
            // Displacement since the previous Sense, in units per tick.
            SelfVelocity = self.Position - lastSelf;
            lastSelf = self.Position;
            sight.Refresh(world);

            // Drops tracks whose fighter can no longer be found under its id, from both the list
            // and the dictionary.
            trackList.RemoveAll(t => world.Find(t.Fighter.Id) != t.Fighter);
            foreach (var dead in new List<Fighter>(tracks.Keys)) if (world.Find(dead.Id) != dead) tracks.Remove(dead);
            foreach (var f in world.Fighters) See(f);
            foreach (var f in world.Npcs) See(f);

            Threats.Clear();
            float selfRadius = self.HitBox.Radius;
            foreach (var e in world.AllEntities())
            {
                // Skips dead actors, the bot's own actors, and actors its fighter cannot see.
                if (!(e is Actor a) || a.IsDead || a.Owner == self || !a.SeenBy(self)) continue;
                var hint = a.Def.Id != null ? bot.KnowledgeHint(a.Def.Id) : BotThreatHint.Default;
                if (hint.Ignore) continue;
                bool ally = world.Friendly(a, self);
                // Allied actors matter only while friendly fire is on.
                if (ally && !bot.MindsFriendlyFire) continue;
                // Moving projectiles use direction × speed; any other actor uses its displacement
                // since its last position.
                Vector2 v = a.Def.Movement == MovementMode.Projectile && a.Moving ? a.Direction * a.Speed : a.Position - a.LastPosition;
                var th = new BotThreat
                {
                    Kind = a.Def.Id, Actor = a, Owner = a.Owner, Position = a.Position, Velocity = v,
                    Damage = a.Damage, Weight = hint.Weight, FaceAway = hint.FaceAway, Lasting = hint.Lasting,
                    FromAlly = ally, FirstSeen = FirstSeen(a),
                };
                float reach = selfRadius + a.HitBox.Radius + hint.Blast;
                // Slow or zone-hinted actors are treated as standing hazards. Harmless ones are
                // dropped. Miss is the distance minus reach, Eta is the remaining fuse time when
                // FuseMs is set and the actor is timed (otherwise 0), and hazards more than 60
                // beyond reach are ignored.
                if (hint.Zone || v.magnitude < Mathf.Max(0.5f, hint.MinSpeed))
                {
                    if (a.Damage <= 0f && hint.Blast <= 0f) continue;
                    th.Zone = true;
                    th.Miss = (a.Position - self.Position).magnitude - reach;
                    th.Eta = hint.FuseMs && a.TotalTime > 0f ? Mathf.Max(0f, a.Time) : 0f;
                    if (th.Miss > 60f) continue;
                }
                else
                {
                    Vector2 rel = self.Position - a.Position;
                    // The time of closest approach is rel·v/|v|², and a negative value means the
                    // actor is moving away. With the actor at the origin moving at (4,0), self at
                    // (100,10) and a reach of 20, t = 25 and Miss = 10 - 20 = -10: a hit in 25
                    // ticks.
                    float t = Vector2.Dot(rel, v) / v.sqrMagnitude;
                    if (t < 0f) continue;
                    th.Eta = t;
                    th.Miss = (rel - v * t).magnitude - reach;
                    if (th.Miss > 60f || t > 120f) continue;
                }
                Threats.Add(th);
            }
            // Telegraphed strikes of foes whose tactics can read them.
            foreach (var t in trackList)
            {
                var f = t.Fighter;
                // Only visible foes that are not ghosts can telegraph.
                if (!t.Visible || f == self || world.Friendly(f, self) || f.IsGhost) continue;
                var tactics = bot.KnowledgeTactics(f.Def.Id);
                // The zone list is shared, so it is cleared before each foe's tactics fill it.
                zones.Clear();
                if (tactics == null || !tactics.Telegraph(bot, f, zones)) continue;
                foreach (var z in zones)
                {
                    // Only zones that cover the bot's body are kept. Miss -1 marks them as hits,
                    // so Urgent accepts them.
                    if (!z.Contains(self.Position, selfRadius)) continue;
                    Threats.Add(new BotThreat
                    {
                        Kind = "telegraph", Owner = f, Position = z.Origin, Eta = z.Eta, Miss = -1f, Weight = z.Weight,
                        Zone = !z.Line, Line = z.Line, LineOrigin = z.Origin, LineDirection = z.Direction,
                        Telegraph = true, FaceAway = z.FaceAway, FirstSeen = FirstSeen(f),
                    });
                }
            }
            foreach (var gone in new List<Entity>(firstSeen.Keys)) if (gone.IsDead || world.Find(gone.Id) != gone) firstSeen.Remove(gone);
        }

        private void See(Fighter f)
        {
            var t = Track(f);
            var self = bot.Self;
            // The bot always sees itself. Others must be seen by its fighter, not be ghosts, and
            // have a clear sight line.
            t.Visible = f == self || (f.SeenBy(self) && !f.IsGhost && sight.Clear(self.Position, f.Position));
            if (!t.Visible) return;
            int dt = System.Math.Max(1, bot.Tick - t.SeenTick);
            // Velocity is averaged over the ticks since the fighter was last seen: a fighter
            // reappearing 50 units away after 10 ticks gets 5 units per tick.
            t.Velocity = bot.Tick == t.SeenTick ? t.Velocity : (f.Position - t.Position) / dt;
            t.Position = f.Position;
            t.SeenTick = bot.Tick;
        }

        private int FirstSeen(Entity e)
        {
            if (!firstSeen.TryGetValue(e, out int tick)) firstSeen[e] = tick = bot.Tick;
            return tick;
        }
    }
}
