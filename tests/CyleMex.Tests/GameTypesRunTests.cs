using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace CyleMex.Tests
{
    /// <summary>A game type made, uploaded and played online by one game, joined and downloaded by another.</summary>
    [Collection("Player")]
    public class GameTypesRunTests
    {
        /// <summary>The autopilot's -nq-gametypes host and -nq-gametypes join runs against a server that takes players'
        /// game types (policy Open), each started as the player starts it, with its own profile: the host makes Big Slow
        /// Baseball, plays it offline on Lava Pit, uploads it with the map and opens a typed room; the joiner finds the
        /// row with its details, downloads the type and the map, and both play its match.</summary>
        [Fact]
        public void AutopilotGameTypesHostAndJoinPlayAnUploadedTypeTogether()
        {
            var gameTypes = Path.Combine(Path.GetTempPath(), "cylemex-server-" + Guid.NewGuid().ToString("N"));
            var server = CyleMex.Server.OnlineServer.Start(new[] { "0", "127.0.0.1", ScriptingTests.DataRoot(), gameTypes, "Open" },
                CyleMex.Server.NullServerLog.Instance);
            Process host = null, join = null;
            try
            {
                string serverAt = "127.0.0.1:" + server.Host.Port;
                string hostDir = Start("host", serverAt, out host);
                // The joiner starts once the host's typed room is up, as a second player would.
                var clock = Stopwatch.StartNew();
                while (!Log(hostDir).Contains("shot gt_10_room_typed") && !host.HasExited && clock.ElapsedMilliseconds < 180000)
                    Thread.Sleep(200);
                Assert.True(Log(hostDir).Contains("shot gt_10_room_typed"), "the host's typed room did not come up:\n" + Log(hostDir));
                string joinDir = Start("join", serverAt, out join);
                Assert.True(host.WaitForExit(300000) && join.WaitForExit(300000), "the pair did not finish in five minutes");
                Assert.EndsWith("DONE errors=0", Log(hostDir).Trim());
                Assert.EndsWith("DONE errors=0", Log(joinDir).Trim());
                Assert.Equal(0, host.ExitCode);
                Assert.Equal(0, join.ExitCode);
            }
            finally
            {
                foreach (var player in new[] { host, join })
                    if (player != null && !player.HasExited) player.Kill();
                server.Runner.Dispose();
                server.Host.Dispose();
                if (Directory.Exists(gameTypes)) Directory.Delete(gameTypes, true);
            }
        }

        private static string Start(string role, string serverAt, out Process player)
        {
            string dir = Path.Combine(Path.GetTempPath(), "cylemex-autotest-" + Guid.NewGuid().ToString("N"));
            var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory.Replace(Path.Combine("tests", "CyleMex.Tests"), Path.Combine("stubs", "UnityPlayer")), "UnityPlayer.dll"));
            foreach (string arg in new[] { "-nq-autotest", dir, "-nq-gametypes", role, "-nq-server", serverAt, "-nq-lan-address", "127.0.0.1" })
                start.ArgumentList.Add(arg);
            start.Environment["UNITY_PERSISTENT_DATA"] = Path.Combine(dir, "data");
            player = Process.Start(start);
            player.StandardInput.Close();
            player.OutputDataReceived += (_, _) => { };
            player.ErrorDataReceived += (_, _) => { };
            player.BeginOutputReadLine();
            player.BeginErrorReadLine();
            return dir;
        }

        private static string Log(string dir)
        {
            string path = Path.Combine(dir, "autotest.log");
            if (!File.Exists(path)) return "";
            using var reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
            return reader.ReadToEnd();
        }
    }
}
