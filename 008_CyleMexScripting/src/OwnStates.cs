using System;
using System.Collections.Generic;
using System.Linq;
using CyleMex.Model;
using MoonSharp.Interpreter;

namespace CyleMex.Scripting
{
    /// <summary>A scripted actor's own progress and settled state.</summary>
    public sealed class OwnActor
    {
        public int Id;
        public string DefId;
        public bool Pending;
        public int OwnerId;
        public ActorState State;
        /// <summary>Its `state` -- null when it holds none.</summary>
        public LuaData Vars;
        public readonly List<OwnStatus> Statuses = new List<OwnStatus>();
        public readonly List<ForceState> Forces = new List<ForceState>();
        public readonly List<OwnImmunity> Immunities = new List<OwnImmunity>();
    }

    /// <summary>A named track -- its phase, where the phases hold their own position
    /// (`PhaseTicks`), what it was started with, and what it keeps in `state`. A track
    /// mid-coroutine is not restorable; capture decides that.</summary>
    public sealed class OwnTrack
    {
        public string Name;
        public string ActionName;
        public string Phase;
        public bool Exclusive;
        /// <summary>Survives the entity that started it dying.</summary>
        public bool Persistent;
        public bool Started;
        public int PhaseTicks;
        public LuaData State;
        /// <summary>Its startup arguments, held as Lua so the action's own start code
        /// runs over them. Null once the track has started.</summary>
        public LuaData StartArgs;
    }

    /// <summary>Captures a player's fighter with its actors, statuses, forces, immunities,
    /// script state and phase-form tracks, together with nearby moving units of other
    /// fighters, and restores all of it into a prediction world.</summary>
    public static class OwnStates
    {
        /// <summary>How far, from the player's own fighter, another fighter's actor is
        /// taken along.</summary>
        public const float OthersRadius = 1000f;
        /// <summary>A cap on what one reconciliation takes along, so a crowded patch cannot
        /// expand the replayed round without bound. The nearest are taken along.</summary>
        public const int MaxOthers = 48;

        public static OwnState Capture(Fighter f)
        {
            var s = new OwnState { Tick = f.World.Tick, FighterId = f.Id, ClassId = f.Def.Id,
                PlayerId = f.PlayerId, Name = f.Name, Fighter = FighterState.Capture(f) };
            // The owner link is cleared in the captured copy, and Restore sets owners again
            // itself, so a snapshot never holds a reference into the live world.
            s.Fighter.Entity.Owner = null;
            // Only the first problem is kept in Unpredictable; later helpers leave an earlier
            // message in place.
            CaptureLists(f, s.Statuses, s.Forces, s.Immunities, ref s.Unpredictable);
            s.Vars = CaptureVars(f.ScriptState, f.Def.Id + ".vars", ref s.Unpredictable);
            foreach (var t in FighterLua.Of(f).Tracks) {
                // Stopped tracks are dropped, so a restore never brings them back.
                if (t.Stopped) continue;
                if (!t.IsPhased) {
                    // A coroutine's mid-call frames are not a serialisable value.
                    if (s.Unpredictable == null) s.Unpredictable = $"{t.Context} is a coroutine";
                    continue;
                }
                s.Tracks.Add(new OwnTrack { Name = t.Name, ActionName = t.ActionName,
                    Phase = t.Phase, Exclusive = t.Exclusive, Persistent = t.Persistent,
                    Started = t.Started, PhaseTicks = t.PhaseTicks,
                    State = CaptureValue(DynValue.NewTable(t.State), $"{t.Context} a", ref s.Unpredictable),
                    StartArgs = t.Started ? null : CaptureValue(t.StartArgs, $"{t.Context} args",
                        ref s.Unpredictable) });
            }
            foreach (var a in f.OwnedActors) s.Actors.Add(CaptureActor(a, false, ref s.Unpredictable));
            // Pending actors follow owned ones, and Restore walks s.Actors by index in this same
            // order when it reapplies their lists.
            foreach (var a in f.PendingActors) s.Actors.Add(CaptureActor(a, true, ref s.Unpredictable));
            CaptureOthers(f, s.Others);
            return s;
        }

        /// <summary>The other fighters' moving actors within the radius; capped, the
        /// nearest kept, ordered by distance then id.</summary>
        private static void CaptureOthers(Fighter f, List<OwnActor> others)
        {
            // Distances are compared squared so no square root is taken per actor; a radius of
            // 1000 compares against 1,000,000.
            float radius2 = OthersRadius * OthersRadius;
            var near = new List<(Actor a, bool pending, float d2)>();
            void Consider(Actor a, bool pending)
            {
                // Dead, tentatively dead, level objects, ownerless units and any not using
                // StartTile movement are never taken along.
                if (a.IsDead || a.TentativeDead || a.IsLevelObject || a.Def.Movement != MovementMode.StartTile || a.Owner == null) return;
                // Only units travelling on their own: moving, with a speed, and not
                // following the cursor.
                if (!a.Moving || a.Speed <= 0f || a.FollowCursorRate > 0f) return;
                float d = (a.Position - f.Position).sqrMagnitude;
                if (d <= radius2) near.Add((a, pending, d));
            }
            foreach (var owner in f.World.Fighters) {
                if (owner == f) continue;
                foreach (var a in owner.OwnedActors) Consider(a, false);
                foreach (var a in owner.PendingActors) Consider(a, true);
            }
            // With 60 candidates and a cap of 48, the 48 nearest survive; equal distances are
            // broken by the lower id so the choice is the same on every run.
            if (near.Count > MaxOthers) {
                var cut = new HashSet<Actor>(near.OrderBy(n => n.d2).ThenBy(n => n.a.Id)
                    .Take(MaxOthers).Select(n => n.a));
                // Removal keeps the survivors in their original discovery order rather than
                // distance order.
                near.RemoveAll(n => !cut.Contains(n.a));
            }
            foreach (var (a, pending, _) in near) {
                // An actor whose state cannot be captured is left out.
                string bad = null;
                // A local failure marker is used so one unsnapshottable neighbour cannot mark the
                // whole own state unpredictable.
                var s = CaptureActor(a, pending, ref bad);
                if (bad != null) continue;
                // OwnerId is set only here; the player's own actors restore under the fighter
                // itself and leave it unset.
                s.OwnerId = a.Owner.Id;
                others.Add(s);
            }
        }

        private static OwnActor CaptureActor(Actor a, bool pending, ref string unpredictable)
        {
            var s = new OwnActor { Id = a.Id, DefId = a.Def.Id, Pending = pending,
                State = ActorState.Capture(a) };
            // The owner is cleared here for the same reason as the fighter's; Restore assigns it
            // after restoring state.
            s.State.Entity.Owner = null;
            CaptureLists(a, s.Statuses, s.Forces, s.Immunities, ref unpredictable);
            s.Vars = CaptureVars(a.ScriptState, a.Def.Id + ".vars", ref unpredictable);
            return s;
        }

        /// <summary>Copies an entity's statuses with their script state, its forces and
        /// its immunities.</summary>
        private static void CaptureLists(Entity e, List<OwnStatus> statuses, List<ForceState> forces,
            List<OwnImmunity> immunities, ref string unpredictable)
        {
            foreach (var s in e.Statuses) {
                statuses.Add(new OwnStatus { DefId = s.Def.Id,
                    SourceId = s.Source?.Id ?? 0, TicksLeft = s.TicksLeft, Value = s.Value,
                    Vars = CaptureVars(s.ScriptState, s.Def.Id + ".vars", ref unpredictable) });
            }
            ForceState.CaptureAll(e, forces);
            foreach (var i in e.Immunities) immunities.Add(new OwnImmunity {
                SourceId = i.Source?.Id ?? 0, TicksLeft = i.TicksLeft });
        }

        private static LuaData CaptureVars(object scriptState, string path,
            ref string unpredictable)
        {
            // Anything other than a Lua table, including null, captures as null, which Restore
            // reads as holding no script state.
            if (!(scriptState is Table t)) return null;
            return CaptureValue(DynValue.NewTable(t), path, ref unpredictable);
        }

        private static LuaData CaptureValue(DynValue v, string path,
            ref string unpredictable)
        {
            LuaData value = LuaData.Capture(v, path, out string bad);
            // The first failing path wins; the value is still returned so capture carries on past
            // it.
            if (bad != null && unpredictable == null) unpredictable = bad;
            return value;
        }

        /// <summary>Reconcile a replica of the host's fighter to a captured state, in place --
        /// the same object survives where it can. World must be prediction.</summary>
        public static Fighter Restore(World world, OwnState s)
        {
            // Restoring removes and drops replicas, so it is refused outside a prediction world.
            if (world.Mode != WorldMode.Prediction) throw new InvalidOperationException(
                "an own state is restored into a prediction world");
            var content = world.Content;
            Fighter f = world.Find(s.FighterId) as Fighter;
            // A view's own fighter is re-used across predictions, so the class it was
            // adopted at is reconciled, not trusted.
            if (f != null && (f.Role != EntityRole.Authority || f.Def.Id != s.ClassId)) {
                world.RemoveReplica(f.Id);
                f = null;
            }
            if (f == null) f = world.AdoptFighter(content.GetFighter(s.ClassId)
                     ?? throw new InvalidOperationException($"no class '{s.ClassId}'"),
                s.FighterId, s.PlayerId, s.Name);
            // The clock and the fighter's own state go in before its actors are restored.
            world.SetTick(s.Tick);
            s.Fighter.Restore(f);
            // Restoring state may bring back an owner link; the own fighter is always left
            // ownerless.
            f.Owner = null;
            // Its children: the existing actor's identity survives where the settled state
            // names it the same thing. Mismatched owned actors are dropped individually.
            var existingActors = new Dictionary<int, Actor>();
            foreach (var a in f.OwnedActors) existingActors[a.Id] = a;
            foreach (var a in f.PendingActors) existingActors[a.Id] = a;
            // Both lists are emptied and refilled from the snapshot, so their order afterwards
            // follows s.Actors.
            f.OwnedActors.Clear();
            f.PendingActors.Clear();
            var actors = new List<Actor>(s.Actors.Count);
            foreach (var os in s.Actors) {
                Actor a = null;
                if (existingActors.TryGetValue(os.Id, out Actor reuse)) {
                    // Each existing actor is taken out once it is matched, so what remains in the
                    // map after the loop is dropped.
                    existingActors.Remove(os.Id);
                    // A reused id with a different definition is dropped rather than converted,
                    // and a fresh actor is adopted below.
                    if (reuse.Def.Id == os.DefId) a = reuse; else world.DropActor(reuse);
                }
                if (a == null) {
                    // A stale replica holding the id is removed before the unit is adopted.
                    var stale = world.Find(os.Id);
                    // An Authority entity holding the id is left alone; AdoptActor then receives
                    // the id anyway.
                    if (stale != null && stale.Role != EntityRole.Authority) world.RemoveReplica(os.Id);
                    var adef = content.GetActor(os.DefId)
                               ?? throw new InvalidOperationException($"no actor '{os.DefId}'");
                    a = world.AdoptActor(adef, os.Id, f);
                }
                os.State.Restore(a);
                a.Owner = f;
                // IsDead is applied after Restore so the captured flag wins over whatever the
                // restore left.
                a.IsDead = os.State.Entity.IsDead;
                (os.Pending ? f.PendingActors : f.OwnedActors).Add(a);
                actors.Add(a);
            }
            foreach (var a in existingActors.Values) world.DropActor(a);
            // Other fighters' units are placed before any statuses or immunities are restored, so
            // sources that are their units can be found by id.
            var others = RestoreOthers(world, f, s.Others);
            var script = LuaHost.Of(world).Script;
            // Lists come after every actor exists, because statuses and immunities find their
            // sources through world.Find.
            RestoreLists(world, f, s.Statuses, s.Forces, s.Immunities, script);
            // A settled actor that held `state` keeps it, and a captured actor that held
            // none regains none; a fighter likewise.
            RestoreVars(f, s.Vars, script, world);
            for (int i = 0; i < actors.Count; i++) {
                // s.Actors and actors line up one to one because the loop above adds exactly one
                // actor per snapshot entry.
                var os = s.Actors[i];
                RestoreLists(world, actors[i], os.Statuses, os.Forces, os.Immunities, script);
                RestoreVars(actors[i], os.Vars, script, world);
            }
            // The other fighters' units are restored the same way.
            foreach (var (a, os) in others) {
                RestoreLists(world, a, os.Statuses, os.Forces, os.Immunities, script);
                RestoreVars(a, os.Vars, script, world);
            }
            // Tracks go last, after script state, so restored tracks see the finished fighter.
            RestoreTracks(f, s, script, world);
            return f;
        }

        private static List<(Actor, OwnActor)> RestoreOthers(World world, Fighter own,
            List<OwnActor> others)
        {
            // Other fighters' units are cleared first, as the fighter's own are: an id the
            // new settled state needs is reused when the kind still matches and skipped
            // when something else has claimed it since.
            var existing = new Dictionary<int, Actor>();
            foreach (var owner in world.Fighters) {
                if (owner == own) continue;
                foreach (var a in owner.OwnedActors) existing[a.Id] = a;
                foreach (var a in owner.PendingActors) existing[a.Id] = a;
                owner.OwnedActors.Clear();
                owner.PendingActors.Clear();
            }
            var restored = new List<(Actor, OwnActor)>(others.Count);
            foreach (var os in others) {
                // Units whose owner is gone, is not a fighter, or is the own fighter are skipped.
                if (!(world.Find(os.OwnerId) is Fighter o) || o == own) continue;
                Actor a = null;
                if (existing.TryGetValue(os.Id, out Actor reuse)) {
                    existing.Remove(os.Id);
                    if (reuse.Def.Id == os.DefId) a = reuse; else world.DropActor(reuse);
                }
                if (a == null) {
                    var stale = world.Find(os.Id);
                    if (stale != null && stale.Role != EntityRole.Authority) world.RemoveReplica(os.Id);
                    // Unlike the own fighter's actors, an id still held by an Authority entity is
                    // skipped instead of adopted over.
                    if (world.Find(os.Id) != null) continue;
                    var adef = world.Content.GetActor(os.DefId);
                    // A missing definition skips the unit here, where the own fighter's restore
                    // throws.
                    if (adef == null) continue;
                    a = world.AdoptActor(adef, os.Id, o);
                }
                os.State.Restore(a);
                a.Owner = o;
                a.IsDead = os.State.Entity.IsDead;
                (os.Pending ? o.PendingActors : o.OwnedActors).Add(a);
                restored.Add((a, os));
            }
            // Other fighters' units that were not in the snapshot are dropped, so only the
            // captured neighbours remain.
            foreach (var a in existing.Values) world.DropActor(a);
            return restored;
        }

        private static void RestoreLists(World world, Entity e, List<OwnStatus> statuses,
            List<ForceState> forces, List<OwnImmunity> immunities, Script script)
        {
            e.Statuses.Clear();
            foreach (var s in statuses) {
                var def = world.Content.GetStatus(s.DefId)
                          ?? throw new InvalidOperationException($"no status '{s.DefId}'");
                // A source id of 0 means none; a nonzero id whose entity is gone also restores as
                // null.
                var status = new StatusInstance { Def = def, Target = e,
                    Source = s.SourceId != 0 ? world.Find(s.SourceId) : null,
                    TicksLeft = s.TicksLeft, Value = s.Value };
                // A status that held script state gets it back; one that held none gets none.
                if (s.Vars != null) status.ScriptState = s.Vars.ToLua(script, world).Table;
                e.Statuses.Add(status);
            }
            ForceState.RestoreAll(e, forces);
            e.Immunities.Clear();
            foreach (var i in immunities) {
                var src = world.Find(i.SourceId);
                // An immunity whose source no longer exists is dropped, since it has nothing to be
                // immune to.
                if (src != null) e.Immunities.Add(new Immunity { Source = src, TicksLeft = i.TicksLeft });
            }
        }

        private static void RestoreVars(Entity e, LuaData vars, Script script, World world)
        {
            // A null capture clears any existing table, so an entity that held no state regains
            // none.
            if (vars == null) { e.ScriptState = null; return; }
            // An existing table is refilled: only an absent table is made.
            if (!(e.ScriptState is Table t)) { t = new Table(script); e.ScriptState = t; }
            vars.Fill(t, script, world);
        }

        /// <summary>Rebuilds the fighter's phase-form tracks from their captured form.</summary>
        private static void RestoreTracks(Fighter f, OwnState s, Script script, World world)
        {
            var set = FighterLua.Of(f);
            // Tracks are rebuilt wholesale; none of the previous track objects survive.
            set.Tracks.Clear();
            var lua = f.Def.Behaviour as LuaFighterBehaviour;
            foreach (var os in s.Tracks) {
                var action = lua?.GetAction(os.ActionName);
                // Only table-form actions are phased, so a missing or coroutine action cannot host
                // a restored track and restore fails.
                if (action == null || action.Type != DataType.Table) throw new InvalidOperationException(
                    $"{f.Def.Id} has no phase-form action '{os.ActionName}'");
                set.Tracks.Add(new ActionTrack {
                    Name = os.Name, ActionName = os.ActionName,
                    Context = $"{f.Def.Id} action '{os.Name}'",
                    Phases = action.Table,
                    State = os.State != null ? os.State.ToLua(script, world).Table : new Table(script),
                    StartArgs = os.StartArgs != null ? os.StartArgs.ToLua(script, world) : DynValue.Nil,
                    Exclusive = os.Exclusive, Persistent = os.Persistent, Started = os.Started,
                    Phase = os.Phase, PhaseTicks = os.PhaseTicks,
                });
            }
        }
    }
}
