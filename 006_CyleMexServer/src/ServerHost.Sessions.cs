using CyleMex.Net;

namespace CyleMex.Server;

public sealed partial class ServerHost
{
    /// <summary>
    ///     Turns an approved connection into a session: a player id, the welcome, the lobby chat,
    ///     and on a listen server the host's own room.
    /// </summary>
    private void OpenSession(NetConnection connection, byte[] hail)
    {
        // Approve decoded the same hail already, so neither of these fails for an approved connection.
        if (!MessageCodec.TryDecodeHello(hail, out var hello, out var error) || !PlayerNames.TryNormalize(hello.Name, out var name, out error))
        {
            peer!.Disconnect(connection, Reasons.Make("hello", error));
            return;
        }

        // The same player back from the same address replaces the session it left behind.
        var existing = sessions.FindByKey(hello.PlayerKey);
        if (existing != null)
        {
            EndSession(existing, Reasons.Make("replaced", "you connected again"), announce: false);
        }

        var playerId = sessions.PlayerIds.Allocate();
        if (playerId == 0)
        {
            peer!.Disconnect(connection, Reasons.Make("busy", "the server is full"));
            return;
        }

        var session = new Session(connection, playerId, name, hello.PlayerKey, clock.Now);
        sessions.Add(session);
        Stats.SessionsOpened++;
        Stats.Sessions = sessions.Count;
        Stats.PeakSessions = System.Math.Max(Stats.PeakSessions, sessions.Count);
        onlineCountChanged = true;
        outbox!.Send(session, BuildWelcome(session));
        chat!.SendHistory(session);
        chat.PlayerJoined(session);
        log.Info($"session {session} opened");

        if (IsListen && listenRoom == null && IsListenHost(connection.EndPoint, hello.PlayerKey))
        {
            OpenListenRoom(session);
        }
    }
}
