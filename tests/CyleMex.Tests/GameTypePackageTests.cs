using System;
using System.IO;
using Xunit;

namespace CyleMex.Tests
{
    /// <summary>The game types the build ships beside the player (Custom/*.nqgt): the autopilot copies each into the
    /// player's game types, hosts it through Create Custom and plays it.</summary>
    public class GameTypePackageTests
    {
        /// <summary>Dungeon Delve: the party wakes the chambers, picks up and puts on the gear, breaks the seal and
        /// wins on the Lich's fall.</summary>
        [Fact]
        public void DungeonDelvePlaysToTheLichsFall() => RunWithServer("-nq-delve");

        /// <summary>Lanes of Ruin: the type's locks, the towers, the waves, a level's Skills bar, the Shop, the
        /// Inventory and the Drake.</summary>
        [Fact]
        public void LanesOfRuinPlaysItsSiege() => RunWithServer("-nq-moba");

        private static void RunWithServer(string run)
        {
            var gameTypes = Path.Combine(Path.GetTempPath(), "cylemex-server-" + Guid.NewGuid().ToString("N"));
            var server = CyleMex.Server.OnlineServer.Start(new[] { "0", "127.0.0.1", ScriptingTests.DataRoot(), gameTypes }, CyleMex.Server.NullServerLog.Instance);
            try
            {
                StartTests.RunAutopilot(run, "-nq-server", "127.0.0.1:" + server.Host.Port, "-nq-lan-address", "127.0.0.1");
            }
            finally
            {
                server.Runner.Dispose();
                server.Host.Dispose();
                if (Directory.Exists(gameTypes)) Directory.Delete(gameTypes, true);
            }
        }
    }
}
