using System.Text.RegularExpressions;
using Xunit;

namespace SignPlanter.Tests
{
    /// <summary>One test a job of the plugin, each through the stand-in server.</summary>
    public class JobTests
    {
        /// <summary>
        /// An enabled guard stone at the origin, created by player 1001. The log line checked below
        /// reports its radius as 32.
        /// </summary>
        internal const string Ward = "guard_stone 0 0 0 creator=1001 enabled=true\n";
        /// <summary>
        /// Player 1001 is online as peer 7 at (2, 2), zone (0, 0). Every object in zones -1 to 1 on
        /// both axes is therefore loaded before the plugin starts.
        /// </summary>
        internal const string PlayerNear = "Player 2 0 2 peer=7 playerID=1001\n";

        [Fact]
        public void Load_WritesConfigReadsEditsLogsSetupAndWarnsOfMissingPrefabs()
        {
            // The config sets its own prefix and two aliases, one of them pointing at a prefab the
            // game data lacks. Each missing prefab should warn once by name, and the existing one
            // should not warn.
            Server server = new Server(Ward + "sign 5 0 0 creator=1001 text=\"grow: carrot\"\n",
                "[General]\nSignPrefix = grow:\nPlants = carrot=sapling_carrot,ghost=NoSuchPrefab\n[Zone]\nConvertiblePrefabs = sapling_carrot,NoSapling\n");
            string log = server.Run();
            Assert.Contains("Ward radius: 32, zone radius: 8", log);
            Assert.Contains("Pickable.RPC_Pick(Int64, Int32)", log);
            Assert.Contains("[Warning:SignPlanter] Alias 'ghost' -> prefab 'NoSuchPrefab' not found", log);
            Assert.Contains("[Warning:SignPlanter] Zone convertible prefab 'NoSapling' not found", log);
            Assert.DoesNotContain("'sapling_carrot' not found", log);
            Assert.Contains("Planted sapling_carrot", log);
            // The config file is written back after the plugin's Awake. The value read from the
            // file (grow:) survives, and a key the file lacked appears with its default, 40.
            string config = server.ReadFile("BepInEx/config/SignPlanter.cfg");
            Assert.Contains("SignPrefix = grow:", config);
            Assert.Contains("MaxPicksPerPass = 40", config);
        }

        [Fact]
        public void PlantSign_BecomesManagedPlantOnTheGroundWithTheSignsYawAndCreator()
        {
            Server server = new Server(Ward + "sign 5 3 0 rot=90 creator=1001 text=\"Plant: Carrot\"\n");
            server.Run();
            Assert.DoesNotContain(server.World, l => l.StartsWith("sign "));
            Assert.Matches("^sapling_carrot 5 0 0 rot=90 .*SignPlanter_managed=true creator=1001$", server.Object("sapling_carrot 5 0 0"));
        }

        [Fact]
        public void Replies_GoToTheOnlineCreatorOncePerText()
        {
            // Four signs that fail: an unknown plant, an alias with a missing prefab, a sign at x
            // 100 outside the ward, and one whose creator 1004 is offline. Replies go to peer 7,
            // addressed to object 2, the player's character. Each text must be answered only once
            // over all frames.
            Server server = new Server(Ward + PlayerNear
                + "sign 5 0 0 creator=1001 text=\"plant: banana\"\n"
                + "sign 6 0 0 creator=1001 text=\"plant: ghost\"\n"
                + "sign 100 0 0 creator=1001 text=\"plant: carrot\"\n"
                + "sign 7 0 0 creator=1004 text=\"plant: kiwi\"\n",
                "[General]\nPlants = carrot=sapling_carrot,ghost=NoSuchPrefab\n");
            string log = server.Run();
            foreach (string reply in new[] { "unknown plant 'banana'", "prefab 'NoSuchPrefab' missing on server", "place the sign inside your enabled ward" })
                Assert.Single(Regex.Matches(log, Regex.Escape("Routed RPC Message to peer 7, object " + server.SessionId + ":2: 1, SignPlanter: " + reply)));
            Assert.DoesNotContain("kiwi", log);
            // An offline creator gets no routed message; the reply is stored on the sign instead.
            Assert.EndsWith("SignPlanter_lastmsg=\"SignPlanter: unknown plant 'kiwi'\"", server.Object("sign 7 0 0"));
            Assert.NotNull(server.Object("sign 100 0 0"));
        }

        [Theory]
        [InlineData("", "5 6")]
        [InlineData("[Wards]\nRequireWardPermission = false\n", "5 6 7")]
        [InlineData("[Wards]\nRequireWard = false\n", "5 6 7 40 200")]
        public void Wards_AdmitTheCreatorAndPermittedPlayersUnlessTurnedOff(string config, string planted)
        {
            // The first ward lists three user ids but has permitted=2, and the default case
            // expects 1004, the third id, to be refused. The sign at 40 lies outside the 32 m ward
            // and the one at 200 stands in a disabled ward, so both need RequireWard = false.
            Server server = new Server(PlayerNear
                + "guard_stone 0 0 0 creator=1001 enabled=true permitted=2 pu_id0=1002 pu_id1=1005 pu_id2=1004\n"
                + "guard_stone 200 0 0 creator=1003 enabled=false\n"
                + "sign 5 0 0 creator=1001 text=\"plant: carrot\"\n"
                + "sign 6 0 0 creator=1002 text=\"plant: carrot\"\n"
                + "sign 7 0 0 creator=1004 text=\"plant: carrot\"\n"
                + "sign 40 0 0 creator=1001 text=\"plant: carrot\"\n"
                + "sign 200 0 0 creator=1003 text=\"plant: carrot\"\n", config);
            server.Run();
            foreach (string x in new[] { "5", "6", "7", "40", "200" })
            {
                // The spaces on both sides make this a whole-number match, so one number cannot
                // match inside another, as 20 would inside 200.
                bool expected = (" " + planted + " ").Contains(" " + x + " ");
                Assert.Equal(expected, server.Object("sapling_carrot " + x + " 0 0") != null);
                Assert.Equal(expected, server.Object("sign " + x + " 0 0") == null);
            }
        }

        [Fact]
        public void ZoneSign_ConvertsPlayersSaplingsToTheNearestSignsPlant()
        {
            // The saplings at -14 and -16 are nearest the turnip sign at -10 and the onion sign at
            // -20. The rest should stay: one has no creator, one has creator 1002 rather than
            // 1001, one is already managed, and (-10, 9) is 9 m from its sign, past the logged
            // zone radius of 8.
            Server server = new Server(Ward + "guard_stone -30 0 0 enabled=true\n"
                + "sign -10 0 0 creator=1001 text=\"zone: turnip\"\n"
                + "sign -20 0 0 creator=1001 text=\"zone: onion\"\n"
                + "sapling_carrot -14 0 0 rot=45 creator=1001\n"
                + "sapling_carrot -16 0 0 creator=1001\n"
                + "sapling_carrot -12 0 0\n"
                + "sapling_carrot -11 0 -3 creator=1002\n"
                + "sapling_carrot -10 0 7 creator=1001 SignPlanter_managed=true\n"
                + "sapling_carrot -10 0 9 creator=1001\n");
            server.Run();
            Assert.Matches("^sapling_turnip -14 0 0 rot=45 .*SignPlanter_managed=true creator=1001$", server.Object("sapling_turnip -14 0 0"));
            Assert.Matches("SignPlanter_managed=true creator=1001$", server.Object("sapling_onion -16 0 0"));
            Assert.NotNull(server.Object("sapling_carrot -12 0 0"));
            Assert.NotNull(server.Object("sapling_carrot -11 0 -3"));
            Assert.NotNull(server.Object("sapling_carrot -10 0 7"));
            Assert.NotNull(server.Object("sapling_carrot -10 0 9"));
            Assert.NotNull(server.Object("sign -10 0 0"));
        }

        [Fact]
        public void HarvestSign_WithNobodyOnlinePicksFromStoredData()
        {
            // Nobody is online, so nothing is loaded and every pick works on stored data. The two
            // pickables left alone lie more than 32 m from the ward at the origin: 34 m and about
            // 40.2 m. The sapling is a Plant, not a Pickable, as the dump test below shows.
            Server server = new Server(Ward
                + "sign 0 0 26 creator=1001 text=\"harvest:\"\n"
                + "Pickable_SeedCarrot 2 0 26\n"
                + "RaspberryBush 4 0 26\n"
                + "RaspberryBush 4 0 40\n"
                + "Pickable_Carrot 0 0 34\n"
                + "sapling_carrot 3 0 26\n");
            string log = server.Run();
            Assert.Contains("Harvested 2 plants", log);
            Assert.Null(server.Object("Pickable_SeedCarrot 2 0 26"));
            // The picked seed pickable is removed and its item is saved 0.5 m higher. The bush
            // stays, marked as picked along with a time.
            Assert.Matches("^CarrotSeeds 2 0.5 26 .*stack=3 ", server.Object("CarrotSeeds 2 0.5 26"));
            Assert.Matches("picked=true picked_time=\\d+$", server.Object("RaspberryBush 4 0 26"));
            Assert.Matches("^Raspberry 4 0.5 26 .*stack=1 ", server.Object("Raspberry 4 0.5 26"));
            Assert.DoesNotContain("picked", server.Object("RaspberryBush 4 0 40"));
            Assert.DoesNotContain("picked", server.Object("Pickable_Carrot 0 0 34"));
            Assert.NotNull(server.Object("sapling_carrot 3 0 26"));
        }

        [Fact]
        public void Restart_FindsManagedPlantsByTheirMarker()
        {
            // Each Run reads the world the previous Run saved. The second start therefore finds
            // the sapling the first one planted by its SignPlanter_managed value.
            Server server = new Server(Ward + "sign 5 0 0 creator=1001 text=\"plant: carrot\"\n");
            Assert.Contains("Tracking 0 existing managed plants", server.Run());
            Assert.Contains("Tracking 1 existing managed plants", server.Run());
        }

        [Theory]
        [InlineData("", true)]
        [InlineData("[Ownership]\nServerKeepsOwnership = false\n", false)]
        public void Ownership_ServerReclaimsItsManagedPlants(string config, bool reclaimed)
        {
            // No player is online, so neither sapling is loaded. Only the sapling with the managed
            // marker should change owner.
            Server server = new Server("sapling_carrot 5 0 0 owner=55 SignPlanter_managed=true\nsapling_carrot 6 0 0 owner=55 creator=1001\n", config);
            server.Run();
            Assert.Contains(" owner=" + (reclaimed ? server.SessionId : "55") + " ", server.Object("sapling_carrot 5 0 0"));
            Assert.Contains(" owner=55 ", server.Object("sapling_carrot 6 0 0"));
        }

        [Theory]
        [InlineData("", "Healthy")]
        [InlineData("[Ownership]\nBypassBiomeChecks = false\n", "WrongBiome")]
        public void BiomeBypass_ManagedPlantReportsHealthyAndAPlayersStaysWrongBiome(string config, string managedStatus)
        {
            // PlayerNear loads both saplings, and their status is printed at the end of the run.
            // Barley is WrongBiome in this world unless the biome bypass covers the managed
            // sapling.
            Server server = new Server(PlayerNear + "sapling_barley 3 0 3 SignPlanter_managed=true\nsapling_barley 5 0 5 creator=1001\n", config);
            string log = server.Run();
            Assert.Contains("Plant sapling_barley at (3.00, 0.00, 3.00): " + managedStatus, log);
            Assert.Contains("Plant sapling_barley at (5.00, 0.00, 5.00): WrongBiome", log);
        }

        [Fact]
        public void PrefabDump_ListsEachPrefabWithItsFlags()
        {
            // An empty world, so the dump comes from the game data alone. Each line holds a prefab
            // name, two spaces and its flags in brackets, or just the name when it has no flags,
            // as Carrot does.
            Server server = new Server("", "[Debug]\nDumpPrefabs = true\n");
            server.Run();
            string dump = server.ReadFile("BepInEx/SignPlanterPrefabs.txt");
            Assert.Contains("guard_stone  [Piece]\n", dump);
            Assert.Contains("RaspberryBush  [Pickable]\n", dump);
            Assert.Contains("sapling_carrot  [Plant]\n", dump);
            Assert.Contains("\nCarrot\n", dump);
        }
    }
}
