using System.IO;
using CyleMex.Game;
using Xunit;

namespace CyleMex.Tests
{
    /// <summary>The game as the player stand-in starts it.</summary>
    [Collection("Player")]
    public class StartTests
    {
        [Fact]
        public void StartCreatesGameRootAndShowsTheLoadingScreen()
        {
            var output = new StringWriter();
            int code = UnityPlayer.Player.Run(new string[0], new StringReader("frames 30\nscreen\nquit\n"), output, false);
            Assert.Equal(0, code);
            Assert.NotNull(GameRoot.Instance);
            Assert.True(GameRoot.Instance.Loading.Visible);
            string screen = output.ToString();
            Assert.Contains("Loading", screen);
            Assert.Contains("CYLEMEX", screen);
        }
    }
}
