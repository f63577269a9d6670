/*
 * One fighter's state at a tick as plain fields and lists: its identity, its FighterState, its
 * script variables and its statuses, forces, immunities, tracks and actors.
 */
using System.Collections.Generic;
using CyleMex.Model;

namespace CyleMex.Scripting
{
    // The fighter-side payload of one state from the wire.
    public sealed class OwnState
    {
        public int Tick;
        public int FighterId;
        public string ClassId;
        public int PlayerId;
        public string Name;
        public FighterState Fighter;
        /// <summary>
        /// LuaData, so the variables outlive the Lua state; ToLua turns them back into fresh
        /// values.
        /// </summary>
        public LuaData Vars;
        public string Unpredictable;
        /// <summary>
        /// Each list starts empty and is readonly, so it can be filled but never replaced.
        /// </summary>
        public readonly List<OwnStatus> Statuses = new List<OwnStatus>();
        public readonly List<ForceState> Forces = new List<ForceState>();
        public readonly List<OwnImmunity> Immunities = new List<OwnImmunity>();
        public readonly List<OwnTrack> Tracks = new List<OwnTrack>();
        public readonly List<OwnActor> Actors = new List<OwnActor>();
        public readonly List<OwnActor> Others = new List<OwnActor>();
    }
}
