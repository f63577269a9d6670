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
        public void AutopilotGameTypesHostAndJoinPlayAnUploadedTypeTogether() =>
            LanAutopilotTests.RunPair("-nq-gametypes", "gt_10_room_typed", 180000, "Open");
    }
}
