using System.Collections.Generic;
using UnityEngine;

namespace CyleMex.Model
{
    public sealed partial class World
    {
        private readonly List<Entity> registered = new List<Entity>();
        private readonly HashSet<Entity> registeredSet = new HashSet<Entity>();
        private readonly Dictionary<(int x, int y), List<int>> cells = new Dictionary<(int, int), List<int>>();
        private readonly HashSet<long> pairSeen = new HashSet<long>();
        private readonly List<long> pairs = new List<long>();
        private readonly HashSet<Fighter> pushed = new HashSet<Fighter>();
        private bool resolving;

        /// <summary>The pairs the last resolution looked at, and what came of each.</summary>
        public readonly List<CollisionCheck> CollisionChecks = new List<CollisionCheck>();

        /// <summary>The bodies registered for contact this tick.</summary>
        public IEnumerable<Entity> Collidables => registered;

        /// <summary>Puts a body in play for this tick's contacts (once, however often asked).</summary>
        public void Register(Entity e)
        {
            if (e == null || e.IsDead) return;
            if (registeredSet.Add(e)) registered.Add(e);
        }

        public void GetBroadphaseCells(List<BroadphaseCell> into)
        {
            into.Clear();
            foreach (var kv in cells) into.Add(new BroadphaseCell(kv.Key.x, kv.Key.y, kv.Value.Count));
        }

        /// <summary>
        /// Every registered pair that shares a broadphase cell is checked: the contact policy and
        /// the collision profiles decide whether it can touch, the shapes whether it does. Touching
        /// pairs are reported to both sides (overlap, then a hit if both allow it, else a touch),
        /// hits deal their damage and force, and solids push fighters out.
        /// </summary>
        public void ResolveCollisions()
        {
            CollisionChecks.Clear();
            foreach (var list in cells.Values) list.Clear();
            cells.Clear();
            pairSeen.Clear();
            pairs.Clear();
            pushed.Clear();
            float size = Config.CellSize > 0f ? Config.CellSize : 128f;
            Vector2 lo = default, hi = default;
            for (int i = 0; i < registered.Count; i++)
            {
                registered[i].HitBox.GetBounds(ref lo, ref hi);
                // A fighter's rewound shape may lie anywhere within the lag compensation's reach.
                if (HitBoxSource != null && registered[i] is Fighter)
                {
                    var reach = new Vector2(HitBoxSource.Reach, HitBoxSource.Reach);
                    lo -= reach;
                    hi += reach;
                }
                int x0 = Mathf.FloorToInt(lo.x / size), x1 = Mathf.FloorToInt(hi.x / size);
                int y0 = Mathf.FloorToInt(lo.y / size), y1 = Mathf.FloorToInt(hi.y / size);
                if (x1 - x0 > 64) x1 = x0 + 64;
                if (y1 - y0 > 64) y1 = y0 + 64;
                for (int x = x0; x <= x1; x++)
                    for (int y = y0; y <= y1; y++)
                    {
                        if (!cells.TryGetValue((x, y), out var list)) cells[(x, y)] = list = new List<int>();
                        foreach (int j in list)
                        {
                            long key = (long)j << 32 | (uint)i;
                            if (pairSeen.Add(key)) pairs.Add(key);
                        }
                        list.Add(i);
                    }
            }
            pairs.Sort();
            resolving = true;
            try
            {
                foreach (long key in pairs)
                    Resolve(registered[(int)(key >> 32)], registered[(int)(key & 0xFFFFFFFF)]);
            }
            finally { resolving = false; }
            foreach (var f in pushed)
            {
                ClampToBounds(f);
                f.UpdateHitBox();
            }
        }

        private void Check(Entity a, Entity b, CheckOutcome outcome) =>
            CollisionChecks.Add(new CollisionCheck { A = a, B = b, Outcome = outcome });

        private void Resolve(Entity a, Entity b)
        {
            if (a.IsDead || b.IsDead) { Check(a, b, CheckOutcome.Ignored); return; }
            var mode = ContactPolicy?.Classify(a, b) ?? PairMode.Full;
            bool sameTeam = a.Team == b.Team;
            // A remote's contact on the own side arrives by the event lane, not from here.
            if (mode == PairMode.None || mode == PairMode.RemoteOnOwn
                || !CollisionProfile.CanCollide(a.Collision, b.Collision, sameTeam))
            {
                Check(a, b, CheckOutcome.Ignored);
                return;
            }
            // An actor meets its own owner only when it may hit it, and then only it hears of it.
            Actor selfHit = a is Actor sa && sa.Owner == b ? sa : b is Actor sb && sb.Owner == a ? sb : null;
            if (selfHit != null && !selfHit.Def.SingleSidedSelfHit) { Check(a, b, CheckOutcome.Ignored); return; }

            var boxA = a.HitBox;
            var boxB = b.HitBox;
            if (HitBoxSource != null)
            {
                if (a is Fighter && b is Actor && HitBoxSource.TryGetHitBox(a, b, out var past)) boxA = past;
                else if (b is Fighter && a is Actor && HitBoxSource.TryGetHitBox(b, a, out past)) boxB = past;
            }
            if (!Collision.Intersect(in boxA, in boxB, out var normal, out float depth))
            {
                Check(a, b, CheckOutcome.Apart);
                return;
            }
            Check(a, b, CheckOutcome.Touching);
            // A transaction runs between an own entity and a proxy, only when the policy opens it.
            Entity own = a.Role == EntityRole.Simulated ? a : b, proxy = own == a ? b : a;
            if (mode == PairMode.Transaction && !ContactPolicy.BeginTransaction(own, proxy)) return;
            if (mode != PairMode.PushOnly) Meet(a, b, ContactOf(a, b, normal, depth), ContactOf(b, a, -normal, depth), selfHit);
            if (mode != PairMode.WeakFull) Push(a, b, normal, depth);
            if (mode == PairMode.Transaction) ContactPolicy.EndTransaction(own, proxy);
        }

        private Contact ContactOf(Entity self, Entity other, Vector2 normal, float depth)
        {
            bool own = SameOwner(self, other);
            bool friendly = Friendly(self, other);
            return new Contact { Normal = normal, Depth = depth, IsOwn = own, IsFriend = friendly && !own, IsFoe = !friendly };
        }

        private static bool SameOwner(Entity a, Entity b)
        {
            var oa = a as Fighter ?? a.Owner;
            var ob = b as Fighter ?? b.Owner;
            return oa != null && oa == ob;
        }

        // ---- the hooks, and what a hit does ----

        private void Meet(Entity a, Entity b, Contact ca, Contact cb, Actor selfHit)
        {
            bool bothSides = selfHit == null;
            if (bothSides || a == selfHit) Overlap(a, b, ca);
            if (bothSides || b == selfHit) Overlap(b, a, cb);
            if (a.IsDead || b.IsDead) return;

            // Only an actor strikes; two fighters only touch.
            bool strikes = a is Actor || b is Actor;
            bool allowed = strikes && !a.IsImmuneTo(b) && !b.IsImmuneTo(a)
                && (selfHit != null || ca.IsFoe || (FriendlyFirePercent > 0 && FriendlyFire(a, b)))
                && Reaches(a, b) && Reaches(b, a)
                && ((!bothSides && b != selfHit) || AllowHit(a, b, ca))
                && ((!bothSides && a != selfHit) || AllowHit(b, a, cb));
            if (!allowed)
            {
                if (a.IsImmuneTo(b) || b.IsImmuneTo(a)) return;
                if (bothSides || a == selfHit) Touch(a, b, ca);
                if (bothSides || b == selfHit) Touch(b, a, cb);
                return;
            }
            if (a is Actor strikerA) Strike(strikerA, b, cb);
            if (b is Actor strikerB) Strike(strikerB, a, ca);
            if (bothSides || a == selfHit) Hit(a, b, ca);
            if (bothSides || b == selfHit) Hit(b, a, cb);
        }

        /// <summary>A teammate's actor on a fighter (not its own): friendly fire.</summary>
        private static bool FriendlyFire(Entity a, Entity b) =>
            (a is Actor aa && aa.Owner != null && b is Fighter && aa.Owner != b && !SameOwner(a, b))
            || (b is Actor ab && ab.Owner != null && a is Fighter && ab.Owner != a && !SameOwner(a, b));

        /// <summary>An invulnerable target is reached only by an actor that touches the invulnerable.</summary>
        private static bool Reaches(Entity striker, Entity target) =>
            !target.IsInvulnerable || (striker is Actor s && s.Def.TouchesInvulnerable);

        private static bool AllowHit(Entity self, Entity other, Contact c)
        {
            if (self is Fighter f) return f.Def.Behaviour?.AllowHit(f, other, c) ?? true;
            var a = (Actor)self;
            return a.Def.Behaviour?.AllowHit(a, other, c) ?? true;
        }

        private static void Overlap(Entity self, Entity other, Contact c)
        {
            if (self is Fighter f) f.Def.Behaviour?.OnOverlap(f, other, c);
            else if (self is Actor a) a.Def.Behaviour?.OnOverlap(a, other, c);
        }

        private static void Touch(Entity self, Entity other, Contact c)
        {
            if (self is Fighter f) f.Def.Behaviour?.OnTouch(f, other, c);
            else if (self is Actor a) a.Def.Behaviour?.OnTouch(a, other, c);
        }

        private static void Hit(Entity self, Entity other, Contact c)
        {
            if (self is Fighter f) f.Def.Behaviour?.OnHit(f, other, c);
            else if (self is Actor a) a.Def.Behaviour?.OnHit(a, other, c);
        }

        /// <summary>
        /// An actor's hit on a target: the target is immune to it for its immunity time (or while
        /// it lives), takes its damage (scaled by the owner's multiplier and bonus, and by the
        /// friendly-fire percent on a teammate), its force, and the hit pause; a foe hit fills
        /// the owner's energy.
        /// </summary>
        private void Strike(Actor s, Entity target, Contact targetContact)
        {
            target.AddImmunity(s, s.ImmunityTime > 0 ? s.ImmunityTime : -1);
            var owner = s.Owner;
            bool friendly = !targetContact.IsFoe;
            Vector2 dir = s.Def.Movement == MovementMode.Projectile && s.Direction != Vector2.zero
                ? s.Direction : SimMath.NormalizeOrZero(target.Position - s.Position);
            if (dir == Vector2.zero) dir = targetContact.Normal;

            if (target is Fighter tf && s.Damage > 0f && !Harmless && !tf.Def.NonCombatant)
            {
                float amount = s.Damage;
                if (owner != null) amount *= owner.DamageMultiplier * owner.DamageBonus;
                if (friendly && owner != null) amount *= FriendlyFirePercent / 100f;
                if (amount > 0f)
                {
                    float before = tf.Health;
                    tf.TakeDamage(amount, s.Team, dir, s.Id);
                    float dealt = before - tf.Health;
                    if (dealt > 0f)
                    {
                        Stats?.Damage(tf, owner?.PlayerId ?? 0, dealt);
                        Events.Push(new SimEvent
                        {
                            Type = SimEventType.Hit, Position = tf.Position, Direction = dir, A = dealt,
                            Team = s.Team, EntityId = s.Id, TargetId = tf.Id,
                        });
                        if (!friendly && owner != null)
                            owner.Energy = Mathf.Min(owner.MaxEnergy, owner.Energy + s.Energy);
                        if (ModeTuning.HitPauseOn)
                        {
                            bool melee = s.Def.Movement != MovementMode.Projectile;
                            tf.HitPauseTicks = System.Math.Max(tf.HitPauseTicks, melee ? ModeTuning.MeleePause : ModeTuning.RangedPause);
                            if (melee && owner != null)
                                owner.HitPauseTicks = System.Math.Max(owner.HitPauseTicks, ModeTuning.AttackerPause);
                        }
                    }
                }
            }
            if (s.Force > 0f && !(target is Actor ta && ta.Def.Static))
                target.AddForce(dir, s.Force, s.ForceDecay);
        }

        // ---- solids ----

        /// <summary>
        /// A solid actor pushes a fighter all the way out; two fighters each go half the way.
        /// Ghosts and the invulnerable are never pushed, and an invulnerable solid pushes nobody.
        /// </summary>
        private void Push(Entity a, Entity b, Vector2 normal, float depth)
        {
            var fa = a as Fighter;
            var fb = b as Fighter;
            if (fa != null && fb != null)
            {
                if (fa.IsInvulnerable || fb.IsInvulnerable) return;
                Move(fa, normal * depth * 0.5f);
                Move(fb, -normal * depth * 0.5f);
            }
            else if (fb != null && a is Actor sa && sa.Def.Solid && !sa.IsInvulnerable && !fb.IsInvulnerable)
                Move(fb, -normal * depth);
            else if (fa != null && b is Actor sb && sb.Def.Solid && !sb.IsInvulnerable && !fa.IsInvulnerable)
                Move(fa, normal * depth);
        }

        private void Move(Fighter f, Vector2 by)
        {
            f.Position += by;
            f.HitBox.Center = f.Position;
            f.ExtCause |= ExtCause.Solid;
            pushed.Add(f);
        }
    }
}
