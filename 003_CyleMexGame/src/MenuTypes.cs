/*
 * Declares the small enums shared by the menu screens, the debug menu and the lobby, each member
 * with an explicit numeric value.
 */
using System;

namespace CyleMex.Game
{
    public enum ChatTab
    {
        General = 0,
        Game = 1,
    }

    public enum ContentScreen
    {
        Home = 0,
        CreateCustom = 1,
        EditSettings = 2,
        JoinCustom = 3,
        Room = 4,
        GameTypes = 5,
        TuningEditor = 6,
        CharacterCreator = 7,
    }

    public enum DebugCommand
    {
        OpenMenu = 0,
        HitboxView = 1,
        CenterCamera = 2,
        NetworkView = 3,
        NextView = 4,
        Pause = 5,
        Step = 6,
        NextClass = 7,
        NextTeam = 8,
        AddEnergy = 9,
        TakeOverNext = 10,
        AddDummy = 11,
        AddEasyBot = 12,
        AddMediumBot = 13,
        AddHardBot = 14,
        AddAnotherBot = 15,
        AddBotOfYourClass = 16,
        RemoveBot = 17,
    }

    public enum HostMode
    {
        Server = 0,
        ThisPc = 1,
        Offline = 2,
    }

    /// <summary>Which parts of the lobby changed since the last render.</summary>
    [Flags]
    public enum LobbyChange
    {
        None = 0,
        Connection = 1,
        Chat = 2,
        Screen = 4,
        Room = 8,
        Popups = 16,
        Identity = 32,
        Directory = 64,
        Pending = 128,
        /// <summary>
        /// All is -1, with every bit set, so it contains every named flag above. The other values
        /// are distinct powers of two that combine by OR, so test a change with HasFlag or a
        /// bitwise and.
        /// </summary>
        All = -1,
    }

    public enum PopupKind
    {
        Name = 0,
        Error = 1,
        Confirm = 2,
        Info = 3,
        Waiting = 4,
        Options = 5,
        Report = 6,
        /// <summary>
        /// AskName, Connected and Practice are aliases with the same values as Name, Online and
        /// Test. They compare equal to those members, so one switch cannot use both names as case
        /// labels.
        /// </summary>
        AskName = Name,
    }

    public enum ServerStatus
    {
        Offline = 0,
        Connecting = 1,
        Online = 2,
        Connected = Online,
    }

    public enum SessionKind
    {
        Test = 0,
        Competitive = 1,
        Practice = Test,
    }
}
