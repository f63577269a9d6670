using System;
using MoonSharp.Interpreter;
using Newtonsoft.Json.Linq;
using CyleMex.Model;

namespace CyleMex.Scripting
{
    /// <summary>
    /// The Lua names of the hooks content modules define, in one place. Every hook is optional: a module that lacks
    /// one is simply not called for it.
    /// </summary>
    public static class LuaHooks
    {
        // shared by classes, actors, statuses and modes
        public const string OnSpawn = "onSpawn";
        public const string OnPreTick = "onPreTick";
        public const string OnTick = "onTick";
        public const string AllowHit = "allowHit";
        public const string OnTouch = "onTouch";
        public const string OnOverlap = "onOverlap";
        public const string OnHit = "onHit";
        public const string OnDeath = "onDeath";
        public const string Hud = "hud";
        // classes: onInit(f), onPreTick(f), onAct(f), onPostTick(f), onInterrupt(f), onHardInterrupt(f),
        // allowHit/onTouch/onOverlap/onHit(f, other, contact), onDeath(f), onRespawn(f), hud(f) -> table,
        // brain(f) -> {moveX, moveY, action, aimX, aimY, facing}, and the named actions in `actions`
        public const string OnInit = "onInit";
        public const string OnAct = "onAct";
        public const string OnPostTick = "onPostTick";
        public const string OnInterrupt = "onInterrupt";
        public const string OnHardInterrupt = "onHardInterrupt";
        public const string OnRespawn = "onRespawn";
        public const string Brain = "brain";
        public const string Actions = "actions";
        // actors: onSpawn(a, args), onPreTick(a), onTick(a), the contact hooks, onBounds(a, hitX, hitY), onDeath(a)
        public const string OnBounds = "onBounds";
        // statuses: onApply(s), onTick(s), onExpire(s), modifyInput(s, input)
        public const string OnApply = "onApply";
        public const string OnExpire = "onExpire";
        public const string ModifyInput = "modifyInput";
        // modes: onStart(mode), onTick(mode), onSpawn(mode, f), onDeath(mode, victim, killer), hud(mode, team),
        // onCommand(mode, f, command, arg)
        public const string OnStart = "onStart";
        public const string OnCommand = "onCommand";
    }

    /// <summary>What the behaviours share: the module, its id and the host that runs its hooks.</summary>
    public abstract class LuaBehaviour
    {
        protected LuaBehaviour(string id, Table module, LuaHost host)
        {
            Id = id; Module = module; Host = host;
        }

        public string Id { get; }
        public Table Module { get; }
        protected LuaHost Host { get; }

        /// <summary>Calls a hook of the module under the entity's random stream; nil when the module has none.</summary>
        protected DynValue Run(Entity scope, string hook, params DynValue[] args)
        {
            DynValue fn = LuaHost.Hook(Module, hook);
            if (fn == null) return DynValue.Nil;
            using (Host.StreamOf(scope))
                return Host.Call(fn, Id + "." + hook, args);
        }

        protected static DynValue Box(Entity e) => EntityLua.Box(e);
        protected static DynValue Box(Contact c) => UserData.Create(new ContactLua(c));

        /// <summary>allowHit's answer: only an explicit false refuses.</summary>
        protected static bool Allows(DynValue result) => !(result.Type == DataType.Boolean && !result.Boolean);
    }

    /// <summary>A class's Lua module as its fighters' behaviour; steps the fighter's action tracks after onAct.</summary>
    public sealed class LuaFighterBehaviour : LuaBehaviour, IFighterBehaviour
    {
        public LuaFighterBehaviour(string id, Table module, LuaHost host) : base(id, module, host) { }

        /// <summary>Whether the class scripts its own NPCs (a brain(f) hook).</summary>
        public bool HasBrain => LuaHost.Hook(Module, LuaHooks.Brain) != null;

        /// <summary>A named action: a function (run as a coroutine) or a table of phases; null when there is none.</summary>
        public DynValue GetAction(string name)
        {
            if (Module == null || string.IsNullOrEmpty(name)) return null;
            DynValue actions = Module.Get(LuaHooks.Actions);
            if (actions.Type != DataType.Table) return null;
            DynValue action = actions.Table.Get(name);
            return action.Type == DataType.Function || action.Type == DataType.Table ? action : null;
        }

        public void OnInit(Fighter f) => Run(f, LuaHooks.OnInit, Box(f));
        public void OnPreTick(Fighter f) => Run(f, LuaHooks.OnPreTick, Box(f));

        public void OnAct(Fighter f)
        {
            Run(f, LuaHooks.OnAct, Box(f));
            StepTracks(f);
        }

        public void OnPostTick(Fighter f) => Run(f, LuaHooks.OnPostTick, Box(f));

        public void OnInterrupt(Fighter f)
        {
            Run(f, LuaHooks.OnInterrupt, Box(f));
            FighterLua.Of(f).cancelAction();
        }

        public void OnHardInterrupt(Fighter f)
        {
            Run(f, LuaHooks.OnHardInterrupt, Box(f));
            FighterLua.Of(f).StopTracks(false);
            f.Busy = false;
        }

        public bool AllowHit(Fighter f, Entity other, Contact contact) => Allows(Run(f, LuaHooks.AllowHit, Box(f), Box(other), Box(contact)));
        public void OnTouch(Fighter f, Entity other, Contact contact) => Run(f, LuaHooks.OnTouch, Box(f), Box(other), Box(contact));
        public void OnOverlap(Fighter f, Entity other, Contact contact) => Run(f, LuaHooks.OnOverlap, Box(f), Box(other), Box(contact));
        public void OnHit(Fighter f, Entity other, Contact contact) => Run(f, LuaHooks.OnHit, Box(f), Box(other), Box(contact));

        public void OnDeath(Fighter f)
        {
            FighterLua.Of(f).StopTracks(true);
            f.Busy = false;
            Run(f, LuaHooks.OnDeath, Box(f));
        }

        public void OnRespawn(Fighter f) => Run(f, LuaHooks.OnRespawn, Box(f));

        /// <summary>The hud(f) hook's table, or null.</summary>
        public object GetHudState(Fighter f)
        {
            DynValue v = Run(f, LuaHooks.Hud, Box(f));
            return v.Type == DataType.Table ? v.Table : null;
        }

        /// <summary>The brain(f) hook's input for an NPC; idle when it gives none.</summary>
        internal InputFrame Think(Fighter f)
        {
            InputFrame input = f.RawInput;
            input.MoveX = 0; input.MoveY = 0; input.Action = 0;
            DynValue v = Run(f, LuaHooks.Brain, Box(f));
            if (v.Type == DataType.Table)
            {
                InputLua read = InputLua.From(input);
                read.moveX = Number(v.Table, "moveX", 0);
                read.moveY = Number(v.Table, "moveY", 0);
                read.action = (int)Number(v.Table, "action", 0);
                read.aimX = Number(v.Table, "aimX", read.aimX);
                read.aimY = Number(v.Table, "aimY", read.aimY);
                read.facing = Number(v.Table, "facing", read.facing);
                read.WriteTo(ref input);
            }
            else if (v.Type == DataType.UserData && v.UserData.Object is InputLua il) il.WriteTo(ref input);
            return input;
        }

        private static float Number(Table t, string key, float fallback)
        {
            DynValue v = t.Get(key);
            return v.Type == DataType.Number ? (float)v.Number : fallback;
        }

        /// <summary>
        /// One update of the fighter's running tracks: a phase table through the host's phase runner, a function as
        /// its coroutine. A track started during this update runs its first step in it too, and never twice.
        /// </summary>
        private void StepTracks(Fighter f)
        {
            FighterLua self = FighterLua.Of(f);
            if (self.Tracks.Count == 0) return;
            int serial = ++self.UpdateSerial;
            bool hadAction = false;
            for (int i = 0; i < self.Tracks.Count; i++)
            {
                ActionTrack t = self.Tracks[i];
                if (t.Stopped || t.LastSerial == serial) continue;
                t.LastSerial = serial;
                if (t.Exclusive) hadAction = true;
                if (t.IsPhased) Host.StepPhases(t, self.Boxed);
                else if (t.Thread == null || t.Thread.Type != DataType.Thread) t.Stopped = true;
                else
                    using (Host.StreamOf(f))
                        Host.Resume(t, self.Boxed);
            }
            self.Tracks.RemoveAll(t => t.Stopped);
            // The action ran out by itself: the fighter is free again.
            if (hadAction && !self.Tracks.Exists(t => t.Exclusive)) f.Busy = false;
        }
    }

    public sealed class LuaActorBehaviour : LuaBehaviour, IActorBehaviour
    {
        public LuaActorBehaviour(string id, Table module, LuaHost host) : base(id, module, host) { }

        public void OnSpawn(Actor a, object args)
        {
            DynValue lua = args as DynValue ?? (args is JToken json ? Host.ToLua(json) : DynValue.Nil);
            Run(a, LuaHooks.OnSpawn, Box(a), lua);
        }

        public void OnPreTick(Actor a) => Run(a, LuaHooks.OnPreTick, Box(a));
        public void OnTick(Actor a) => Run(a, LuaHooks.OnTick, Box(a));
        public bool AllowHit(Actor a, Entity other, Contact contact) => Allows(Run(a, LuaHooks.AllowHit, Box(a), Box(other), Box(contact)));
        public void OnTouch(Actor a, Entity other, Contact contact) => Run(a, LuaHooks.OnTouch, Box(a), Box(other), Box(contact));
        public void OnOverlap(Actor a, Entity other, Contact contact) => Run(a, LuaHooks.OnOverlap, Box(a), Box(other), Box(contact));
        public void OnHit(Actor a, Entity other, Contact contact) => Run(a, LuaHooks.OnHit, Box(a), Box(other), Box(contact));
        public void OnBounds(Actor a, bool hitX, bool hitY) => Run(a, LuaHooks.OnBounds, Box(a), DynValue.NewBoolean(hitX), DynValue.NewBoolean(hitY));
        public void OnDeath(Actor a) => Run(a, LuaHooks.OnDeath, Box(a));
    }

    public sealed class LuaStatusBehaviour : LuaBehaviour, IStatusBehaviour
    {
        public LuaStatusBehaviour(string id, Table module, LuaHost host) : base(id, module, host) { }

        public void OnApply(StatusInstance s) => Run(s.Target, LuaHooks.OnApply, StatusLua.Box(s));
        public void OnTick(StatusInstance s) => Run(s.Target, LuaHooks.OnTick, StatusLua.Box(s));
        public void OnExpire(StatusInstance s) => Run(s.Target, LuaHooks.OnExpire, StatusLua.Box(s));

        public void ModifyInput(StatusInstance s, ref InputFrame input)
        {
            if (LuaHost.Hook(Module, LuaHooks.ModifyInput) == null) return;
            InputLua view = InputLua.From(input);
            Run(s.Target, LuaHooks.ModifyInput, StatusLua.Box(s), UserData.Create(view));
            view.WriteTo(ref input);
        }
    }

    public sealed class LuaModeBehaviour : LuaBehaviour, IModeBehaviour
    {
        public LuaModeBehaviour(string id, Table module, LuaHost host) : base(id, module, host) { }

        private DynValue Mode(Match match) => ModeLua.Of(match, Host);

        public void OnStart(Match match) => Run(null, LuaHooks.OnStart, Mode(match));
        public void OnTick(Match match) => Run(null, LuaHooks.OnTick, Mode(match));
        public void OnSpawn(Match match, Fighter f) => Run(null, LuaHooks.OnSpawn, Mode(match), Box(f));
        public void OnDeath(Match match, Fighter victim, Fighter killer) => Run(null, LuaHooks.OnDeath, Mode(match), Box(victim), Box(killer));

        public object GetHudState(Match match, int team)
        {
            DynValue v = Run(null, LuaHooks.Hud, Mode(match), DynValue.NewNumber(team));
            return v.Type == DataType.Table ? v.Table : null;
        }

        public void OnCommand(Match match, Fighter f, string command, string arg) =>
            Run(null, LuaHooks.OnCommand, Mode(match), Box(f), DynValue.NewString(command ?? ""), DynValue.NewString(arg ?? ""));
    }

    /// <summary>An NPC driven by its class's brain(f) hook.</summary>
    public sealed class LuaNpcBrain : BotBrain
    {
        private readonly LuaFighterBehaviour behaviour;

        public LuaNpcBrain(LuaFighterBehaviour behaviour) { this.behaviour = behaviour ?? throw new ArgumentNullException(nameof(behaviour)); }

        public override InputFrame Think(Fighter self, World world) => behaviour.Think(self);
    }
}
