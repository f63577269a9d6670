using System;
using System.Collections.Generic;
using MoonSharp.Interpreter;
using CyleMex.Model;
using UnityEngine;

namespace CyleMex.Scripting
{
    // A script's window onto the game. A hook asks the World what is going on and acts on the answer; entities come
    // back boxed for Lua (EntityLua.Box).
    //
    //   world.tick              the World's tick
    //   world.harmless          the World's Harmless flag
    //   world.matchType         which match this is, or the custom mode's id
    //   world.baseSize          the map's BaseSizeMultiplier, for sizing things
    //   world.minX/minY/maxX/maxY   the arena's bounds
    //   world.fighters()        every Fighter in the world
    //   world.entitiesInRadius(x, y, r [, tag])   whatever is near a point, optionally only entities with a tag
    //   world.spawn(id, owner, x, y, rot [, args])   an actor from content; owner is a Fighter or nil
    //   world.find(id)          the entity with that id, or nil if it has gone
    //   world.random(min, max)             a whole number in min..max drawn from the host's sequence
    //   world.randomFloat()                a number, likewise
    //   world.chance()                     true or false, likewise
    //   world.addScore(team [, points])    add points to a team's score
    //   world.actors(tag)                  the live actors with this tag, or {}
    //   world.spawnFighter(class, team, x, y [, {brain=, skill=}])
    //                                      an NPC fighter of that class on that team; brain is "script" (the
    //                                      class's brain(f) hook) or "bot". Returns nil off the authoritative world
    //   world.npcs([class])                the NPC fighters on the field, optionally only that class
    //   world.path(...) / world.lineOpen(...)   walking routes through the arena
    //   world.sound(id [, pitchDelta [, volumeScale]])    play a sound
    //   world.effect(id, x, y [, rot [, scale [, team]]]) spawn a visual effect
    public sealed class WorldLua
    {
        private readonly LuaHost host;
        private readonly World world;
        private readonly List<Entity> scratch = new List<Entity>();
        private readonly List<Vector2> waypoints = new List<Vector2>();

        internal WorldLua(LuaHost host, World world)
        {
            this.host = host;
            this.world = world;
        }

        public int tick { get { return world.Tick; } }
        public bool harmless { get { return world.Harmless; } }

        public float minX { get { return world.Config.Bounds.xMin; } }
        public float minY { get { return world.Config.Bounds.yMin; } }
        public float maxX { get { return world.Config.Bounds.xMax; } }
        public float maxY { get { return world.Config.Bounds.yMax; } }

        public float baseSize { get { return world.Config.BaseSizeMultiplier; } }

        // A match carrying a custom mode is one match type, keyed by the mode's id.
        public string matchType
        {
            get { return world.MatchType == MatchType.Custom && world.CustomMode != null ? world.CustomMode.Id : MatchModes.Key(world.MatchType); }
        }

        // The mode object of the match, or nil off the authoritative world.
        public DynValue mode
        {
            get { return world.Mode == WorldMode.Authoritative ? ModeLua.Of(world.Match, host) : DynValue.Nil; }
        }

        public bool objectiveMode { get { return MatchModes.IsObjective(world.MatchType); } }

        public bool mountsAllowed { get { return world.MountsAllowed; } }

        // Where the round is — "lobby", "roundStart", "fighting", "roundOver", "gameOver", "win".
        public string matchState { get { return StateName(world.MatchState); } }

        internal static string StateName(MatchState state)
        {
            switch (state)
            {
                case MatchState.Lobby: return "lobby";
                case MatchState.RoundStart: return "roundStart";
                case MatchState.RoundOver: return "roundOver";
                case MatchState.GameOver: return "gameOver";
                case MatchState.Win: return "win";
                default: return "fighting";
            }
        }

        // How many attackers the World counts.
        public int attackers { get { return (int)world.Attackers; } }

        // The World's respawn wave ticks.
        public int waveTicks { get { return world.RespawnWaveTicks; } }

        // Ticks until the next respawn wave.
        public int nextWave { get { return world.TicksToNextWave; } }

        // True on the World the simulation belongs to. A script that must do something exactly once asks this
        // before it does.
        public bool authoritative { get { return world.Mode == WorldMode.Authoritative; } }

        // Add points to a team's score.
        public void addScore(int team, int points = 1)
        {
            world.AddScore((Team)team, points);
        }

        /// <summary>
        /// Draws come from the host's sequence rather than System.Random, so every script on the
        /// host shares one stream of numbers.
        /// </summary>
        public int random(int min, int max)
        {
            // The upper bound is passed one higher so that max itself can be drawn; random(1, 6)
            // asks the host for 1 up to but not including 7.
            return host.DrawRange(min, max + 1);
        }

        public float randomFloat()
        {
            return host.DrawValue();
        }

        public bool chance()
        {
            return host.DrawChance();
        }

        // The entity with a given id if it is still around, else nil.
        public DynValue find(int id)
        {
            return EntityLua.Box(world.Find(id));
        }

        public Table fighters()
        {
            Table t = host.NewTable();
            int n = 1;
            foreach (Fighter f in world.Fighters) t.Set(n++, EntityLua.Box(f));
            return t;
        }

        public Table entitiesInRadius(float x, float y, float radius, string tag = null)
        {
            // The scratch list is reused across calls and refilled by the World here; the table
            // returned to Lua is a fresh copy, so a later call cannot change it.
            world.EntitiesInRadius(new Vector2(x, y), radius, scratch);
            Table t = host.NewTable();
            int n = 1;
            // A nil tag keeps every entity found; an empty tag is still passed to HasTag.
            foreach (Entity e in scratch) if (tag == null || e.HasTag(tag)) t.Set(n++, EntityLua.Box(e));
            return t;
        }

        // The live actors with this tag: the level objects first, then the other actors in id order.
        public Table actors(string tag)
        {
            Table t = host.NewTable();
            // A nil or empty tag gives an empty table rather than every actor.
            if (string.IsNullOrEmpty(tag)) return t;

            int n = 1;
            foreach (Actor a in world.LevelObjects)
                if (!a.IsDead && a.HasTag(tag)) t.Set(n++, EntityLua.Box(a));

            // Everything else in the world — a level object is one of them, so skip those.
            scratch.Clear();
            foreach (Entity e in world.AllEntities())
                if (e is Actor actor && !actor.IsDead && !actor.IsLevelObject && actor.HasTag(tag)) scratch.Add(actor);

            // Sorting by id makes the order the same on every run, whatever order AllEntities
            // yields.
            scratch.Sort((p, q) => p.Id.CompareTo(q.Id));
            foreach (Entity e in scratch) t.Set(n++, EntityLua.Box(e));
            return t;
        }

        public DynValue spawn(string actorId, FighterLua owner, float x, float y, float rot, DynValue args = null)
        {
            ActorDef def = world.Content.GetActor(actorId);
            if (def == null) throw new ScriptRuntimeException("unknown actor '" + actorId + "'");
            // An owner of nil spawns the actor with no owning fighter; an args value that is nil
            // is passed on as null, not as a Lua nil.
            return EntityLua.Box(world.Spawn(def, owner == null ? null : owner.Fighter, new Vector2(x, y), rot,
                args == null || args.IsNil() ? null : args));
        }

        public bool overlaps(EntityLua a, EntityLua b)
        {
            // A nil on either side answers false instead of reaching World.Overlaps.
            return a != null && b != null && world.Overlaps(a.Entity, b.Entity);
        }

        // world.spawnFighter("class", team, x, y [, { brain = "script"|"bot", skill = "Medium" }]) puts an NPC fighter
        // on the field. Only the authoritative world spawns one; elsewhere it answers nil. A thrown error names what
        // was wrong with the spec — nothing was spawned.
        public DynValue spawnFighter(string classId, int team, float x, float y, DynValue opts = null)
        {
            return SpawnNpc(host, world, classId, team, x, y, opts);
        }

        // world.npcs() lists the NPC fighters still on the field (or, given a class id, only that class's); the
        // entries are ordinary fighter objects.
        public Table npcs(string classId = null)
        {
            return NpcTable(host, world, classId);
        }

        internal static DynValue SpawnNpc(LuaHost host, World world, string classId, int team, float x, float y,
                                         DynValue opts)
        {
            // Off the authoritative world nothing is checked or spawned, so a bad spec raises no
            // error there.
            if (world.Mode != WorldMode.Authoritative) return DynValue.Nil;

            FighterDef def = world.Content.GetFighter(classId);
            if (def == null) throw new ScriptRuntimeException("unknown class '" + classId + "'");
            // Only teams 0 through 6 are accepted; team 7 throws.
            if (team < 0 || team > 6)
                throw new ScriptRuntimeException("team " + team + " is not 0..6");
            // Coordinates are checked before clamping, because a NaN would pass through
            // Mathf.Clamp unchanged.
            if (!SimLimits.IsFinite(x) || !SimLimits.IsFinite(y))
                throw new ScriptRuntimeException("spawnFighter: x and y must be numbers");

            Table o = opts != null && opts.Type == DataType.Table ? opts.Table : null;
            string brain = Text(o, "brain");
            bool hasBrain = def.Behaviour is LuaFighterBehaviour lf && lf.HasBrain;
            // With no brain given, a class with a brain(f) hook gets the script brain and any
            // other class gets a bot.
            if (brain == null) brain = hasBrain ? "script" : "bot";

            BotBrain brainObj;
            if (brain == "script")
            {
                if (!hasBrain) throw new ScriptRuntimeException("class '" + classId + "' has no brain(f) hook");
                brainObj = new LuaNpcBrain((LuaFighterBehaviour)def.Behaviour);
            }
            else if (brain == "bot")
            {
                ContentDatabase db = world.Content as ContentDatabase;
                // An unknown skill name falls back to Medium instead of throwing.
                BotSkill skill = BotSkill.Find(Text(o, "skill") ?? "Medium") ?? BotSkill.Medium;
                // The seed is masked to 31 bits so it fits a non-negative int, and it is drawn
                // from the World's sequence so a given match seeds the bot the same way each time.
                // The brain is null when the content is not a ContentDatabase or has no bots.
                brainObj = db == null ? null : db.Bots?.Create(skill, (int)(world.Random.NextUInt() & 0x7FFFFFFF));
            }
            else
            {
                throw new ScriptRuntimeException("spawnFighter: brain must be 'script' or 'bot', not '" + brain + "'");
            }

            Rect b = world.Config.Bounds;
            // The spawn point is clamped into the arena's bounds; x = -50 with xMin = 0 puts the
            // fighter at x = 0.
            Vector2 p = new Vector2(Mathf.Clamp(x, b.xMin, b.xMax), Mathf.Clamp(y, b.yMin, b.yMax));
            return EntityLua.Box(world.AddNpc(def, (Team)team, p, brainObj));
        }

        private static string Text(Table t, string key)
        {
            if (t == null) return null;
            DynValue v = t.Get(key);
            return v.Type == DataType.String ? v.String : null;
        }

        internal static Table NpcTable(LuaHost host, World world, string classId)
        {
            Table t = host.NewTable();
            int n = 1;
            foreach (Fighter f in world.Npcs)
            {
                // Dead NPCs are left out even if World.Npcs still holds them.
                if (f.IsDead) continue;
                if (classId != null && f.Def.Id != classId) continue;
                t.Set(n++, EntityLua.Box(f));
            }
            return t;
        }

        // world.path(fromX, fromY, toX, toY [, radius]) — a walk from a point to a point: a table of {x, y} points, in
        // order, that ends at the goal, or nil when no walk reaches it. A straight line that is open comes back as
        // that line's end alone; otherwise the waypoints of the path. The radius (default 16) is clamped to 1..200.
        // Nil for any coordinate that is not a finite number.
        public DynValue path(float fromX, float fromY, float toX, float toY, float radius = 16f)
        {
            if (!SimLimits.IsFinite(fromX) || !SimLimits.IsFinite(fromY)
                || !SimLimits.IsFinite(toX) || !SimLimits.IsFinite(toY)) return DynValue.Nil;

            Vector2 from = new Vector2(fromX, fromY);
            Vector2 to = new Vector2(toX, toY);
            // A radius that is not finite falls back to 16 before the clamp, so a NaN radius still
            // picks the 16 grid.
            NavGrid grid = world.Navigation.Grid(Mathf.Clamp(SimLimits.IsFinite(radius) ? radius : 16f, 1f, 200f));

            Table r = host.NewTable();
            // An open straight line gives a one-point table holding the goal, without running a
            // path search.
            if (grid == null || grid.LineOpen(from, to, 1))
            {
                r.Set(1, Point(to));   // the line clear, or no grid to compare it against
                return DynValue.NewTable(r);
            }
            // The waypoints list is reused across calls, and FindPath fills it.
            if (!grid.FindPath(from, to, waypoints)) return DynValue.Nil;

            int n = 1;
            foreach (Vector2 p in waypoints) r.Set(n++, Point(p));
            // The goal is appended when the path does not already end exactly on it, so the table
            // always ends at the goal.
            if (waypoints.Count == 0 || waypoints[waypoints.Count - 1] != to) r.Set(n, Point(to));
            return DynValue.NewTable(r);
        }

        // world.lineOpen(fromX, fromY, toX, toY [, radius]) — true if a fighter could walk the straight way from one
        // point to the other, and true when there is no grid, so a script can ask before it pays for path. Clamps the
        // radius the same.
        public bool lineOpen(float fromX, float fromY, float toX, float toY, float radius = 16f)
        {
            if (!SimLimits.IsFinite(fromX) || !SimLimits.IsFinite(fromY)
                || !SimLimits.IsFinite(toX) || !SimLimits.IsFinite(toY)) return false;
            NavGrid grid = world.Navigation.Grid(Mathf.Clamp(SimLimits.IsFinite(radius) ? radius : 16f, 1f, 200f));
            // Unlike path, a bad coordinate answers false here, not nil.
            return grid == null || grid.LineOpen(new Vector2(fromX, fromY), new Vector2(toX, toY), 1);
        }

        private DynValue Point(Vector2 p)
        {
            Table t = host.NewTable();
            t.Set("x", DynValue.NewNumber(p.x));
            t.Set("y", DynValue.NewNumber(p.y));
            return DynValue.NewTable(t);
        }

        // world.sound("hit") — pitchDelta and volumeScale exist for things that vary themselves. The request goes to
        // the World's events.
        public void sound(string id, float pitchDelta = 0, float volumeScale = 1)
        {
            // Vector2.zero is passed as the position, so the sound is not tied to any point in the
            // arena.
            world.Events.Sound(id, pitchDelta, volumeScale, Vector2.zero);
        }

        // world.effect("fire", x, y [, rot [, scale [, team]]]) — a visual effect, requested through the World's
        // events. rot is degrees; scale multiplies it; team shades it.
        public void effect(string id, float x, float y, float rot = 0, float scale = 1, int team = 0)
        {
            // The final 0 is passed to Effect as it stands.
            world.Events.Effect(id, new Vector2(x, y), rot, scale, (Team)team, 0);
        }
    }
}
