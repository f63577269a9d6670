using System;
using System.Collections.Generic;
using System.Linq;
using MoonSharp.Interpreter;
using MoonSharp.Interpreter.Debugging;
using MoonSharp.Interpreter.Loaders;
using Newtonsoft.Json.Linq;
using GameCommons.Lua;
using CyleMex.Model;

namespace CyleMex.Scripting
{
    /// <summary>Owns a match's MoonSharp script, its bridge globals and the callback pipeline.</summary>
    public sealed class LuaHost
    {
        private readonly IContentSource source;

        /// <summary>The world whose content this host runs, null between matches.</summary>
        private World boundWorld;

        /// <summary>File loads in flight: require works only while one runs.</summary>
        private int loading;

        /// <summary>The NOW marker a phase hands back to go on inside the same update.</summary>
        private readonly DynValue now;

        /// <summary>The DONE marker a phase hands back when the action is over.</summary>
        private readonly DynValue done;

        /// <summary>Scripts are immutable after load, so the required modules are shared by everything this host runs.</summary>
        private readonly Dictionary<string, DynValue> required =
            new Dictionary<string, DynValue>(StringComparer.Ordinal);

        /// <summary>The modules' names being run, for the circular require's error.</summary>
        private readonly List<string> requireStack = new List<string>();

        /// <summary>How many phase changes an action may make within one update.</summary>
        public const int MaxPhaseHops = 16;

        /// <summary>The prefix by which a require names the base game's own file.</summary>
        public const string BasePrefix = "base:";

        /// <summary>What every script of this content database reports and is bounded by.</summary>
        public LuaHealth Health { get; } = new LuaHealth();

        /// <summary>
        /// A script engine for one content database with its own log and budget.
        /// </summary>
        internal LuaHost(IContentSource source, LuaLimits limits, ILuaLog log, string label)
        {
            // Register the marshalled types before the bridge appears.
            LuaTypes.RegisterOnce();
            this.source = source;
            Log = log;
            Label = label;
            Budget = new LuaBudget(limits ?? LuaLimits.Default, Health,
                f => { if (Health.Retire(f)) Log.Error($"[Lua] [{Label}] the scripts were stopped: {f}"); },
                () => Tick);
            Script = LuaSandbox.NewScript();
            Table action = new Table(Script);
            action["NONE"] = 0; action["PRIMARY"] = 1; action["SECONDARY"] = 2;
            action["E"] = 3; action["R"] = 4; action["Q"] = 5;
            action["MOBILITY"] = 6; action["ULTIMATE"] = 7; action["MOBILITY_PRIMARY"] = 8;
            action["MOBILITY_SECONDARY"] = 9; action["MOUNT"] = 10; action["BOTH"] = 11; action["FREEZE"] = 127;
            Script.Globals["Action"] = action;
            Script.Globals["TICK_MS"] = 16;
            // An action's tick hands one of these back: NOW goes on inside the same update.
            now = Sentinel(Script, "NOW");
            done = Sentinel(Script, "DONE");
            Script.Globals["NOW"] = now;
            Script.Globals["DONE"] = done;
            Script.Globals["TICKS_PER_SECOND"] = 60;
            Script.Globals["tuning"] = new Table(Script);
            Script.Globals["world"] = DynValue.Nil;
            LuaSandbox.Apply(Script, Budget, Log, Require,
                "the match seeds the random numbers");
            // The engine's own draw, so the value comes from the simulation's stream.
            Script.Globals.Get("math").Table["random"] = DynValue.NewCallback(Random, "random");
            // The budget counts the script's instructions through the debugger hook.
            Script.AttachDebugger(Budget);
            Script.DebuggerEnabled = true;
            DebuggerFeedOff = StopDebuggerFeed(Script);
        }

        /// <summary>Whether the script's own debugger field could be cleared after the budget was attached.</summary>
        public bool DebuggerFeedOff { get; }

        /// <summary>Clears the script's private debugger field; false when the field is missing or cannot be set.</summary>
        private static bool StopDebuggerFeed(Script script)
        {
            // The field is found by name through reflection; the type check makes sure only a
            // field of the expected type is cleared.
            var field = typeof(Script).GetField("m_Debugger",
                System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
            if (field == null || field.FieldType != typeof(IDebugger)) return false;
            // A failed set is reported as false rather than thrown, and the result is kept in
            // DebuggerFeedOff.
            try { field.SetValue(script, null); return true; }
            catch (Exception) { return false; }
        }

        public Script Script { get; private set; }

        /// <summary>Set while content loads: every file it runs marks a script ran.</summary>
        internal ContentLoadProgress LoadProgress { get; set; }

        /// <summary>A named marker value: its table is gated so Lua cannot overwrite or redefine it.</summary>
        private static DynValue Sentinel(Script script, string name)
        {
            var gate = new Table(script);
            gate["__newindex"] = DynValue.NewCallback(
                (c, a) => throw new ScriptRuntimeException(name + " cannot be changed"));
            gate["__tostring"] = DynValue.NewCallback((c, a) => DynValue.NewString(name));
            // A __metatable field makes getmetatable return the name and makes setmetatable fail
            // on this table.
            gate["__metatable"] = DynValue.NewString(name); // setting another metatable is refused too
            return DynValue.NewTable(new Table(script) { MetaTable = gate });
        }

        public LuaBudget Budget { get; }

        public ILuaLog Log { get; }

        /// <summary>Names the runtime log lines, so a player can tell the main game script's errors from an addon's.</summary>
        public string Label { get; }

        /// <summary>The world these scripts are running against, null between matches.</summary>
        public World BoundWorld => boundWorld;

        /// <summary>The match's host behind a world: worlds and scripts come from the same content database.</summary>
        public static LuaHost Of(World world)
        {
            return ((ContentDatabase)world.Content).Lua;
        }

        /// <summary>A hook a loaded script returned, or null when the script has no such method: missing hooks are simply skipped.</summary>
        public static DynValue Hook(Table module, string name)
        {
            if (module == null) return null;
            DynValue value = module.Get(name);
            return value.Type == DataType.Function ? value : null;
        }

        /// <summary>Points the host bridge at a world for the duration of a match.</summary>
        public void BindWorld(World world)
        {
            // A world belongs to the host of the database that made it; binding any other host's
            // world throws.
            if (((world.Content as ContentDatabase)?.Lua) != this)
                throw new InvalidOperationException("[" + Label + "] a world is bound to the host of its own content database");
            // Rebinding the same world is allowed and only refreshes the bridge.
            if (boundWorld != null && boundWorld != world)
                throw new InvalidOperationException("[" + Label + "] this content database already runs a simulation; end it before creating another");
            boundWorld = world;
            Script.Globals["world"] = UserData.Create(new WorldLua(this, world));
        }

        /// <summary>The match ended: the bridge goes with it, this content lives on for the next one.</summary>
        public void Unbind(World world)
        {
            // Unbinding a world that is not bound is ignored, so an old match ending late cannot
            // clear the current one.
            if (boundWorld != world) return;
            boundWorld = null;
            Script.Globals["world"] = DynValue.Nil;
        }

        /// <summary>
        /// The tick is -1 between matches, which ErrorFlood treats as no match running.
        /// </summary>
        private int Tick => boundWorld?.Tick ?? -1;

        // Draws come from the stream of the entity a callback is scoped to (StreamOf), otherwise from the world's own stream.

        /// <summary>Lua's math.random, drawn from the running stream (see <see cref="StreamOf"/>).</summary>
        private DynValue Random(ScriptExecutionContext context, CallbackArguments args)
        {
            if (boundWorld == null) throw new ScriptRuntimeException("math.random: no match is running");
            int count = args.Count;
            if (count == 0) return DynValue.NewNumber(DrawValue()); // Lua contract: [0, 1)
            int min = 1, max;
            // Arguments are truncated toward zero by the int cast, so random(2.9) behaves as
            // random(2).
            max = (int)args.AsType(0, "random", DataType.Number).Number;
            if (count > 1) { min = max; max = (int)args.AsType(1, "random", DataType.Number).Number; }
            // Refusing int.MaxValue keeps max + 1 below from overflowing. For example, random(3)
            // gives min 1 and max 3, so DrawRange(1, 4) returns 1 plus a draw modulo 3.
            if (min > max || max == int.MaxValue) throw new ScriptRuntimeException("bad argument to 'random' (interval is empty or too large)");
            return DynValue.NewNumber(DrawRange(min, max + 1));
        }

        /// <summary>
        /// The stream scope of a callback keyed on an entity: the entity's own stream, or the world's for an actor without an owner.
        /// </summary>
        internal StreamScope StreamOf(Entity e)
        {
            Actor actor = e as Actor;
            // An actor with no owner draws from the world's stream (stream null), but its Id still
            // becomes the event context. A null entity gives context 0.
            return new StreamScope(this, actor != null && actor.Owner == null ? null : e, e?.Id ?? 0);
        }

        /// <summary>
        /// Calls a script function under the budget: a script error is logged and nil comes back.
        /// </summary>
        public MoonSharp.Interpreter.DynValue Call(MoonSharp.Interpreter.DynValue fn, string context, params MoonSharp.Interpreter.DynValue[] args)
        {
            string error;
            MoonSharp.Interpreter.DynValue result = Invoke(fn, context, args, out error);
            if (error != null) Log.Error("[Lua] " + context + ": " + error);
            return result;
        }

        /// <summary>Same as <see cref="Call"/> but hands the script error back instead of logging it.</summary>
        public bool TryCall(MoonSharp.Interpreter.DynValue fn, string context, MoonSharp.Interpreter.DynValue[] args, out MoonSharp.Interpreter.DynValue result, out string error)
        {
            result = Invoke(fn, context, args, out error);
            return error == null;
        }

        /// <summary>
        /// One script entry point under the budget: a script error comes back, a budget fault inside an outer entry unwinds it.
        /// </summary>
        private MoonSharp.Interpreter.DynValue Invoke(MoonSharp.Interpreter.DynValue fn, string context, MoonSharp.Interpreter.DynValue[] args, out string error)
        {
            error = null;
            // A fn that is not a function comes back as nil without an error, so missing hooks
            // read like hooks that returned nothing.
            if (Health.Faulted || fn == null || fn.Type != DataType.Function) return MoonSharp.Interpreter.DynValue.Nil;
            try
            {
                Budget.Enter(context, false);
                return Script.Call(fn, args);
            }
            catch (Exception ex)
            {
                error = Failed(ex, context);
                // Failed returns null only for a budget fault, which has already stopped the
                // scripts. When this call is nested inside another entry, the exception is
                // rethrown so the outer script unwinds instead of running on after the stop.
                if (error == null && Budget.Depth > 1) throw; // a fault of the shared budget: the script containing this call is unwinding
                return MoonSharp.Interpreter.DynValue.Nil;
            }
            finally { Budget.Exit(); }
        }

        /// <summary>
        /// A coroutine's next step under the budget and the host's fault handling: the coroutine ending or faulting both read
        /// as <see cref="ResumeResult.Ended"/>.
        /// </summary>
        public ResumeResult TryResume(MoonSharp.Interpreter.DynValue coroutine, string context, MoonSharp.Interpreter.DynValue[] args, out string error)
        {
            error = null;
            if (Health.Faulted) return ResumeResult.Ended;
            try
            {
                Budget.Enter(context, false);
                var co = coroutine.Coroutine;
                co.Resume(args);
                // Reporting Yielded versus Ended depends only on the coroutine's state after this
                // resume.
                return co.State == CoroutineState.Dead ? ResumeResult.Ended : ResumeResult.Yielded;
            }
            catch (Exception ex)
            {
                error = Failed(ex, context);
                if (error == null && Budget.Depth > 1) throw; // a fault of the outer budget: the script above unwinds
                return ResumeResult.Ended;
            }
            finally { Budget.Exit(); }
        }

        /// <summary>One tick of an action's thread, the first with its self and arguments.</summary>
        internal ResumeResult Resume(ActionTrack t, MoonSharp.Interpreter.DynValue self)
        {
            // Only the first resume passes self and the start arguments; later resumes pass
            // nothing, as the coroutine picks up after its yield.
            var args = t.Started ? Array.Empty<MoonSharp.Interpreter.DynValue>() : new[] { self, t.StartArgs };
            t.Started = true;
            string error;
            ResumeResult result = TryResume(t.Thread, t.Context, args, out error);
            if (error != null) Log.Error("[Lua] " + t.Context + ": " + error);
            if (result == ResumeResult.Ended) t.Stopped = true;
            return result;
        }

        /// <summary>
        /// An action's tick under its phases: the current phase's function is called with its state and how many ticks it has
        /// lasted (the start function with the arguments StartAction passed); what it returns advances the runner.
        /// </summary>
        internal void StepPhases(ActionTrack t, MoonSharp.Interpreter.DynValue self)
        {
            // Once the scripts are stopped, every action stops on its next tick without calling
            // Lua.
            if (Health.Faulted) { t.Stopped = true; return; }
            try
            {
                Budget.Enter(t.Context, false);
                var state = MoonSharp.Interpreter.DynValue.NewTable(t.State);
                MoonSharp.Interpreter.DynValue result;
                bool firstPhase = !t.Started;
                if (firstPhase)
                {
                    t.Started = true;
                    result = Script.Call(PhaseFunction(t, "start"), self, state, t.StartArgs);
                }
                else result = Script.Call(PhaseFunction(t, t.Phase), self, state, MoonSharp.Interpreter.DynValue.NewNumber(t.PhaseTicks));
                const int maxHops = MaxPhaseHops;
                // The loop handles every result, the first one included; only NOW hand-offs carry
                // it to another pass.
                for (int hops = 0; ; hops++)
                {
                    // A phase function may have stopped the action itself, so that is checked
                    // before its results are read.
                    if (t.Stopped) return; // Stop() inside a phase function: this update is over
                    MoonSharp.Interpreter.DynValue next, next2;
                    First(result, out next, out next2);
                    if (next.IsNil())
                    {
                        // Start must name a phase or return DONE; returning nothing is an error
                        // only for the start call.
                        if (firstPhase) throw new ScriptRuntimeException("start returns the first phase's name or DONE");
                        // PhaseTicks grows only when a phase returns nothing. A switch resets it
                        // to 0, so a phase's function sees 0 on its first call.
                        t.PhaseTicks++;
                        return; // the phase continues next update
                    }
                    // DONE is compared by identity with the host's own sentinel table, which Lua
                    // cannot replace because its metatable refuses writes.
                    if (next.Equals(done)) { t.Stopped = true; return; } // the action is over
                    if (next.Type != DataType.String) throw new ScriptRuntimeException("a phase returns a phase name, DONE or nothing (got a " + next.Type.ToString().ToLowerInvariant() + ")");
                    // Looking the phase up first, so a malformed hand-off (such as a typoed phase) still throws an error.
                    var phaseFn = PhaseFunction(t, next.String);
                    t.Phase = next.String;
                    t.PhaseTicks = 0;
                    firstPhase = false;
                    // Without NOW the new phase's function first runs on the next update, with
                    // PhaseTicks 0. Any second result other than NOW or nil is a script error.
                    if (!next2.Equals(now)) { if (!next2.IsNil()) throw new ScriptRuntimeException("a phase's second result is NOW or nothing"); return; }
                    // The check runs after the switch. Once the starting call has run, at most
                    // MaxPhaseHops further phase functions run in one update, and the next NOW
                    // hand-off throws.
                    if (hops >= maxHops) throw new ScriptRuntimeException("more than " + maxHops + " phases in one update (a loop that never waits?)");
                    result = Script.Call(phaseFn, self, state, MoonSharp.Interpreter.DynValue.NewNumber(0));
                }
            }
            catch (Exception ex)
            {
                string error = Failed(ex, t.Context);
                if (error == null && Budget.Depth > 1) throw;
                if (error != null) Log.Error("[Lua] " + t.Context + ": " + error);
                t.Stopped = true;
            }
            finally { Budget.Exit(); }
        }

        /// <summary>The action's function for a phase; a script error when it has none.</summary>
        private static MoonSharp.Interpreter.DynValue PhaseFunction(ActionTrack t, string phase)
        {
            var fn = t.Phases.Get(phase);
            if (fn.Type != DataType.Function) throw new ScriptRuntimeException(t.ActionName + " has no phase '" + phase + "'");
            return fn;
        }

        /// <summary>A phase function's first two results, both scalar; surplus results are ignored.</summary>
        private static void First(MoonSharp.Interpreter.DynValue result, out MoonSharp.Interpreter.DynValue a, out MoonSharp.Interpreter.DynValue b)
        {
            a = MoonSharp.Interpreter.DynValue.Nil; b = MoonSharp.Interpreter.DynValue.Nil;
            if (result == null || result.Type == DataType.Void) return;
            if (result.Type != DataType.Tuple) { a = result; return; }
            MoonSharp.Interpreter.DynValue[] results = result.Tuple;
            // ToScalar flattens a nested tuple to its first value, so only one value lands in each
            // slot.
            if (results.Length > 0) a = results[0].ToScalar();
            if (results.Length > 1) b = results[1].ToScalar();
        }

        /// <summary>Runs one content file under the budget: a script fault comes back as the error, with a null result.</summary>
        public MoonSharp.Interpreter.DynValue RunFile(string path, Table env, out string error)
        {
            return RunFile(path, env, out error, null);
        }

        /// <param name="from">Whose files the evaluation reads: null is this content database's own.</param>
        public MoonSharp.Interpreter.DynValue RunFile(string path, Table env, out string error, IContentSource from)
        {
            error = null;
            from = from ?? source;
            if (Health.Faulted)
            {
                error = "the scripts were stopped: " + Health.Fault;
                return null;
            }
            if (!from.Exists(path)) { error = "file not found"; return null; }
            string code = from.ReadText(path);
            // The scan must come before DoString, because a deeply nested source could overflow
            // the stack while parsing, and that cannot be caught.
            string prescan = PackageRules.PreScanLua(code, 4096); // before the parser sees it: a stack overflow while parsing kills the process
            if (prescan != null)
            {
                error = "refused before parsing: " + prescan;
                Health.RecordError(path, error);
                return null;
            }
            // Loading is raised before the try and lowered in finally, so Require accepts calls
            // only while some file's chunk is running, even when files nest.
            loading++;
            try
            {
                // The file's chunk runs as a budget entry of its own.
                Budget.Enter(path, true);
                // Only files of this host's own source get an origin tag in their chunk name;
                // files read from another source keep their bare path.
                string chunk = from == source ? ChunkName(path) : path;
                return Script.DoString(code, env, chunk);
            }
            catch (Exception ex)
            {
                error = Failed(ex, path);
                if (error == null)
                {
                    // The budget, not the script: inside an outer entry it unwinds, otherwise the fault is this file's error.
                    if (Budget.Depth > 1) throw;
                    // A budget fault at the outermost entry is reported as this file's error,
                    // since nothing above it is left to unwind.
                    error = "the scripts were stopped: " + Health.Fault;
                }
                else if (ex is SyntaxErrorException) error = "syntax error: " + error;
                return null;
            }
            finally
            {
                Budget.Exit();
                loading--;
                LoadProgress?.Ran();
            }
        }

        /// <summary>A module another script required, by its module name; null when none was loaded.</summary>
        internal DynValue LoadedModule(string name)
        {
            string path = LuaSandbox.ModulePath(name);
            DynValue value;
            return path != null && required.TryGetValue(path, out value) ? value : null;
        }

        /// <summary>
        /// Parses a source text on a scratch script and hands the first syntax error back (null when the code parses),
        /// without the file being run.
        /// </summary>
        public static string CompileCheck(string code, string chunkName)
        {
            string prescan = PackageRules.PreScanLua(code, 4096); // the scratch script parses the same text; refuse within the parser's own limits first
            // CompileCheck applies the same pre-scan limit as loading, so a file that passes here
            // is not refused later for its depth.
            if (prescan != null) return "refused before parsing: " + prescan;
            try
            {
                // The scratch script has no core modules and is only parsed, never run.
                new Script(CoreModules.None).LoadString(code, null, chunkName);
                return null;
            }
            catch (InterpreterException ex)
            {
                return ex.DecoratedMessage ?? ex.Message;
            }
        }

        /// <summary>What an error says a chunk's file is called: the base layer's own names stay bare.</summary>
        private string ChunkName(string path)
        {
            string origin = source.OriginOf(path);
            // Files from the base layer or with no known origin keep their bare path; others are
            // prefixed with their origin in brackets.
            return origin == null || origin == "base" ? path : "[" + origin + "] " + path;
        }

        /// <summary>
        /// require: runs a module file once (from system/ first, then the root) and hands back what it returned, cached for
        /// later requires. A "base:" prefix reads the file from the base game's own layer; with a tuning section's name as a
        /// second argument, that file's own tuning entry reads the named section instead.
        /// </summary>
        internal DynValue Require(ScriptExecutionContext ctx, CallbackArguments args)
        {
            string name = args.AsType(0, "require", DataType.String).String;
            // Require outside file loading is refused, so modules are only ever run at load time
            // and the cache cannot change during a match.
            if (loading == 0) throw new ScriptRuntimeException("require works only while scripts load: call it at the top of the file");
            bool baseLayer = name.StartsWith(BasePrefix, StringComparison.Ordinal);
            string module = LuaSandbox.ModulePath(baseLayer ? name.Substring(BasePrefix.Length) : name);
            if (module == null) throw new ScriptRuntimeException("require: '" + name + "' is not a module name");
            // The tuning alias: which section the file's tuning.* reads (see the method's comment).
            string section = null;
            if (args.Count > 1 && !args[1].IsNil())
            {
                // Tuning aliases exist only for base files, because the alias changes what that
                // file's own tuning entry reads.
                if (!baseLayer) throw new ScriptRuntimeException("require: a tuning name goes only with a \"base:\" module");
                section = args.AsType(1, "require", DataType.String).String;
                if (!IsTuningName(section)) throw new ScriptRuntimeException("require: '" + section + "' is not a tuning section's name");
            }
            // Each alias gets its own cache key, so one base file may be loaded once per section.
            // For example, "base:ui/hud" with "hud_alt" is cached as "base:ui/hud@hud_alt".
            string key = baseLayer ? BasePrefix + module + (section != null ? "@" + section : "") : module;
            DynValue cached;
            // The cache is checked before the cycle check, so requiring a module that has already
            // finished is never treated as circular.
            if (required.TryGetValue(key, out cached)) return cached;
            // A base layer's file names resolve all the way down, whatever layering sits above: the user layers' helpers are theirs.
            IContentSource origin = baseLayer ? BaseLayerOf(source) : source;
            // A file under system/ shadows a root file of the same module name.
            string path = origin.Exists("system/" + module + ".lua") ? "system/" + module + ".lua" : (origin.Exists(module + ".lua") ? module + ".lua" : null);
            if (path == null) throw new ScriptRuntimeException("require: no module '" + name + "'" + (baseLayer ? " in the game's own files" : ""));
            // The stack holds cache keys, so the same base file under two different sections is
            // not counted as a cycle.
            if (requireStack.Contains(key)) throw new ScriptRuntimeException("circular require: " + string.Join(" -> ", requireStack) + " -> " + key);
            string code = origin.ReadText(path);
            string prescan = PackageRules.PreScanLua(code, 4096); // before the parser sees it: a stack overflow while parsing kills the process
            if (prescan != null) throw new ScriptRuntimeException(path + " refused before parsing: " + prescan);
            // The key is pushed only after the pre-scan passes, so a refused file leaves the stack
            // as it was; finally pops it even when the chunk throws.
            requireStack.Add(key);
            try
            {
                // Under a tuning alias the chunk's global environment is the switched view: "tuning" in it reads the named
                // section, the other globals read through to the script's own, writes land in the view itself.
                var chunk = Script.LoadString(code, section != null ? TuningAliasEnv(module, section) : null, baseLayer ? path : ChunkName(path));
                // The chunk runs through the calling context, inside the budget entry of the file
                // that required it.
                DynValue result = ctx.Call(chunk);
                // Only a module's first return value is kept.
                if (result.Type == DataType.Tuple) result = result.Tuple.Length > 0 ? result.Tuple[0] : DynValue.Nil;
                // A module that returns nothing counts as done: redo requires of it are no-ops.
                if (result.IsNil()) result = DynValue.True;
                required[key] = result;
                return result;
            }
            finally
            {
                requireStack.RemoveAt(requireStack.Count - 1);
                LoadProgress?.Ran();
            }
        }

        /// <summary>A tuning section's name: lowercase ASCII letters, digits and underscores, from a lowercase letter, 64 at most.</summary>
        private static bool IsTuningName(string name)
        {
            // The first character must be a lowercase letter and the name at most 64 characters;
            // an empty or null name is refused.
            if (string.IsNullOrEmpty(name) || name.Length > 64 || name[0] < 'a' || name[0] > 'z') return false;
            foreach (char c in name)
            {
                if (c < 'a' || c > 'z') { if (c < '0' || c > '9') { if (c != '_') return false; } }
            }
            return true;
        }

        /// <summary>
        /// The view a chunk reads the globals from while its tuning alias runs: its "tuning" reads the global tuning table with
        /// the module's own entry answered by the named section and cannot be written; every other global reads through to the
        /// script's own.
        /// </summary>
        private Table TuningAliasEnv(string module, string alias)
        {
            // The module's last path segment is its own tuning key. For example, "ui/hud" gives
            // "hud".
            string own = module.Substring(module.LastIndexOf('/') + 1);
            Table globals = Script.Globals;
            Table scratch = new Table(Script);
            Table routed = new Table(Script);
            routed["__index"] = DynValue.NewCallback((c, a) =>
            {
                DynValue section = globals.Get("tuning");
                // The global tuning table is read on every access, so a later SetGlobal of
                // "tuning" is seen here. Only the file's own key is redirected to the alias; all
                // other keys read straight through.
                return section.Type == DataType.Table ? section.Table.Get(a[1].Type == DataType.String && a[1].String == own ? DynValue.NewString(alias) : a[1]) : DynValue.Nil;
            }, "tuning");
            routed["__newindex"] = DynValue.NewCallback((c, a) => { throw new ScriptRuntimeException("tuning cannot be changed"); }, "tuning");
            scratch.MetaTable = routed;
            Table env = new Table(Script) { ["tuning"] = scratch };
            Table inherit = new Table(Script);
            // Reads fall through to the script's globals, but assignments stay in this env table,
            // so an aliased file cannot set globals for other scripts.
            inherit["__index"] = globals;
            env.MetaTable = inherit;
            return env;
        }

        /// <summary>The bottom layer of a possibly layered content source.</summary>
        internal static IContentSource BaseLayerOf(IContentSource source)
        {
            while (source is LayeredSource layered) source = layered.Base;
            return source;
        }


        /// <summary>Convenience for module-style files: the script must return a table.</summary>
        public Table LoadModule(string path, out string error)
        {
            DynValue returned = RunFile(path, null, out error);
            if (returned == null) return null;
            // A nil result from RunFile already carries an error; a value that is not a table gets
            // an error here.
            if (returned.Type != DataType.Table) { error = "must return a table (got " + returned.Type + ")"; return null; }
            return returned.Table;
        }

        /// <summary>
        /// Records a fault: a script error is returned (and too many in a short time stop the scripts), anything else stops the
        /// scripts and returns null. .NET exceptions a bridged call throws come back wrapped in a TargetInvocationException,
        /// the real error is in its inner exception.
        /// </summary>
        private string Failed(Exception ex, string context)
        {
            // Only the first level of wrapping is removed.
            if (ex is System.Reflection.TargetInvocationException && ex.InnerException != null) ex = ex.InnerException;
            if (ex is InterpreterException script)
            {
                string message = script.DecoratedMessage ?? script.Message;
                Health.RecordError(context, message);
                if (ErrorFlood())
                {
                    var fault = new LuaFault(LuaFaultKind.Runtime, context,
                        Budget.Limits.MaxErrorsInWindow + " script errors within " + Budget.Limits.ErrorWindowTicks + " ticks (the last: " + message + ")", Tick);
                    // Retire returns true only for the fault that stops the scripts, so the stop
                    // is logged once.
                    if (Health.Retire(fault)) Log.Error($"[Lua] [{Label}] the scripts were stopped: {fault}");
                }
                return message;
            }
            var budget = ex as LuaFaultException;
            var fault2 = budget != null
                ? new LuaFault(budget.Kind, budget.Context, budget.Message, Tick)
                : new LuaFault(LuaFaultKind.Failure, context, ex.GetType().Name + ": " + ex.Message, Tick);
            if (Health.Retire(fault2)) Log.Error($"[Lua] [{Label}] the scripts were stopped: {fault2}" + (ex is LuaFaultException ? "" : "\n" + ex));
            return null;
        }

        /// <summary>The runtime-error flood trip: <see cref="LuaLimits.MaxErrorsInWindow"/> at most in the last <see cref="LuaLimits.ErrorWindowTicks"/> ticks.</summary>
        private bool ErrorFlood()
        {
            int tick = Tick;
            // With no match bound, the tick is -1 and errors are not counted toward a flood.
            if (tick < 0) return false;
            errorTicks.Enqueue(tick);
            while (errorTicks.Count > 0 && tick - errorTicks.Peek() >= Budget.Limits.ErrorWindowTicks) errorTicks.Dequeue();
            return errorTicks.Count >= Budget.Limits.MaxErrorsInWindow;
        }
        private readonly Queue<int> errorTicks = new Queue<int>();

        public Table NewTable() => new Table(Script);

        /// <summary>A coroutine the scripts can resume; nil when the scripts are stopped or the budget refuses another coroutine.</summary>
        public DynValue NewCoroutine(DynValue fn)
        {
            if (Health.Faulted) return DynValue.Nil;
            // Inside an entry the budget's exception is left to propagate, so the running script
            // unwinds and its entry records the fault.
            if (Budget.Depth > 0) Budget.CountCoroutine(null); // inside an entry point: a fault unwinds it
            else
            {
                // Outside any entry point the fault is recorded here.
                try { Budget.CountCoroutine(null); }
                catch (LuaFaultException f)
                {
                    // At top level the fault is recorded here, and the caller gets nil instead of
                    // an exception.
                    Failed(f, f.Context ?? "coroutine");
                    return DynValue.Nil;
                }
            }
            return Script.CreateCoroutine(fn);
        }

        /// <summary>Global setter, used by integration to feed events/tuning/game state without extra Script references.</summary>
        public void SetGlobal(string name, DynValue value)
        {
            Script.Globals[name] = value;
        }

        public DynValue ToLua(JToken token)
        {
            if (token == null) return MoonSharp.Interpreter.DynValue.Nil;
            switch (token.Type)
            {
                case JTokenType.Object:
                {
                    Table t = NewTable();
                    // A duplicate key is not possible in a JObject, so each key is set once.
                    foreach (var kv in (JObject)token) t.Set(kv.Key, ToLua(kv.Value));
                    return DynValue.NewTable(t);
                }
                case JTokenType.Array:
                {
                    Table t = NewTable();
                    int i = 1;
                    // JSON arrays become Lua sequences starting at index 1.
                    foreach (var child in (JArray)token) t.Set(i++, ToLua(child));
                    return DynValue.NewTable(t);
                }
                case JTokenType.Integer:
                case JTokenType.Float:
                    // Integers become doubles, so values beyond 2^53 lose precision.
                    return DynValue.NewNumber(token.Value<double>());
                case JTokenType.Boolean:
                    return DynValue.NewBoolean(token.Value<bool>());
                case JTokenType.String:
                    return DynValue.NewString(token.Value<string>());
                // Null, dates and every other token type become nil, so a null in an object leaves
                // no key and a null in an array leaves a gap.
                default:
                    return MoonSharp.Interpreter.DynValue.Nil;
            }
        }

        /// <summary>Starts the budget's tick.</summary>
        public void BeginTick()
        {
            Budget.BeginTick();
        }

        /// <summary>Ends the budget's tick.</summary>
        public void EndTick()
        {
            Budget.EndTick();
        }

        /// <summary>
        /// A callback's stream scope (<see cref="StreamOf"/>): the entity whose stream draws come from and the context id for the
        /// event queue's ordering (0 when no entity).
        /// </summary>
        internal readonly struct StreamScope : IDisposable
        {
            private readonly LuaHost host;
            private readonly Entity previous;
            private readonly int previousContext;
            /// <summary>
            /// The previous stream and event context are saved here and put back on Dispose. Nested
            /// scopes must be disposed in reverse order, which a using block ensures, or an outer
            /// callback would draw from the wrong stream.
            /// </summary>
            public StreamScope(LuaHost host, Entity stream, int context) { this.host = host; previous = host.stream; host.stream = stream; SimEventQueue events = host.boundWorld?.Events; previousContext = events != null ? events.ContextId : 0; if (events != null) events.ContextId = context; }
            public void Dispose() { host.stream = previous; SimEventQueue events = host.boundWorld?.Events; if (events != null) events.ContextId = previousContext; }
        }
        private Entity stream;

        /// <summary>32 random bits: the scoped entity's top bits, otherwise the world's stream.</summary>
        private uint DrawUInt()
        {
            if (stream == null) return boundWorld.Random.NextUInt();
            // An entity's 64 random bits are shifted so that only their top 32 are used.
            return (uint)(stream.NextRandomBits() >> 32);
        }
        /// <summary>One draw in [minInclusive, maxExclusive); minInclusive when the range is empty.</summary>
        internal int DrawRange(int minInclusive, int maxExclusive) => maxExclusive <= minInclusive ? minInclusive : minInclusive + (int)(DrawUInt() % (uint)(maxExclusive - minInclusive));
        /// <summary>One draw in [0, 1) from the top 24 bits.</summary>
        internal float DrawValue() => (DrawUInt() >> 8) * (1f / 16777216f);
        /// <summary>One piece of the stream as a coin.</summary>
        internal bool DrawChance() => (DrawUInt() & 1u) == 0;
    }
}
