using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace SignPlanter.Tests
{
    /// <summary>The other two pick paths, and the rules that bound a harvest pass.</summary>
    public class HarvestTests
    {
        private const string Sign = "sign 0 0 10 creator=1001 text=\"harvest:\"\n";

        [Fact]
        public void LoadedPlant_IsPickedThroughItsPickHandler()
        {
            // PlayerNear loads the zones around the origin, so this carrot has a loaded instance.
            // It is picked on the server: no RPC is routed and no Carrot item line is saved.
            Server server = new Server(JobTests.Ward + JobTests.PlayerNear + Sign + "Pickable_Carrot 2 0 12\n");
            string log = server.Run();
            Assert.EndsWith(" picked=true", server.Object("Pickable_Carrot 2 0 12"));
            Assert.DoesNotContain(server.World, l => l.StartsWith("Carrot "));
            Assert.DoesNotContain("Routed RPC", log);
        }

        [Theory]
        [InlineData(" owner=7", true)]
        [InlineData("", false)]
        public void UnloadedPlantWithPlayersOnline_GoesToItsOwnerOrIsPickedFromStoredData(string owner, bool routed)
        {
            // The player is at (500, 500), which is zone (8, 8). That is far outside the 3 x 3
            // zones around the carrot's zone (0, 0), so the carrot stays stored data even though a
            // player is online.
            Server server = new Server(JobTests.Ward + "Player 500 0 500 peer=7 playerID=1001\n" + Sign + "Pickable_Carrot 2 0 12" + owner + "\n");
            string log = server.Run();
            // Ids count up in world-file order: ward 1, player 2, sign 3, carrot 4.
            string carrot = server.SessionId + ":4";
            Assert.Equal(routed, log.Contains("Routed RPC RPC_Pick to peer 0, object " + carrot + ": 0\n"));
            Assert.Equal(routed, log.Contains("Routed RPC Pick to peer 0, object " + carrot + ": 0\n"));
            Assert.Equal(routed, server.World.Any(l => l.StartsWith("Pickable_Carrot ")));
            Assert.Equal(!routed, server.World.Any(l => l.StartsWith("Carrot 2 0.5 12 ")));
        }

        [Fact]
        public void NameFilterMaxPicksAndInterval_BoundEachPass()
        {
            // Only the first sign is near the pickables, at z 10 against their z 12; the second
            // sign is at z -25. With a 1000 s interval the test expects a single pass.
            // MaxPicksPerPass = 1 caps that pass at one request, so only one of the two seed
            // pickables is taken.
            Server server = new Server(JobTests.Ward
                + "sign 0 0 10 creator=1001 text=\"harvest: seed\"\n"
                + "sign 0 0 -25 creator=1001 text=\"harvest: turnip\"\n"
                + "Pickable_Turnip 4 0 12\n"
                + "Pickable_SeedCarrot 2 0 12\n"
                + "Pickable_SeedTurnip 3 0 12\n"
                + "Pickable_Carrot 4 0 12\n",
                "[Harvest]\nMaxPicksPerPass = 1\nHarvestIntervalSeconds = 1000\n[Debug]\nVerboseHarvest = true\n");
            string log = server.Run();
            Assert.Single(Regex.Matches(log, "Harvest pass: "));
            Assert.Contains("Harvest pass: 2 sign(s), 2 allowlisted plants found, 0 out of range, 0 already picked, 1 filtered by name, 0 blocked by ward, 0 failed, 1 pick requests sent", log);
            Assert.Single(server.World.Where(l => l.StartsWith("Pickable_Seed")));
            Assert.NotNull(server.Object("Pickable_Turnip 4 0 12"));
            Assert.NotNull(server.Object("Pickable_Carrot 4 0 12"));
        }
    }
}
