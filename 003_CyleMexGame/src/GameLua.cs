using MoonSharp.Interpreter;

namespace CyleMex.Game
{
    /// <summary>The scripting surface a mod gets: the match-flow actions the game lets
    /// a script call.</summary>
    [MoonSharpUserData]
    public sealed class GameLua
    {
        private readonly IGameFlow flow;

        public GameLua(IGameFlow flow) => this.flow = flow;

        /// <summary>Starts a test match with the given class.</summary>
        public void startTest(string classId) => flow.StartTest(classId);

        /// <summary>Leaves the match for the lobby; online, leaves the online match.</summary>
        public void goToLobby()
        {
            // Online play takes its own leave path instead of the practice lobby transition.
            if (flow.IsOnlineMatch) flow.LeaveOnlineMatch();
            else flow.GoToLobby();
        }

        /// <summary>Back to the room; practice only.</summary>
        public void backToRoom() { if (!flow.IsOnlineMatch) flow.BackToRoom(); }

        /// <summary>Fresh match; in practice directly, online only from the host.</summary>
        public void playAgain()
        {
            // Practice restarts directly, with no host check.
            if (!flow.IsOnlineMatch) { flow.PlayAgain(); return; }
            // An online client's call does nothing, so only the host can restart the match.
            if (flow.IsOnlineHost) flow.OnlinePlayAgain();
        }

        /// <summary>Leaves the game.</summary>
        public void exitGame() => flow.ExitGame();

        /// <summary>Closes the open menu.</summary>
        public void closeMenu() => flow.CloseMenu();

        /// <summary>The key-bind screen.</summary>
        public void openControls() => flow.OpenControls();

        /// <summary>The volume screen.</summary>
        public void openAudio() => flow.OpenAudio();

        /// <summary>The debug menu screen.</summary>
        public void openDebug() => flow.OpenDebugMenu();

        /// <summary>Opens a built-in menu by id.</summary>
        public void openMenu(string id) => flow.OpenMenu(id);

        /// <summary>Which mode the open session is: the current mode in practice and
        /// "Online" over the network.</summary>
        public string sessionKind() => flow.IsOnlineMatch ? "Online" : flow.CurrentMode;

        /// <summary>True in practice and for the online host.</summary>
        public bool isHost() => !flow.IsOnlineMatch || flow.IsOnlineHost;
    }
}
