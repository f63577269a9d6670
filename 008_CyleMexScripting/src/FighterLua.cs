using System.Collections.Generic;
using MoonSharp.Interpreter;
using CyleMex.Model;
using UnityEngine;

namespace CyleMex.Scripting
{
    /// Lua view of a Fighter, the `fighter` global handed to class scripts.
    /// Reads and writes go straight to the live object.
    public sealed class FighterLua : EntityLua
    {
        private readonly Fighter fighter;
        internal int UpdateSerial;
        internal readonly List<ActionTrack> Tracks = new List<ActionTrack>();
        public FighterLua(Fighter fighter) : base(fighter) { this.fighter = fighter; }

        [MoonSharpHidden] public Fighter Fighter => fighter;
        [MoonSharpHidden]
        public static FighterLua Of(Fighter f) => (FighterLua) Wrap(f);

        private LuaFighterBehaviour Behaviour => fighter.Def.Behaviour as LuaFighterBehaviour;

        // ---- identity ----
        public string classId => fighter.Def.Id;
        public string name => fighter.Name;
        public int playerId => fighter.PlayerId;
        public bool npc => fighter.IsNpc;

        // ---- vitals ----
        public float health
        {
            get => fighter.Health;
            set => fighter.Health = value;
        }

        public float maxHealth
        {
            get => fighter.MaxHealth;
            set => fighter.MaxHealth = value;
        }

        public float healthPercent => fighter.HealthPercent;

        public float energy
        {
            get => fighter.Energy;
            set => fighter.Energy = value;
        }

        public float maxEnergy
        {
            get => fighter.MaxEnergy;
            set => fighter.MaxEnergy = value;
        }

        public float charge
        {
            get => fighter.Charge;
            set => fighter.Charge = value;
        }

        public float maxCharge
        {
            get => fighter.MaxCharge;
            set => fighter.MaxCharge = value;
        }

        public float runSpeed
        {
            get => fighter.RunSpeed;
            set => fighter.RunSpeed = value;
        }

        public float damageMultiplier
        {
            get => fighter.DamageMultiplier;
            set => fighter.DamageMultiplier = value;
        }

        public float damageBonus
        {
            get => fighter.DamageBonus;
            // A NaN bonus becomes 1; any other value is held to 0..100, so 250 is stored as 100
            // and -3 as 0.
            set => fighter.DamageBonus = float.IsNaN(value) ? 1f : Mathf.Clamp(value, 0f, 100f);
        }

        public int lives
        {
            get => fighter.Lives;
            set => fighter.Lives = value;
        }

        public bool ghost => fighter.IsGhost;
        public int hitTick => fighter.LastHitTick;
        public int lastHitByPlayer => fighter.LastHitByPlayer;

        // ---- ultimate ----
        public bool ult
        {
            get => fighter.IsUlt;
            set => fighter.IsUlt = value;
        }

        public bool ultReady => fighter.UltReady;

        // ---- class permissions ----
        public bool winner => fighter.IsWinner;
        public bool nonCombatant => fighter.Def.NonCombatant;
        public int stunRow => fighter.Def.StunRow;

        public void heal(float amount)
            => fighter.Health = Mathf.Min(fighter.MaxHealth, fighter.Health + amount);

        public void takeDamage(float amount, int fromTeam, float dirX = 0, float dirY = 1, int sourceId = 0)
        {
            // Non-combatant classes ignore script damage entirely; the team is cast straight to
            // Team with no range check.
            if (fighter.Def.NonCombatant) return; // class API gates
            float before = fighter.Health;
            fighter.TakeDamage(amount, (Team) fromTeam, new Vector2(dirX, dirY), sourceId);
            // Damage with a source counts on the scoreboard, as a hit does.
            if (sourceId != 0) fighter.World?.Stats?.Damage(fighter, fighter.LastHitByPlayer, before - fighter.Health);
        }

        public void addBlood(float dirX, float dirY, float power)
            => fighter.AddBlood(new Vector2(dirX, dirY), power);

        // ---- input ----
        public int action => fighter.Action;
        public int lastAction => fighter.LastAction;

        public bool isPress(int a) => fighter.IsPress(a);
        public bool isRelease(int a) => fighter.IsRelease(a);
        /// <summary>
        /// Held means the current action equals `a`, so only one action counts as held in a given
        /// tick.
        /// </summary>
        public bool isHeld(int a) => fighter.Action == a;

        public float aimX => fighter.Cursor.x;
        public float aimY => fighter.Cursor.y;
        public float moveX => fighter.Input.MoveX;
        public float moveY => fighter.Input.MoveY;
        /// <summary>
        /// An aim of exactly (0,0) reads as no aim, even when a cursor really sits at the origin.
        /// </summary>
        public bool hasAim => fighter.Cursor != Vector2.zero;

        /// Whether the fighter's input is supplied by the script.
        public bool controlled
        {
            get => fighter.IsControlled;
            set => fighter.IsControlled = value;
        }

        /// Give this fighter the same raw input as `other`.
        public void copyInputFrom(FighterLua other)
        {
            // A nil `other` is ignored rather than raising a Lua error.
            if (other != null) fighter.RawInput = other.fighter.RawInput;
        }

        // ---- movement ----
        public float speed
        {
            get => fighter.TickSpeed;
            set => fighter.TickSpeed = value;
        }

        public void scaleSpeed(float k)
        {
            // Multiplies this tick's speed, so calling it twice with 0.5 leaves a quarter.
            fighter.TickSpeed *= k;
        }

        public bool busy
        {
            get => fighter.Busy;
            set => fighter.Busy = value;
        }

        public void blockIdle() => fighter.IdleBlocked = true;
        public bool wasIdle => fighter.WasIdle;

        // ---- the actions you describe ----
        // `actionName` names an action of this class's behaviour.
        public void perform(string actionName, DynValue args = null)
        {
            // A class whose behaviour is not a LuaFighterBehaviour has no actions, so every name
            // fails here.
            DynValue fn = Behaviour?.GetAction(actionName);
            if (fn == null)
                throw new ScriptRuntimeException(fighter.Def.Id + " has no action '" + actionName + "'");

            // an action cancels a running one
            foreach (ActionTrack t in Tracks)
                if (t.Exclusive) t.Stopped = true;
            // Exclusive and never persistent; name and action name are the same string.
            Tracks.Add(NewTrack(actionName, actionName, fn, args, true, false));

            // busy from the moment it starts
            fighter.Busy = true;
        }

        /// The action you are performing, or nil.
        public DynValue currentAction
        {
            get
            {
                // Tracks stay in the list once stopped, so the first exclusive one not stopped is
                // the current action.
                foreach (ActionTrack t in Tracks)
                    if (t.Exclusive && !t.Stopped) return DynValue.NewString(t.Name);
                return DynValue.Nil;
            }
        }

        public bool isPerforming(string actionName)
        {
            foreach (ActionTrack t in Tracks)
                if (t.Exclusive && !t.Stopped && t.Name == actionName) return true;
            return false;
        }

        public void cancelAction()
        {
            foreach (ActionTrack t in Tracks)
                if (t.Exclusive) t.Stopped = true;
            // Busy is cleared even when nothing was running.
            fighter.Busy = false;
        }

        // ---- side tracks ----
        // runTrack() starts a named track running a function or a named action,
        // replacing any track of the same name. A persistent track is only
        // stopped by StopTracks(true).
        public void runTrack(string trackName, DynValue fn, bool persistent = false, DynValue args = null)
        {
            string action = null;
            // a string is the name of an action of this class
            if (fn != null && fn.Type == DataType.String)
            {
                // A name that matches no action leaves fn nil, which is reported by the check
                // below.
                action = fn.String;
                fn = Behaviour?.GetAction(action);
            }
            else if (fn != null && fn.Type == DataType.Table)
            {
                throw new ScriptRuntimeException("runTrack('" + trackName + "'): start a phase-form track by its action's name");
            }
            // Only a function or a phase table from a named action reaches this point.
            if (fn == null || (fn.Type != DataType.Function && fn.Type != DataType.Table))
                throw new ScriptRuntimeException("runTrack('" + trackName + "') needs a function or action name");
            // Stops any side track of the same name first, persistent or not, so at most one of
            // that name is live.
            stopTrack(trackName);
            Tracks.Add(NewTrack(trackName, action, fn, args, false, persistent));
        }

        public void stopTrack(string trackName)
        {
            foreach (ActionTrack t in Tracks)
                if (!t.Exclusive && t.Name == trackName) t.Stopped = true;
        }

        public bool isTrackRunning(string trackName)
        {
            foreach (ActionTrack t in Tracks)
                if (!t.Exclusive && !t.Stopped && t.Name == trackName) return true;
            return false;
        }

        /// Stops the running tracks; persistent ones only when asked.
        [MoonSharpHidden]
        internal void StopTracks(bool includePersistent)
        {
            // Exclusive tracks are never persistent, so they stop on either call.
            foreach (ActionTrack t in Tracks)
                if (includePersistent || !t.Persistent) t.Stopped = true;
        }

        private ActionTrack NewTrack(string name, string actionName, DynValue fn, DynValue args, bool exclusive, bool persistent)
        {
            LuaHost host = LuaHost.Of(World);
            // A table means the phase form: it gets its own state table and no coroutine.
            bool phases = fn.Type == DataType.Table;
            return new ActionTrack
            {
                Name = name,
                ActionName = actionName,
                Context = fighter.Def.Id + " action '" + name + "'",
                // a function runs as a coroutine, a table of phases keeps its own state
                Thread = phases ? null : host.NewCoroutine(fn),
                Phases = phases ? fn.Table : null,
                State = phases ? host.NewTable() : null,
                StartArgs = args == null || args.IsNil() ? DynValue.Nil : args,
                Exclusive = exclusive,
                Persistent = persistent
            };
        }

        // ---- owned actors ----
        /// Spawn an actor owned by this fighter.
        public DynValue spawn(string actorId, float px, float py, float rot, DynValue args = null)
        {
            ActorDef def = World.Content.GetActor(actorId);
            if (def == null) throw new ScriptRuntimeException("unknown actor '" + actorId + "'");
            // Nil args reach Spawn as null rather than a Nil value.
            Actor actor = World.Spawn(def, fighter, new Vector2(px, py), rot, args != null && !args.IsNil() ? (object) args : null);
            return Box(actor);
        }

        /// actors(nil) every live actor this fighter owns. actors('ball') just that kind.
        public Table actors(string actorId = null)
        {
            Table t = LuaHost.Of(World).NewTable();
            int i = 1;
            foreach (Actor a in fighter.OwnedActors)
            {
                if (a.IsDead) continue;
                // Lua indexes run 1..n; dead actors are skipped so the array has no holes.
                if (actorId == null || a.Def.Id == actorId) t.Set(i++, EntityLua.Box(a));
            }
            // and the ones asked for this tick rather than stood yet
            foreach (Actor a in fighter.PendingActors)
            {
                if (a.IsDead) continue;
                if (actorId == null || a.Def.Id == actorId) t.Set(i++, EntityLua.Box(a));
            }
            return t;
        }

        // ---- the view ----

        /// Adds a view flag for this tick.
        public void viewFlag(string flag) => fighter.TickViewFlags.Add(flag);

        /// The entity aiming starts from; nil for the fighter itself.
        public void aimFrom(EntityLua origin)
        {
            // Zero means aim from the fighter itself.
            fighter.AimOriginId = origin?.Entity.Id ?? 0;
        }

        /// A sound played only on the local client, at this fighter.
        public void localSound(string soundId, float pitchDelta = 0f, float volumeScale = 1f)
        {
            // LocalOnly keeps the sound on this client; A and B carry pitch change and volume
            // scale.
            World.Events.Push(new SimEvent
            {
                Type = SimEventType.PlaySound,
                Id = soundId,
                A = pitchDelta,
                B = volumeScale,
                Position = fighter.Position,
                EntityId = fighter.Id,
                LocalOnly = true
            });
        }

        /// Which fighter this one's camera follows; nil for its own.
        public void setViewTarget(FighterLua target)
        {
            // Zero means the fighter's own view.
            fighter.ViewTargetId = target?.Fighter.Id ?? 0;
        }

        // ---- presentation ----

        /// Flash over the model.
        public float flash
        {
            get => fighter.Flash;
            set => fighter.Flash = value;
        }

        /// Whether the name tag is shown.
        public bool showName
        {
            get => fighter.ShowName;
            set => fighter.ShowName = value;
        }

        /// Whether the lives count is drawn.
        public bool showLives
        {
            get => fighter.ShowLives;
            set => fighter.ShowLives = value;
        }
    }
}
