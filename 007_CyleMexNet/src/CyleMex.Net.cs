using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using GameCommons.CustomContent;
using CyleMex.Model;
using CyleMex.Scripting;

namespace CyleMex.Net
{
    /// <summary>
    /// The set of definition ids (or event names) a build knows, in one fixed order. Both sides derive it the same
    /// way - entry i of an array means "ids[i]" - so a 1-byte index names any of up to 255 defs without carrying
    /// the strings, and the schema fingerprint covers the content so that a client and a server that disagree about
    /// a single def id cannot play together. Lookup tolerates case, the way the loaders do.
    /// </summary>
    public sealed class IdTable
    {
        private readonly string[] ids;
        private readonly Dictionary<string, int> indexById;

        /// <summary>Order-independent of the source: the ids are sorted so a server and a client that
        /// loaded the same files in a different order still agree.</summary>
        public IdTable(IEnumerable<string> source)
        {
            // Null and empty ids are dropped, and ids that differ only in case collapse to one:
            // the first met in source order. The case-insensitive sort fixes each id's index, so
            // two peers holding the same ids agree however they loaded them.
            ids = (source ?? Enumerable.Empty<string>())
                .Where(id => !string.IsNullOrEmpty(id))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(id => id, StringComparer.OrdinalIgnoreCase)
                .ThenBy(id => id, StringComparer.Ordinal)
                .ToArray();
            indexById = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            // The ids are already unique ignoring case, so no entry overwrites another here.
            for (int i = 0; i < ids.Length; i++) indexById[ids[i]] = i;
        }

        public int Count => ids.Length;
        public IReadOnlyList<string> Ids => ids;

        /// <summary>The index of <paramref name="id"/>, or -1.</summary>
        public int IndexOf(string id) => id != null && indexById.TryGetValue(id, out var index) ? index : -1;

        /// <summary>
        /// Indices come from the wire, so an out-of-range one is a protocol error rather than an
        /// argument error. On an empty table the message reads 0..-1.
        /// </summary>
        public string IdAt(int index)
        {
            if (index < 0 || index >= ids.Length)
                throw new NetProtocolException($"content index {index} is outside 0..{ids.Length - 1}");
            return ids[index];
        }
    }

    /// <summary>
    /// The HUD override names of one class: the numbers its programmable readouts carry, in a fixed order both
    /// sides derive from the same content. Entry i of a class's HUD datum names
    /// variable i, so the innermost variable index names any number a readout can show, for a few bits, without
    /// putting its name on the wire - and an override naming a variable the class's HUD never shows cannot be
    /// expressed at all, which is the allow-list applied one layer down.
    /// </summary>
    public sealed class HudSchema
    {
        public readonly string[] Keys;

        public HudSchema(IEnumerable<string> keys, int max = 32)
        {
            // Unlike IdTable, keys here are unique and sorted by exact case. The cap applies after
            // sorting, so with the default of 32 a class whose HUD reads 40 names keeps the first
            // 32 in ordinal order, and the rest cannot be named on the wire.
            Keys = (keys ?? Enumerable.Empty<string>()).Where(k => !string.IsNullOrEmpty(k)).Distinct(StringComparer.Ordinal)
                .OrderBy(k => k, StringComparer.Ordinal).Take(max).ToArray();
        }

        public int Count => Keys.Length;

        /// <summary>
        /// HudOf, ModeHudOf and MatchWire hand out this one instance for every missing HUD, so a
        /// Count of 0 is what the hash adds for each of them.
        /// </summary>
        public static readonly HudSchema Empty = new HudSchema(Array.Empty<string>());
    }

    /// <summary>The frame grid of one definition's sprite sheet, at least 1x1.</summary>
    public readonly struct FrameGrid
    {
        public readonly int Columns, Rows;
        /// <summary>
        /// Zero or negative sizes become 1, so a def always has at least one cell: (0, 4) gives
        /// 1x4.
        /// </summary>
        public FrameGrid(int columns, int rows) { Columns = Math.Max(1, columns); Rows = Math.Max(1, rows); }
    }

    /// <summary>A definition, as the net layer sees one: its id and its frame grid, nothing else (see
    /// <see cref="FrameGrid"/>). <see cref="ContentIndex.From"/> takes a sequence of these rather than two sequences
    /// of loader types, so the grid has exactly one home and a caller without a loader can still build an index.</summary>
    public readonly struct DefEntry
    {
        public readonly string Id;
        public readonly FrameGrid Frames;
        public DefEntry(string id, int columns, int rows) { Id = id; Frames = new FrameGrid(columns, rows); }
    }

    /// <summary>
    /// Everything content-derived that the wire format names by index: the class, actor, status,
    /// effect, sound, arena and mode tables, each def's frame grid, the HUD schemas, and the fingerprint both sides
    /// compare at handshake, so a peer built against a different content cannot connect at all.
    /// </summary>
    public sealed class ContentIndex
    {
        public readonly IdTable Classes, Actors, Statuses, Effects, Sounds, Arenas, Modes;

        /// <summary>Per class (by Classes table index): the numbers its HUD programmes readouts against, for the
        /// innermost variable index on EvHudOverride. Empty for a class with no HUD.</summary>
        public readonly HudSchema[] ClassHuds;

        /// <summary>Per Modes table entry: the numbers the mode's hud.lua programmes readouts against, the same
        /// shape as ClassHuds. A mode with no hud.lua is Empty.</summary>
        public readonly HudSchema[] ModeHuds;

        /// <summary>Per table entry (indexed by the class / actor byte): the sprite sheet the wire's frame-strip
        /// snapshots quantise against - the same grid the loader derived the def's uv rectangle from. Entries are
        /// at least 1x1 even for an unknown def id.</summary>
        public readonly FrameGrid[] ClassFrames, ActorFrames;

        /// <summary>The content-registry id of the variable-name table this index's numbers were defined against
        /// (GameCommons.CustomContent.VarKeyList), or 0 when the match has none. It rides the schema hash,
        /// so a server's variable numbering and a client's always agree.</summary>
        public readonly ulong VarKeysDigest;

        /// <summary>The fingerprint of the lot: both sides compute it from their own content, and the handshake
        /// compares it. Stable for a given build, so a mismatch always means the two sides really differ.</summary>
        public readonly ulong SchemaHash;

        private ContentIndex(
            IEnumerable<DefEntry> classes, IEnumerable<DefEntry> actors,
            IEnumerable<string> statuses, IEnumerable<string> effects, IEnumerable<string> sounds, IEnumerable<string> arenas,
            IReadOnlyDictionary<string, IEnumerable<string>> hudKeysByClass, ulong varKeysDigest,
            IReadOnlyDictionary<string, IEnumerable<string>> hudKeysByMode)
        {
            // Materialised once because each list is read twice: once for the id table and again
            // for the frame grids.
            var classList = (classes ?? Enumerable.Empty<DefEntry>()).ToList();
            var actorList = (actors ?? Enumerable.Empty<DefEntry>()).ToList();
            Classes = new IdTable(classList.Select(c => c.Id));
            Actors = new IdTable(actorList.Select(a => a.Id));
            Statuses = new IdTable(statuses);
            Effects = new IdTable(effects);
            Sounds = new IdTable(sounds);
            Arenas = new IdTable(arenas);
            ClassFrames = FramesInIndexOrder(Classes, classList);
            ActorFrames = FramesInIndexOrder(Actors, actorList);
            ClassHuds = new HudSchema[Classes.Count];
            // Copied into a case-insensitive map so the table's spelling of an id finds the
            // caller's entry whatever comparer the caller's dictionary uses. If two keys differ
            // only in case, the last one is kept.
            var byClass = new Dictionary<string, IEnumerable<string>>(StringComparer.OrdinalIgnoreCase);
            foreach (var kv in hudKeysByClass ?? new Dictionary<string, IEnumerable<string>>()) byClass[kv.Key] = kv.Value;
            for (int i = 0; i < Classes.Count; i++)
                ClassHuds[i] = byClass.TryGetValue(Classes.IdAt(i), out var keys) ? new HudSchema(keys) : HudSchema.Empty;

            // The mode table is the key set of this map, so a mode is numbered only if it appears
            // here. Build adds every mode with an id, with a null value when it has no hud.lua.
            var byMode = hudKeysByMode ?? new Dictionary<string, IEnumerable<string>>();
            Modes = new IdTable(byMode.Keys);
            ModeHuds = new HudSchema[Modes.Count];
            for (int i = 0; i < Modes.Count; i++)
                ModeHuds[i] = byMode.TryGetValue(Modes.IdAt(i), out var keys) && keys != null ? new HudSchema(keys, 64) : HudSchema.Empty;
            VarKeysDigest = varKeysDigest;
            // This must run last, because the hash reads every table, grid and schema and the
            // digest set above.
            SchemaHash = ComputeSchemaHash();
        }

        /// <summary>Built from the loaded content of a scripting/asset environment: the def ids (in load order -
        /// IdTable sorts, so server and client still agree about the indices), each def's frame grid, the status,
        /// effect and sound tables, the arenas' ids, and the class and mode HUD schemas.</summary>
        public static ContentIndex Build(ContentDatabase db, IVarKeys varKeys = null)
        {
            if (db == null) throw new ArgumentNullException(nameof(db));
            var byClass = new Dictionary<string, IEnumerable<string>>(StringComparer.OrdinalIgnoreCase);
            // Only classes with a HUD get an entry; the constructor gives the rest Empty.
            foreach (var def in db.Fighters.All)
                if (def.Id != null && db.Huds.TryGetValue(def.Id, out var hud)) byClass[def.Id] = HudKeys.Referenced(hud).Keys;
            var byMode = new Dictionary<string, IEnumerable<string>>(StringComparer.OrdinalIgnoreCase);
            foreach (var def in db.Modes.All)
                if (def.Id != null) byMode[def.Id] = db.ModeHuds.TryGetValue(def.Id, out var hud) ? HudKeys.Referenced(hud).Keys : null;
            // A def without a sprite counts as a 1x1 grid, and a missing variable table counts as
            // digest 0.
            return new ContentIndex(db.Fighters.All.Select(d => new DefEntry(d.Id, d.Sprite?.Columns ?? 1, d.Sprite?.Rows ?? 1)),
                db.Actors.All.Select(d => new DefEntry(d.Id, d.Sprite?.Columns ?? 1, d.Sprite?.Rows ?? 1)),
                db.Statuses.All.Select(s => s.Id), db.Effects.Keys, db.Sounds.Keys,
                db.Arenas.All.Select(a => a.id), byClass, varKeys?.Digest ?? 0, byMode);
        }

        /// <summary>Index tables built directly, without the content database - what the tests and any caller with
        /// its own registry of names use. Ids may come in any order; they are sorted into the table.
        /// The frame grids take one place only: a class or actor's sprite sheet, as a <see cref="DefEntry"/>.</summary>
        public static ContentIndex From(
            IEnumerable<DefEntry> classes, IEnumerable<DefEntry> actors,
            IEnumerable<string> statuses = null, IEnumerable<string> effects = null,
            IEnumerable<string> sounds = null, IEnumerable<string> arenas = null,
            IReadOnlyDictionary<string, IEnumerable<string>> hudKeysByClass = null, ulong varKeysDigest = 0,
            IReadOnlyDictionary<string, IEnumerable<string>> hudKeysByMode = null)
            => new ContentIndex(classes, actors, statuses, effects, sounds, arenas, hudKeysByClass, varKeysDigest, hudKeysByMode);

        /// <summary>The HUD override names of one class, by Classes table index; Empty for an unknown index.</summary>
        public HudSchema HudOf(int classIndex)
            => classIndex >= 0 && classIndex < ClassHuds.Length ? ClassHuds[classIndex] : HudSchema.Empty;

        /// <summary>The HUD override names a mode's hud.lua programmes readouts against, by mode id; Empty for a
        /// mode with no hud.lua (or an unknown id).</summary>
        public HudSchema ModeHudOf(string modeId)
        {
            int i = Modes.IndexOf(modeId);
            return i < 0 ? HudSchema.Empty : ModeHuds[i];
        }

        /// <summary>
        /// Unlike HudOf, an out-of-range index throws here as a protocol error instead of falling
        /// back.
        /// </summary>
        public FrameGrid FramesOf(bool actor, int def)
        {
            var table = actor ? ActorFrames : ClassFrames;
            if (def < 0 || def >= table.Length)
                throw new NetProtocolException($"definition index {def} is out of range");
            return table[def];
        }

        public int DefCount(bool actor) => actor ? Actors.Count : Classes.Count;

        /// <summary>Frames line up to the id table (which sorts its domain): def id is matched against the index
        /// table case-insensitively, exactly the way the registries themselves tolerate case - the ids are unique
        /// per domain by validation, so at most one def contributes to a given entry.</summary>
        private static FrameGrid[] FramesInIndexOrder(IdTable table, List<DefEntry> entries)
        {
            // Every entry starts at 1x1, so a table id with no matching def still has a usable
            // grid.
            var grids = new FrameGrid[table.Count];
            for (int i = 0; i < grids.Length; i++) grids[i] = new FrameGrid(1, 1);
            foreach (var entry in entries)
            {
                int index = table.IndexOf(entry.Id);
                // An entry whose id is not in the table (null or empty) is skipped. If two entries
                // matched one index, the later one would win.
                if (index >= 0) grids[index] = entry.Frames;
            }
            return grids;
        }

        /// <summary>
        /// Everything added here, and the order it is added in, is the fingerprint. Reordering,
        /// renaming a table label or adding a field changes the hash, and this build then refuses
        /// peers built before the change.
        /// </summary>
        private ulong ComputeSchemaHash()
        {
            var h = new Fnv64();
            h.Add("NQSCHEMA/1");
            h.Add((byte)25);
            AddTable(h, "classes", Classes);
            // The frame grids ride the hash: the sprite snapshot's cell index is meaningful only against the
            // builds' shared grids, so a disagreement about a grid must stop the
            // handshake rather than garble every sprite that happens to use the class.
            for (int i = 0; i < Classes.Count; i++)
            {
                h.Add(ClassFrames[i].Columns);
                h.Add(ClassFrames[i].Rows);
                // The HUD schema rides the hash - the override's innermost variable index
                // names the numbers this exact list carries, so a hud.lua that gains or drops a variable has to
                // change the handshake, not merely the rendering.
                h.Add(ClassHuds[i].Count);
                foreach (var key in ClassHuds[i].Keys) h.Add(key);
            }
            AddTable(h, "actors", Actors);
            for (int i = 0; i < Actors.Count; i++) { h.Add(ActorFrames[i].Columns); h.Add(ActorFrames[i].Rows); }
            AddTable(h, "statuses", Statuses);
            AddTable(h, "effects", Effects);
            AddTable(h, "sounds", Sounds);
            AddTable(h, "arenas", Arenas);
            AddTable(h, "modes", Modes);
            // A mode's HUD schema change is a renegotiation.
            for (int i = 0; i < Modes.Count; i++)
            {
                h.Add(ModeHuds[i].Count);
                foreach (var key in ModeHuds[i].Keys) h.Add(key);
            }
            AddNames(h, "events", WireEvents.Names);
            AddNames(h, "viewFlags", WireViewFlags.Names);
            // Enum.GetNames lists members in value order, so renaming, adding or reordering a
            // QuantField member changes the fingerprint.
            AddNames(h, "quant", Enum.GetNames(typeof(QuantField)));
            h.Add("varKeys");
            // This is 0 when the match has no variable table, and it is hashed all the same, so
            // both sides must agree on having none.
            h.Add(VarKeysDigest);
            return h.Value;
        }

        private static void AddTable(Fnv64 h, string name, IdTable table) => AddNames(h, name, table.Ids);
        /// <summary>
        /// Each list is prefixed by its label and its count, so a name cannot slide from the end of
        /// one list to the start of the next and leave the hash unchanged.
        /// </summary>
        private static void AddNames(Fnv64 h, string name, IReadOnlyList<string> names)
        {
            h.Add(name);
            h.Add(names.Count);
            foreach (var n in names) h.Add(n);
        }
    }

    /// <summary>
    /// FNV-1a 64-bit, accumulated byte by byte: the schema fingerprint only needs to be stable and to move when the
    /// content moves, not collision-resistant against an adversary.
    /// </summary>
    public sealed class Fnv64
    {
        /// <summary>
        /// These are the FNV-1a 64-bit offset basis and prime. Changing either changes every
        /// fingerprint.
        /// </summary>
        private const ulong Offset = 14695981039346656037UL;
        private const ulong Prime = 1099511628211UL;
        public ulong Value { get; private set; } = Offset;

        /// <summary>
        /// The multiplication wraps modulo 2^64 by design; unchecked keeps that true in a checked
        /// build.
        /// </summary>
        public void Add(byte b) { Value = unchecked((Value ^ b) * Prime); }
        /// <summary>
        /// The low byte goes first and all four bytes are always added, so -1 hashes as four 0xFF
        /// bytes.
        /// </summary>
        public void Add(int v) { for (int i = 0; i < 4; i++) Add((byte)(v >> (8 * i))); }
        public void Add(ulong v) { for (int i = 0; i < 8; i++) Add((byte)(v >> (8 * i))); }
        /// <summary>
        /// A null string hashes like an empty one. The UTF-8 byte length goes first, so "ab" then
        /// "c" differs from "a" then "bc".
        /// </summary>
        public void Add(string s) { var bytes = Encoding.UTF8.GetBytes(s ?? ""); Add(bytes.Length); foreach (var b in bytes) Add(b); }
    }

    /// <summary>
    /// What one match's wire carries: the match serial (assigned by the listening server at handshake), the quant
    /// ranges, the tables, the event window, the match's variable numbering and the match's count of what could
    /// not be quantised.
    /// </summary>
    public sealed class MatchWire
    {
        public readonly ushort MatchSerial;
        public readonly QuantTable Quant;
        public readonly ContentIndex Index;

        /// <summary>The match's variable numbering: built on the host from its
        /// content registry and shipped at handshake, so a mod-added name keeps whatever number that registry
        /// gave it on every client. Empty when none is given.</summary>
        public readonly IVarKeys VarKeys;
        /// <summary>The match's event window, from 1 to 8.</summary>
        public readonly int EventWindow;

        /// <summary>This match's HUD number list for the custom mode it plays, in the mode's own hud.lua
        /// numbering; Empty when there is no custom mode or the mode has no
        /// hud.lua.</summary>
        public readonly HudSchema ModeHud;

        public readonly QuantStats Stats = new QuantStats();

        public MatchWire(ushort matchSerial, QuantTable quant, ContentIndex index,
            int eventWindow = 4, IVarKeys varKeys = null, string customMode = null)
        {
            // The window must be 1..8; anything else is refused before any field is set.
            if (eventWindow < 1 || eventWindow > 8)
                throw new ArgumentOutOfRangeException(nameof(eventWindow));
            MatchSerial = matchSerial;
            Quant = quant ?? throw new ArgumentNullException(nameof(quant));
            Index = index ?? throw new ArgumentNullException(nameof(index));
            EventWindow = eventWindow;
            VarKeys = varKeys ?? VarKeyList.Empty;
            // A mode the index does not know also yields Empty, through ModeHudOf, instead of
            // throwing.
            ModeHud = string.IsNullOrEmpty(customMode) ? HudSchema.Empty : index.ModeHudOf(customMode);
        }

        /// <summary>A match's wire, from the parameters its HOST shipped at handshake: the mode HUD is taken
        /// from the custom mode the handshake names, so a client and the host bind the same readouts to the same
        /// numbers - and a client that cannot resolve the mode falls back to Empty.</summary>
        public static MatchWire For(in MatchStart start, ContentIndex index, IVarKeys varKeys = null)
            => new MatchWire(start.MatchSerial, start.Quant, index, start.EventWindow, varKeys, start.CustomMode);

        /// <summary>
        /// Out-of-range values are clamped by the range and counted in Stats, not refused. The
        /// field always takes exactly range.Bits bits.
        /// </summary>
        public void WriteQuant(BitWriter w, QuantField field, float value)
        {
            var range = Quant[field];
            uint bits = range.Encode(value, out bool clamped);
            if (clamped) Stats.CountClamp(field);
            w.WriteBits(bits, range.Bits);
        }

        /// <summary>
        /// This reads the same width WriteQuant wrote, so both sides must hold the same QuantTable
        /// or every later field is misaligned.
        /// </summary>
        public float ReadQuant(BitReader r, QuantField field)
        {
            var range = Quant[field];
            return range.Decode(r.ReadBits(range.Bits));
        }

        /// <summary>The wire's representation of a value: what a receiver decodes it to.</summary>
        public float Round(QuantField field, float value) => Quant[field].Round(value);
    }
}
