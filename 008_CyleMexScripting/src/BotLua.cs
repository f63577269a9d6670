/*
 * Exposes one bot to Lua as userdata. Read properties turn the PlayerBot's senses, skill and style
 * into MoonSharp tables, and methods write the bot's intent, style, forced target and a pending
 * plan. For caches the instance on the bot's ScriptState and reuses it while the library is the
 * same, so views, vars and plan state persist from call to call. Entity wrappers are cached per
 * entity so a script gets the same userdata for the same fighter or actor, and BeginTick drops the
 * dead ones. Enemy, ally and threat tables are rebuilt at most once per tick, and run only queues
 * a plan for the code that drives the coroutine.
 */
using System;
using System.Collections.Generic;
using MoonSharp.Interpreter;
using UnityEngine;
using CyleMex.Model;

namespace CyleMex.Scripting
{
    // The `me` userdata handed to a bot: all of a PlayerBot's read surface plus the intent and plan
    // controls. Userdata rather than a table so scripts call m:aimAt(...) but cannot write fields or
    // reach PlayerBot; per-bot `vars` and the write API live here, one per bot.
    public sealed class BotLua
    {
        /// <summary>
        /// One userdata per entity keeps identity stable for scripts that compare or key on
        /// entities. Entries hold strong references until BeginTick prunes them.
        /// </summary>
        private readonly Dictionary<Entity, DynValue> views = new Dictionary<Entity, DynValue>();
        /// <summary>
        /// Reused by TrackList, which has Bot.Enemies or Bot.Allies fill it instead of allocating a
        /// list on every rebuild.
        /// </summary>
        private readonly List<BotTrack> scratch = new List<BotTrack>();
        /// <summary>
        /// A reusable buffer that exists because views cannot be changed while it is being
        /// enumerated.
        /// </summary>
        private readonly List<Entity> dead = new List<Entity>();
        private readonly BotWorldView worldView;

        // Tables built per read are rebuilt only when the simulation has stepped.
        private int enemyTick = -1, allyTick = -1, threatTick = -1;
        /// <summary>
        /// skillTable is built on first read and kept for the life of this instance, including
        /// across ResetForFighter.
        /// </summary>
        private Table enemyTable, allyTable, threatTable, skillTable;
        private DynValue boxed, worldBoxed;
        /// <summary>
        /// The tick at or after which BeginTick next prunes views. It starts at 0, so the first
        /// call prunes.
        /// </summary>
        private int pruneAt;

        internal readonly BotLibrary Library;
        internal readonly PlayerBot Bot;
        internal Table VarsTable;

        // Plan bookkeeping the factory needs to reopen the right scope.
        internal string PlanName;
        internal DynValue PlanCo, PlanArgs;
        internal bool PlanStarted, HasPending;
        internal string PendingName;
        internal DynValue PendingFn, PendingArgs;

        internal bool PlanDefends, PendingDefends, InDefend;
        internal int NextThink, ErrorUntil;
        internal Actor OfferedActor;
        internal Fighter OfferedOwner;
        internal int PlanRanTick = -1;

        private BotLua(PlayerBot bot, BotLibrary library)
        {
            Bot = bot;
            Library = library;
            worldView = new BotWorldView(this);
        }

        /// <summary>
        /// Existing state is reused only when it was built for the same library, so a different
        /// library instance gets fresh vars, views and plan state.
        /// </summary>
        internal static BotLua For(PlayerBot bot, BotLibrary library)
        {
            if (bot.ScriptState is BotLua existing && ReferenceEquals(existing.Library, library))
                return existing;
            var lua = new BotLua(bot, library);
            bot.ScriptState = lua;
            return lua;
        }

        /// <summary>
        /// Created on first use so each call hands scripts the same userdata.
        /// </summary>
        [MoonSharpHidden] public DynValue Boxed => boxed ?? (boxed = UserData.Create(this));
        /// <summary>
        /// True both for a running plan coroutine and for one queued by run that has not started
        /// yet.
        /// </summary>
        internal bool Planning => PlanCo != null || HasPending;

        internal void BeginTick()
        {
            // Pruning runs at most once per 300 ticks. After a prune at tick 1000, the next one
            // happens at the first BeginTick on or after tick 1300.
            if (Bot.Tick < pruneAt) return;
            // Once an entity dies it can never be handed to a script again, and the table holds a strong
            // reference to its last frame, so a match with many short-lived entities grows without bound.
            pruneAt = Bot.Tick + 300;
            dead.Clear();
            foreach (KeyValuePair<Entity, DynValue> p in views)
                if (p.Key.IsDead) dead.Add(p.Key);
            foreach (Entity e in dead) views.Remove(e);
        }

        /// <summary>
        /// Clears plans, the pending plan, vars and the last offered threat. It also holds off
        /// thinking for the skill's reaction ticks from now.
        /// </summary>
        internal void ResetForFighter()
        {
            EndPlan();
            HasPending = false;
            VarsTable = Library.Host.NewTable();
            NextThink = Bot.Tick + Bot.Skill.ReactionTicks;
            ErrorUntil = 0;
            OfferedActor = null;
            OfferedOwner = null;
        }

        internal void EndPlan()
        {
            PlanCo = null; PlanName = null; PlanArgs = null;
            PlanStarted = false; PlanDefends = false;
        }

        internal bool Offer(BotThreat th)
        {
            // A threat counts as already offered when it has the same actor, or, when it has no
            // actor, the same owner while the last offer also had no actor. Two actorless threats
            // from one owner in a row therefore give true and then false. Threats from different
            // owners both give true.
            if (th.Actor != null ? ReferenceEquals(th.Actor, OfferedActor) : (OfferedActor == null && ReferenceEquals(th.Owner, OfferedOwner)))
                return false;
            OfferedActor = th.Actor;
            OfferedOwner = th.Owner;
            return true;
        }

        [MoonSharpHidden]
        public DynValue View(Entity e)
        {
            if (e == null) return DynValue.Nil;
            if (views.TryGetValue(e, out DynValue cached)) return cached;
            // Anything that is not a Fighter is cast to Actor, and the cast throws for an entity
            // that is neither.
            cached = e is Fighter f ? UserData.Create(new BotFighterView(f, this)) : UserData.Create(new BotActorView((Actor)e, this));
            views[e] = cached;
            return cached;
        }

        // What the bot can currently see, by content id or tag.
        private static bool Matches(Actor a, string idOrTag)
        {
            return idOrTag == null
                || string.Equals(a.Def.Id, idOrTag, StringComparison.OrdinalIgnoreCase)
                || a.HasTag(idOrTag);
        }

        /// <summary>
        /// The bot's own actors are listed even when not visible, while other fighters' actors must
        /// be visible. Owned actors come before pending ones, numbered from 1, in collection order.
        /// </summary>
        internal Table ActorList(Fighter f, string idOrTag)
        {
            Table t = Library.Host.NewTable();
            bool own = ReferenceEquals(f, Bot.Self);
            int i = 1;
            foreach (Actor a in f.OwnedActors)
                if (!a.IsDead && (own || a.IsVisible) && Matches(a, idOrTag)) t.Set(i++, View(a));
            foreach (Actor a in f.PendingActors)
                if (!a.IsDead && (own || a.IsVisible) && Matches(a, idOrTag)) t.Set(i++, View(a));
            return t;
        }

        /// <summary>
        /// Unlike ActorList, each actor must also be seen by the bot, its own actors included. The
        /// result is sorted nearest first.
        /// </summary>
        internal Table ActorsNear(Vector2 center, float radius, string idOrTag)
        {
            var found = new List<(float d, Actor a)>();
            // A radius of float.MaxValue or more matches every distance.
            float r2 = radius >= float.MaxValue ? float.MaxValue : radius * radius;

            void Consider(Actor a)
            {
                if (a.IsDead || !a.IsVisible || !a.SeenBy(Bot.Self)) return;
                if (!Matches(a, idOrTag)) return;
                float d = (a.Position - center).sqrMagnitude;
                if (d <= r2) found.Add((d, a));
            }

            foreach (Actor o in Bot.World.LevelObjects) Consider(o);
            foreach (Fighter f in Bot.World.Fighters)
            {
                foreach (Actor a in f.OwnedActors) Consider(a);
                foreach (Actor a in f.PendingActors) Consider(a);
            }
            // Sorting by squared distance gives the same order as sorting by distance and avoids a
            // square root per actor.
            found.Sort((x, y) => x.d.CompareTo(y.d));
            Table t = Library.Host.NewTable();
            for (int i = 0; i < found.Count; i++) t.Set(i + 1, View(found[i].a));
            return t;
        }

        private Table TrackList(bool enemies)
        {
            if (enemies) Bot.Enemies(scratch); else Bot.Allies(scratch);
            var t = Library.Host.NewTable();
            for (int i = 0; i < scratch.Count; i++) t.Set(i + 1, View(scratch[i].Fighter));
            return t;
        }

        /// <summary>
        /// Builds a fresh table on every call. Lua scripts get copies of the numbers and cannot
        /// change the BotThreat.
        /// </summary>
        internal DynValue ThreatValue(BotThreat th)
        {
            var t = Library.Host.NewTable();
            t["kind"] = th.Kind; t["x"] = th.Position.x; t["y"] = th.Position.y;
            t["vx"] = th.Velocity.x; t["vy"] = th.Velocity.y;
            // A line's axis the way the classifier reports it, otherwise the direction of travel.
            Vector2 d = th.Line ? th.LineDirection : SimMath.NormalizeOrZero(th.Velocity);
            t["dirX"] = d.x; t["dirY"] = d.y;
            t["eta"] = th.Eta; t["miss"] = th.Miss; t["damage"] = th.Damage; t["weight"] = th.Weight;
            t["zone"] = th.Zone; t["line"] = th.Line; t["telegraph"] = th.Telegraph; t["faceAway"] = th.FaceAway; t["lasting"] = th.Lasting;
            t["fromAlly"] = th.FromAlly;
            // Anything that is neither a zone nor a line is reported as a projectile.
            t["projectile"] = !th.Zone && !th.Line;
            if (th.Owner != null)
            {
                t["owner"] = View(th.Owner);
                t["fromX"] = th.Owner.Position.x; t["fromY"] = th.Owner.Position.y;
            }
            else
            {
                // Without an owner the threat's own position stands in for where it comes from.
                t["fromX"] = th.Position.x; t["fromY"] = th.Position.y;
            }
            if (th.Actor != null) t["actor"] = View(th.Actor);

            // Whether the threat comes from within a quarter turn of where the bot is facing.
            Vector2 from = th.Line ? th.LineOrigin : (th.Owner != null && th.Zone ? th.Owner.Position : th.Position);
            Vector2 rel = from - Bot.Self.Position;
            // A source exactly at the bot's position gives false, since there is no direction to
            // compare.
            t["fromFront"] = rel != Vector2.zero && Mathf.Abs(SimMath.AngleDelta(Bot.Self.Rotation, SimMath.Angle(rel))) < Mathf.PI * .5f;
            return DynValue.NewTable(t);
        }

        // ----- Read surface -----

        public DynValue me => View(Bot.Self);
        public DynValue target => Bot.Target == null ? DynValue.Nil : View(Bot.Target.Fighter);

        public Table enemies
        {
            get
            {
                if (enemyTick != Bot.Tick)
                {
                    enemyTick = Bot.Tick;
                    enemyTable = TrackList(true);
                }
                return enemyTable;
            }
        }

        public Table allies
        {
            get
            {
                if (allyTick != Bot.Tick)
                {
                    allyTick = Bot.Tick;
                    allyTable = TrackList(false);
                }
                return allyTable;
            }
        }

        public Table threats
        {
            get
            {
                if (threatTick != Bot.Tick)
                {
                    threatTick = Bot.Tick;
                    threatTable = Library.Host.NewTable();
                    int n = 1;
                    foreach (BotThreat th in Bot.Senses.Threats)
                        if (th.Noticed(Bot.Tick, Bot.Skill.ReactionTicks)) threatTable.Set(n++, ThreatValue(th));
                }
                return threatTable;
            }
        }

        /// <summary>
        /// The first noticed threat, or nil when there are none.
        /// </summary>
        public DynValue threat { get { Table t = threats; return t.Length > 0 ? t.Get(1) : DynValue.Nil; } }
        public DynValue world => worldBoxed ?? (worldBoxed = UserData.Create(worldView));
        public int tick => Bot.Tick;
        /// <summary>
        /// The mode's enum name in lower case.
        /// </summary>
        public string mode => Bot.Mode.ToString().ToLowerInvariant();

        // Missing vars read as nil.
        public Table vars => VarsTable ?? (VarsTable = Library.Host.NewTable());

        public DynValue planName => PlanName == null ? DynValue.Nil : DynValue.NewString(PlanName);

        public Table skill
        {
            get
            {
                if (skillTable != null) return skillTable;
                BotSkill s = Bot.Skill;
                var t = Library.Host.NewTable();
                t["name"] = s.Name; t["level"] = s.Level; t["reaction"] = s.ReactionTicks; t["think"] = s.ThinkTicks;
                t["aimError"] = s.AimError; t["lead"] = s.LeadAccuracy; t["dodge"] = s.DodgeChance; t["mistakes"] = s.Mistakes;
                // Personality aggression is added to the skill's aggression and clamped to 0..1,
                // so 0.8 plus 0.3 reads as 1.
                t["aggression"] = Mathf.Clamp01(s.Aggression + Bot.Personality.Aggression);
                t["patience"] = Bot.Personality.Patience;
                return skillTable = t;
            }
        }

        /// <summary>
        /// Rebuilt on every read, not cached, so changes made through setStyle show up at once.
        /// </summary>
        public Table style
        {
            get
            {
                BotStyle s = Bot.Style;
                var t = Library.Host.NewTable();
                t["range"] = s.Range; t["minRange"] = s.MinRange; t["maxRange"] = s.MaxRange;
                t["strafe"] = s.Strafe; t["reach"] = s.Reach; t["melee"] = s.Melee;
                t["lead"] = s.Lead;
                return t;
            }
        }

        /// <summary>
        /// With the default of 30, a bot at tick 100 that was last hurt at tick 75 reads true,
        /// because 25 ≤ 30.
        /// </summary>
        public bool hurt(int ticks = 30) { return Bot.Tick - Bot.LastHurtTick <= ticks; }

        // Whoever did the bot's last damage, while that is still recent and they are still in sight.
        public DynValue attacker(int ticks = 60)
        {
            // Returns nil when the last damage was not from a Fighter, is older than ticks, or the
            // fighter is untracked, out of sight, dead or a ghost.
            if (!(Bot.LastHurtByFighter is Fighter f) || Bot.Tick - Bot.LastHurtTick > ticks) return DynValue.Nil;
            BotTrack t = Bot.Senses.Track(f);
            return t == null || !t.Visible || f.IsDead || f.IsGhost ? DynValue.Nil : View(f);
        }

        // ----- Write surface: setters on the bot's intent -----

        public void press(int action) { Bot.Intent.Action = action; }
        public void aimAt(float x, float y) { Bot.Intent.HasAim = true; Bot.Intent.Aim = new Vector2(x, y); }

        /// <summary>
        /// Sets the aim point first, then flags it to snap.
        /// </summary>
        public void snapAim(float x, float y) { aimAt(x, y); Bot.Intent.SnapAim = true; }
        public void aimLead(float speed, float delay = 0f)
        {
            if (Bot.Target == null) return;
            Vector2 p = Bot.Lead(Bot.Target, speed, delay);
            aimAt(p.x, p.y);
        }

        /// <summary>
        /// MoveVector is a direction in Direction mode and a target point in Pursue mode, so
        /// moveDir and moveTo share the field with different meanings.
        /// </summary>
        public void moveDir(float dx, float dy) { Bot.Intent.Move = BotMoveMode.Direction; Bot.Intent.MoveVector = new Vector2(dx, dy); }
        public void moveTo(float x, float y) { Bot.Intent.Move = BotMoveMode.Pursue; Bot.Intent.MoveVector = new Vector2(x, y); }
        /// <summary>
        /// Moves along the vector from the given point to the bot, without normalizing it.
        /// </summary>
        public void moveAway(float x, float y) { moveDir(Bot.Self.Position.x - x, Bot.Self.Position.y - y); }
        public void stop() { Bot.Intent.Move = BotMoveMode.Stop; }
        public void keepRange(float range) { Bot.Intent.Range = range; }

        // Turns dodging off for this intent.
        public void commit() { Bot.Intent.NoDodge = true; }

        /// <summary>
        /// Changes Bot.Style in place, and only for keys that hold numbers. Reach and Melee cannot
        /// be set here.
        /// </summary>
        public void setStyle(Table t)
        {
            BotStyle s = Bot.Style;
            s.Range = Num(t, "range", s.Range);
            s.MinRange = Num(t, "minRange", s.MinRange);
            s.MaxRange = Num(t, "maxRange", s.MaxRange);
            s.Strafe = Num(t, "strafe", s.Strafe);
            s.Lead = Num(t, "lead", s.Lead);
        }

        /// <summary>
        /// Any value that is not a number, nil and numeric strings included, yields the fallback.
        /// </summary>
        internal static float Num(Table t, string key, float fallback)
        {
            DynValue v = t.Get(key);
            return v.Type != DataType.Number ? fallback : (float)v.Number;
        }

        /// <summary>
        /// A nil view is ignored. The ticks value is passed to ForceTarget as given.
        /// </summary>
        public void setTarget(BotFighterView view, int ticks = 0)
        {
            if (view != null) Bot.ForceTarget(view.Fighter, ticks);
        }

        public void clearTarget() { Bot.ClearForcedTarget(); }

        // ----- Plans -----

        public void run(string name, DynValue fn, DynValue args = null) { StartPlan(name, fn, args); }

        /// <summary>
        /// Only queues the plan and leaves the running one alone. A second call before the queued
        /// plan starts overwrites it. PendingDefends records whether run was called while
        /// defending.
        /// </summary>
        private void StartPlan(string name, DynValue fn, DynValue args)
        {
            if (fn == null || fn.Type != DataType.Function)
                throw new ScriptRuntimeException("b:run(name, fn, args) needs a function");
            PendingName = name ?? "plan";
            PendingFn = fn;
            PendingArgs = args ?? DynValue.Nil;
            PendingDefends = InDefend;
            HasPending = true;
        }

        /// <summary>
        /// Drops both the queued plan and the running one.
        /// </summary>
        public void cancelPlan()
        {
            HasPending = false;
            EndPlan();
        }

        public bool planning(string name = null)
        {
            // With a name given, the check matches the running plan's name or the queued plan's
            // name, compared exactly.
            if (name != null) return PlanName == name || HasPending && PendingName == name;
            return Planning;
        }

        /// <summary>
        /// True while defending, or while running a plan that was queued during defend.
        /// </summary>
        public bool defending => InDefend || PlanCo != null && PlanDefends;

        // ----- Queries -----

        public DynValue lead(BotFighterView t, float speed, float delay = 0f)
        {
            // When the view is nil or not tracked, this returns its current position without
            // leading, or 0, 0 for nil.
            BotTrack track = t != null ? Bot.Senses.Track(t.Fighter) : null;
            if (track == null)
                return DynValue.NewTuple(DynValue.NewNumber(t?.x ?? 0f), DynValue.NewNumber(t?.y ?? 0f));
            Vector2 p = Bot.Lead(track, speed, delay);
            return DynValue.NewTuple(DynValue.NewNumber(p.x), DynValue.NewNumber(p.y));
        }

        public bool clearShot(float x, float y, float width = 6f) { return Bot.ClearShot(new Vector2(x, y), width); }

        /// <summary>
        /// NaN marks arguments left out. Width then defaults to 24 and reach to 0.
        /// </summary>
        public DynValue allyInLine(float x = float.NaN, float y = float.NaN, float width = float.NaN, float reach = float.NaN)
        {
            float w = float.IsNaN(width) ? 24f : width;
            float r = float.IsNaN(reach) ? 0f : reach;
            Fighter ally;
            if (!float.IsNaN(x) && !float.IsNaN(y))
            {
                ally = Bot.AllyInLine(new Vector2(x, y), w, r);
            }
            else
            {
                // With no point given, the check uses the aim point if one is set, otherwise the
                // target's position. If that finds no ally, it tries the bot's cursor.
                ally = Bot.Intent.HasAim ? Bot.AllyInLine(Bot.Intent.Aim, w, r)
                     : Bot.Target != null ? Bot.AllyInLine(Bot.Target.Position, w, r)
                     : null;
                if (ally == null) ally = Bot.AllyInLine(Bot.Self.Cursor, w, r);
            }
            return ally == null ? DynValue.Nil : View(ally);
        }

        public DynValue allyNear(float x, float y, float radius)
        {
            Fighter ally = Bot.AllyNear(new Vector2(x, y), radius);
            return ally == null ? DynValue.Nil : View(ally);
        }

        /// <summary>
        /// With x left out, the distance is measured from the bot's own position.
        /// </summary>
        public float wallDistance(float x = float.NaN, float y = float.NaN)
        {
            return Bot.WallDistance(float.IsNaN(x) ? Bot.Self.Position : new Vector2(x, y));
        }

        public float dangerAt(float x, float y) { return Bot.DangerAt(new Vector2(x, y)); }

        public DynValue escapePoint(float distance)
        {
            Vector2 p = Bot.EscapePoint(distance);
            return DynValue.NewTuple(DynValue.NewNumber(p.x), DynValue.NewNumber(p.y));
        }

        // ----- Randomness, from the bot's own seeded source -----

        public int random(int a, int b) { return Bot.Random.Range(a, b + 1); }
        public float randomFloat() { return Bot.Random.Value(); }
        public bool chance(float p) { return Bot.Random.Value() < p; }

        public void log(string msg)
        {
            // When Self is null, the name and id come out empty in the prefix.
            Library.Host.Log.Info("[Bot " + Bot.Self?.Name + " " + Bot.Self?.Def.Id + "] " + msg);
        }

        public override string ToString() { return "bot:" + Bot.Self?.Name; }
    }
}
