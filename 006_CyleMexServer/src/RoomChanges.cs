using System;
using System.Collections.Generic;
using System.Globalization;
using CyleMex.Model;
using CyleMex.Net;
using CyleMex.Scripting;

namespace CyleMex.Server;

/// <summary>
/// Names what a save of a room's settings changed, as lines for the room's announcement: a change of game type first, with what it changed in play,
/// then each setting whose value differs.
/// </summary>
public static class RoomChanges
{
    /// <summary>
    /// Returns the announcement lines in order: the game type line and what it changed in play,
    /// then the settings lines under a heading naming who. An unchanged save returns an empty list.
    /// </summary>
    public static List<string> Describe(string who, in RoomSettings before, ContentDatabase? beforeDb, in RoomSettings after, ContentDatabase? afterDb,
        PasswordMode password = PasswordMode.Unchanged)
    {
        List<string> items = [];

        // What plays: the game type line, then what the new package changed.
        if (before.GameType != after.GameType)
        {
            // Compares the two packages only when the game type itself changed. When that
            // comparison finds nothing, the type line says so instead of listing lines.
            GameTypeChanges played = GameTypeChanges.Between(beforeDb, afterDb);
            items.Add(TypeLine(who, beforeDb, afterDb, played.IsEmpty));
            items.AddRange(played.Lines());
        }

        ChangeLines.Add(items, $"{who} changed the settings", SettingItems(before, beforeDb, after, afterDb, password));
        return items;
    }

    // What the game type is now: an update to the one in play or a different one, noting when nothing that plays changed.
    private static string TypeLine(string who, ContentDatabase? beforeDb, ContentDatabase? afterDb, bool same)
    {
        GameTypeManifest? was = beforeDb?.Package?.Manifest;
        GameTypeManifest? now = afterDb?.Package?.Manifest;
        string notSame = same ? " Nothing that plays changed." : "";
        // Same id (any case) and same map hash reads as an update to the one in play. A null map
        // on both sides counts as the same hash.
        if (was != null && now != null && string.Equals(was.Id, now.Id, StringComparison.OrdinalIgnoreCase) && was.Map?.Hash == now.Map?.Hash)
        {
            // The version arrow shows only when the trimmed versions differ and the new one is not
            // blank. "1.2" → "" shows nothing, while "" → "1.2" shows "? → 1.2".
            string version = Clean(was.Version) != Clean(now.Version) && Clean(now.Version).Length > 0 ? $" ({Version(was)} → {Version(now)})" : "";
            return $"{who} updated {Name(now)}{version}.{notSame}";
        }
        string author = now != null && Clean(now.Author).Length > 0 ? $" by {Clean(now.Author)}" : "";
        string release = now != null && Clean(now.Version).Length > 0 ? $" {Clean(now.Version)}" : "";
        // A side with no package manifest is the built-in game type, named "Standard".
        return $"{who} changed the game type: {(was == null ? "Standard" : Name(was))} → {(now == null ? "Standard" : Name(now) + release + author)}.{notSame}";
    }

    private static string Name(GameTypeManifest m) => Clean(m.Name).Length > 0 ? Clean(m.Name) : "a game type";

    private static string Version(GameTypeManifest m) => Clean(m.Version).Length > 0 ? Clean(m.Version) : "?";

    /// <summary>
    /// Null and whitespace-only text both become "", so padding alone never reads as a change.
    /// </summary>
    private static string Clean(string? text) => (text ?? "").Trim();

    // The settings, item by item: a content mode's own settings by their labels, the rest by their fields. An unchanged item adds nothing.
    private static List<string> SettingItems(in RoomSettings a, ContentDatabase? da, in RoomSettings b, ContentDatabase? db, PasswordMode password)
    {
        List<string> items = [];

        // The room's own names and shape.
        if (Clean(a.Name) != Clean(b.Name)) items.Add($"Name \"{Clean(a.Name)}\" → \"{Clean(b.Name)}\"");
        // Password text is never compared here. The caller says through the mode whether it was
        // set or removed, and Unchanged adds nothing.
        if (password == PasswordMode.Set) items.Add("a password set");
        else if (password == PasswordMode.Removed) items.Add("the password removed");

        string arenaWas = ArenaName(da, a.ArenaId), arenaNow = ArenaName(db, b.ArenaId);
        // Also compares the ids: two arenas sharing a display name still show as a change. Ids
        // differing only in case do not.
        if (arenaWas != arenaNow || !string.Equals(a.ArenaId, b.ArenaId, StringComparison.OrdinalIgnoreCase))
            items.Add($"Arena {arenaWas} → {arenaNow}");

        RoomMode wasMode = RoomModes.From(da, a.MatchType, a.CustomMode), nowMode = RoomModes.From(db, b.MatchType, b.CustomMode);
        // A null custom mode equals an empty one, and ids compare ignoring case.
        bool sameMode = a.MatchType == b.MatchType && string.Equals(a.CustomMode ?? "", b.CustomMode ?? "", StringComparison.OrdinalIgnoreCase);
        if (!sameMode) items.Add($"Match Type {wasMode.DisplayName} → {nowMode.DisplayName}");
        ModeDef? now = nowMode.Custom;

        // A mode with exactly one fixed team has no score to win, so its Score to Win is never
        // listed.
        if (MatchModes.FixedTeams(nowMode.Type, now) != 1) Number(items, "Score to Win", a.ScoreToWin, b.ScoreToWin, "");
        if (nowMode.Type == MatchType.Elimination) Switch(items, "Round Wins", a.Mode.RoundWins > 0, b.Mode.RoundWins > 0);
        // Lives matter for the survival match types, and for content modes whose lives are set per
        // room (RoundLives 0).
        if (nowMode.Type == MatchType.Elimination || nowMode.Type == MatchType.LastTeamStanding || (now != null && now.UsesLives && now.RoundLives == 0))
            Number(items, "Lives", a.Lives, b.Lives, "");
        // A one-life mode never respawns, so it has no respawn timer.
        if (now == null || !now.UsesLives || now.RoundLives != 1)
            Number(items, MatchModes.RespawnsInWaves(nowMode.Type, now) ? "Respawn Wave" : "Respawn Time", a.RespawnSeconds, b.RespawnSeconds, " s");

        // A content mode's own settings, only when the mode itself stayed the same.
        if (sameMode && now != null) ModeSettings(items, a, da, b, db, db?.Modes.GetJson(now.Id));

        // The death ring: the room's own values, else the content's tuning.
        if (nowMode.Type == MatchType.Elimination || nowMode.Type == MatchType.LastTeamStanding || (now != null && now.UsesLives && now.DeathRing))
        {
            // Every value is resolved before comparing. An unset room value equal to the content's
            // tuning shows no change, and a change in content tuning alone can show one.
            Text(items, "Sudden Death", RingAfter(a.Mode.RingAfterSeconds, da), RingAfter(b.Mode.RingAfterSeconds, db));
            // close_time is stored in ticks and shown in seconds: 600 ticks × 1/60 = 10 s. Missing
            // tuning falls back to 60 s.
            Number(items, "Ring Closes In", Or(a.Mode.RingCloseSeconds, Tuned(da, "death_ring", "close_time", 1f / 60f, 60)),
                Or(b.Mode.RingCloseSeconds, Tuned(db, "death_ring", "close_time", 1f / 60f, 60)), " s");
            Number(items, "Ring Damage", Or(a.Mode.RingDamagePerSecond, Tuned(da, "death_ring", "damage_per_second", 1f, 30)),
                Or(b.Mode.RingDamagePerSecond, Tuned(db, "death_ring", "damage_per_second", 1f, 30)), "/s");
        }
        Number(items, "Players", a.MaxPlayers, b.MaxPlayers, "");
        Switch(items, "Allow Spectators", a.AllowSpectators, b.AllowSpectators);
        Switch(items, "Require All Ready", a.RequireAllReady, b.RequireAllReady);

        // Each side is judged under its own mode, so a mode change that turns mounts on or off
        // shows as Allow Mounts.
        bool wasMount = MatchModes.AllowsMount(wasMode.Type, a.Mode, wasMode.Custom), nowMount = MatchModes.AllowsMount(nowMode.Type, b.Mode, now);
        Switch(items, "Allow Mounts", wasMount, nowMount);
        if (nowMount)
        {
            Number(items, "Mount Speed", Or(a.Mode.MountSpeedPercent, Tuned(da, "mount", "speed_multiplier", 100f, 200)),
                Or(b.Mode.MountSpeedPercent, Tuned(db, "mount", "speed_multiplier", 100f, 200)), "%");
            Text(items, "Mount Cast", MountCast(a.Mode.MountCastTicks, da), MountCast(b.Mode.MountCastTicks, db));
        }
        Text(items, "Max Zoom Out", ModeTuning.ZoomText(a.Mode.ZoomLimitTenths), ModeTuning.ZoomText(b.Mode.ZoomLimitTenths));
        Switch(items, "Fog of War", a.Mode.FogOfWar, b.Mode.FogOfWar);
        // The cone's values are listed only while fog is on after the save. Turning fog off lists
        // the switch alone.
        if (b.Mode.FogOfWar)
        {
            Number(items, "Cone Angle", a.Mode.FogDegrees, b.Mode.FogDegrees, "°");
            Number(items, "Cone Length", a.Mode.FogLength, b.Mode.FogLength, " px");
        }

        Switch(items, "Friendly Fire", a.Mode.FriendlyFireOn, b.Mode.FriendlyFireOn);
        if (b.Mode.FriendlyFireOn) Number(items, "Friendly Damage", a.Mode.FriendlyFireDamage, b.Mode.FriendlyFireDamage, "%");
        Switch(items, "Hit Pause", a.Mode.HitPauseOn, b.Mode.HitPauseOn);
        if (b.Mode.HitPauseOn)
        {
            // A side whose hit pause was off is compared as a plain one-frame pause.
            ModeTuning wasTuning = a.Mode.HitPauseOn ? a.Mode : new ModeTuning { HitPause = 1 }, nowTuning = b.Mode;
            Text(items, "Ranged Pause", Frames(wasTuning.RangedPause), Frames(nowTuning.RangedPause));
            Text(items, "Melee Pause", Frames(wasTuning.MeleePause), Frames(nowTuning.MeleePause));
            Text(items, "Attacker Pause", Frames(wasTuning.AttackerPause), Frames(nowTuning.AttackerPause));
        }

        return items;
    }

    // The content mode's own setting layout: each side's value as the mode shows it, labelled in the mode's own words. An unset slot reads as the default.
    private static void ModeSettings(List<string> items, in RoomSettings a, ContentDatabase? da, in RoomSettings b, ContentDatabase? db, ModeJson? json)
    {
        ModeSettingJson[]? settings = json?.settings;
        if (settings == null) return;
        // Only the first eight settings have room slots. Further entries in the mode's layout are
        // never described.
        for (int i = 0; i < settings.Length && i < 8; i++)
        {
            ModeSettingJson setting = settings[i];
            // A slot of 0 or less is unset and reads as the content's default. With no database it
            // reads as the setting's minimum.
            int was = a.Mode.Setting(i) > 0 ? a.Mode.Setting(i) : da?.SettingDefault(setting) ?? setting.min, now = b.Mode.Setting(i) > 0 ? b.Mode.Setting(i) : db?.SettingDefault(setting) ?? setting.min;
            Text(items, string.IsNullOrWhiteSpace(setting.label) ? setting.id : setting.label.Trim(), setting.Shown(was), setting.Shown(now));
        }
    }

    private static void Number(List<string> items, string label, int was, int now, string unit)
    {
        if (was != now) items.Add($"{label} {was.ToString(CultureInfo.InvariantCulture)}{unit} → {now.ToString(CultureInfo.InvariantCulture)}{unit}");
    }

    private static void Text(List<string> items, string label, string was, string now)
    {
        if (was != now) items.Add($"{label} {was} → {now}");
    }

    private static void Switch(List<string> items, string label, bool was, bool now)
    {
        if (was != now) items.Add(label + (now ? " on" : " off"));
    }

    private static string ArenaName(ContentDatabase? db, string? id)
    {
        ArenaJson? arena = db?.Arenas.Get(id ?? "");
        // An unknown arena or a blank display name falls back to the raw id, or to "" when there
        // is no id.
        return arena == null || string.IsNullOrWhiteSpace(arena.displayName) ? id ?? "" : arena.displayName.Trim();
    }

    /// <summary>
    /// Zero or less means the room left the value to the content.
    /// </summary>
    private static int Or(int set, int content) => set > 0 ? set : content;

    private static int Tuned(ContentDatabase? db, string section, string key, float scale, int fallback)
    {
        float? value = db?.GetTuning(section, key);
        // Math.Round here rounds halves to even: 2.5 becomes 2.
        return value == null ? fallback : (int)Math.Round(value.Value * scale);
    }

    // When the death ring starts: off, the room's own value, else the content's tuning.
    private static string RingAfter(int set, ContentDatabase? db)
    {
        int seconds;
        // 601 s or more stands for off. It turns into 0 so it reads "off" like an unset ring with
        // no start time.
        if (set >= 601) seconds = 0;
        else if (set > 0) seconds = set;
        else
        {
            float? realm = db?.GetTuning("death_ring", "start_time");
            // The tuning is in ticks at 60 per second: 1800 → 30 s. A negative or missing start
            // time reads as off.
            seconds = realm is >= 0 ? (int)Math.Round(realm.Value / 60f) : 0;
        }
        return seconds == 0 ? "off" : $"{seconds} s";
    }

    // The mount's cast time in tenths of a second (six ticks each): the room's own value, else the content's tuning.
    private static string MountCast(int set, ContentDatabase? db)
    {
        // Ticks become tenths by dividing by six: 90 ticks → 15 tenths → "1.5 s". The content
        // fallback is 60 ticks, which is 1.0 s.
        int tenths = (int)Math.Round((set > 0 ? set : Tuned(db, "mount", "cast_time", 1f, 60)) / 6d);
        return tenths == 0 ? "instant" : $"{(tenths / 10f).ToString("0.0", CultureInfo.InvariantCulture)} s";
    }

    private static string Frames(int ticks) => ticks switch { 1 => "1 frame", 0 => "off", _ => $"{ticks} frames" };
}
