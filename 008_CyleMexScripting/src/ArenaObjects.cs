using System.Collections.Generic;
using MoonSharp.Interpreter;
using CyleMex.Model;

namespace CyleMex.Scripting
{
    public static class ArenaObjects
    {
        // Arena objects are scenery authored in the arena file: actors placed at a fixed spot.
        public static void Spawn(World world, ArenaJson arena, LuaHost lua)
        {
            if (arena.objects == null) return;
            foreach (var o in arena.objects)
            {
                var ad = world.Content.GetActor(o.actor);
                // An unknown actor is logged and skipped; the remaining objects still spawn.
                if (ad == null) { lua.Log.Error("[Arena] " + arena.id + ": unknown object actor '" + o.actor + "'"); continue; }
                // The arena's own spawn args go to the actor; the rest comes from the actor definition.
                var args = o.args != null ? lua.ToLua(o.args) : DynValue.Nil;
                // Passing null as the second argument spawns the object with no owner.
                var a = world.Spawn(ad, null, new UnityEngine.Vector2(o.x, o.y), o.rotation, args);
                // Marked as placed by the arena.
                if (a != null) a.FromArena = true;
            }
        }

        // The objects with a known actor, keyed by the given ids in order, or by their position
        // counting from 1 when no ids are given. An id of zero or less leaves the object out.
        public static Dictionary<int, ArenaObjectJson> ById(ArenaJson arena, IContent content, IReadOnlyList<int> ids = null)
        {
            var byId = new Dictionary<int, ArenaObjectJson>();
            if (arena?.objects == null) return byId;
            var index = 0;
            foreach (var o in arena.objects)
            {
                if (content.GetActor(o.actor) == null) continue;
                // With ids given, objects beyond the list get zero and are left out; unknown
                // actors do not consume an id or a position.
                var id = ids != null && ids.Count > 0 ? (index < ids.Count ? ids[index] : 0) : index + 1;
                index++;
                // A repeated id keeps the later object.
                if (id > 0) byId[id] = o;
            }
            return byId;
        }
    }
}
