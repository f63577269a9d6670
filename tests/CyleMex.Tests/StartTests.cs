using System;
using System.IO;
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

        private static string Play(string commands)
        {
            var output = new StringWriter();
            Assert.Equal(0, UnityPlayer.Player.Run(new string[0], new StringReader(commands), output, false));
            return output.ToString();
        }

        [Fact]
        public void StartCreatesGameRootAndShowsTheLoadingScreen()
        {
            string screen = Play("frames 1\nscreen\nquit\n");
            Assert.NotNull(GameRoot.Instance);
            Assert.Contains("Loading", screen);
            Assert.Contains("Title \"CYLEMEX\"", screen);
            Assert.Contains("Stage \"", screen);
        }

        [Fact]
        public void LoadingScreenFollowsThePreloadToItsEndAndGivesWayToTheLobby()
        {
            Play("frames 1\nquit\n");
            var root = GameRoot.Instance;
            // The preload reads on its own thread and the bar fades on real time, which unpaced frames hardly spend.
            var clock = System.Diagnostics.Stopwatch.StartNew();
            while (root.Loading.Visible && clock.ElapsedMilliseconds < 20000) UnityEngine.EngineHost.Frame();
            Assert.True(root.PlayContentReady);
            Assert.True(root.Booted);
            Assert.Equal("Ready", root.Loading.StageText);
            Assert.False(root.Loading.Visible);
            Assert.NotNull(root.Content.GetClassJson("wizard"));
            // A first run has no name: the lobby asks for one.
            var screen = new StringWriter();
            UnityPlayer.TextScreen.Print(screen);
            Assert.Contains("NameInputField", screen.ToString());
        }
    }
}
