/*
 * Holds per-setting match locks, where a null field leaves a setting free and a value pins it.
 * Parse turns a manifest's or config's "locks" JSON into these fields, converting some units:
 * seconds become ticks, a zoom factor becomes tenths, and a 0 becomes a sentinel. For layers a
 * config's locks over the game manifest's through Over, which takes each field from the upper set
 * unless it is null and merges the mode's own settings by id. ApplyTo writes the pinned values
 * into a ModeTuning. LockedControls names the controls to close, and ToJson writes the set back in
 * manifest units.
 */
namespace CyleMex.Scripting;

using System;
using System.Collections.Generic;
using System.Globalization;
using CyleMex.Model;
using Newtonsoft.Json.Linq;

/// <summary>
/// Per-mode restrictions, read from a manifest's "locks" object. Each lock pins one setting.
/// A config's locks sit on top of the manifest's, setting by setting.
/// </summary>
public sealed class SettingLocks
{
    /// <summary>The mode's locked type, as its name: one built in (Rounds, Stock, Deathmatch), a mode's id.</summary>
    public string? Mode;
    /// <summary>The mode's locked arena, by name.</summary>
    public string? Arena;
    /// <summary>
    /// Null in any of these nullable fields means the setting is not locked; a value is the pinned
    /// one, already checked against the range Parse allows.
    /// </summary>
    public int? ScoreToWin, Lives, RespawnSeconds, MaxPlayers, Teams;
    /// <summary>
    /// Flags are kept as bool? so a lock can pin a setting to false, which differs from leaving it
    /// unlocked (null).
    /// </summary>
    public bool? Spectators, RequireAllReady, Mounts, RoundWins, CleanSweep, FogOfWar, FriendlyFire, HitPause;
    /// <summary>
    /// MountSpeedPercent is 50 to 300; MountCastTicks is the manifest's seconds times 60, at least
    /// 1, so 0.5 seconds is stored as 30.
    /// </summary>
    public int? MountSpeedPercent, MountCastTicks;
    /// <summary>Seconds before sudden death (1 to 300), 601 when it is locked off.</summary>
    public int? RingAfterSeconds, RingCloseSeconds, RingDamagePerSecond;
    /// <summary>The zoom-out cap, in tenths: 10 over the allowed zoom-out, 3 to 10, 0 for no cap.</summary>
    public int? ZoomLimitTenths;
    /// <summary>
    /// Cone angle in degrees, 20 to 360, and cone length, 100 to 3000, as Parse accepts them.
    /// </summary>
    public int? FogConeDegrees, FogConeLength;
    /// <summary>Damage dealt as a share of the rule's full damage, 5 to 100.</summary>
    public int? FriendlyFirePercent;
    /// <summary>
    /// Pause lengths in ticks: 1 to 15 taken as given, or 16 when the manifest gave 0.
    /// </summary>
    public int? RangedPauseTicks, MeleePauseTicks, AttackerPauseTicks;
    // the mode's own settings, by id
    public readonly Dictionary<string, int> Settings = new(StringComparer.Ordinal);

    /// <summary>
    /// True only when no field is set and Settings is empty; Over and For use it to skip merging,
    /// so a field added to the class must be added here too or a set holding only that lock would
    /// count as empty.
    /// </summary>
    public bool IsEmpty => Mode == null && Arena == null && ScoreToWin == null && Lives == null
        && RespawnSeconds == null && MaxPlayers == null && Teams == null && Spectators == null
        && RequireAllReady == null && Mounts == null && RoundWins == null && FogOfWar == null
        && MountSpeedPercent == null && MountCastTicks == null
        && RingAfterSeconds == null && RingCloseSeconds == null && RingDamagePerSecond == null
        && ZoomLimitTenths == null && FogConeDegrees == null && FogConeLength == null
        && FriendlyFire == null && FriendlyFirePercent == null && HitPause == null
        && RangedPauseTicks == null && MeleePauseTicks == null && AttackerPauseTicks == null
        && CleanSweep == null && Settings.Count == 0;

    /// <summary>Reads a manifest's "locks" object, appending any problems to errors.</summary>
    public static SettingLocks Parse(JObject? o, string at, List<string>? errors)
    {
        var locks = new SettingLocks();
        // A null object gives an empty set, meaning nothing is locked, and adds no error.
        if (o == null) return locks;
        // Each property is checked on its own; a bad value adds an error and leaves its field
        // null, so the rest of the locks still load.
        foreach (var prop in o.Properties())
        {
            string where = $"{at}: lock '{prop.Name}'";
            JToken v = prop.Value;
            switch (prop.Name)
            {
                case "mode": locks.Mode = Text(v, where, errors); break;
                case "arena": locks.Arena = Text(v, where, errors); break;
                // The ranges in each Whole call are the only checks on these values; ApplyTo
                // copies them into the tuning as they are.
                case "scoreToWin": locks.ScoreToWin = Whole(v, 1, 3000, where, errors); break;
                case "lives": locks.Lives = Whole(v, 1, 10, where, errors); break;
                case "respawnSeconds": locks.RespawnSeconds = Whole(v, 1, 30, where, errors); break;
                case "maxPlayers": locks.MaxPlayers = Whole(v, 2, 16, where, errors); break;
                case "teams": locks.Teams = Whole(v, 2, 7, where, errors); break;
                case "spectators": locks.Spectators = Flag(v, where, errors); break;
                case "requireAllReady": locks.RequireAllReady = Flag(v, where, errors); break;
                case "mounts": locks.Mounts = Flag(v, where, errors); break;
                case "mountSpeed": locks.MountSpeedPercent = Whole(v, 50, 300, where, errors); break;
                case "mountCast":
                    double? cast = Number(v, 0, 5, where, errors);
                    // Seconds become 60 ticks each, rounded: 0.5 gives 30 and 1.25 gives 75, while
                    // 0 gives 1 because of the Math.Max floor.
                    if (cast != null) locks.MountCastTicks = Math.Max(1, (int)Math.Round(cast.Value * 60));
                    break;
                case "roundWins": locks.RoundWins = Flag(v, where, errors); break;
                case "cleanSweep": locks.CleanSweep = Flag(v, where, errors); break;
                // 0 holds sudden death off altogether.
                case "suddenDeath":
                    int? ring = Whole(v, 0, 300, where, errors);
                    // A value of 0 is stored as 601, one past the 1 to 300 range, which ToJson
                    // turns back into 0; 45 stays 45.
                    if (ring != null) locks.RingAfterSeconds = ring.Value == 0 ? 601 : ring.Value;
                    break;
                case "ringCloses": locks.RingCloseSeconds = Whole(v, 10, 300, where, errors); break;
                case "ringDamage": locks.RingDamagePerSecond = Whole(v, 5, 200, where, errors); break;
                // "any" lifts the cap.
                case "maxZoomOut":
                    // The string check comes first because Number would reject "any" as not a
                    // number.
                    if (v.Type == JTokenType.String && (string)v! == "any") locks.ZoomLimitTenths = 0;
                    else
                    {
                        double? times = Number(v, 1, 3.3, where + " (1 to 3.3 times the usual view, or \"any\")", errors);
                        // The zoom factor becomes tenths as 10 divided by it, rounded and held to
                        // 3 to 10: 2 gives 5, 1 gives 10 and 3.3 gives 3.
                        if (times != null) locks.ZoomLimitTenths = Math.Max(3, Math.Min(10, (int)Math.Round(10 / times.Value)));
                    }
                    break;
                case "fogOfWar": locks.FogOfWar = Flag(v, where, errors); break;
                case "fogConeAngle": locks.FogConeDegrees = Whole(v, 20, 360, where, errors); break;
                case "fogConeLength": locks.FogConeLength = Whole(v, 100, 3000, where, errors); break;
                case "friendlyFire": locks.FriendlyFire = Flag(v, where, errors); break;
                case "friendlyFireDamage": locks.FriendlyFirePercent = Whole(v, 5, 100, where, errors); break;
                case "hitPause": locks.HitPause = Flag(v, where, errors); break;
                // in frames: 1 to 15 exact, 0 for the default of 16.
                case "rangedPause": locks.RangedPauseTicks = PauseTicks(Whole(v, 0, 15, where, errors)); break;
                case "meleePause": locks.MeleePauseTicks = PauseTicks(Whole(v, 0, 15, where, errors)); break;
                case "attackerPause": locks.AttackerPauseTicks = PauseTicks(Whole(v, 0, 15, where, errors)); break;
                case "settings":
                    // A settings value that is not an object adds one error and locks none of the
                    // mode's settings.
                    if (v is not JObject bag) { errors?.Add(where + " must be an object of the mode's settings by id"); break; }
                    foreach (JProperty b in bag.Properties())
                    {
                        // Each id is checked here only for a whole number from 1 to 100000; the
                        // mode's declared range is applied later in ApplyTo.
                        int? n = Whole(b.Value, 1, 100000, $"{at}: lock 'settings.{b.Name}'", errors);
                        // Invalid entries are skipped one by one, so the valid ids in the same
                        // object still lock.
                        if (n != null) locks.Settings[b.Name] = n.Value;
                    }
                    break;
                // Unknown keys are reported with the full Keys list, so that list should name
                // every case in this switch.
                default: errors?.Add($"{where} is not a setting that can be locked ({string.Join(", ", Keys)})"); break;
            }
        }
        // The mode check runs once, after the loop, and accepts one of the built-in names, matched
        // case-sensitively, or an id ModeCommands.IsCommand accepts; a mode that fails the check
        // still stays in the result.
        if (locks.Mode != null && BuiltInMode(locks.Mode) == null && !ModeCommands.IsCommand(locks.Mode))
            errors?.Add($"{at}: lock 'mode' is a built-in mode ({string.Join(", ", BuiltInModes)}) or a mode's id");
        return locks;
    }

    private static string? Text(JToken v, string where, List<string>? errors)
    {
        // A name must be a JSON string of 1 to 48 characters; numbers or other types are rejected,
        // not converted.
        if (v.Type == JTokenType.String && ((string)v!).Length > 0 && ((string)v).Length <= 48) return (string)v;
        errors?.Add(where + " must be a name");
        return null;
    }

    private static bool? Flag(JToken v, string where, List<string>? errors)
    {
        // Only a JSON boolean passes; strings such as "true" and numbers such as 1 are errors.
        if (v.Type == JTokenType.Boolean) return (bool)v!;
        errors?.Add(where + " must be true or false");
        return null;
    }

    private static int? Whole(JToken v, int min, int max, string where, List<string>? errors)
    {
        // The token must be a JSON integer, so 3.0 is rejected; the range test is done on long
        // before the int cast, and the range keeps that cast in bounds.
        if (v.Type == JTokenType.Integer && (long)v! >= min && (long)v <= max) return (int)(long)v;
        errors?.Add($"{where} must be a whole number from {min} to {max}");
        return null;
    }

    /// <summary>
    /// Maps the manifest's frames to stored ticks and passes null through, so a failed Whole leaves
    /// the lock unset: 0 gives 16 and 7 gives 7.
    /// </summary>
    private static int? PauseTicks(int? frames) => frames switch
    {
        null => null,
        0 => 16,                       // 0 stands for the default of 16
        _ => frames.Value,             // below 16 the number is the exact frame count
    };

    /// <summary>Ticks back to the manifest's frame count: 16 and over is the default, 0; below it exact.</summary>
    private static int PauseFrames(int ticks) => ticks < 16 ? ticks : 0;

    private static double? Number(JToken v, double min, double max, string where, List<string>? errors)
    {
        // Integers and floats are both accepted and read as double; NaN is turned away explicitly
        // before the range test.
        if ((v.Type == JTokenType.Integer || v.Type == JTokenType.Float) && (double)v! is var d
            && !double.IsNaN(d) && d >= min && d <= max) return d;
        // Bounds are written with the invariant culture so 3.3 always shows with a dot.
        errors?.Add(where + " must be a number from " + min.ToString(CultureInfo.InvariantCulture) + " to " + max.ToString(CultureInfo.InvariantCulture));
        return null;
    }

    /// <summary>
    /// These locks over lower ones, setting by setting: where this one sets nothing,
    /// the lower one's value holds.
    /// </summary>
    public SettingLocks Over(SettingLocks? under)
    {
        // With nothing underneath, this same instance is returned rather than a copy, so changes
        // to the result change this set too.
        if (under == null || under.IsEmpty) return this;
        // Each field takes this set's value when it is set and the lower set's otherwise; a false
        // flag here still wins, since only null falls through.
        var m = new SettingLocks
        {
            Mode = Mode ?? under.Mode,
            Arena = Arena ?? under.Arena,
            ScoreToWin = ScoreToWin ?? under.ScoreToWin,
            Lives = Lives ?? under.Lives,
            RespawnSeconds = RespawnSeconds ?? under.RespawnSeconds,
            MaxPlayers = MaxPlayers ?? under.MaxPlayers,
            Teams = Teams ?? under.Teams,
            Spectators = Spectators ?? under.Spectators,
            RequireAllReady = RequireAllReady ?? under.RequireAllReady,
            Mounts = Mounts ?? under.Mounts,
            RoundWins = RoundWins ?? under.RoundWins,
            CleanSweep = CleanSweep ?? under.CleanSweep,
            FogOfWar = FogOfWar ?? under.FogOfWar,
            MountSpeedPercent = MountSpeedPercent ?? under.MountSpeedPercent,
            MountCastTicks = MountCastTicks ?? under.MountCastTicks,
            RingAfterSeconds = RingAfterSeconds ?? under.RingAfterSeconds,
            RingCloseSeconds = RingCloseSeconds ?? under.RingCloseSeconds,
            RingDamagePerSecond = RingDamagePerSecond ?? under.RingDamagePerSecond,
            ZoomLimitTenths = ZoomLimitTenths ?? under.ZoomLimitTenths,
            FogConeDegrees = FogConeDegrees ?? under.FogConeDegrees,
            FogConeLength = FogConeLength ?? under.FogConeLength,
            FriendlyFire = FriendlyFire ?? under.FriendlyFire,
            FriendlyFirePercent = FriendlyFirePercent ?? under.FriendlyFirePercent,
            HitPause = HitPause ?? under.HitPause,
            RangedPauseTicks = RangedPauseTicks ?? under.RangedPauseTicks,
            MeleePauseTicks = MeleePauseTicks ?? under.MeleePauseTicks,
            AttackerPauseTicks = AttackerPauseTicks ?? under.AttackerPauseTicks,
        };
        // Lower settings go in first and this set's second, so on a shared id this set's value
        // wins, while ids that only the lower set has are kept.
        foreach (var kv in under.Settings) m.Settings[kv.Key] = kv.Value;
        foreach (var kv in Settings) m.Settings[kv.Key] = kv.Value;
        return m;
    }

    /// <summary>Every lock that applies: the config's over the game's own.</summary>
    public static SettingLocks For(GameTypeManifest? manifest, ModeJson? modeJson)
    {
        SettingLocks? game = manifest?.Locks;
        // The config's lock is parsed with no error list, so bad entries there are dropped without
        // a message and simply leave those settings unlocked.
        SettingLocks? config = modeJson?.@lock is { } g ? Parse(g, "", null) : null;
        // An empty config hands back the manifest's own instance, or a fresh empty set when there
        // is no manifest.
        if (config == null || config.IsEmpty) return game ?? new SettingLocks();
        return config.Over(game);
    }

    /// <summary>
    /// Shown in Parse's error for an unknown key; it holds the same names as Parse's switch cases.
    /// </summary>
    public static readonly IReadOnlyList<string> Keys = new[]
    {
        "mode", "arena", "scoreToWin", "lives", "respawnSeconds", "maxPlayers", "teams",
        "spectators", "requireAllReady", "mounts", "mountSpeed", "mountCast", "roundWins",
        "suddenDeath", "ringCloses", "ringDamage", "maxZoomOut", "fogOfWar", "fogConeAngle",
        "fogConeLength", "friendlyFire", "friendlyFireDamage", "hitPause",
        "rangedPause", "meleePause", "attackerPause", "cleanSweep",
        "settings",
    };

    /// <summary>
    /// Shown in the error for a bad mode lock; it holds the same names BuiltInMode maps.
    /// </summary>
    public static readonly IReadOnlyList<string> BuiltInModes = new[] { "Rounds", "Stock", "Deathmatch" };

    /// <summary>The lock's mode name, as its value: null when it is not a built-in mode.</summary>
    public static MatchType? BuiltInMode(string? mode) => mode switch
    {
        "Rounds" => MatchType.Rounds,
        "Stock" => MatchType.Stock,
        "Deathmatch" => MatchType.Deathmatch,
        _ => null,
    };

    /// <summary>Pins the locked settings over a tuning; a mode's own settings are held within their declared range.</summary>
    public void ApplyTo(ref ModeTuning m, ModeJson? modeJson)
    {
        // Only tuning fields are written here; the mode, arena, score, lives, respawn, player,
        // team, spectator and ready locks are not touched by this method. Mounts becomes 1 when
        // true and 2 when false, unlike the flags below, which use 1 and 0.
        if (Mounts != null) m.Mounts = Mounts.Value ? 1 : 2;
        if (MountSpeedPercent != null) m.MountSpeedPercent = MountSpeedPercent.Value;
        if (MountCastTicks != null) m.MountCastTicks = MountCastTicks.Value;
        if (RoundWins != null) m.RoundWins = RoundWins.Value ? 1 : 0;
        if (CleanSweep != null) m.CleanSweep = CleanSweep.Value ? 1 : 0;
        if (RingAfterSeconds != null) m.RingAfterSeconds = RingAfterSeconds.Value;
        if (RingCloseSeconds != null) m.RingCloseSeconds = RingCloseSeconds.Value;
        if (RingDamagePerSecond != null) m.RingDamagePerSecond = RingDamagePerSecond.Value;
        if (ZoomLimitTenths != null) m.ZoomLimitTenths = ZoomLimitTenths.Value;
        if (FogOfWar != null) m.Fog = FogOfWar.Value ? 1 : 0;
        if (FogConeDegrees != null) m.FogConeDegrees = FogConeDegrees.Value;
        if (FogConeLength != null) m.FogConeLength = FogConeLength.Value;
        if (FriendlyFire != null) m.FriendlyFire = FriendlyFire.Value ? 1 : 0;
        if (FriendlyFirePercent != null) m.FriendlyFirePercent = FriendlyFirePercent.Value;
        if (HitPause != null) m.HitPause = HitPause.Value ? 1 : 0;
        if (RangedPauseTicks != null) m.RangedPauseTicks = RangedPauseTicks.Value;
        if (MeleePauseTicks != null) m.MeleePauseTicks = MeleePauseTicks.Value;
        if (AttackerPauseTicks != null) m.AttackerPauseTicks = AttackerPauseTicks.Value;
        // Mode settings are skipped when the mode declares none or when no setting is locked.
        if (modeJson?.settings is not { } defs || Settings.Count == 0) return;
        // Only the first 8 declared settings are checked; the loop index is the slot passed to
        // SetSetting, so the order of the declarations decides the slot.
        for (int i = 0; i < defs.Length && i < 8; i++)
        {
            var def = defs[i];
            // A definition that is null, or whose id is not locked, keeps the tuning's current
            // value; a locked value is clamped to the definition's range, so with min 1 and max 10
            // a lock of 50 sets 10.
            if (def != null && Settings.TryGetValue(def.id ?? "", out int wanted))
                m.SetSetting(i, Math.Max(def.min, Math.Min(def.max, wanted)));
        }
    }

    /// <summary>The control ids a lock closes.</summary>
    public IEnumerable<string> LockedControls()
    {
        // Control ids are yielded in field order; an arena lock closes both arena arrows.
        if (Mode != null) yield return "MatchType";
        if (Arena != null) { yield return "ArenaPrev"; yield return "ArenaNext"; }
        if (ScoreToWin != null) yield return "ScoreToWin";
        if (Lives != null) yield return "Lives";
        if (RespawnSeconds != null) yield return "Respawn";
        if (MaxPlayers != null) yield return "Players";
        if (Teams != null) yield return "Teams";
        if (Spectators != null) yield return "AllowSpectators";
        if (RequireAllReady != null) yield return "RequireAllReady";
        if (Mounts != null) yield return "AllowMounts";
        if (MountSpeedPercent != null) yield return "MountSpeed";
        if (MountCastTicks != null) yield return "MountCast";
        if (RoundWins != null) yield return "RoundWins";
        if (CleanSweep != null) yield return "CleanSweep";
        if (RingAfterSeconds != null) yield return "RingAfter";
        if (RingCloseSeconds != null) yield return "RingClose";
        if (RingDamagePerSecond != null) yield return "RingDamage";
        if (ZoomLimitTenths != null) yield return "ZoomOut";
        if (FogOfWar != null) yield return "FogOfWar";
        if (FogConeDegrees != null) yield return "FogConeAngle";
        if (FogConeLength != null) yield return "FogConeLength";
        if (FriendlyFire != null) yield return "FriendlyFire";
        if (FriendlyFirePercent != null) yield return "FriendlyFireDamage";
        if (HitPause != null) yield return "HitPause";
        if (RangedPauseTicks != null) yield return "RangedPause";
        if (MeleePauseTicks != null) yield return "MeleePause";
        if (AttackerPauseTicks != null) yield return "AttackerPause";
        // Mode settings use a Setting_ prefix on their id and come out in the dictionary's
        // enumeration order.
        foreach (string k in Settings.Keys) yield return "Setting_" + k;
    }

    /// <summary>Back as a manifest's locks clause.</summary>
    public JObject ToJson()
    {
        // Only set fields are written, so an empty set gives an empty object, and each stored unit
        // is turned back into the manifest's form that Parse reads.
        var o = new JObject();
        if (Mode != null) o["mode"] = Mode;
        if (Arena != null) o["arena"] = Arena;
        if (ScoreToWin != null) o["scoreToWin"] = ScoreToWin.Value;
        if (Lives != null) o["lives"] = Lives.Value;
        if (RespawnSeconds != null) o["respawnSeconds"] = RespawnSeconds.Value;
        if (MaxPlayers != null) o["maxPlayers"] = MaxPlayers.Value;
        if (Teams != null) o["teams"] = Teams.Value;
        if (Spectators != null) o["spectators"] = Spectators.Value;
        if (RequireAllReady != null) o["requireAllReady"] = RequireAllReady.Value;
        if (Mounts != null) o["mounts"] = Mounts.Value;
        if (MountSpeedPercent != null) o["mountSpeed"] = MountSpeedPercent.Value;
        // Ticks go back to seconds rounded to two places: 30 gives 0.5 and 75 gives 1.25.
        if (MountCastTicks != null) o["mountCast"] = Math.Round(MountCastTicks.Value / 60.0, 2);
        if (RoundWins != null) o["roundWins"] = RoundWins.Value;
        if (CleanSweep != null) o["cleanSweep"] = CleanSweep.Value;
        // Both 601 and anything above it are written as 0, the manifest's value for sudden death
        // locked off.
        if (RingAfterSeconds != null) o["suddenDeath"] = RingAfterSeconds.Value >= 601 ? 0 : RingAfterSeconds.Value;
        if (RingCloseSeconds != null) o["ringCloses"] = RingCloseSeconds.Value;
        if (RingDamagePerSecond != null) o["ringDamage"] = RingDamagePerSecond.Value;
        // A tenths value of 0 is written as "any". Otherwise it is written as 10 / tenths rounded
        // to two places and capped at 3.3, so 5 gives 2 and 3 gives 3.3.
        if (ZoomLimitTenths != null) o["maxZoomOut"] = ZoomLimitTenths.Value == 0 ? (JToken)"any" : Math.Min(3.3, Math.Round(10.0 / ZoomLimitTenths.Value, 2));
        if (FogOfWar != null) o["fogOfWar"] = FogOfWar.Value;
        if (FogConeDegrees != null) o["fogConeAngle"] = FogConeDegrees.Value;
        if (FogConeLength != null) o["fogConeLength"] = FogConeLength.Value;
        if (FriendlyFire != null) o["friendlyFire"] = FriendlyFire.Value;
        if (FriendlyFirePercent != null) o["friendlyFireDamage"] = FriendlyFirePercent.Value;
        if (HitPause != null) o["hitPause"] = HitPause.Value;
        // pauses go back out in the manifest's frames
        if (RangedPauseTicks != null) o["rangedPause"] = PauseFrames(RangedPauseTicks.Value);
        if (MeleePauseTicks != null) o["meleePause"] = PauseFrames(MeleePauseTicks.Value);
        if (AttackerPauseTicks != null) o["attackerPause"] = PauseFrames(AttackerPauseTicks.Value);
        if (Settings.Count > 0)
        {
            var bag = new JObject();
            // Settings are written as a nested object keyed by id, the same shape Parse reads
            // under "settings".
            foreach (var kv in Settings) bag[kv.Key] = kv.Value;
            o["settings"] = bag;
        }
        return o;
    }
}
