using System.Collections.Generic;
using System.Linq;

namespace CyleMex.Model
{
    /// <summary>The rules a match plays by.</summary>
    public sealed class MatchRules
    {
        public MatchType Type = MatchType.Deathmatch;
        /// <summary>The custom mode, for MatchType.Custom.</summary>
        public ModeDef Custom;
        public ModeTuning Mode;
        public int ScoreToWin = 10;
        public int Lives = 3;
        public int RespawnTicks = 180;
        /// <summary>Starts in the lobby, where the host begins the rounds.</summary>
        public bool Competitive;

        public IModeBehaviour ModeScript => Type == MatchType.Custom ? Custom?.Behaviour : null;

        /// <summary>Fighters have lives: rounds and stock, or a custom mode that says so.</summary>
        public bool UsesLives => Type == MatchType.Rounds || Type == MatchType.Stock
            || (Type == MatchType.Custom && Custom != null && Custom.UsesLives);

        public bool HasSides => Type == MatchType.Custom && Custom != null && Custom.Sides;

        public bool CleanSweeps => Type == MatchType.Rounds && Mode.CleanSweep > 0;

        public bool ScoresRoundWins => MatchModes.ScoresRoundWins(Type, ref Mode);
    }

    /// <summary>One seat in a match and the fighter it plays.</summary>
    public sealed class MatchPlayer
    {
        public int PlayerId;
        public string Name;
        public string ClassId;
        public Team Team;
        public bool IsBot;
        public Fighter Fighter;
        /// <summary>Out of lives: no fighter in the fight until the next round.</summary>
        public bool Eliminated;
        /// <summary>Dead and waiting at base, watching a teammate.</summary>
        public bool WatchesWhileDead;
        /// <summary>The action held last tick, so only a fresh press counts.</summary>
        public int HeldAction;

        public bool IsSpectator(IContent content)
        {
            // The player's own class decides: an eliminated human holds the watcher's fighter. A
            // mirror's roster gives a watcher no class id (and other players see no fighter of his).
            var def = content?.GetFighter(ClassId) ?? Fighter?.Def;
            return def != null ? def.NonCombatant : string.IsNullOrEmpty(ClassId);
        }
    }

    /// <summary>One player's numbers in a match.</summary>
    public sealed class PlayerStats
    {
        public int PlayerId;
        public int Kills;
        public int Deaths;
        public float Damage;
        public float DamageTaken;
    }

    /// <summary>Kills, deaths and damage per player, while the fight records.</summary>
    public sealed class MatchStats
    {
        private readonly Dictionary<int, PlayerStats> byPlayer = new Dictionary<int, PlayerStats>();

        public bool Recording;
        /// <summary>Bumped on every change, for views that redraw on change.</summary>
        public int Version { get; private set; }

        public IEnumerable<PlayerStats> All => byPlayer.Values;

        public PlayerStats Of(int playerId) => byPlayer.TryGetValue(playerId, out var s) ? s : null;

        public void Clear()
        {
            byPlayer.Clear();
            Version++;
        }

        public void Death(Fighter f, int byPlayer, Team byTeam)
        {
            if (!Recording) return;
            if (f.PlayerId > 0) Get(f.PlayerId).Deaths++;
            if (byPlayer > 0 && byPlayer != f.PlayerId) Get(byPlayer).Kills++;
            Version++;
        }

        public void Damage(Fighter target, int byPlayer, float amount)
        {
            if (!Recording || amount <= 0f) return;
            if (target.PlayerId > 0) Get(target.PlayerId).DamageTaken += amount;
            if (byPlayer > 0 && byPlayer != target.PlayerId) Get(byPlayer).Damage += amount;
            Version++;
        }

        /// <summary>The player's line, made on first use (a replica fills them from the server's).</summary>
        public PlayerStats Get(int playerId)
        {
            if (!byPlayer.TryGetValue(playerId, out var s)) byPlayer[playerId] = s = new PlayerStats { PlayerId = playerId };
            return s;
        }
    }

    /// <summary>A save slot a mode stored, waiting to be written where the player keeps it.</summary>
    public sealed class SaveWrite
    {
        public readonly ushort PlayerId;
        public readonly string Slot;
        public readonly string Json;

        public SaveWrite(ushort playerId, string slot, string json)
        {
            PlayerId = playerId;
            Slot = slot;
            Json = json;
        }
    }

    /// <summary>
    /// The saves a mode script keeps per player: seeded from the player's own before the match,
    /// stored during it, and taken out to be written.
    /// </summary>
    public sealed class MatchSaves
    {
        public const int MaxSlots = 16;
        public const int MaxJsonChars = 65536;

        private readonly Dictionary<ushort, Dictionary<string, string>> slots = new Dictionary<ushort, Dictionary<string, string>>();
        private readonly List<SaveWrite> pending = new List<SaveWrite>();

        public bool HasPending => pending.Count > 0;

        public void Seed(int playerId, string json) => Seed(playerId, new[] { new KeyValuePair<string, string>("main", json) });

        public void Seed(int playerId, IEnumerable<KeyValuePair<string, string>> saves)
        {
            var own = Own((ushort)playerId);
            if (saves == null) return;
            foreach (var kv in saves)
                if (kv.Key != null && kv.Value != null) own[kv.Key] = kv.Value;
        }

        public bool Keeps(ushort playerId) => slots.ContainsKey(playerId);

        public string Load(ushort playerId, string slot) =>
            slots.TryGetValue(playerId, out var own) && own.TryGetValue(slot, out var json) ? json : null;

        public IEnumerable<string> SlotsOf(ushort playerId) =>
            slots.TryGetValue(playerId, out var own) ? own.Keys.OrderBy(k => k, System.StringComparer.Ordinal).ToList() : new List<string>();

        /// <summary>Stores a slot (null json removes it); returns why it was refused, or null.</summary>
        public string Store(ushort playerId, string slot, string json)
        {
            if (!slots.TryGetValue(playerId, out var own)) return "that player keeps no saves here";
            if (string.IsNullOrEmpty(slot) || slot.Length > 32) return "a slot name is 1 to 32 characters";
            if (json != null && json.Length > MaxJsonChars) return "a save is at most " + MaxJsonChars + " characters";
            if (json != null && !own.ContainsKey(slot) && own.Count >= MaxSlots) return "a player keeps at most " + MaxSlots + " slots";
            if (json == null) own.Remove(slot); else own[slot] = json;
            pending.RemoveAll(w => w.PlayerId == playerId && w.Slot == slot);
            pending.Add(new SaveWrite(playerId, slot, json));
            return null;
        }

        /// <summary>Moves the stored slots out to be written.</summary>
        public void TakeWrites(int tick, bool atEnd, List<SaveWrite> into)
        {
            into.AddRange(pending);
            pending.Clear();
        }

        public void Flush(ushort playerId) => pending.RemoveAll(w => w.PlayerId == playerId);

        private Dictionary<string, string> Own(ushort playerId)
        {
            if (!slots.TryGetValue(playerId, out var own)) slots[playerId] = own = new Dictionary<string, string>();
            return own;
        }
    }

    /// <summary>A value a mode shows in one player's UI.</summary>
    public struct UiValue
    {
        public enum Kinds
        {
            Absent,
            Bool,
            Float,
            Text,
            Number = Float,
            TextValue = Text
        }

        public Kinds Kind;
        public bool Bool;
        public float Number;
        public string Text;

        public static readonly UiValue Absent = default;

        public static UiValue Of(bool b) => new UiValue { Kind = Kinds.Bool, Bool = b };
        public static UiValue Of(float n) => new UiValue { Kind = Kinds.Float, Number = n };
        public static UiValue Of(string s) => s == null ? Absent : new UiValue { Kind = Kinds.Text, Text = s };

        public bool Same(UiValue o) => Kind == o.Kind && Bool == o.Bool && Number.Equals(o.Number) && Text == o.Text;
    }

    /// <summary>One changed UI value for one player.</summary>
    public sealed class UiUpdate
    {
        public readonly ushort PlayerId;
        public readonly string Key;
        public readonly UiValue Value;

        public UiUpdate(ushort playerId, string key, UiValue value)
        {
            PlayerId = playerId;
            Key = key;
            Value = value;
        }
    }

    /// <summary>
    /// The values a mode script shows in each player's UI, by key, and the changes not yet sent.
    /// </summary>
    public sealed class MatchUi
    {
        public const int MaxKeysPerPlayer = 64;
        public const int MaxTextChars = 200;

        private readonly Dictionary<ushort, Dictionary<string, UiValue>> values = new Dictionary<ushort, Dictionary<string, UiValue>>();
        private readonly List<UiUpdate> pending = new List<UiUpdate>();

        public bool HasPending => pending.Count > 0;

        /// <summary>A key is 1 to 32 letters, digits, '_' or '.'.</summary>
        public static bool IsKey(string key)
        {
            if (string.IsNullOrEmpty(key) || key.Length > 32) return false;
            foreach (char c in key)
                if (!(c >= 'a' && c <= 'z' || c >= 'A' && c <= 'Z' || c >= '0' && c <= '9' || c == '_' || c == '.')) return false;
            return true;
        }

        /// <summary>Sets a player's value (Absent clears it); returns why it was refused, or null.</summary>
        public string Set(ushort playerId, string key, UiValue value)
        {
            if (!IsKey(key)) return "a UI key is 1 to 32 letters, digits, '_' or '.'";
            if (value.Kind == UiValue.Kinds.Text && value.Text.Length > MaxTextChars) return "a UI text is at most " + MaxTextChars + " characters";
            if (value.Kind == UiValue.Kinds.Float && !SimLimits.IsFinite(value.Number)) return "a UI number must be finite";
            if (!values.TryGetValue(playerId, out var own)) values[playerId] = own = new Dictionary<string, UiValue>();
            bool had = own.TryGetValue(key, out var old);
            if (value.Kind == UiValue.Kinds.Absent)
            {
                if (!had) return null;
                own.Remove(key);
            }
            else
            {
                if (had && old.Same(value)) return null;
                if (!had && own.Count >= MaxKeysPerPlayer) return "a player's UI holds at most " + MaxKeysPerPlayer + " keys";
                own[key] = value;
            }
            pending.RemoveAll(u => u.PlayerId == playerId && u.Key == key);
            pending.Add(new UiUpdate(playerId, key, value));
            return null;
        }

        public UiValue Get(ushort playerId, string key) =>
            values.TryGetValue(playerId, out var own) && own.TryGetValue(key, out var v) ? v : UiValue.Absent;

        public void TakeUpdates(int tick, bool atEnd, List<UiUpdate> into)
        {
            into.AddRange(pending);
            pending.Clear();
        }

        public void Forget(ushort playerId)
        {
            values.Remove(playerId);
            pending.RemoveAll(u => u.PlayerId == playerId);
        }
    }
}
