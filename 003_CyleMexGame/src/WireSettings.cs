using System;
using CyleMex.Net;

namespace CyleMex.Game;

/// <summary>The room's settings as the wire carries them.</summary>
public static class WireSettings
{
    /// <summary>
    /// Clamps every number into the range the wire carries, and trims the name, so a peer receives
    /// bounded values; for example a ScoreToWin of 0 goes out as 1 and MaxPlayers of 40 as 16.
    /// CustomMode is sent only for Custom matches and is empty otherwise.
    /// </summary>
    public static CyleMex.Net.RoomSettings ToWire(RoomSettings s) => new()
    {
        Name = (s.Name ?? "").Trim(),
        ArenaId = s.ArenaId ?? "",
        MatchType = (int)s.Type,
        CustomMode = s.Type == Model.MatchType.Custom ? s.CustomMode ?? "" : "",
        ScoreToWin = Math.Clamp(s.ScoreToWin, 1, 3000),
        Lives = Math.Clamp(s.Lives, 1, 10),
        RespawnSeconds = Math.Clamp(s.RespawnSeconds, 1, 30),
        MaxPlayers = Math.Clamp(s.MaxPlayers, 2, 16),
        TeamCount = Math.Clamp(s.TeamCountIn(null), 1, 7),
        AllowSpectators = s.AllowSpectators,
        RequireAllReady = s.RequireAllReady,
        GameType = s.GameType,
        Mode = ModeTuningWire.Clamped(s.Mode),
    };

    /// <summary>Rebuilds the host's settings from the wire. HostOnline is always true
    /// here: a room that arrived over it is online by definition.</summary>
    public static RoomSettings FromWire(in CyleMex.Net.RoomSettings w) => new()
    {
        Name = w.Name ?? "",
        ArenaId = w.ArenaId ?? "",
        Type = (Model.MatchType)w.MatchType,
        CustomMode = w.CustomMode ?? "",
        ScoreToWin = w.ScoreToWin,
        Lives = w.Lives,
        RespawnSeconds = w.RespawnSeconds,
        MaxPlayers = w.MaxPlayers,
        Teams = w.TeamCount,
        AllowSpectators = w.AllowSpectators,
        RequireAllReady = w.RequireAllReady,
        HostOnline = true,
        GameType = w.GameType,
        Mode = w.Mode,
    };
}
