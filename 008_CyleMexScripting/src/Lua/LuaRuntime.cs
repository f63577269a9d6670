using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using MoonSharp.Interpreter;
using MoonSharp.Interpreter.Debugging;
using GameCommons.Lua;

namespace CyleMex.Scripting
{
    /// <summary>What the scripts of one content database may spend.</summary>
    public sealed class LuaLimits
    {
        public static readonly LuaLimits Default = new LuaLimits();

        /// <summary>Instructions one call from the game into Lua may run.</summary>
        public long MaxCallInstructions = 2_000_000;
        /// <summary>Instructions a file's top level may run while content loads.</summary>
        public long MaxLoadInstructions = 10_000_000;
        /// <summary>Instructions all scripts together may run in one simulation tick.</summary>
        public long MaxTickInstructions = 10_000_000;
        /// <summary>Coroutines the scripts may create in one tick.</summary>
        public int MaxCoroutinesPerTick = 2000;
        /// <summary>Runtime errors within <see cref="ErrorWindowTicks"/> that stop the scripts.</summary>
        public int MaxErrorsInWindow = 100;
        public int ErrorWindowTicks = 600;
    }

    public enum LuaFaultKind
    {
        Runtime,
        Failure,
        Instructions,
        Coroutines,
    }

    /// <summary>Why the scripts were stopped.</summary>
    public sealed class LuaFault
    {
        public LuaFault(LuaFaultKind kind, string context, string message, int tick)
        {
            Kind = kind; Context = context; Message = message; Tick = tick;
        }

        public LuaFaultKind Kind { get; }
        public string Context { get; }
        public string Message { get; }
        public int Tick { get; }

        public override string ToString() =>
            Kind + " in " + (Context ?? "?") + (Tick >= 0 ? " at tick " + Tick : "") + ": " + Message;
    }

    /// <summary>Thrown through a running script when the budget stops it; no pcall catches it.</summary>
    public sealed class LuaFaultException : Exception
    {
        public LuaFaultException(LuaFaultKind kind, string context, string message) : base(message)
        {
            Kind = kind; Context = context;
        }

        public LuaFaultKind Kind { get; }
        public string Context { get; }
    }

    /// <summary>The scripts' errors so far, and the fault that stopped them (once stopped, they stay stopped).</summary>
    public sealed class LuaHealth
    {
        public bool Faulted => Fault != null;
        public LuaFault Fault { get; private set; }
        public int ErrorCount { get; private set; }
        public string LastError { get; private set; }

        public void RecordError(string context, string message)
        {
            ErrorCount++;
            LastError = context + ": " + message;
        }

        /// <summary>Stops the scripts; true only for the fault that did it.</summary>
        public bool Retire(LuaFault fault)
        {
            if (Faulted || fault == null) return false;
            Fault = fault;
            return true;
        }
    }

    /// <summary>
    /// Counts the instructions scripts run, through MoonSharp's debugger hook (asked once per instruction), and stops
    /// a call, a load or a tick that runs past its limit.
    /// </summary>
    public sealed class LuaBudget : IDebugger
    {
        private readonly LuaHealth health;
        private readonly Action<LuaFault> onFault;
        private readonly Func<int> tick;
        private string context;
        private bool loading, inTick;
        private long callInstructions, tickInstructions;
        private int coroutines;

        public LuaBudget(LuaLimits limits, LuaHealth health, Action<LuaFault> onFault, Func<int> tick)
        {
            Limits = limits ?? LuaLimits.Default;
            this.health = health;
            this.onFault = onFault;
            this.tick = tick;
        }

        public LuaLimits Limits { get; }
        /// <summary>How many entry points are running, nested.</summary>
        public int Depth { get; private set; }
        public long PeakCallInstructions { get; private set; }
        public long PeakTickInstructions { get; private set; }

        public void Enter(string context, bool loading)
        {
            if (Depth++ > 0) return;
            this.context = context;
            this.loading = loading;
            callInstructions = 0;
        }

        public void Exit()
        {
            if (Depth > 0 && --Depth == 0 && callInstructions > PeakCallInstructions && !loading) PeakCallInstructions = callInstructions;
        }

        public void BeginTick()
        {
            tickInstructions = 0;
            coroutines = 0;
            inTick = true;
        }

        public void EndTick()
        {
            if (tickInstructions > PeakTickInstructions) PeakTickInstructions = tickInstructions;
            inTick = false;
        }

        /// <summary>One more coroutine this tick; past the limit the scripts are stopped.</summary>
        public void CountCoroutine(string where)
        {
            if (++coroutines > Limits.MaxCoroutinesPerTick)
                Stop(LuaFaultKind.Coroutines, where ?? context, "more than " + Limits.MaxCoroutinesPerTick + " coroutines in one tick");
        }

        private void Count()
        {
            callInstructions++;
            if (inTick) tickInstructions++;
            long cap = loading ? Limits.MaxLoadInstructions : Limits.MaxCallInstructions;
            if (callInstructions > cap)
                Stop(LuaFaultKind.Instructions, context, "ran more than " + cap + " instructions in one call (a loop that never ends?)");
            if (inTick && tickInstructions > Limits.MaxTickInstructions)
                Stop(LuaFaultKind.Instructions, context, "the scripts ran more than " + Limits.MaxTickInstructions + " instructions in one tick");
        }

        private void Stop(LuaFaultKind kind, string where, string message)
        {
            onFault?.Invoke(new LuaFault(kind, where, message, tick != null ? tick() : -1));
            throw new LuaFaultException(kind, where, message);
        }

        // ---- IDebugger: only the per-instruction question is used ----
        bool IDebugger.IsPauseRequested() { Count(); return false; }
        DebuggerCaps IDebugger.GetDebuggerCaps() => 0;
        void IDebugger.SetDebugService(DebugService debugService) { }
        void IDebugger.SetSourceCode(SourceCode sourceCode) { }
        void IDebugger.SetByteCode(string[] byteCode) { }
        bool IDebugger.SignalRuntimeException(ScriptRuntimeException ex) => false;
        DebuggerAction IDebugger.GetAction(int ip, SourceRef sourceref) => new DebuggerAction { Action = DebuggerAction.ActionType.Run };
        void IDebugger.SignalExecutionEnded() { }
        void IDebugger.Update(WatchType watchType, IEnumerable<WatchItem> items, int stackFrameIndex) { }
        List<DynamicExpression> IDebugger.GetWatchItems() => new List<DynamicExpression>();
        void IDebugger.RefreshBreakpoints(IEnumerable<SourceRef> refs) { }
    }

    /// <summary>The script engine content runs in: the safe core modules, logging, a counted coroutine library and
    /// the host's require.</summary>
    public static class LuaSandbox
    {
        private static readonly Regex ModuleName = new Regex(@"^[a-z0-9_-]+(/[a-z0-9_-]+)*$", RegexOptions.Compiled);

        public static Script NewScript() => new Script(CoreModules.Preset_SoftSandbox);

        public static void Apply(Script script, LuaBudget budget, ILuaLog log, Func<ScriptExecutionContext, CallbackArguments, DynValue> require, string noRandom)
        {
            Table g = script.Globals;
            script.Options.DebugPrint = s => log.Info("[Lua] " + s);
            g["log"] = DynValue.NewCallback((c, a) => { log.Info("[Lua] " + Join(a)); return DynValue.Nil; }, "log");
            g["warn"] = DynValue.NewCallback((c, a) => { log.Warning("[Lua] " + Join(a)); return DynValue.Nil; }, "warn");
            g["require"] = DynValue.NewCallback(require, "require");
            foreach (string name in new[] { "load", "loadsafe", "loadfile", "loadfilesafe", "dofile", "collectgarbage", "getfenv", "setfenv" })
                g[name] = DynValue.Nil;
            Table math = g.Get("math").Table;
            math["random"] = DynValue.NewCallback((c, a) => throw new ScriptRuntimeException("math.random: " + noRandom), "random");
            math["randomseed"] = DynValue.NewCallback((c, a) => throw new ScriptRuntimeException("math.randomseed: " + noRandom), "randomseed");
            Table co = g.Get("coroutine").Table;
            foreach (string name in new[] { "create", "wrap" })
            {
                DynValue original = co.Get(name);
                co[name] = DynValue.NewCallback((c, a) =>
                {
                    budget.CountCoroutine("coroutine." + name);
                    return c.GetScript().Call(original, a.GetArray());
                }, name);
            }
        }

        /// <summary>A require name as a module path ("ui.hud" and "ui/hud" are "ui/hud"); null when it is not one.</summary>
        public static string ModulePath(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            string p = name.Trim().ToLowerInvariant();
            if (p.EndsWith(".lua", StringComparison.Ordinal)) p = p.Substring(0, p.Length - 4);
            p = p.Replace('.', '/');
            return p.Length <= 96 && ModuleName.IsMatch(p) ? p : null;
        }

        private static string Join(CallbackArguments a)
        {
            var parts = new string[a.Count];
            for (int i = 0; i < a.Count; i++) parts[i] = a[i].ToPrintString();
            return string.Join(" ", parts);
        }
    }
}
