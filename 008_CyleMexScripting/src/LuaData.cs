using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using MoonSharp.Interpreter;
using CyleMex.Model;

namespace CyleMex.Scripting
{
    // A Lua value captured as plain data, so it can be kept outside the hook that produced it. A table is copied; an
    // entity is kept as its id (and, for a dead one, its definition), and what comes back out is a fresh value made
    // by ToLua on the given script, resolved against the given world.
    //
    // Only nil, numbers, strings, booleans, entities and tables of the same are representable. A function, a
    // userdata or a thread is refused, not dropped. Tables inside a table are followed to a depth and a count, so a
    // script that sets a cycle cannot hang the game.
    public sealed class LuaData
    {
        public const int MaxDepth = 8;
        public const int MaxNodes = 4096;

        public enum Kinds : byte { Nil, Boolean, Number, String, Entity, Table }

        public Kinds Kind;
        public bool Boolean;
        public double Number;
        public string String;
        public int EntityId;

        // A live entity is resolved by id each time it is read. A dead one remembers its definition and whether it
        // was a fighter, and comes back as the world's tombstone for it.
        public bool Dead;
        public string DefId;
        public bool DeadFighter;

        public List<LuaData> Keys;
        public List<LuaData> Values;

        public static LuaData Nil { get { return new LuaData { Kind = Kinds.Nil }; } }
        public static LuaData Of(bool b) { return new LuaData { Kind = Kinds.Boolean, Boolean = b }; }
        public static LuaData Of(double n) { return new LuaData { Kind = Kinds.Number, Number = n }; }
        public static LuaData Of(string s) { return new LuaData { Kind = Kinds.String, String = s }; }
        public static LuaData OfEntity(int id) { return new LuaData { Kind = Kinds.Entity, EntityId = id }; }


        // A dead entity captured as data: its id, its definition's id, and whether it was a fighter.
        public static LuaData OfDead(Entity e)
        {
            return new LuaData { Kind = Kinds.Entity, EntityId = e.Id, Dead = true, DefId = e.Definition.Id,
                DeadFighter = e is Fighter };
        }

        public static LuaData NewTable()
        {
            return new LuaData { Kind = Kinds.Table, Keys = new List<LuaData>(), Values = new List<LuaData>() };
        }

        // Copies a value, or returns null and says which part could not be kept and why. path names the property in
        // the message, with the key where that part was inside a table. The check stops at the first thing it cannot
        // hold rather than collecting them.
        public static LuaData Capture(DynValue value, string path, out string problem)
        {
            int nodes = 0;
            problem = null;
            return Capture(value, path, 0, ref nodes, ref problem);
        }

        private static LuaData Capture(DynValue v, string path, int depth, ref int nodes, ref string problem)
        {
            // After the first problem, every call that follows returns null at once.
            if (problem != null) return null;
            // Every value counts toward the limit, keys included; this bounds a table that holds
            // itself many times even while the depth stays below MaxDepth.
            if (++nodes > MaxNodes)
            {
                problem = path + ": more than " + MaxNodes + " values";
                return null;
            }

            DataType type = v == null ? DataType.Nil : v.Type;
            switch (type)
            {
                case DataType.Nil:
                case DataType.Void: return Nil;
                case DataType.Boolean: return Of(v.Boolean);
                case DataType.Number: return Of(v.Number);
                case DataType.String: return Of(v.String);
                case DataType.UserData:
                    // A dead entity is captured with its definition, because finding its id later
                    // would no longer return it.
                    if (v.UserData.Object is EntityLua entity)
                        return entity.Entity.IsDead ? OfDead(entity.Entity) : OfEntity(entity.Entity.Id);
                    problem = path + " is a " + (v.UserData.Object == null ? "userdata" : v.UserData.Object.GetType().Name) + ", not data";
                    return null;
                case DataType.Table:
                    if (depth >= MaxDepth)
                    {
                        problem = path + ": tables nest deeper than " + MaxDepth;
                        return null;
                    }
                    LuaData table = NewTable();
                    foreach (TablePair pair in v.Table.Pairs)
                    {
                        if (pair.Value.IsNil()) continue;          // setting a key to nil means it isn't there
                        string name = path + "." + Name(pair.Key);
                        // Keys are captured under the same rules as values, so a table used as a
                        // key is copied, and counted against the limits, too.
                        LuaData k = Capture(pair.Key, name + "(key)", depth + 1, ref nodes, ref problem);
                        if (problem != null) return null;
                        LuaData val = Capture(pair.Value, name, depth + 1, ref nodes, ref problem);
                        if (problem != null) return null;
                        table.Keys.Add(k);
                        table.Values.Add(val);
                    }
                    return table;
                default:
                    problem = path + " is a " + v.Type.ToString().ToLowerInvariant() + ", not data";
                    return null;
            }
        }

        private static string Name(DynValue key)
        {
            if (key.Type == DataType.String) return key.String;
            if (key.Type == DataType.Number) return key.Number.ToString(CultureInfo.InvariantCulture);
            return key.Type.ToString();
        }

        public DynValue ToLua(Script script, World world)
        {
            switch (Kind)
            {
                case Kinds.Boolean: return DynValue.NewBoolean(Boolean);
                case Kinds.Number: return DynValue.NewNumber(Number);
                case Kinds.String: return DynValue.NewString(String);
                case Kinds.Entity:
                    // A live entity is looked up again by id, so if it has since gone this gives
                    // whatever Box makes of a missing entity.
                    if (!Dead) return EntityLua.Box(world.Find(EntityId));
                    // A dead entity comes back as the world's tombstone for its definition, looked up as a fighter
                    // or an actor as it was; when the definition is not in this world's content, nil.
                    EntityDef def = DeadFighter ? (EntityDef)world.Content.GetFighter(DefId) : world.Content.GetActor(DefId);
                    return def == null ? DynValue.Nil : EntityLua.Box(world.Tombstone(def, EntityId));
                case Kinds.Table:
                    Table table = new Table(script);
                    Fill(table, script, world);
                    return DynValue.NewTable(table);
                default: return DynValue.Nil;
            }
        }

        // Sets a table's keys to this value's, dropping the rest: the table becomes exactly what was captured.
        public void Fill(Table t, Script script, World world)
        {
            // The table is cleared before the kind check, so filling from data that is not a table
            // leaves it empty.
            t.Clear();
            if (Kind != Kinds.Table) return;
            for (int i = 0; i < Keys.Count; i++)
            {
                DynValue key = Keys[i].ToLua(script, world);
                // A key that turns into nil, such as a dead entity whose definition is not in this
                // world's content, is dropped, since Lua cannot hold a nil key.
                if (key.IsNil()) continue;
                t.Set(key, Values[i].ToLua(script, world));
            }
        }

        // A readable dump. Tables are shown in full.
        public void Describe(StringBuilder sb)
        {
            switch (Kind)
            {
                case Kinds.Nil: sb.Append("nil"); break;
                case Kinds.Boolean: sb.Append(Boolean ? "true" : "false"); break;
                case Kinds.Number: sb.Append(Number.ToString("R", CultureInfo.InvariantCulture)); break;
                case Kinds.String: sb.Append('"').Append(String).Append('"'); break;
                // A dead entity is shown as its id followed by ~dead and its definition id, for
                // example #12~dead grunt.
                case Kinds.Entity: sb.Append('#').Append(EntityId); if (Dead) sb.Append("~dead ").Append(DefId); break;
                case Kinds.Table:
                    sb.Append('{');
                    // Keys come out in the order they were captured, which follows Lua's traversal
                    // order and is not sorted.
                    for (int i = 0; i < Keys.Count; i++)
                    {
                        if (i > 0) sb.Append(' ');
                        Keys[i].Describe(sb);
                        sb.Append('=');
                        Values[i].Describe(sb);
                    }
                    sb.Append('}');
                    break;
            }
        }

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            Describe(sb);
            return sb.ToString();
        }
    }
}
