using System.Collections.Generic;
using MoonSharp.Interpreter;
using CyleMex.Model;

namespace CyleMex.Scripting
{
    // A bot behaviour backed by a script module: style stats from the module, plus its hooks.
    internal sealed class LuaBotTactics : IBotTactics
    {
        /// <summary>
        /// Threats further off than this window are not offered to defend(); the unit is whatever
        /// Senses.Urgent measures in.
        /// </summary>
        private const float DefendWindow = 30f;
        /// <summary>
        /// Each pass can start at most one replacement plan, so at most this many plans begin in
        /// one tick.
        /// </summary>
        private const int MaxPlanPasses = 4;        // so a chain of zero-length actions cannot spin

        private readonly BotLibrary library;
        private readonly BotScriptHost host;
        private readonly string classId;
        private readonly DynValue onSpawn, think, defend, telegraph;
        /// <summary>
        /// Keyed by fighter id and shared by every observer of this class, so one telegraph read
        /// per fighter per tick serves all bots.
        /// </summary>
        private readonly Dictionary<int, TelegraphCache> telegraphs = new Dictionary<int, TelegraphCache>();

        public LuaBotTactics(BotLibrary library, BotScriptHost host, string classId, Table module)
        {
            this.library = library;
            this.host = host;
            this.classId = classId;

            onSpawn = BotScriptHost.Hook(module, "onSpawn");
            think = BotScriptHost.Hook(module, "think");
            defend = BotScriptHost.Hook(module, "defend");
            telegraph = BotScriptHost.Hook(module, "telegraph");
            Style = ReadStyle(module.Get("style"));
        }

        public string ClassId { get { return classId; } }
        public BotStyle Style { get; }

        static BotStyle ReadStyle(DynValue v)
        {
            var s = new BotStyle();
            // A missing or non-table style leaves every stat at its BotStyle default.
            if (v.Type != DataType.Table) return s;
            var t = v.Table;
            s.Range = BotLua.Num(t, "range", s.Range);
            s.MinRange = BotLua.Num(t, "minRange", s.MinRange);
            s.MaxRange = BotLua.Num(t, "maxRange", s.MaxRange);
            s.Strafe = BotLua.Num(t, "strafe", s.Strafe);
            s.Reach = BotLua.Num(t, "reach", s.Reach);
            s.Lead = BotLua.Num(t, "lead", s.Lead);
            s.TelegraphWidth = BotLua.Num(t, "telegraphWidth", s.TelegraphWidth);
            var melee = t.Get("melee");
            // Only a real boolean true enables melee; a truthy number or string does not.
            s.Melee = melee.Type == DataType.Boolean && melee.Boolean;
            return s;
        }

        public void Start(PlayerBot bot)
        {
            var lua = BotLua.For(bot, library);
            // Per-fighter script state is reset before onSpawn, so the hook starts from a clean
            // plan and no error backoff.
            lua.ResetForFighter();
            if (onSpawn != null) Invoke(lua, onSpawn, "onSpawn", lua.Boxed);
        }

        public void Abort(PlayerBot bot)
        {
            var lua = bot.ScriptState as BotLua;
            if (lua == null) return;
            // The pending plan is dropped before the current one ends, so the next tick does not
            // start it.
            lua.HasPending = false;
            lua.EndPlan();
        }

        public void Tick(PlayerBot bot)
        {
            var lua = BotLua.For(bot, library);
            lua.BeginTick();
            // BeginTick still runs during the backoff, so per-tick bookkeeping stays current.
            if (bot.Tick < lua.ErrorUntil) return; // after a script error the bot waits out the backoff

            // defend() outranks the current plan. If the call replaces it, the new plan gets
            // its own pass below.
            if (defend != null)
            {
                var urgent = bot.Senses.Urgent(bot.Tick, bot.Skill.ReactionTicks, DefendWindow, false);
                // Offer decides whether this threat is new enough to raise defend(); a refused
                // threat skips the call entirely.
                if (urgent != null && lua.Offer(urgent))
                {
                    // InDefend is set only for the duration of the call, so code reading it sees
                    // true only inside defend().
                    lua.InDefend = true;
                    Invoke(lua, defend, "defend", lua.Boxed, lua.ThreatValue(urgent));
                    lua.InDefend = false;
                }
            }

            RunPlans(lua);

            // think() is skipped while a plan is running, so a plan is never replaced by routine
            // thinking.
            if (!lua.Planning && think != null && bot.Tick >= lua.NextThink)
            {
                // Jitter stops a roster of bots thinking on the same tick.
                lua.NextThink = bot.Tick + bot.Skill.ThinkTicks + bot.Random.Range(0, 3);
                Invoke(lua, think, "think", lua.Boxed);
                RunPlans(lua);
            }
        }

        // Drive the current plan until it yields without a pending action, or the pass limit
        // stops a chain of plans that keep replacing each other.
        void RunPlans(BotLua lua)
        {
            var tick = lua.Bot.Tick;
            for (var pass = 0; pass < MaxPlanPasses; pass++)
            {
                if (lua.HasPending)
                {
                    lua.HasPending = false;
                    lua.PlanName = lua.PendingName;
                    lua.PlanDefends = lua.PendingDefends;
                    lua.PlanCo = host.CreateCoroutine(lua.PendingFn);
                    lua.PlanArgs = lua.PendingArgs;
                    lua.PlanStarted = false; // first resume receives self and the plan's args
                    lua.PlanRanTick = -1;
                }
                // PlanRanTick is reset to -1 for a new plan, so a plan queued this tick still
                // resumes once this tick.
                if (lua.PlanCo == null || lua.PlanRanTick == tick) return;

                lua.PlanRanTick = tick; // a plan resumes at most once per tick
                var co = lua.PlanCo;
                // Later resumes pass no arguments; a nil plan argument is sent as Nil so the
                // script always sees two values on start.
                var args = !lua.PlanStarted ? new[] { lua.Boxed, lua.PlanArgs ?? DynValue.Nil } : System.Array.Empty<DynValue>();
                lua.PlanStarted = true;
                var result = host.Resume(co, classId + " plan '" + lua.PlanName + "'", args, out var errored);
                if (errored)
                {
                    lua.EndPlan();
                    lua.HasPending = false;
                    // Thirty ticks of backoff, matching a failed hook call, before defend, plans
                    // or think run again.
                    lua.ErrorUntil = tick + 30;
                    return;
                }
                // The plan is ended only if it is still current; a plan that queued a replacement
                // and then finished must not clear the new one.
                if (result == ResumeResult.Ended && lua.PlanCo == co) lua.EndPlan();
                // Without a pending replacement there is nothing more to start this tick.
                if (!lua.HasPending) return;
            }
        }

        void Invoke(BotLua lua, DynValue fn, string hook, params DynValue[] args)
        {
            // Any failed hook call silences the bot for thirty ticks.
            if (!host.Call(fn, classId + "." + hook, out _, args)) lua.ErrorUntil = lua.Bot.Tick + 30;
        }

        public bool Telegraph(PlayerBot observer, Fighter f, List<BotZone> into)
        {
            if (telegraph == null) return false;
            if (!telegraphs.TryGetValue(f.Id, out var cache))
            {
                cache = new TelegraphCache();
                telegraphs[f.Id] = cache;
                // The sweep runs only when a new fighter is added past 64 entries, so steady-state
                // lookups cost nothing extra.
                if (telegraphs.Count > 64) Prune(f.World.Tick);
            }
            // Read once per tick for each fighter. A failed call is memoised on its tick too,
            // so it is not retried within that tick.
            var tick = f.World.Tick;
            if (cache.Tick != tick)
            {
                cache.Tick = tick;
                cache.Zones.Clear();
                cache.Handled = false;

                var lua = BotLua.For(observer, library);
                // A non-table result counts as unhandled, and the caller falls back as if no hook
                // existed.
                if (host.Call(telegraph, classId + ".telegraph", out var result, lua.View(f)) && result.Type == DataType.Table)
                {
                    cache.Handled = true;
                    foreach (var item in result.Table.Values)
                        if (item.Type == DataType.Table) cache.Zones.Add(ReadZone(item.Table));
                }
            }
            into.AddRange(cache.Zones);
            // Handled can be true with no zones, meaning the script saw nothing dangerous.
            return cache.Handled;
        }

        sealed class TelegraphCache
        {
            public int Tick = -1;
            public readonly List<BotZone> Zones = new List<BotZone>();
            public bool Handled;
        }

        // A fighter that left the world never calls back, so its entry would live for the
        // whole run. Sweeping on the way in keeps the table bounded by live fighters.
        void Prune(int tick)
        {
            var stale = new List<int>();
            foreach (var kv in telegraphs)
                if (tick - kv.Value.Tick > 120) stale.Add(kv.Key);
            foreach (var id in stale) telegraphs.Remove(id);
        }

        // Defaults fill in whatever the script leaves out.
        static BotZone ReadZone(Table t) => new BotZone
        {
            Origin = new UnityEngine.Vector2(BotLua.Num(t, "x", 0f), BotLua.Num(t, "y", 0f)),
            Direction = CyleMex.Model.SimMath.Direction(BotLua.Num(t, "angle", 0f)),
            Length = BotLua.Num(t, "length", 300f),
            Width = BotLua.Num(t, "width", 60f),
            Line = Flag(t, "line"),
            Radius = BotLua.Num(t, "radius", 100f),
            Eta = BotLua.Num(t, "eta", 0f),
            Weight = BotLua.Num(t, "weight", 1f),
            FaceAway = Flag(t, "faceAway"),
        };

        static bool Flag(Table t, string key) { var v = t.Get(key); return v.Type == DataType.Boolean && v.Boolean; }
    }
}
