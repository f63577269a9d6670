using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace CyleMex.Tests
{
    /// <summary>The mouse, held keys and the pointer as a person uses them through the player start.</summary>
    [Collection("Player")]
    public class PlayerInputTests
    {
        public PlayerInputTests() =>
            Environment.SetEnvironmentVariable("UNITY_PERSISTENT_DATA", Path.Combine(Path.GetTempPath(), "cylemex-tests-" + Guid.NewGuid().ToString("N")));

        /// <summary>Practice as the wizard: with the pointer on the sparring dummy, the default binding's left mouse
        /// button throws fireballs that hurt it, as the scoreboard shows; on the HUD's fireball icon, a UI object, it
        /// throws nothing. The camera leads towards the pointer, so the pointer is brought back onto the dummy until
        /// the view stops sliding. The loading screen, which fades in real time, covers the arena till it is gone.</summary>
        [Fact]
        public void LeftMouseButtonWithThePointerOnTheDummyHurtsIt()
        {
            var output = new StringWriter();
            var commands = new Commands(
                "wait NameInputField", "type NameInputField Tester", "click Save", "wait Practice [button]" + Environment.NewLine,
                "click Practice", "frames 2", "click Card_wizard", "wait CyleMex" + Environment.NewLine + "  Hud", "frames 60",
                "point fireball", "hold leftButton 10", "frames 10", "screen",
                "point wizard#2", "frames 30", "point wizard#2", "frames 30", "point wizard#2", "hold leftButton 120", "frames 180", "key Tab", "frames 1", "screen", "quit");
            Assert.Equal(0, UnityPlayer.Player.Run(new string[0], commands, output, false));
            Assert.DoesNotContain("error:", output.ToString());
            Assert.Equal("1", Regex.Match(output.ToString(), @"fireball\s+Fill \[fill ([\d.]+)").Groups[1].Value);
            // The standing dummy deals nothing, so damage on the scoreboard is the fireballs'.
            Assert.Matches("Damage \"[1-9]", output.ToString());
        }

        /// <summary>The player's commands; "wait TEXT" runs frames until the screen shows TEXT (the preload
        /// and the loading screen's fade take real time).</summary>
        private sealed class Commands : TextReader
        {
            private readonly Queue<string> lines;
            private readonly Stopwatch clock = Stopwatch.StartNew();

            public Commands(params string[] lines) => this.lines = new Queue<string>(lines);

            public override string ReadLine()
            {
                while (lines.Count > 0 && lines.Peek().StartsWith("wait "))
                {
                    var screen = new StringWriter();
                    UnityPlayer.TextScreen.Print(screen);
                    if (!screen.ToString().Contains(lines.Peek().Substring(5)) && clock.ElapsedMilliseconds < 20000) return "frames 1";
                    lines.Dequeue();
                }
                return lines.Count > 0 ? lines.Dequeue() : null;
            }
        }
    }
}
