using System.Collections.Generic;
using UnityEngine;

namespace CyleMex.Model
{
    /// <summary>
    /// Everything in play: fighters, NPCs, their actors and the level's objects, and the tick
    /// that moves them (World drives entities, Match drives World).
    /// </summary>
    public sealed partial class World
    {
        /// <summary>Where a prediction world mints its own ids, clear of the host's.</summary>
        public const int PredictionIdBase = 1 << 30;
        /// <summary>How far past the bounds an actor may fly before it is gone.</summary>
        public const float OutOfWorldMargin = 2000f;

        public readonly IContent Content;
        public readonly WorldConfig Config;
        public readonly WorldMode Mode;
        public readonly int Seed;
        public readonly SimRandom Random;
        public readonly SimEventQueue Events = new SimEventQueue();
        public readonly WorldNavigation Navigation;

        public int Tick { get; private set; }

        // ---- what the match shares with the world ----
        public Match Match;
        public MatchStats Stats;
        /// <summary>Nothing takes damage (the lobby).</summary>
        public bool Harmless;
        public MatchState MatchState;
        public Team Attackers = Team.Red;
        public DeathRing Ring;
        public MatchType MatchType;
        public ModeDef CustomMode;
        public ModeTuning ModeTuning;
        public bool MountsAllowed;
        /// <summary>How hard a teammate's hit lands, in percent (0: not at all).</summary>
        public int FriendlyFirePercent;
        /// <summary>The respawn wave's period (0: no waves).</summary>
        public int RespawnWaveTicks;
        public bool GhostsWaitAtBase;
        /// <summary>Points a mode scored this tick, for the match to count.</summary>
        public readonly List<(Team team, int points)> PendingScores = new List<(Team, int)>();

        // ---- prediction and replicas ----
        public IContactPolicy ContactPolicy;
        public IHitBoxSource HitBoxSource;
        /// <summary>A fighter at no health dies (a prediction leaves deaths to its host).</summary>
        public bool PredictDeaths = true;
        public readonly List<int> PlayerOrder = new List<int>();
        /// <summary>Scripts' writes to other entities are noted on them (ExtCause).</summary>
        public bool ReportsExternalCauses;

        public readonly List<Fighter> Fighters = new List<Fighter>();
        public readonly List<Fighter> Npcs = new List<Fighter>();
        public readonly List<Actor> LevelObjects = new List<Actor>();
        public readonly List<Actor> ReplicaActors = new List<Actor>();

        private readonly List<Entity> entities = new List<Entity>();
        private readonly Dictionary<int, Entity> byId = new Dictionary<int, Entity>();
        private readonly Dictionary<Fighter, BotBrain> brains = new Dictionary<Fighter, BotBrain>();
        private readonly Dictionary<(EntityDef, int), Entity> tombstones = new Dictionary<(EntityDef, int), Entity>();
        private int nextId;

        public World(IContent content, WorldConfig config, int seed, WorldMode mode)
        {
            Content = content;
            Config = config ?? new WorldConfig();
            Seed = seed;
            Mode = mode;
            Random = new SimRandom(seed);
            Navigation = new WorldNavigation(this);
            ReportsExternalCauses = mode == WorldMode.Authoritative;
            nextId = mode == WorldMode.Prediction ? PredictionIdBase : 0;
        }

        public int TicksToNextWave => RespawnWaveTicks > 0 ? RespawnWaveTicks - Tick % RespawnWaveTicks : 0;

        /// <summary>The rules' mode: type, custom mode, mounts, friendly fire and respawn waves.</summary>
        public void ApplyMode(MatchRules rules)
        {
            MatchType = rules.Type;
            CustomMode = rules.Type == MatchType.Custom ? rules.Custom : null;
            ModeTuning = rules.Mode;
            MountsAllowed = MatchModes.AllowsMount(rules.Type, rules.Mode, rules.Custom);
            FriendlyFirePercent = rules.Mode.FriendlyFireOn ? rules.Mode.FriendlyFireDamage : 0;
            RespawnWaveTicks = MatchModes.RespawnsInWaves(rules.Type, rules.Custom) ? System.Math.Max(1, rules.RespawnTicks) : 0;
            GhostsWaitAtBase = CustomMode != null && CustomMode.WaitAtBase;
        }

        /// <summary>A mode's points; the match counts them while fighting.</summary>
        public void AddScore(Team team, int points) => PendingScores.Add((team, points));

        public void SetTick(int tick)
        {
            Tick = tick;
            Events.Tick = tick;
        }

        // ---- the registry ----

        public IEnumerable<Entity> AllEntities() => entities;

        public Entity Find(int id) => byId.TryGetValue(id, out var e) ? e : null;

        public bool Friendly(Entity a, Entity b) => a != null && b != null && a.Team == b.Team;

        public bool Overlaps(Entity a, Entity b) =>
            a != null && b != null && Collision.Overlaps(ref a.HitBox, ref b.HitBox);

        /// <summary>The live bodies that reach within radius of p, in the order they came.</summary>
        public void EntitiesInRadius(Vector2 p, float radius, List<Entity> into)
        {
            into.Clear();
            foreach (var e in entities)
            {
                if (e.IsDead || (e is Fighter f && f.IsGhost)) continue;
                float reach = radius + e.HitBox.Radius;
                if ((e.Position - p).sqrMagnitude <= reach * reach) into.Add(e);
            }
        }

        private int NextId()
        {
            do nextId++; while (byId.ContainsKey(nextId));
            return nextId;
        }

        private void Add(Entity e)
        {
            if (byId.TryGetValue(e.Id, out var old)) Remove(old);
            byId[e.Id] = e;
            entities.Add(e);
        }

        private void Remove(Entity e)
        {
            if (byId.TryGetValue(e.Id, out var held) && held == e) byId.Remove(e.Id);
            entities.Remove(e);
            if (!resolving && registeredSet.Remove(e)) registered.Remove(e);
            if (e is Fighter f)
            {
                Fighters.Remove(f);
                Npcs.Remove(f);
                brains.Remove(f);
                down.Remove(f);
            }
            else if (e is Actor a)
            {
                LevelObjects.Remove(a);
                ReplicaActors.Remove(a);
                if (a.Owner != null)
                {
                    a.Owner.OwnedActors.Remove(a);
                    a.Owner.PendingActors.Remove(a);
                }
            }
        }

        private Fighter NewFighter(FighterDef def, int id, Team team, int playerId, string name, Vector2 position, EntityRole role)
        {
            var f = new Fighter
            {
                Id = id, World = this, Def = def, Definition = def, Role = role, Team = team, FirstTeam = team,
                PlayerId = playerId, Name = name, Position = position, LastPosition = position,
                BaseSize = def.BaseSize, Shape = def.Shape, SizeMultiplier = def.SizeMultiplier,
                Collision = def.Collision ?? CollisionProfile.None,
                MaxHealth = def.MaxHealth, Health = def.MaxHealth, MaxEnergy = def.MaxEnergy,
                MaxCharge = def.MaxCharge, RunSpeed = def.RunSpeed, TickSpeed = def.RunSpeed,
                DamageMultiplier = def.DamageMultiplier, RawInput = InputFrame.Idle(position, 0f),
            };
            f.Input = f.RawInput;
            f.Cursor = position;
            f.RecomputeSize();
            f.UpdateHitBox();
            return f;
        }

        public Fighter AddFighter(FighterDef def, Team team, int playerId, string name, Vector2 position)
        {
            var f = NewFighter(def, NextId(), team, playerId, name, position, EntityRole.Simulated);
            f.Index = Fighters.Count;
            Fighters.Add(f);
            Add(f);
            def.Behaviour?.OnInit(f);
            return f;
        }

        public void RemoveFighter(Fighter f)
        {
            if (f == null) return;
            DropActorsOf(f);
            Remove(f);
        }

        /// <summary>A fighter no player plays, driven by its brain.</summary>
        public Fighter AddNpc(FighterDef def, Team team, Vector2 position, BotBrain brain)
        {
            var f = NewFighter(def, NextId(), team, 0, def.DisplayName ?? def.Id, position, EntityRole.Simulated);
            f.IsNpc = true;
            Npcs.Add(f);
            Add(f);
            if (brain != null) brains[f] = brain;
            def.Behaviour?.OnInit(f);
            return f;
        }

        public void RemoveNpc(Fighter f)
        {
            if (f == null) return;
            DropActorsOf(f);
            Remove(f);
        }

        public BotBrain BrainOf(Fighter f) => f != null && brains.TryGetValue(f, out var b) ? b : null;

        public void ClearNpcs()
        {
            foreach (var npc in Npcs.ToArray()) RemoveNpc(npc);
        }

        /// <summary>Every fighter's actors and every level object the arena did not place.</summary>
        public void ClearActors()
        {
            foreach (var f in Fighters) DropActorsOf(f);
            foreach (var f in Npcs) DropActorsOf(f);
            foreach (var a in LevelObjects.ToArray()) if (!a.FromArena) Remove(a);
        }

        private void DropActorsOf(Fighter f)
        {
            foreach (var a in f.OwnedActors.ToArray()) Remove(a);
            foreach (var a in f.PendingActors.ToArray()) Remove(a);
            f.OwnedActors.Clear();
            f.PendingActors.Clear();
        }

        private Actor NewActor(ActorDef def, int id, Fighter owner, EntityRole role)
        {
            var a = new Actor
            {
                Id = id, World = this, Def = def, Definition = def, Role = role, Owner = owner,
                Team = owner?.Team ?? Team.None, Name = def.Id,
                BaseSize = def.BaseSize, Shape = def.Shape, SizeMultiplier = def.SizeMultiplier,
                Collision = def.Collision ?? CollisionProfile.None,
                Damage = def.Damage, Energy = def.Energy, Force = def.Force, ForceDecay = def.ForceDecay,
                Time = def.Time, TotalTime = def.Time, Speed = def.Speed, ImmunityTime = def.ImmunityTime,
                Guardable = def.Guardable, Reflectable = def.Reflectable, IsLevelObject = owner == null,
            };
            a.FirstTeam = a.Team;
            if (owner != null && def.OwnerSize != OwnerSizeMode.None)
            {
                a.OwnerSized = true;
                a.OwnerSizeFactor = owner.FinalSizeMultiplier;
            }
            return a;
        }

        /// <summary>
        /// Puts an actor in the world: an owner's stands from the next tick (its PendingActors
        /// until then), an ownerless one is a level object. Its spawn hook gets the arguments.
        /// </summary>
        public Actor Spawn(ActorDef def, Fighter owner, Vector2 position, float rotation, object args)
        {
            if (def == null) return null;
            var a = NewActor(def, NextId(), owner, EntityRole.Simulated);
            a.Position = position;
            a.LastPosition = position;
            a.SetRotation(rotation);
            a.LastRotation = a.Rotation;
            a.RecomputeSize();
            a.UpdateHitBox();
            if (owner != null) owner.PendingActors.Add(a);
            else LevelObjects.Add(a);
            Add(a);
            def.Behaviour?.OnSpawn(a, args);
            return a;
        }

        // ---- replicas, predictions and replays ----

        /// <summary>A prediction's own fighter, under the id its host gave it.</summary>
        public Fighter AdoptFighter(FighterDef def, int id, int playerId, string name)
        {
            var f = NewFighter(def, id, Team.Black, playerId, name, Vector2.zero, EntityRole.Simulated);
            f.Index = Fighters.Count;
            Fighters.Add(f);
            Add(f);
            return f;
        }

        /// <summary>An actor under the id its host gave it; the caller files it with its owner.</summary>
        public Actor AdoptActor(ActorDef def, int id, Fighter owner)
        {
            var a = NewActor(def, id, owner, EntityRole.Simulated);
            Add(a);
            return a;
        }

        /// <summary>A copy of another's fighter, moved only by its host's reports.</summary>
        public Fighter AddReplicaFighter(FighterDef def, int id, int playerId, string name)
        {
            var f = NewFighter(def, id, Team.Black, playerId, name, Vector2.zero, EntityRole.Proxy);
            f.Index = Fighters.Count;
            Fighters.Add(f);
            Add(f);
            return f;
        }

        public Actor AddReplicaActor(ActorDef def, int id, bool isLevelObject = false)
        {
            var a = NewActor(def, id, null, EntityRole.Proxy);
            a.IsLevelObject = isLevelObject;
            ReplicaActors.Add(a);
            Add(a);
            return a;
        }

        public void RemoveReplica(int id)
        {
            var e = Find(id);
            if (e == null) return;
            if (e is Fighter f) DropActorsOf(f);
            Remove(e);
        }

        /// <summary>Takes an actor out without its death hook.</summary>
        public void DropActor(Actor a)
        {
            if (a != null) Remove(a);
        }

        /// <summary>Gives an actor the id its host minted for it.</summary>
        public void Rekey(Actor a, int id)
        {
            if (a == null || a.Id == id) return;
            if (byId.TryGetValue(a.Id, out var held) && held == a) byId.Remove(a.Id);
            if (byId.TryGetValue(id, out var other) && other != a) Remove(other);
            a.Id = id;
            byId[id] = a;
        }

        /// <summary>A dead stand-in for an entity that is gone, so references to it still resolve.</summary>
        public Entity Tombstone(EntityDef def, int id)
        {
            if (def == null) return null;
            if (tombstones.TryGetValue((def, id), out var t)) return t;
            t = def is FighterDef fd ? NewFighter(fd, id, Team.None, 0, fd.Id, Vector2.zero, EntityRole.Proxy)
                : NewActor((ActorDef)def, id, null, EntityRole.Proxy);
            t.IsDead = true;
            tombstones[(def, id)] = t;
            return t;
        }

        // ---- the tick ----

        /// <summary>
        /// A new tick: last tick's one-tick state cleared, actors asked for last tick stand, the
        /// level's objects take their step.
        /// </summary>
        public void BeginTick()
        {
            SetTick(Tick + 1);
            registered.Clear();
            registeredSet.Clear();
            foreach (var e in entities) e.BeginTick();
            foreach (var f in Fighters) Promote(f);
            foreach (var f in Npcs) Promote(f);
            foreach (var a in LevelObjects.ToArray())
            {
                if (!a.IsDead && a.Role != EntityRole.Proxy) StepActor(a, true);
                if (a.IsDead) { KillActor(a); continue; }
                Register(a);
            }
            foreach (var a in ReplicaActors)
                if (!a.IsDead && !a.TentativeDead && !a.StaleProxy) Register(a);
        }

        private static void Promote(Fighter f)
        {
            if (f.PendingActors.Count == 0) return;
            f.OwnedActors.AddRange(f.PendingActors);
            f.PendingActors.Clear();
        }

        /// <summary>
        /// One tick of a fighter at its time scale (0 or more sub-steps; a hit pause holds it).
        /// Reports Died when it died this tick.
        /// </summary>
        public FighterTickResult UpdateFighter(Fighter f)
        {
            if (f.IsGhost) { StepGhost(f); return FighterTickResult.None; }
            if (CheckDeath(f)) return FighterTickResult.Died;
            if (down.Contains(f)) return FighterTickResult.None;
            float scale = f.TimeScale;
            if (f.HitPauseTicks > 0)
            {
                f.HitPauseTicks--;
                f.HitPausedThisTick = true;
                scale = 0f;
            }
            f.UpdateBudget = AddToBudget(f.UpdateBudget, scale);
            while (f.UpdateBudget >= 1f)
            {
                f.UpdateBudget -= 1f;
                f.Step();
                if (CheckDeath(f)) return FighterTickResult.Died;
                if (f.IsGhost) break;
            }
            return FighterTickResult.None;
        }

        /// <summary>Exactly one step of a fighter, whatever its time scale.</summary>
        public FighterTickResult UpdateFighterOnce(Fighter f)
        {
            if (f.IsGhost) { StepGhost(f); return FighterTickResult.None; }
            if (CheckDeath(f)) return FighterTickResult.Died;
            if (down.Contains(f)) return FighterTickResult.None;
            f.Step();
            return CheckDeath(f) ? FighterTickResult.Died : FighterTickResult.None;
        }

        /// <summary>What a tick adds to a time budget, never more than 600 ticks owed.</summary>
        public static float AddToBudget(float budget, float timeScale)
        {
            budget += SimLimits.ClampTimeScale(timeScale);
            return budget > 600f ? 600f : budget;
        }

        // Fighters dead and not yet made ghosts (or removed).
        private readonly HashSet<Fighter> down = new HashSet<Fighter>();

        private bool CheckDeath(Fighter f)
        {
            if (down.Contains(f))
            {
                if (f.IsGhost || (!f.IsDead && f.Health > 0f)) down.Remove(f);
                return false;
            }
            if (!PredictDeaths || f.Def.NonCombatant || !(f.Health <= 0f || f.IsDead)) return false;
            down.Add(f);
            f.Die(true);
            return true;
        }

        private void StepGhost(Fighter f)
        {
            down.Remove(f);
            f.PreTick();
            if (f.CanMove)
                f.Position += SimMath.NormalizeOrZero(new Vector2(f.Input.MoveX, f.Input.MoveY)) * f.RunSpeed;
            if (f.CanRotate) f.Rotation = f.Input.Facing;
            f.UpdateHitBox();
            f.StepGhost();
        }

        public void ClampToBounds(Fighter f)
        {
            if (f == null) return;
            var b = Config.Bounds;
            var p = f.Position;
            f.Position = new Vector2(Mathf.Clamp(p.x, b.xMin, b.xMax), Mathf.Clamp(p.y, b.yMin, b.yMax));
            if (f.Position != p) f.UpdateHitBox();
        }

        /// <summary>
        /// A fighter's actors take their step (only their hooks and registration when not a full
        /// step); the dead go, with their death hook.
        /// </summary>
        public void UpdateOwnedActors(Fighter f, bool fullStep = true)
        {
            foreach (var a in f.OwnedActors.ToArray())
            {
                if (!a.IsDead && fullStep) StepActor(a, false);
                if (a.IsDead) { KillActor(a); continue; }
                Register(a);
            }
            foreach (var a in f.PendingActors.ToArray())
            {
                if (a.IsDead) { KillActor(a); continue; }
                Register(a);
            }
        }

        private void StepActor(Actor a, bool levelObject)
        {
            a.UpdateBudget = AddToBudget(a.UpdateBudget, a.TimeScale);
            while (a.UpdateBudget >= 1f && !a.IsDead)
            {
                a.UpdateBudget -= 1f;
                a.Step();
                if (!a.IsDead) CheckBounds(a);
            }
        }

        private void CheckBounds(Actor a)
        {
            var b = Config.Bounds;
            var p = a.Position;
            if (p.x < b.xMin - OutOfWorldMargin || p.x > b.xMax + OutOfWorldMargin
                || p.y < b.yMin - OutOfWorldMargin || p.y > b.yMax + OutOfWorldMargin)
            {
                a.IsDead = true;
                return;
            }
            if (!a.Def.BoundsCheck) return;
            bool hitX = p.x < b.xMin || p.x > b.xMax;
            bool hitY = p.y < b.yMin || p.y > b.yMax;
            if (!hitX && !hitY) return;
            if (a.Def.Behaviour != null) a.Def.Behaviour.OnBounds(a, hitX, hitY);
            else a.IsDead = true;
        }

        /// <summary>An actor's end: its death hook once, then out of the world.</summary>
        private void KillActor(Actor a)
        {
            a.IsDead = true;
            if (!a.DeathReported)
            {
                a.DeathReported = true;
                a.Def.Behaviour?.OnDeath(a);
            }
            Remove(a);
        }

        /// <summary>The prediction's tick of its own fighter: it acts, everything registered
        /// meets, as on the host.</summary>
        public void TickOwn(Fighter own)
        {
            BeginTick();
            UpdateFighter(own);
            ClampToBounds(own);
            if (!own.IsGhost) Register(own);
            UpdateOwnedActors(own);
            foreach (var f in Fighters)
            {
                if (f == own) continue;
                if (!f.IsGhost && !f.IsDead) Register(f);
                foreach (var a in f.OwnedActors) if (!a.IsDead && !a.TentativeDead) Register(a);
                foreach (var a in f.PendingActors) if (!a.IsDead && !a.TentativeDead) Register(a);
            }
            ResolveCollisions();
        }
    }
}
