using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using CyleMex.Game;
using Xunit;

namespace CyleMex.Tests
{
    /// <summary>The game as the player stand-in starts it.</summary>
    [Collection("Player")]
    public class StartTests
    {
        public StartTests() =>
            Environment.SetEnvironmentVariable("UNITY_PERSISTENT_DATA", Path.Combine(Path.GetTempPath(), "cylemex-tests-" + Guid.NewGuid().ToString("N")));

        /// <summary>Runs the commands through the player start; beforeQuit runs while the game is still up.</summary>
        private static string Play(string commands, Action beforeQuit = null)
        {
            var output = new StringWriter();
            Assert.Equal(0, UnityPlayer.Player.Run(new string[0], new Commands(commands, beforeQuit), output, false));
            return output.ToString();
        }

        /// <summary>Presses a key and lets it go, both seen by the next frame.</summary>
        internal static void Press(UnityEngine.InputSystem.Key key)
        {
            UnityEngine.InputSystem.InputSystem.QueueStateEvent(UnityEngine.InputSystem.Keyboard.current, new UnityEngine.InputSystem.LowLevel.KeyboardState(key));
            UnityEngine.InputSystem.InputSystem.QueueStateEvent(UnityEngine.InputSystem.Keyboard.current, new UnityEngine.InputSystem.LowLevel.KeyboardState());
        }

        internal sealed class Commands : StringReader
        {
            private readonly Action beforeQuit;
            public Commands(string commands, Action beforeQuit) : base(commands) { this.beforeQuit = beforeQuit; }

            public override string ReadLine()
            {
                string line = base.ReadLine();
                if (line == "quit") beforeQuit?.Invoke();
                return line;
            }
        }

        [Fact]
        public void LoadingScreenFollowsThePreloadToItsEndAndGivesWayToTheLobby()
        {
            Play("frames 1\nquit\n", () =>
            {
                var root = GameRoot.Instance;
                // The preload reads on its own thread and the bar fades on real time, which unpaced frames hardly spend.
                var clock = System.Diagnostics.Stopwatch.StartNew();
                while (root.Loading.Visible && clock.ElapsedMilliseconds < 20000) UnityEngine.EngineHost.Frame();
                Assert.True(root.PlayContentReady);
                Assert.True(root.Booted);
                Assert.Equal("Ready", root.Loading.StageText);
                Assert.False(root.Loading.Visible);
                Assert.NotNull(root.Content.GetClassJson("wizard"));
                Assert.Equal(new[] { "2d", "3d" }, CyleMex.Presentation.MatchViews.All.Select(v => v.Id));
                // A first run has no name: the lobby asks for one.
                var screen = new StringWriter();
                UnityPlayer.TextScreen.Print(screen);
                Assert.Contains("NameInputField", screen.ToString());
            });
            // Quitting destroys the scene as Unity does, so GameRoot's OnDestroy ran.
            Assert.Null(GameRoot.Instance);
        }

        /// <summary>The game's own autopilot, started as the player starts it, walks the front end: name, chat filter,
        /// practice with every shipped fighter, the debug menu, a room with bots, the match, scoreboard, victory and spectating.</summary>
        [Fact]
        public void AutopilotDefaultRunWalksTheFrontEndWithoutErrors() => RunAutopilot();

        /// <summary>With a server: the connection, the chat echo and filter, an online room with a bot, the remote
        /// match with prediction, its scoreboard and Play again.</summary>
        [Fact]
        public void AutopilotOnlineRunPlaysARoomAndARemoteMatchOnTheServer()
        {
            var gameTypes = Path.Combine(Path.GetTempPath(), "cylemex-server-" + Guid.NewGuid().ToString("N"));
            var server = CyleMex.Server.OnlineServer.Start(new[] { "0", "127.0.0.1", ScriptingTests.DataRoot(), gameTypes }, CyleMex.Server.NullServerLog.Instance);
            try
            {
                RunAutopilot("-nq-server", "127.0.0.1:" + server.Host.Port, "-nq-lan-address", "127.0.0.1");
            }
            finally
            {
                server.Runner.Dispose();
                server.Host.Dispose();
                if (Directory.Exists(gameTypes)) Directory.Delete(gameTypes, true);
            }
        }

        internal static void RunAutopilot(params string[] flags)
        {
            string dir = Path.Combine(Path.GetTempPath(), "cylemex-autotest-" + Guid.NewGuid().ToString("N"));
            var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
            // The player's own build, beside which only the game's assemblies lie.
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory.Replace(Path.Combine("tests", "CyleMex.Tests"), Path.Combine("stubs", "UnityPlayer")), "UnityPlayer.dll"));
            start.ArgumentList.Add("-nq-autotest");
            start.ArgumentList.Add(dir);
            foreach (string flag in flags) start.ArgumentList.Add(flag);
            start.Environment["UNITY_PERSISTENT_DATA"] = Path.Combine(dir, "data");
            using var player = Process.Start(start);
            player.StandardInput.Close();
            var output = player.StandardOutput.ReadToEndAsync();
            var errors = player.StandardError.ReadToEndAsync();
            Assert.True(player.WaitForExit(300000), "the autopilot did not finish in five minutes");
            Assert.True(player.ExitCode == 0, errors.Result);
            Assert.EndsWith("DONE errors=0", File.ReadAllText(Path.Combine(dir, "autotest.log")).Trim());
        }
    }
}
