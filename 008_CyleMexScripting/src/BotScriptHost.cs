using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using MoonSharp.Interpreter;
using MoonSharp.Interpreter.Interop;
using CyleMex.Model;

namespace CyleMex.Scripting
{
    /// <summary>The sandboxed Lua environment bot scripts run in. It borrows <see cref="LuaHost"/>'s interpreter, content
    /// source and logging, and adds what's different for bots: a restricted set of globals, a read-only <c>tuning</c> table,
    /// and a <c>require</c> resolved against the bots folder with a fallback to the system folder (<c>"base:"</c> reads
    /// from the base layer instead).
    ///
    /// The allowed globals are built once into a shared table. Each script gets its own empty environment whose metatable
    /// falls back to that shared table, so what a script assigns stays on its own environment.
    /// </summary>
    internal sealed class BotScriptHost
    {
        public const string Folder = "bots"; // Data/Bots/<name>.lua

        private readonly LuaHost lua;          // the shared engine: interpreter, compile cache, content source, logging
        private readonly IContentSource source;// the layer this bot's folder lives in
        private readonly Table globals;        // the shared globals every script environment falls back to
        private readonly Dictionary<string, DynValue> required = new Dictionary<string, DynValue>(StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<string> reported = new HashSet<string>();

        public BotScriptHost(ContentDatabase content)
        {
            lua = content.Lua;
            source = content.Source;
            globals = BuildGlobals();
        }

        public IContentSource Source => source; // the bot's own layer — a bot script's require comes from here

        public GameCommons.Lua.ILuaLog Log => lua.Log;
        public Table NewTable() => lua.NewTable();
        public DynValue CreateCoroutine(DynValue fn) => lua.NewCoroutine(fn);
        public bool Call(DynValue fn, string context, out DynValue result, params DynValue[] args)
        {
            if (lua.TryCall(fn, context, args, out result, out string error)) return true;
            Report(context, error);
            return false;
        }
        public ResumeResult Resume(DynValue coroutine, string context, DynValue[] args, out bool failed)
        {
            ResumeResult result = lua.TryResume(coroutine, context, args, out string error);
            failed = error != null;
            if (failed) Report(context, error);
            return result;
        }
        private void Report(string context, string message)
        {
            // Each distinct context+message pair is logged once, so a script failing every tick
            // doesn't flood the log. Once more than 200 distinct errors are recorded, nothing more
            // is reported for this host.
            if (reported.Count > 200 || !reported.Add(context + message)) return;
            lua.Log.Error("[Bot] " + context + ": " + message);
        }

        public static DynValue Hook(Table module, string name) => LuaHost.Hook(module, name); // shared with the engine libraries

        private Table BuildGlobals()
        {
            Table g = lua.NewTable();
            Script script = lua.Script;                              // the interpreter's own standard (un-sandboxed) globals
            Table src = script.Globals;

            // Copy only what a script is allowed: the listed base functions, and copies of the math/string/table/coroutine
            // libraries. The functions themselves are shared.
            foreach (string name in BaseFunctions)
            {
                DynValue v = src.Get(name);                          // src is our interpreter's own globals, indexed directly
                // Base functions missing from the interpreter are skipped rather than set to nil,
                // so the shared table only holds names that exist.
                if (!v.IsNil()) g[name] = v;
            }
            // A string's metatable is the interpreter's own, so getmetatable hides it from bots.
            DynValue getMeta = g.Get("getmetatable");
            if (getMeta.Type == DataType.ClrFunction)
                g["getmetatable"] = DynValue.NewCallback((ctx, args) =>
                    args[0].Type == DataType.String ? DynValue.Nil : getMeta.Callback.Invoke(ctx, args.GetArray()));
            foreach (string name in Libraries)
            {
                DynValue lib = src.Get(name);
                if (lib.Type != DataType.Table) continue;
                // Bots get a fresh container so that assigning into math, string and similar on
                // the shared globals can't alter the interpreter's own libraries. The functions
                // inside are still the same objects.
                Table copy = lua.NewTable();                         // fresh container, shared contents
                foreach (TablePair p in lib.Table.Pairs) copy.Set(p.Key, p.Value);
                g[name] = copy;
            }
            // Bots get no global randomness.
            if (g.Get("math").Type == DataType.Table)
            {
                // The library table here is the copy made above, so clearing random and randomseed
                // only affects bots. The interpreter's own math table keeps them.
                g.Get("math").Table.Set("random", DynValue.Nil);
                g.Get("math").Table.Set("randomseed", DynValue.Nil);
            }

            // A copy of the Action table.
            Table action = lua.NewTable();
            DynValue actionSrc = src.Get("Action");
            if (actionSrc.Type == DataType.Table)
                foreach (TablePair p in actionSrc.Table.Pairs) action.Set(p.Key, p.Value);
            g["Action"] = action;
            g["TICK_MS"] = src.Get("TICK_MS");
            g["TICKS_PER_SECOND"] = src.Get("TICKS_PER_SECOND");
            // A read-only tunables table for the bots, which can't change game state.
            DynValue tuning = src.Get("tuning");
            // The bot-side tuning view has no owner. Any engine entities nested inside it read as
            // nil rather than as views.
            g["tuning"] = tuning.Type == DataType.Table ? UserData.Create(new ReadOnlyTable(tuning.Table, null)) : DynValue.Nil;

            GameCommons.Lua.ILuaLog log = lua.Log;
            g["log"] = (Action<string>)(msg => log.Info("[Bot] " + msg));
            g["warn"] = (Action<string>)(msg => log.Warning("[Bot] " + msg));
            g["print"] = (Action<string>)(msg => log.Info("[Bot] " + msg));
            g["require"] = DynValue.NewCallback(Require);            // resolves from this bot's folder
            return g;
        }

        /// <summary>The environment a script runs in: an empty table whose metatable's <c>__index</c> is the shared globals,
        /// so everything the script reads but never assigns falls through to them, and anything it assigns lands on its
        /// own table.</summary>
        private Table NewEnvironment()
        {
            Table env = lua.NewTable();
            Table meta = lua.NewTable();
            // __index is a table rather than a function. Reads that miss the environment fall
            // straight through to the shared globals, and writes always land on the environment
            // because no __newindex is set.
            meta["__index"] = globals;
            meta["__metatable"] = DynValue.False;                    // getmetatable(env) can't reach the shared globals
            env.MetaTable = meta;
            return env;
        }

        public Table LoadModule(string path, out string error)
        {
            DynValue result = lua.RunFile(path, NewEnvironment(), out error);
            // A null result means the run failed and error has already been set by RunFile. A
            // non-table result replaces that error with a type message.
            if (result == null) return null;
            if (result.Type == DataType.Table) return result.Table;
            error = "must return a table (got " + result.Type + ")";
            return null;
        }

        // Runs a module once in a fresh environment and caches its result by name.
        private DynValue Require(ScriptExecutionContext ctx, CallbackArguments args)
        {
            string name = args.AsType(0, "require", DataType.String, false).String;
            bool fromBase = name.StartsWith("base:", StringComparison.Ordinal);
            string module = fromBase ? name.Substring("base:".Length) : name;
            // The pattern admits only letters, digits, underscores and single slashes between
            // segments. Names like "../x", "a//b" or an empty name are refused before any path is
            // built.
            if (!ModuleName.IsMatch(module))
                throw new ScriptRuntimeException("require: bad module name '" + name + "'");
            // The cache is keyed by the full name, prefix included. "base:foo" and "foo" are
            // cached separately even when both resolve to the same file, and lookups ignore case.
            if (required.TryGetValue(name, out DynValue cached)) return cached;

            // The bots folder first, then the system folder; "base:" reads from the base layer instead of the bot's own.
            IContentSource from = fromBase ? LuaHost.BaseLayerOf(source) : source;
            string path = "bots/" + module + ".lua";
            // The bots path is only replaced when it's missing from the chosen layer. A bot module
            // shadows a system module of the same name, and the search never crosses into another
            // layer.
            if (!from.Exists(path)) path = "system/" + module + ".lua";
            if (!from.Exists(path)) throw new ScriptRuntimeException("require: no module '" + name + "' in Data/Bots or Data/System");
            // Each required module runs in its own fresh environment, so its top-level assignments
            // can't leak into the requiring script or into the shared globals.
            DynValue result = lua.RunFile(path, NewEnvironment(), out string error, from);
            if (result == null) throw new ScriptRuntimeException("require '" + name + "': " + error);
            // Caching true instead of nil means a module that returns nothing still counts as
            // loaded. It won't be run again on the next require.
            if (result.IsNil()) result = DynValue.True;              // Lua's convention for a module that returns nothing
            required[name] = result;
            return result;
        }

        private static readonly IReadOnlyList<string> BaseFunctions = new[]
        {
            "pairs", "ipairs", "next", "select", "type", "tostring", "tonumber", "error", "assert", "pcall",
            "setmetatable", "getmetatable", "rawget", "rawset", "rawequal", "rawlen", "unpack",
        };
        private static readonly IReadOnlyList<string> Libraries = new[] { "math", "string", "table", "coroutine" };
        private static readonly Regex ModuleName = new Regex("^[A-Za-z0-9_]+(/[A-Za-z0-9_]+)*$");
    }

    /// <summary>A read-only view of a Lua table: reads pass through (with nested tables wrapped the same way), every write
    /// throws, and the length/pairs/ipairs metamethods behave like the table itself, so <c>#names</c>, <c>pairs(names)</c>
    /// and <c>ipairs(names)</c> still work. Engine entities inside it are turned into the owner's views; functions and
    /// coroutines are hidden.</summary>
    public sealed class ReadOnlyTable : IUserDataType
    {
        private readonly Table table;
        private readonly BotLua owner;
        public ReadOnlyTable(Table table, BotLua owner) { this.table = table; this.owner = owner; }

        public DynValue Index(Script script, DynValue index, bool isDirectIndexing) => Wrap(table.Get(index));
        public bool SetIndex(Script script, DynValue index, DynValue value, bool isDirectIndexing)
            => throw new ScriptRuntimeException("bot scripts can't change game state: this table is read-only");

        public DynValue MetaIndex(Script script, string metaname)
        {
            switch (metaname)
            {
                // The length is the wrapped table's own border length. Without this metamethod,
                // #view on userdata would fail.
                case "__len": return DynValue.NewCallback((ctx, args) => DynValue.NewNumber(table.Length));
                case "__pairs": return DynValue.NewCallback(Pairs);
                case "__ipairs": return DynValue.NewCallback(IPairs);
                // Returning null leaves any other metamethod undefined, so comparisons, arithmetic
                // and concatenation on the view fail as they would for plain userdata.
                default: return null; // no other metamethods
            }
        }

        private DynValue Wrap(DynValue v)
        {
            switch (v.Type)
            {
                case DataType.Table: return UserData.Create(new ReadOnlyTable(v.Table, owner));
                // An engine entity becomes the owner's view of it; any other userdata is hidden.
                case DataType.UserData:
                    // Only entity wrappers are converted, and only when there is an owner to build
                    // a view. Without one, even an entity is hidden as nil.
                    if (owner != null && v.UserData.Object is EntityLua known) return owner.View(known.Entity);
                    return DynValue.Nil;
                // Functions and coroutines are never exposed.
                case DataType.ClrFunction:
                case DataType.Function:
                case DataType.Thread:
                    return DynValue.Nil;
                default: return v;
            }
        }

        private DynValue Pairs(ScriptExecutionContext ctx, CallbackArguments args)
        {
            // The keys are snapshotted up front. A key whose value has since become nil is skipped
            // when iteration reaches it, and keys added later are not visited.
            var keys = new List<DynValue>();
            foreach (DynValue key in table.Keys) keys.Add(key);
            int index = 0;
            DynValue iter = DynValue.NewCallback((c, a) =>
            {
                while (index < keys.Count)
                {
                    DynValue key = keys[index++], value = table.Get(key);
                    if (!value.IsNil()) return DynValue.NewTuple(key, Wrap(value));
                }
                return DynValue.Nil;
            });
            // The iterator ignores its state and control arguments and keeps its own position.
            // Each pairs() call therefore needs a fresh closure, and two loops never share
            // progress.
            return DynValue.NewTuple(iter, DynValue.Nil, DynValue.Nil);
        }

        private DynValue IPairs(ScriptExecutionContext ctx, CallbackArguments args)
        {
            int index = 0;
            DynValue iter = DynValue.NewCallback((c, a) =>
            {
                // Iteration stops at the first nil index, like Lua's ipairs. A table {1, nil, 3}
                // yields only index 1.
                DynValue value = table.Get(++index);
                return value.IsNil() ? DynValue.Nil : DynValue.NewTuple(DynValue.NewNumber(index), Wrap(value));
            });
            return DynValue.NewTuple(iter, DynValue.Nil, DynValue.Nil);
        }
    }

    /// <summary>The world, as a script sees it (<c>bot.world</c>): the clock, the play area, the match settings, and
    /// the actors in it.</summary>
    public sealed class BotWorldView
    {
        private readonly BotLua owner;
        internal BotWorldView(BotLua owner) { this.owner = owner; }

        private World World => owner.Bot.World;
        private UnityEngine.Rect Bounds => World.Config.Bounds;

        public int tick => World.Tick;
        public bool harmless => World.Harmless;
        /// <summary>The match's friendly fire as a percentage, or <c>0</c> for a bot that doesn't mind friendly fire.</summary>
        public int friendlyFire => owner.Bot.MindsFriendlyFire ? World.FriendlyFirePercent : 0;
        /// <summary>The match mode's key, or a custom mode's own id.</summary>
        public string matchType
            => World.MatchType == MatchType.Custom && World.CustomMode != null ? World.CustomMode.Id : MatchModes.Key(World.MatchType);
        public bool mountsAllowed => World.MountsAllowed;

        public float minX => Bounds.xMin;
        public float minY => Bounds.yMin;
        public float maxX => Bounds.xMax;
        public float maxY => Bounds.yMax;
        public float centerX => Bounds.center.x;
        public float centerY => Bounds.center.y;

        /// <summary>Every actor in the world (unbounded — see <c>actorsNear</c> for a radius), optionally filtered by id or tag.</summary>
        public Table actors(string idOrTag) => owner.ActorsNear(owner.Bot.Self.Position, float.MaxValue, idOrTag);
        /// <summary>Every actor within <paramref name="r"/> of (<paramref name="x"/>,<paramref name="y"/>),
        /// optionally filtered by id or tag.</summary>
        public Table actorsNear(float x, float y, float r, string idOrTag = null) => owner.ActorsNear(new UnityEngine.Vector2(x, y), r, idOrTag);
        /// <summary>Whether a <paramref name="radius"/>-sized body here would be blocked, by the bot's senses' own test.</summary>
        public bool blocked(float x, float y, float radius = 14f) => owner.Bot.Senses.Blocked(new UnityEngine.Vector2(x, y), radius);
        public bool inBounds(float x, float y, float margin = 0f)
            => x >= Bounds.xMin + margin && x <= Bounds.xMax - margin && y >= Bounds.yMin + margin && y <= Bounds.yMax - margin;
    }

    /// <summary>A fighter as a script sees it. Another fighter's position and velocity come from the bot's senses; the
    /// bot's own fighter reports exact values, and a few readings (memory, aim) are its own only.</summary>
    public sealed class BotFighterView
    {
        private readonly Fighter f;
        private readonly BotLua owner;
        internal BotFighterView(Fighter f, BotLua owner) { this.f = f; this.owner = owner; }

        [MoonSharp.Interpreter.MoonSharpHidden] public Fighter Fighter => f;

        private PlayerBot Bot => owner.Bot;
        private BotTrack Track => Bot.Senses.Track(f);
        /// <summary>
        /// A fighter the senses aren't tracking falls back to its true position. Its velocity falls
        /// back to zero rather than the true velocity.
        /// </summary>
        private UnityEngine.Vector2 Pos => isMe ? f.Position : Track?.Position ?? f.Position;
        private UnityEngine.Vector2 Vel => isMe ? Bot.Senses.SelfVelocity : Track?.Velocity ?? UnityEngine.Vector2.zero;
        private BotStyle Style => owner.Library.Tactics(f.Def.Id)?.Style;

        public int id => f.Id;
        public string classId => f.Def.Id;
        public string name => f.Name;
        public int team => (int)f.Team;
        public bool isMe => ReferenceEquals(f, Bot.Self);
        public bool isEnemy => f.Team != Bot.Self.Team;
        public bool isAlly => !isMe && f.Team == Bot.Self.Team;

        public float x => Pos.x;
        public float y => Pos.y;
        /// <summary>Velocity (units/tick): exact for the bot's own fighter, from its track for anyone else.</summary>
        public float vx => Vel.x;
        public float vy => Vel.y;
        public float speedNow => Vel.magnitude;
        /// <summary>The fighter's facing angle, in radians.</summary>
        public float rotation => f.Rotation;
        public float facingX => UnityEngine.Mathf.Cos(f.Rotation);
        public float facingY => UnityEngine.Mathf.Sin(f.Rotation);
        public float radius => f.HitBox.Radius;
        public float finalSize => f.FinalSizeMultiplier;
        /// <summary>Distance from the bot's own fighter.</summary>
        public float distance => (Pos - Bot.Self.Position).magnitude;
        /// <summary>The angle from the bot's own fighter to this one.</summary>
        public float angle => SimMath.Angle(Pos - Bot.Self.Position);

        public DynValue predict(float ticks)
        {
            // Straight-line extrapolation along the current velocity.
            UnityEngine.Vector2 at = Pos + Vel * ticks;
            return DynValue.NewTuple(DynValue.NewNumber(at.x), DynValue.NewNumber(at.y));
        }

        public float distanceTo(float px, float py) => (Pos - new UnityEngine.Vector2(px, py)).magnitude;
        /// <summary>Whether this fighter's facing is within <paramref name="arc"/> (in radians) of the point.</summary>
        public bool facing(float px, float py, float arc)
        {
            // This measures from the true position, not the sensed one used by x, y and distance.
            // A target exactly on the fighter counts as not faced.
            UnityEngine.Vector2 to = new UnityEngine.Vector2(px, py) - f.Position;
            return to != UnityEngine.Vector2.zero && UnityEngine.Mathf.Abs(SimMath.AngleDelta(f.Rotation, SimMath.Angle(to))) < arc;
        }
        public bool facingMe(float arc = 0.5f) => facing(Bot.Self.Position.x, Bot.Self.Position.y, arc);
        public bool backTurnedTo(float px, float py, float arc)
            => SimMath.IsBackTurnedTo(f.Position, f.Rotation, new UnityEngine.Vector2(px, py), arc);

        public float health => f.Health;
        public float maxHealth => f.MaxHealth;
        public float healthPercent => f.HealthPercent;
        public float energy => f.Energy;
        public float maxEnergy => f.MaxEnergy;
        public bool ultReady => f.UltReady;
        public bool ult => f.IsUlt;
        public float charge => f.Charge;
        public float maxCharge => f.MaxCharge;
        /// <summary><c>charge / maxCharge</c>, 0–1; <c>0</c> when there's no cap.</summary>
        public float chargePercent
        {
            // Example: charge 30 with maxCharge 120 gives 0.25. Charge above the cap clamps to 1.
            get { return f.MaxCharge > 0f ? UnityEngine.Mathf.Clamp01(f.Charge / f.MaxCharge) : 0f; }
        }
        public bool busy => f.Busy;
        public bool ghost => f.IsGhost;
        /// <summary>Whether the fighter is visible right now; always true for the bot's own fighter.</summary>
        public bool visible => isMe || f.IsVisible;
        public bool stunned => f.HasStatus("stun");
        public bool slowed => f.HasStatus("slow");
        public bool dumb => f.HasStatus("dumb");
        public bool etheral => f.HasStatus("etheral");
        public bool invulnerable => f.IsInvulnerable;
        public bool canAct => f.CanAct;
        public bool canMove => f.CanMove;
        public bool canRotate => f.CanRotate;
        public int lives => f.Lives;
        /// <summary>The label the fighter shows this tick, or nil.</summary>
        public DynValue label => f.TickLabel != null ? DynValue.NewString(f.TickLabel) : DynValue.Nil;
        public int frameCol => f.FrameCol;
        public int frameRow => f.FrameRow;
        /// <summary>The fighter's current action.</summary>
        public DynValue action => FighterLua.Of(f).currentAction;
        /// <summary>True if the fighter's current action is the named one.</summary>
        public bool isPerforming(string actionName) => FighterLua.Of(f).isPerforming(actionName);
        /// <summary>True while the status effect is active.</summary>
        public bool hasStatus(string statusId) => f.HasStatus(statusId);
        /// <summary>Ticks left on the status effect, 0 if none.</summary>
        public int statusTime(string statusId) => f.FindStatus(statusId)?.TicksLeft ?? 0;
        /// <summary>The fighter class's reach from the bot library's tactics, 300 if it has none.</summary>
        public float reach => Style?.Reach ?? 300f;
        public bool melee => Style?.Melee ?? false;
        /// <summary>The fighter class's preferred range from the bot library's tactics, 280 if it has none.</summary>
        public float preferredRange => Style?.Range ?? 280f;
        public float speed => f.TickSpeed;
        public float runSpeed => f.RunSpeed;
        public bool idle => f.WasIdle;

        /// <summary>A read-only view of the bot's own fighter's vars; nil for anyone else.</summary>
        public DynValue vars => isMe ? UserData.Create(new ReadOnlyTable(EntityLua.Wrap(f).vars, owner)) : DynValue.Nil;
        /// <summary>The bot's own fighter's cursor; 0 for anyone else.</summary>
        public float aimX => isMe ? f.Cursor.x : 0f;
        public float aimY => isMe ? f.Cursor.y : 0f;

        /// <summary>The actors belonging to this fighter — see <see cref="BotLua.ActorList"/>.</summary>
        public Table actors(string idOrTag = null) => owner.ActorList(f, idOrTag);
        public override string ToString() => "view:" + f;
    }

    /// <summary>An actor — a projectile, hazard or other object — as a script sees it: what it is, who owns it, where it
    /// is and which way it's going.</summary>
    public sealed class BotActorView
    {
        private readonly Actor a;
        private readonly BotLua lua;
        internal BotActorView(Actor a, BotLua owner) { this.a = a; lua = owner; }

        [MoonSharp.Interpreter.MoonSharpHidden] public Actor Actor => a;

        /// <summary>An actor's velocity (units/tick): <c>Direction × Speed</c> for a moving actor, otherwise its
        /// displacement since the last position.</summary>
        private UnityEngine.Vector2 Vel => a.Def.Movement == MovementMode.Moving
            ? (a.Moving ? a.Direction * a.Speed : UnityEngine.Vector2.zero)
            : a.Position - a.LastPosition;

        public int id => a.Id;
        /// <summary>What it is: the actor definition's id.</summary>
        public string kind => a.Def.Id;
        public int team => (int)a.Team;
        public bool isEnemy => a.Team != lua.Bot.Self.Team;
        public bool isMine => ReferenceEquals(a.Owner, lua.Bot.Self);
        /// <summary>
        /// Whether an ownerless actor gives nil here depends on View, which isn't shown.
        /// </summary>
        public DynValue owner => lua.View(a.Owner);
        public bool hasTag(string tag) => a.HasTag(tag);
        public float x => a.Position.x;
        public float y => a.Position.y;
        public float vx => Vel.x;
        public float vy => Vel.y;
        public float dirX => a.Direction.x;
        public float dirY => a.Direction.y;
        public float speed => a.Speed;
        public float rotation => a.Rotation;
        public float width => a.Width;
        public float length => a.Length;
        /// <summary>Half-extent: a circle's radius, otherwise the larger half-size.</summary>
        public float radius => a.HitBox.Kind == ShapeKind.Circle
            ? a.HitBox.HalfWidth
            : UnityEngine.Mathf.Max(a.HitBox.HalfWidth, a.HitBox.HalfLength);
        public float time => a.Time;
        public float totalTime => a.TotalTime;
        public float damage => a.Damage;
        public bool moving => a.Moving;
        public bool dead => a.IsDead;
        public float distance => (a.Position - lua.Bot.Self.Position).magnitude;
        public float distanceTo(float px, float py) => (a.Position - new UnityEngine.Vector2(px, py)).magnitude;
        /// <summary>A read-only view of the actor's script state, or nil if it has none.</summary>
        public DynValue vars
        {
            get
            {
                var t = a.ScriptState as Table;
                // Script state that isn't a Lua table, including none at all, reads as nil rather
                // than as an empty view.
                return t != null ? UserData.Create(new ReadOnlyTable(t, lua)) : DynValue.Nil;
            }
        }
        public override string ToString() => "view:" + a;
    }
}
