/*
 * Declares the interfaces that menu screens use to read room, HUD and debug state and to ask for
 * actions: room views, game flow, game-type editing and lobby control. State appears as get-only
 * properties. Each WhyNot query returns a string for an action that takes the same parameters, so
 * a screen can query first and then call the matching method with the same arguments.
 */
using System;
using System.Collections.Generic;
using GameCommons.CustomContent;
using CyleMex.Client;
using CyleMex.Net;
using CyleMex.Scripting;
using CyleMex.Scripting.Creator;
using UnityEngine;

namespace CyleMex.Game
{
    /// <summary>
    /// The contracts between the facades and the screens. Screens hold these rather than
    /// the facades themselves, so a screen can be tested with a fake and the dependency flows one way.
    /// </summary>
    public interface IRoomView
    {
        bool IsOnline { get; }
        int Version { get; }
        RoomSettings Settings { get; }
        IReadOnlyList<Model.Team> ActiveTeams { get; }
        IReadOnlyList<RoomMember> Members { get; }
        RoomMember Local { get; }

        bool IsHost { get; }
        bool TeamsLocked { get; }
        bool CountingDown { get; }
        bool Started { get; }

        string PhaseLabel { get; }
        string HostLine { get; }

        /// <summary>
        /// Nullable, so the type allows an implementation to return no team at all.
        /// </summary>
        Model.Team? NextInactiveTeam { get; }
        /// <summary>
        /// The slot, memberId and team parameters here match those of JoinSlot, MoveMember,
        /// RemoveMember, PickClass, AddBot and RemoveTeam in ILobbyActions, so a screen can ask
        /// with the exact arguments it will then act with.
        /// </summary>
        string WhyNotJoin(int slot);
        string WhyNotStart();
        /// <summary>
        /// Takes a nullable team like AddBot does, so null is a legal argument here too.
        /// </summary>
        string WhyNotAddBot(Model.Team? team);
        string WhyNotAddTeam();
        string WhyNotRemoveTeam(Model.Team team);
        string WhyNotMove(int memberId, int slot);
        string WhyNotRemove(int memberId);
        string WhyNotPickClass(int memberId);
        string WhyNotEditSettings();
        string WhyNotReady();
        string WhyNotLock();
    }

    public interface IHudValues
    {
        /// <summary>
        /// Follows the usual Try convention: the bool tells whether key was found, and value should
        /// only be read when it is true.
        /// </summary>
        bool TryGet(string key, out HudValue value);
    }

    public interface IDebugMenu
    {
        DebugOptions Options { get; }
        bool Practice { get; }
        bool CenteredCamera { get; }
        string ViewName { get; }
        bool ViewsToSwitch { get; }
        bool Paused { get; }
        /// <summary>
        /// The only settable member of IDebugMenu; every other change goes through Run with a
        /// DebugCommand.
        /// </summary>
        float Speed { get; set; }
        void Run(DebugCommand command);
        /// <summary>
        /// Takes the same DebugCommand as Run, so a menu can show a key hint next to each command
        /// it offers.
        /// </summary>
        string KeyHint(DebugCommand command);
    }

    public interface IGameFlow
    {
        void StartTest(string classId);
        void StartTypeTest(ContentDatabase typeContent, string typeName, string classId);
        void SpawnSparringBot(bool smart);
        void StartCustomMatch(OfflineRoom room);
        void GoToLobby();
        void BackToRoom();
        void PlayAgain();
        void ExitGame();
        void CloseMenu();
        void OpenControls();
        void OpenAudio();
        void OpenDebugMenu();
        /// <summary>Opens a secondary screen by id; how one screen reaches another.</summary>
        MenuScreen OpenMenu(string id);
        string CurrentMode { get; }
        bool IsOnlineMatch { get; }
        bool IsOnlineHost { get; }
        void OnlinePlayAgain();
        void LeaveOnlineMatch();
    }

    /// <summary>Game Types actions the screen needs (publish, report, tuning, play, manage).</summary>
    public interface IGameTypesActions
    {
        GameTypeWorkspace Workspace { get; }
        GameTypeBrowser Browser { get; }
        /// <summary>Prompts to publish a Practice draft into the hub (Yes/No).</summary>
        void ConfirmPublishType(GameTypeEntry entry);
        /// <summary>Reports a hosted game type to the server.</summary>
        void ReportGameType(Hash32 hash, string typeName);
        TuningEdit Tuning { get; }
        void OpenTuningEditor(GameTypeEntry entry);
        void CloseTuningEditor();
        void SaveTuning(bool thenPractice);
        void PracticeType(GameTypeEntry entry);
        bool InRoom { get; }
        string RoomTypeAction(GameTypeEntry entry);
        string WhyNotUseInRoom(GameTypeEntry entry);
        /// <summary>
        /// toRoom defaults to false, so callers that pass only the entry get the false variant.
        /// </summary>
        void UseTypeInRoom(GameTypeEntry entry, bool toRoom = false);
        void ConfirmDeleteType(GameTypeEntry entry);
        void ExportType(GameTypeEntry entry);
        void ImportTypes();
        void ShowMessage(string title, string message);
        void CloseGameTypes();
        void OpenGameTypes();
        CharacterCreator Creator { get; }
        void OpenCreator();
        void CloseCreator();
        void SaveCharacter(bool thenTry);
        void ConfirmDeleteCharacter(CreatedCharacter character);
        /// <summary>
        /// Takes the follow-up as an Action rather than returning a value, so the caller hands over
        /// what runs next instead of waiting on a result.
        /// </summary>
        void ConfirmDiscardCharacter(Action then);
    }

    /// <summary>
    /// The actions the Lobby screen asks the lobby facade to perform: connection,
    /// identity, room control, browsing, chat, settings and popups.
    /// </summary>
    public interface ILobbyActions
    {
        void Practice();
        void QuickMatch();
        void OpenCreate();
        void OpenJoin();
        void Back();
        /// <summary>Opens or closes the Options submenu.</summary>
        void ToggleOptions();
        void Exit();

        void RetryConnect();

        /// <summary>Sets the local player name; an error message when it is not allowed.</summary>
        string SubmitName(string name);
        void ChangeName();
        void SetServer(string address);
        void ResetServer();
        /// <summary>
        /// Takes all three channels at once, so a caller that changes one level still has to pass
        /// the other two.
        /// </summary>
        void SetVolume(int master, int music, int effects);
        void SetFullscreen(bool on);
        void SetScreenShake(bool on);
        void SetRumble(bool on);
        void SetVsync(bool on);
        void SetShowFps(bool on);
        void SetPrediction(PredictionLevel level);
        int TestPingMs { get; }
        void SetTestPing(int ms);
        void SetBlockCustomScripts(bool on);
        void SetCustomArt(CustomArtMode mode);
        void OpenControls();

        /// <summary>Answers a pending popup with yes or no.</summary>
        void Answer(PopupRequest popup, bool yes);
        void SendChat(string text);
        void ShowChatTab(ChatTab channel);

        void CreateGame(RoomSettings settings);
        void RefreshGames();
        void MoreGames();
        /// <summary>
        /// Server rooms are addressed by a 16-bit ushort id, JoinLan takes an IPEndPoint and
        /// ConnectDirect a raw address string; only the first two take asSpectator.
        /// </summary>
        void JoinGame(ushort roomId, string password, bool asSpectator);
        void JoinLan(System.Net.IPEndPoint endPoint, string password, bool asSpectator);
        void ConnectDirect(string address, string password);

        IReadOnlyList<LanBrowser.LanGame> LanGames { get; }

        void OpenGameTypes();

        /// <summary>
        /// Game-type lookups are keyed on a ulong hash prefix, while ReportGameType takes the full
        /// Hash32 along with the type name.
        /// </summary>
        bool IsGameTypeHidden(ulong hashPrefix);
        bool BlocksCustomScripts { get; }
        bool TryGetGameTypeInfo(ulong hashPrefix, out GameTypeInfo info);
        bool HasGameType(ulong hashPrefix);
        void ReportGameType(Hash32 hash, string typeName);

        RoomTypeInfo RoomType { get; }
        void ToggleRoomArt();

        void OpenSettings();
        void ApplySettings(RoomSettings settings);

        void JoinSlot(int slot);
        void MoveMember(int memberId, int slot);
        void AddBot(Model.Team? team);
        void RemoveMember(int memberId);
        void CycleBotSkill(int memberId);
        void AddTeam();
        void RemoveTeam(Model.Team team);
        void PickClass(int memberId);
        void SetReady(bool ready);
        void LockTeams(bool locked);
        void StartMatch();
        void CancelCountdown();
        void LeaveRoom();

        string WhyNotQuickMatch();
        string WhyNotBrowse();
        string WhyNotCreateOnline();
        string WhyNotOpenJoin();

        string WhyNotHostHere();

        string WhyNotHop();
        DirectoryModel Games { get; }
        /// <summary>
        /// A method rather than a property; its RoomSettings has the type that CreateGame and
        /// ApplySettings accept.
        /// </summary>
        RoomSettings DefaultSettings();

        ClientProfile Profile { get; }
        string ServerAddress { get; }
    }
}
