using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace CyleMex.Tests
{
    /// <summary>Two games on this machine, one hosting on its PC and one joining it over the LAN.</summary>
    [Collection("Player")]
    public class LanAutopilotTests
    {
        /// <summary>The autopilot's -nq-lan host and -nq-lan join runs, each started as the player starts it, with its
        /// own profile: the host lists its game on the server, the joiner finds it on the LAN, they play a match, the
        /// host brings the room back with Play again and closes the game for both.</summary>
        [Fact]
        public void AutopilotLanHostAndJoinPlayAGameTogether() => RunPair("-nq-lan", "10_lan_host_room", 120000);

        /// <summary>Runs the flag's host and join runs against a server on 127.0.0.1 started with the policy given (or
        /// its default): the joiner starts once the host's log shows its room's shot, as a second player would; both
        /// must end with no errors.</summary>
        internal static void RunPair(string flag, string hostRoomShot, int roomWithinMs, string policy = null)
        {
            var gameTypes = Path.Combine(Path.GetTempPath(), "cylemex-server-" + Guid.NewGuid().ToString("N"));
            var args = new List<string> { "0", "127.0.0.1", ScriptingTests.DataRoot(), gameTypes };
            if (policy != null) args.Add(policy);
            var server = CyleMex.Server.OnlineServer.Start(args.ToArray(), CyleMex.Server.NullServerLog.Instance);
            Process host = null, join = null;
            try
            {
                string serverAt = "127.0.0.1:" + server.Host.Port;
                string hostDir = Start(flag, "host", serverAt, out host);
                var clock = Stopwatch.StartNew();
                while (!Log(hostDir).Contains("shot " + hostRoomShot) && !host.HasExited && clock.ElapsedMilliseconds < roomWithinMs)
                    Thread.Sleep(200);
                Assert.True(Log(hostDir).Contains("shot " + hostRoomShot), "the host's room did not come up:\n" + Log(hostDir));
                string joinDir = Start(flag, "join", serverAt, out join);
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

        private static string Start(string flag, string role, string serverAt, out Process player)
        {
            string dir = Path.Combine(Path.GetTempPath(), "cylemex-autotest-" + Guid.NewGuid().ToString("N"));
            var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory.Replace(Path.Combine("tests", "CyleMex.Tests"), Path.Combine("stubs", "UnityPlayer")), "UnityPlayer.dll"));
            foreach (string arg in new[] { "-nq-autotest", dir, flag, role, "-nq-server", serverAt, "-nq-lan-address", "127.0.0.1" })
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
