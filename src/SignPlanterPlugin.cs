/*
 * Runs only on a dedicated server. Players write a prefix and a name on a sign, and the server
 * turns the sign into a plant, converts nearby player-placed saplings, or picks nearby ripe
 * plants. Awake binds the config, fills the alias map, applies the Harmony patch and starts Loop.
 * Each cycle, Loop first runs the one-time setup and rebuilds the managed set from the ZDO marker,
 * then scans signs and periodically reclaims ownership. ScanSigns sorts each sign by its prefix
 * and checks ward permission. It then plants directly or batches work for ConvertZones and
 * HarvestRoutine, which both find ZDOs through CollectNear. All caches and timers are static and
 * shared between these steps.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace SignPlanter
{
    /// <summary>
    /// Guid serves as both the plugin id and the display name, and Awake also uses it to name the
    /// Harmony instance.
    /// </summary>
    [BepInPlugin(Guid, Guid, "0.3.2")]
    public class SignPlanterPlugin : BaseUnityPlugin
    {
        public const string Guid = "SignPlanter";
        /// <summary>
        /// Bool key written into every ZDO that SpawnPlant creates. RebuildManaged uses it to
        /// restore the managed set, ConvertZones uses it to skip such plants, and the status patch
        /// uses it to pick which plants report Healthy.
        /// </summary>
        public const string Marker = "SignPlanter_managed";
        /// <summary>
        /// Key on the sign's own ZDO that holds the last reply, so Reply sends each distinct
        /// message only once.
        /// </summary>
        private const string MsgKey = "SignPlanter_lastmsg";

        private static ConfigEntry<string> cfgPrefix;
        private static ConfigEntry<string> cfgZonePrefix;
        private static ConfigEntry<string> cfgPlants;
        private static ConfigEntry<string> cfgZoneSources;
        private static ConfigEntry<string> cfgHarvestPrefix;
        private static ConfigEntry<string> cfgHarvestable;
        private static ConfigEntry<float> cfgInterval;
        private static ConfigEntry<float> cfgFallbackRadius;
        private static ConfigEntry<float> cfgZoneRadius;
        private static ConfigEntry<float> cfgHarvestRadius;
        private static ConfigEntry<float> cfgHarvestInterval;
        private static ConfigEntry<int> cfgHarvestMax;
        private static ConfigEntry<int> cfgPickArg;
        private static ConfigEntry<bool> cfgDumpPrefabs;
        private static ConfigEntry<bool> cfgClaimOwner;
        private static ConfigEntry<bool> cfgBypassPlantChecks;

        /// <summary>
        /// Case-insensitive map from sign word to prefab name, filled in Awake; a repeated alias
        /// overwrites the earlier pair. Its values are also the prefabs RebuildManaged searches.
        /// </summary>
        private static readonly Dictionary<string, string> aliases = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Plants created by this mod; rebuilt after a restart from the marker stored in their ZDOs.
        private static readonly HashSet<ZDOID> managed = new HashSet<ZDOID>();
        private static ConfigEntry<bool> cfgRequirePermission;
        private static ConfigEntry<bool> cfgZoneEnabled;
        private static ConfigEntry<bool> cfgRequireWard;
        private static ConfigEntry<bool> cfgHarvestEnabled;
        private static ConfigEntry<bool> cfgVerboseHarvest;
        /// <summary>
        /// A negative value means setup has not run yet, and Loop calls InitOnce whenever it is
        /// still negative.
        /// </summary>
        private static float wardRadius = -1f;
        /// <summary>
        /// Starting at -999 means the first harvest pass is never held back. With Time.time at 0, 0
        /// - (-999) = 999, which passes any interval up to 999 seconds.
        /// </summary>
        private static float lastHarvest = -999f;
        /// <summary>
        /// The ward list shared by every check in a cycle; ScanSigns refills it and passes the same
        /// list object on to ConvertZones and HarvestRoutine.
        /// </summary>
        private static readonly List<ZDO> wardCache = new List<ZDO>();
        /// <summary>
        /// Starting at -999 forces a ward fetch on the first scan while RequireWard is on.
        /// </summary>
        private static float wardStamp = -999f;

        // Zone lists of all loaded sectors, read once via reflection. Lets us find ZDOs by
        // prefab hash and position without a server call per prefab per cycle.
        private static List<ZDO>[] sectors;
        /// <summary>
        /// Side length of the square sector grid, taken from the square root of the array length. A
        /// length of 10000 gives 100.
        /// </summary>
        private static int sectorWidth;
        /// <summary>
        /// Set once ValidateFast has run, even if it failed, so the check is not repeated every
        /// cycle.
        /// </summary>
        private static bool fastChecked;
        /// <summary>
        /// Only true when the first sign was found in the list SectorIndex computed for it;
        /// CollectNear uses the sector path only then.
        /// </summary>
        private static bool fastOk;
        /// <summary>
        /// Set whenever a sign is denied by the ward check, so the next scan refetches wards at
        /// once instead of waiting out the 15 seconds.
        /// </summary>
        private static bool wardsStale;
        private static ConfigEntry<float> cfgSignRefresh;
        private static readonly List<ZDO> signCache = new List<ZDO>();
        /// <summary>
        /// Starting at -999 makes the first scan do a full world search for signs.
        /// </summary>
        private static float signStamp = -999f;

        /// <summary>
        /// Resolved in InitOnce. When it is null, HarvestZdo skips the direct-invoke path.
        /// </summary>
        private static MethodInfo pickMethod;
        private static bool pickWarned;
        /// <summary>
        /// Lets the static LogInfo reach the plugin's logger; it is set in Awake before the loop
        /// starts.
        /// </summary>
        private static SignPlanterPlugin instance;

        /// <summary>
        /// Runs on every install, client or server. Loop itself does nothing until
        /// IsDedicatedServer holds.
        /// </summary>
        private void Awake()
        {
            cfgPrefix = Config.Bind("General", "SignPrefix", "plant:", "Sign text prefix for single-plant mode. Empty = any sign text is a plant name.");
            cfgInterval = Config.Bind("General", "ScanIntervalSeconds", 3f, "Pause between scan cycles. Each scan is spread across frames so it does not stall the server.");
            cfgSignRefresh = Config.Bind("General", "SignRefreshSeconds", 15f,
                "How often the whole world is searched for signs. Between searches the mod re-reads the signs it already knows, which is cheap. A brand-new sign can take up to this long to be noticed. Lower = faster response, more scanning.");
            cfgPlants = Config.Bind("General", "Plants", "carrot=sapling_carrot,turnip=sapling_turnip,onion=sapling_onion,barley=sapling_barley,flax=sapling_flax,magecap=sapling_magecap,jotunpuffs=sapling_jotunpuffs,kale=sapling_Kale,oat=sapling_oat,poteitr=sapling_poteitr,raspberry=RaspberryBush,blueberry=BlueberryBush,cloudberry=CloudberryBush,lingonberry=LingonberryBush,beech=Beech_Sapling,fir=FirTree_Sapling,bigfir=FirTree_big_Sapling,pine=PineTree_Sapling,birch=Birch_Sapling,oak=Oak_Sapling,ashvine=VineAsh_sapling,vine=VineGreen_sapling,mushroom=Pickable_Mushroom,yellowmushroom=Pickable_Mushroom_yellow,bluemushroom=Pickable_Mushroom_blue,thistle=Pickable_Thistle,dandelion=Pickable_Dandelion,fiddlehead=Pickable_Fiddlehead,smokepuff=Pickable_SmokePuff",
                "alias=PrefabName pairs, comma separated. Unresolved ones are logged at startup.");
            cfgDumpPrefabs = Config.Bind("Debug", "DumpPrefabs", false,
                "If true, writes BepInEx\\SignPlanterPrefabs.txt on next server start listing every prefab with its Plant / Pickable / Piece flags. Set back to false afterwards." );
            cfgClaimOwner = Config.Bind("Ownership", "ServerKeepsOwnership", true,
                "Server re-claims ownership of plants it created, so client-side biome checks never run on them.");
            cfgBypassPlantChecks = Config.Bind("Ownership", "BypassBiomeChecks", true,
                "Server-side patch: plants created by this mod ignore WrongBiome / NotCultivated status.");

            cfgRequireWard = Config.Bind("Wards", "RequireWard", true,
                "If true, plant:, zone: and harvest: signs only work inside an enabled ward the player is permitted on. If false, they work anywhere (zone conversion and harvesting then apply to any player-placed or planted crop in range, whoever owns it).");
            cfgRequirePermission = Config.Bind("Wards", "RequireWardPermission", true, "Player must be the ward creator or on its permitted list.");
            cfgFallbackRadius = Config.Bind("Wards", "FallbackRadius", 32f, "Used if the ward radius can't be read from the prefab.");

            cfgZoneEnabled = Config.Bind("Zone", "Enabled", true, "Enable zone signs.");
            cfgZonePrefix = Config.Bind("Zone", "ZoneSignPrefix", "zone:", "Sign text prefix for zone mode.");
            cfgZoneRadius = Config.Bind("Zone", "ZoneRadius", 8f, "Radius in meters around a zone sign in which player-placed plants are converted.");
            cfgZoneSources = Config.Bind("Zone", "ConvertiblePrefabs",
                "sapling_carrot,sapling_turnip,sapling_onion,sapling_barley,sapling_flax,sapling_magecap,sapling_jotunpuffs,sapling_Kale,sapling_oat,sapling_poteitr,sapling_seedcarrot,sapling_seedturnip,sapling_seedonion,sapling_seedkale,Beech_Sapling,Birch_Sapling,FirTree_Sapling,FirTree_big_Sapling,Oak_Sapling,PineTree_Sapling,VineAsh_sapling,VineGreen_sapling",
                "Only these prefabs are ever converted, and only if a player placed them. World-generation vegetation is never touched. Names verified against a server prefab dump.");

            cfgVerboseHarvest = Config.Bind("Debug", "VerboseHarvest", false, "If true, every harvest pass logs how many plants were found and why each was skipped. Turn off after testing.");

            cfgHarvestEnabled = Config.Bind("Harvest", "Enabled", true, "Enable harvest signs.");
            cfgHarvestPrefix = Config.Bind("Harvest", "HarvestSignPrefix", "harvest:", "Sign text prefix for harvest mode. Optionally followed by a name filter, e.g. 'harvest: carrot'.");
            cfgHarvestRadius = Config.Bind("Harvest", "HarvestRadius", 10f, "Radius in meters around a harvest sign in which ripe plants are picked. Independent of ZoneRadius and the ward radius.");
            cfgHarvestInterval = Config.Bind("Harvest", "HarvestIntervalSeconds", 30f, "Seconds between harvest passes.");
            cfgPickArg = Config.Bind("Harvest", "PickRpcArgument", 0,
                "Second argument sent with the game's pick request (the game's Pickable.RPC_Pick takes a number here). Leave at 0. If plants empty but give no item, try 1.");
            cfgHarvestMax = Config.Bind("Harvest", "MaxPicksPerPass", 40, "Upper limit of plants picked per pass.");
            cfgHarvestable = Config.Bind("Harvest", "HarvestablePrefabs", "RaspberryBush,BlueberryBush,CloudberryBush,LingonberryBush,Pickable_Carrot,Pickable_Turnip,Pickable_Onion,Pickable_Barley,Pickable_Flax,Pickable_Kale,Pickable_Oat,Pickable_Poteitr,Pickable_SeedCarrot,Pickable_SeedTurnip,Pickable_SeedOnion,Pickable_SeedKale,Pickable_Mushroom,Pickable_Mushroom_blue,Pickable_Mushroom_yellow,Pickable_Mushroom_JotunPuffs,Pickable_Mushroom_Magecap,Pickable_Thistle,Pickable_Dandelion,Pickable_Fiddlehead,Pickable_SmokePuff,VineAsh,VineGreen",
                "Only these ripe prefabs are ever picked. Stones, branches, ore and world loot are deliberately not listed.");

            // Only entries with exactly one '=' are kept, and both sides are trimmed. " carrot =
            // sapling_carrot" becomes carrot → sapling_carrot, while "a=b=c" splits into three
            // parts and is dropped.
            foreach (string pair in cfgPlants.Value.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] p = pair.Split('=');
                if (p.Length == 2) aliases[p[0].Trim()] = p[1].Trim();
            }
            instance = this;
            // PatchAll finds the nested PlantStatusPatch class by its attribute.
            new Harmony(Guid).PatchAll();
            StartCoroutine(Loop());
        }

        private static bool IsDedicatedServer()
        {
            return ZNet.instance != null && ZNet.instance.IsServer() && ZNet.instance.IsDedicated();
        }

        private IEnumerator Loop()
        {
            bool rebuilt = false;
            float claimTimer = 0f;
            while (true)
            {
                // The wait is clamped to at least one second, so a 0 or negative interval cannot
                // spin the loop.
                yield return new WaitForSeconds(Mathf.Max(1f, cfgInterval.Value));
                // Skips the cycle on clients and listen hosts, and while the scene or ZDO manager
                // does not exist yet; the wait then repeats.
                if (!IsDedicatedServer() || ZNetScene.instance == null || ZDOMan.instance == null) continue;
                // Must come before the rebuild and the scan, since ward checks need wardRadius and
                // HarvestZdo needs pickMethod.
                if (wardRadius < 0f) InitOnce();
                if (!rebuilt)
                {
                    // The flag is set before the rebuild runs, so a rebuild that throws is logged
                    // by Safe and never retried.
                    rebuilt = true;
                    yield return Safe(RebuildManaged());
                }
                yield return Safe(ScanSigns());
                // The timer adds the configured interval rather than measured time. With an
                // interval of 3, claiming happens every tenth cycle (3 × 10 = 30).
                claimTimer += cfgInterval.Value;
                if (cfgClaimOwner.Value && claimTimer >= 30f)
                {
                    claimTimer = 0f;
                    // ClaimManaged is synchronous, so it gets its own try/catch to keep an
                    // exception from ending Loop.
                    try { ClaimManaged(); }
                    catch (Exception e) { Logger.LogError(e); }
                }
            }
        }

        // Runs an inner coroutine step by step and logs an exception instead of letting it end the caller.
        private IEnumerator Safe(IEnumerator inner)
        {
            while (true)
            {
                object current;
                try
                {
                    // C# forbids yield return inside a try that has a catch, so MoveNext and
                    // Current are read inside the try and the value is yielded below, outside it.
                    if (!inner.MoveNext()) yield break;
                    current = inner.Current;
                }
                catch (Exception e)
                {
                    Logger.LogError(e);
                    yield break;
                }
                yield return current;
            }
        }

        private void InitOnce()
        {
            // The fallback stays in place when the guard_stone prefab or its PrivateArea component
            // is missing.
            wardRadius = cfgFallbackRadius.Value;
            GameObject g = ZNetScene.instance.GetPrefab("guard_stone");
            PrivateArea pa = g != null ? g.GetComponent<PrivateArea>() : null;
            if (pa != null) wardRadius = pa.m_radius;
            Logger.LogInfo(string.Format("Ward radius: {0}, zone radius: {1}", wardRadius, cfgZoneRadius.Value));

            pickMethod = AccessTools.Method(typeof(Pickable), "RPC_Pick");
            // Logs the parameter types of the pick method, which decide which branch HarvestZdo
            // takes.
            Logger.LogInfo(pickMethod == null ? "Pickable.RPC_Pick not found" :
                "Pickable.RPC_Pick(" + string.Join(", ", pickMethod.GetParameters().Select(p => p.ParameterType.Name)) + ")");
            // Runs at most once per server start, because InitOnce only runs while wardRadius is
            // negative.
            if (cfgDumpPrefabs.Value) DumpPrefabs();

            // Names that do not resolve are only warned about. At runtime, the sign that uses such
            // a name gets a "missing on server" reply instead.
            foreach (KeyValuePair<string, string> kv in aliases)
            {
                if (ZNetScene.instance.GetPrefab(kv.Value) == null)
                    Logger.LogWarning("Alias '" + kv.Key + "' -> prefab '" + kv.Value + "' not found. Fix it in the config.");
            }
            foreach (string n in SourceNames())
            {
                if (ZNetScene.instance.GetPrefab(n) == null)
                    Logger.LogWarning("Zone convertible prefab '" + n + "' not found. Fix it in the config.");
            }
        }

        /// <summary>
        /// Writes one line per prefab: its name, then its component flags in brackets, e.g. a
        /// prefab with only a Pickable reads name followed by "  [Pickable]". Failures are logged,
        /// not thrown.
        /// </summary>
        private void DumpPrefabs()
        {
            try
            {
                List<string> lines = new List<string>();
                foreach (GameObject g in ZNetScene.instance.m_prefabs)
                {
                    if (g == null) continue;
                    List<string> flags = new List<string>();
                    if (g.GetComponent<Plant>() != null) flags.Add("Plant");
                    if (g.GetComponent<Pickable>() != null) flags.Add("Pickable");
                    if (g.GetComponent<Piece>() != null) flags.Add("Piece");
                    lines.Add(g.name + (flags.Count > 0 ? "  [" + string.Join(",", flags) + "]" : ""));
                }
                lines.Sort(StringComparer.OrdinalIgnoreCase);
                string path = System.IO.Path.Combine(BepInEx.Paths.BepInExRootPath, "SignPlanterPrefabs.txt");
                System.IO.File.WriteAllLines(path, lines.ToArray());
                Logger.LogInfo(string.Format("Wrote {0} prefabs to {1}", lines.Count, path));
            }
            catch (Exception e) { Logger.LogError(e); }
        }

        /// <summary>
        /// Re-reads the config on every call and drops blank entries, so "a, ,b" gives [a, b].
        /// </summary>
        private static List<string> SourceNames()
        {
            return cfgZoneSources.Value.Split(new[] { ',' }).Select(x => x.Trim()).Where(x => x.Length > 0).ToList();
        }

        private IEnumerator ScanSigns()
        {
            // A full world search happens only after SignRefreshSeconds, clamped to at least 1.
            // Other cycles reuse the cache.
            if (Time.time - signStamp >= Mathf.Max(1f, cfgSignRefresh.Value))
            {
                List<ZDO> found = new List<ZDO>();
                // Fills a separate list first, because the iterative search spans frames and the
                // cache must stay whole until it finishes.
                yield return GetZdosAsync("sign", found);
                signCache.Clear();
                signCache.AddRange(found);
                signStamp = Time.time;
            }
            else
            {
                // Between full searches, only drop signs that were removed.
                signCache.RemoveAll(z => z == null || ZDOMan.instance.GetZDO(z.m_uid) == null);
            }
            // Works on a copy, so changes to the cache cannot disturb the loop below.
            List<ZDO> signs = new List<ZDO>(signCache);
            // With no signs, neither zones nor harvests run, so the harvest timer is not advanced
            // either.
            if (signs.Count == 0) yield break;

            // Wards are fetched once for all prefix types, refreshed every 15 seconds or
            // on the next cycle after a sign was denied. A stale cache just defers the sign
            // to a later cycle; it never deletes anything.
            List<ZDO> wards = wardCache;
            if (cfgRequireWard.Value && (wardsStale || Time.time - wardStamp > 15f))
            {
                List<ZDO> found = new List<ZDO>();
                yield return GetZdosAsync("guard_stone", found);
                wardCache.Clear();
                wardCache.AddRange(found);
                wardStamp = Time.time;
                wardsStale = false;
            }

            // Uses the first sign as a ZDO known to exist to check the sector layout. This must
            // happen before CollectNear reads fastOk.
            if (!fastChecked) ValidateFast(signs[0]);

            // A null prefix counts as empty. An empty zone or harvest prefix turns that mode off,
            // while an empty plant prefix makes every remaining text a plant name.
            string prefix = cfgPrefix.Value ?? "";
            string zPrefix = cfgZonePrefix.Value ?? "";
            string hPrefix = cfgHarvestPrefix.Value ?? "";
            List<Zone> zones = new List<Zone>();
            List<HarvestSign> harvests = new List<HarvestSign>();
            foreach (ZDO sign in signs)
            {
                string text = (sign.GetString("text", "") ?? "").Trim();
                if (text.Length == 0) continue;
                bool isZone = false;
                bool isHarvest = false;
                string name;
                // Zone is tested first, then harvest, then plant. With the default prefixes,
                // "Zone: carrot" becomes a zone sign named "carrot", because matching ignores
                // case.
                if (cfgZoneEnabled.Value && zPrefix.Length > 0 && text.StartsWith(zPrefix, StringComparison.OrdinalIgnoreCase))
                {
                    isZone = true;
                    name = text.Substring(zPrefix.Length).Trim();
                }
                else if (cfgHarvestEnabled.Value && hPrefix.Length > 0 && text.StartsWith(hPrefix, StringComparison.OrdinalIgnoreCase))
                {
                    isHarvest = true;
                    name = text.Substring(hPrefix.Length).Trim();
                }
                else if (prefix.Length == 0) name = text;
                else if (text.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) name = text.Substring(prefix.Length).Trim();
                else continue;
                // Only harvest signs may have an empty name. "harvest:" on its own means no
                // filter, so any allowlisted plant in range is picked.
                if (name.Length == 0 && !isHarvest) continue;
                // Missing creators read as 0. The id is used for the ward check, as the Reply
                // target, and is copied onto the spawned plant.
                long creator = sign.GetLong("creator", 0);
                Vector3 pos = sign.GetPosition();

                if (isHarvest)
                {
                    // This checks the sign's own position; HarvestRoutine checks each plant's
                    // position against the same creator again.
                    if (cfgRequireWard.Value && !InPermittedWard(wards, pos, creator))
                    {
                        // The sign is not removed, so it is retried on a later cycle once the
                        // wards have been refetched.
                        wardsStale = true;
                        Reply(sign, creator, "SignPlanter: place the sign inside your enabled ward");
                        continue;
                    }
                    harvests.Add(new HarvestSign { pos = pos, filter = name, creator = creator });
                    continue;
                }

                // The lookup ignores case but not inner spaces, so "yellow mushroom" does not
                // match the alias "yellowmushroom".
                if (!aliases.TryGetValue(name, out string prefabName)) { Reply(sign, creator, "SignPlanter: unknown plant '" + name + "'"); continue; }
                GameObject prefab = ZNetScene.instance.GetPrefab(prefabName);
                if (prefab == null) { Reply(sign, creator, "SignPlanter: prefab '" + prefabName + "' missing on server"); continue; }
                if (cfgRequireWard.Value && !InPermittedWard(wards, pos, creator))
                {
                    wardsStale = true;
                    Reply(sign, creator, "SignPlanter: place the sign inside your enabled ward");
                    continue;
                }

                // Zone signs stay in place and keep working every cycle. Plant signs are used up,
                // because SpawnPlant removes the sign ZDO and keeps only its yaw, snapped to the
                // ground.
                if (isZone) zones.Add(new Zone { pos = pos, prefab = prefab });
                else SpawnPlant(prefab, pos, true, Quaternion.Euler(0f, sign.GetRotation().eulerAngles.y, 0f), creator, sign);
            }

            // Zone conversion runs every cycle, while harvesting is limited by its own interval
            // below.
            if (zones.Count > 0) yield return Safe(ConvertZones(zones, wards));

            if (harvests.Count > 0 && Time.time - lastHarvest >= cfgHarvestInterval.Value)
            {
                // The stamp is set before the pass runs, so a pass that throws still waits the
                // full interval.
                lastHarvest = Time.time;
                yield return Safe(HarvestRoutine(harvests, wards));
            }
        }

        // Picks ripe plants near harvest signs. Only the configured harvestable prefabs
        // are looked up; they are then filtered by distance, name filter and ward.
        private IEnumerator HarvestRoutine(List<HarvestSign> signs, List<ZDO> wards)
        {
            // The allowlist is re-read from config on each pass, with blank entries dropped.
            List<string> names = cfgHarvestable.Value.Split(new[] { ',' }).Select(x => x.Trim()).Where(x => x.Length > 0).ToList();
            bool anyUnfiltered = signs.Any(h => h.filter.Length == 0);
            float r = cfgHarvestRadius.Value;

            int picks = 0, batch = 0;

            // Counters for the verbose summary.
            int candidates = 0, pickedAlready = 0, outOfRange = 0, wardBlocked = 0, filtered = 0, failed = 0;
            List<ZDO> found = new List<ZDO>();

            // Narrows the lookup to names that some sign's filter matches as a substring, ignoring
            // case. With a single "harvest: carrot" sign, Pickable_Carrot and Pickable_SeedCarrot
            // are kept. If any sign has no filter, every name is kept.
            List<string> wanted = names.Where(n => anyUnfiltered || signs.Any(h => n.IndexOf(h.filter, StringComparison.OrdinalIgnoreCase) >= 0)).ToList();
            Dictionary<int, string> hashToName = new Dictionary<int, string>();
            // Maps the stable hash stored as a ZDO's prefab back to its name; the name is needed
            // for filter matching and for HarvestStored.
            foreach (string n in wanted) hashToName[n.GetStableHashCode()] = n;

            // One collection covers all harvest signs. The fallback scan does not filter by
            // distance, so the range check below is what keeps picks within the radius.
            yield return CollectNear(wanted, signs.Select(h => h.pos).ToList(), r, found);
            foreach (ZDO z in found)
            {
                if (!hashToName.ContainsKey(z.GetPrefab())) continue;
                string prefab = hashToName[z.GetPrefab()];

                // Locate a harvest sign in range whose filter matches and whose ward permits the pick.
                candidates++;
                Vector3 plantPos = z.GetPosition();
                HarvestSign? match = null;
                bool inRange = false, blocked = false;
                // The first sign that is in range, matches the filter and passes the ward check
                // wins. If none wins, the plant is counted as ward-blocked when any in-range sign
                // was blocked, otherwise as filtered.
                foreach (HarvestSign h in signs)
                {
                    // DistanceXZ ignores height, so a plant directly above or below the sign is in
                    // range.
                    if (Utils.DistanceXZ(h.pos, plantPos) > r) continue;
                    inRange = true;
                    if (h.filter.Length > 0 && prefab.IndexOf(h.filter, StringComparison.OrdinalIgnoreCase) < 0) continue;
                    if (cfgRequireWard.Value && !InPermittedWard(wards, plantPos, h.creator)) { blocked = true; continue; }
                    match = h;
                    break;
                }
                if (match == null)
                {
                    if (!inRange) outOfRange++;
                    else if (blocked) wardBlocked++;
                    else filtered++;
                    continue;
                }
                // The picked flag is checked only after a sign matched, so the already-picked
                // count covers in-range plants only.
                if (z.GetBool("picked", false)) { pickedAlready++; continue; }
                try { if (HarvestZdo(z, prefab)) picks++; else failed++; }
                catch (Exception e) { Logger.LogError(e); failed++; }
                // Only successful picks count toward MaxPicksPerPass; failed attempts do not.
                if (picks >= cfgHarvestMax.Value) break;
                // The batch counter advances on each pick attempt but not on skipped plants. It
                // yields a frame every 10 attempts.
                if (++batch >= 10) { batch = 0; yield return null; }
            }
            if (picks > 0) Logger.LogInfo(string.Format("Harvested {0} plants", picks));
            if (cfgVerboseHarvest.Value)
                Logger.LogInfo(string.Format("Harvest pass: {0} sign(s), {1} allowlisted plants found, {2} out of range, {3} already picked, {4} filtered by name, {5} blocked by ward, {6} failed, {7} pick requests sent",
                    signs.Count, candidates, outOfRange, pickedAlready, filtered, wardBlocked, failed, picks));
        }

        // Picks a plant. If its instance is loaded, the game's own pick handler is invoked
        // directly after the server claims ownership. Otherwise, when an online client owns the
        // plant, a pick request is routed to it; else the pick is done from the stored data.
        /// <param name="prefabName">The plant's prefab name, passed in rather than looked up again.</param>
        private bool HarvestZdo(ZDO z, string prefabName)
        {
            // A loaded instance exists only where the plant's zone is active on the server.
            ZNetView nv = ZNetScene.instance.FindInstance(z);
            Pickable pick = nv != null ? nv.GetComponent<Pickable>() : null;

            if (pick != null && pickMethod != null)
            {
                // Ownership is claimed only when the view is valid; the pick method is invoked
                // either way.
                if (nv.IsValid()) nv.ClaimOwnership();

                ParameterInfo[] ps = pickMethod.GetParameters();
                // A one-parameter signature receives only the sender id, 0.
                if (ps.Length == 1) { pickMethod.Invoke(pick, new object[] { 0L }); return true; }
                if (ps.Length == 2 && ps[1].ParameterType == typeof(int))
                {
                    // Second argument is configurable; 0 is ordinary pickup.
                    pickMethod.Invoke(pick, new object[] { 0L, cfgPickArg.Value });
                    return true;
                }
                // Any other signature counts as a failed pick, and the warning is logged once per
                // server run.
                if (!pickWarned) { pickWarned = true; Logger.LogWarning("Unexpected Pickable.RPC_Pick signature; tell the mod author."); }
                return false;
            }

            // The pick request goes to the online client that owns the plant, and so has it loaded.
            if (ZNet.instance.GetPeers().Any(p => p.m_uid == z.GetOwner()))
            {
                // Both RPC names are sent with the same argument. The result is never observed, so
                // this path always reports success.
                ZRoutedRpc.instance.InvokeRoutedRPC(0L, z.m_uid, "RPC_Pick", new object[] { cfgPickArg.Value });
                ZRoutedRpc.instance.InvokeRoutedRPC(0L, z.m_uid, "Pick", new object[] { cfgPickArg.Value });
                return true;
            }

            // Reached only when the plant is not loaded and no online client owns it.
            return HarvestStored(z, prefabName);
        }

        /// <summary>
        /// Answers a pick from the plant's Pickable prefab with nobody holding it loaded: the produce
        /// item appears at the plant, and the plant is removed if it does not respawn,
        /// otherwise marked as picked.
        /// </summary>
        private bool HarvestStored(ZDO z, string prefabName)
        {
            // Reads the Pickable from the prefab template, not from an instance, because nothing
            // is loaded here.
            GameObject plantPrefab = ZNetScene.instance.GetPrefab(prefabName);
            Pickable pick = plantPrefab != null ? plantPrefab.GetComponent<Pickable>() : null;
            // Returns false when there is no Pickable or no item to drop, and HarvestRoutine
            // counts that as failed.
            if (pick == null || pick.m_itemPrefab == null) return false;

            z.SetOwner(ZDOMan.GetSessionID());
            // The item appears 0.5 m above the plant, with at least one in the stack: an m_amount
            // of 0 still yields a stack of 1.
            SpawnItem(pick.m_itemPrefab, z.GetPosition() + Vector3.up * 0.5f, Mathf.Max(1, pick.m_amount));

            // A respawn time of 0 or less removes the plant. Otherwise it is flagged as picked,
            // with the current game time in ticks.
            if (pick.m_respawnTimeMinutes <= 0f)
            {
                RemoveZdo(z);
            }
            else
            {
                z.Set("picked", true);
                z.Set("picked_time", ZNet.instance.GetTime().Ticks);
            }
            return true;
        }

        /// <summary>
        /// Produce dropped by a harvest sign: a new ZDO carrying the item prefab's own
        /// persistence and type settings, with the given stack size.
        /// </summary>
        private static void SpawnItem(GameObject itemPrefab, Vector3 pos, int amount)
        {
            // Creates only the ZDO, with no GameObject. When the item prefab has no ZNetView, the
            // ZDO is just marked persistent.
            ZNetView nv = itemPrefab.GetComponent<ZNetView>();
            ZDO itemZdo = ZDOMan.instance.CreateNewZDO(pos, itemPrefab.name.GetStableHashCode());
            if (nv != null)
            {
                itemZdo.Persistent = nv.m_persistent;
                itemZdo.Type = nv.m_type;
                itemZdo.Distant = nv.m_distant;
            }
            else
            {
                itemZdo.Persistent = true;
            }
            // Each dropped item gets a random yaw.
            itemZdo.SetRotation(Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
            itemZdo.Set("stack", amount);
            itemZdo.Set("SpawnTime", ZNet.instance.GetTime().Ticks);
        }

        private IEnumerator ConvertZones(List<Zone> zones, List<ZDO> wards)
        {
            float r = cfgZoneRadius.Value;
            List<ZDO> found = new List<ZDO>();
            // One collection serves all zone signs. Plants outside every radius are dropped by the
            // distance loop below.
            yield return CollectNear(SourceNames(), zones.Select(z => z.pos).ToList(), r, found);
            foreach (ZDO z in found)
            {
                // Never convert plants this mod created, only things a player deliberately grew.
                if (z.GetBool(Marker, false)) continue;
                long creator = z.GetLong("creator", 0);
                // Saplings with creator 0 are skipped, so only those carrying a creator id are
                // converted.
                if (creator == 0) continue; // world-generation vegetation always has creator 0
                Vector3 pos = z.GetPosition();
                // The nearest zone sign within the radius decides the crop. With radius 8, a
                // sapling 3 m from sign A and 5 m from sign B becomes A's prefab. On a tie, d >=
                // best keeps the earlier sign.
                int owner = -1; float best = float.MaxValue;
                for (int i = 0; i < zones.Count; i++)
                {
                    float d = Utils.DistanceXZ(zones[i].pos, pos);
                    if (d > r || d >= best) continue;
                    owner = i; best = d;
                }
                if (owner < 0) continue;
                // The ward check uses the sapling's creator, not the sign's.
                if (cfgRequireWard.Value && !InPermittedWard(wards, pos, creator)) continue;
                // The new plant keeps the sapling's position and yaw without ground snapping, and
                // the sapling is removed.
                SpawnPlant(zones[owner].prefab, pos, false, z.GetRotation(), creator, z);
            }
        }

        /// <summary>
        /// Finds the server's zone lists via reflection. ZDOMan keeps every ZDO in these lists
        /// inside the zone it is in, and exposes no accessor, so this is needed to reach them.
        /// A missing field is reported, never assumed.
        /// </summary>
        private static void ValidateFast(ZDO sign)
        {
            // Set first, so an exception below still leaves the check marked as done.
            fastChecked = true;
            try
            {
                FieldInfo f = AccessTools.Field(typeof(ZDOMan), "m_objectsBySector");
                sectors = f != null ? f.GetValue(ZDOMan.instance) as List<ZDO>[] : null;
                if (sectors == null) { LogInfo("Fast lookup unavailable (zone lists not found); using full scans."); return; }
                // Treats the list array as a square grid, so the width is the rounded square root.
                sectorWidth = (int)Math.Round(Math.Sqrt(sectors.Length));
                Vector2s zone = ZoneSystem.GetZone(sign.GetPosition());
                int idx = SectorIndex(zone.x, zone.y);
                // The layout counts as confirmed only if the sign itself sits in the list its
                // position maps to. Any other result leaves fastOk false and keeps the full scans.
                fastOk = idx >= 0 && sectors[idx] != null && sectors[idx].Contains(sign);
                LogInfo(fastOk ? "Fast lookup active." : "Fast lookup check failed; using full scans.");
            }
            catch (Exception e) { fastOk = false; LogInfo("Fast lookup error, using full scans: " + e.Message); }
        }

        private static void LogInfo(string msg)
        {
            if (instance != null) instance.Logger.LogInfo(msg);
        }

        /// <summary>
        /// Shifts zone coordinates so that zone (0,0) lands in the middle of the grid. With width
        /// 100, (0,0) gives dx = dy = 50 and index 5050, (-50,-50) gives 0, and x = 50 gives dx =
        /// 100, which is out of range, so -1.
        /// </summary>
        private static int SectorIndex(int sx, int sy)
        {
            int dx = sx + sectorWidth / 2, dy = sy + sectorWidth / 2;
            if (dx < 0 || dy < 0 || dx >= sectorWidth || dy >= sectorWidth) return -1;
            return dy * sectorWidth + dx;
        }

        /// <summary>
        /// Collects ZDOs of any of the given prefabs near the given centres.
        /// With the fast lookup this reads a few zone lists; without it this falls back to a
        /// prefab scan per name.
        /// </summary>
        private static IEnumerator CollectNear(List<string> names, List<Vector3> centers, float radius, List<ZDO> output)
        {
            // The output is always cleared first, so empty names or centres return an empty list.
            output.Clear();
            if (names.Count == 0 || centers.Count == 0) yield break;

            if (fastOk)
            {
                HashSet<int> hashes = new HashSet<int>(names.Select(n => n.GetStableHashCode()));
                // Deduplicates across centres whose neighbourhoods overlap, so a plant near two
                // signs is returned once.
                HashSet<ZDOID> added = new HashSet<ZDOID>();
                // Neighbourhood half-width in zones, at least 1. A radius of 10 gives ceil(10/64)
                // = 1, a 3×3 block; a radius of 100 gives 2, a 5×5 block.
                int rz = Mathf.Max(1, Mathf.CeilToInt(radius / 64f));
                foreach (Vector3 center in centers)
                {
                    Vector2s zone = ZoneSystem.GetZone(center);
                    for (int dx = -rz; dx <= rz; dx++)
                        for (int dz = -rz; dz <= rz; dz++)
                        {
                            int idx = SectorIndex(zone.x + dx, zone.y + dz);
                            if (idx < 0) continue;
                            List<ZDO> list = sectors[idx];
                            if (list == null) continue;
                            // The sector path never yields, so all its lists are read within one
                            // frame.
                            for (int i = 0; i < list.Count; i++)
                            {
                                ZDO z = list[i];
                                if (z == null) continue;
                                if (!hashes.Contains(z.GetPrefab())) continue;
                                if (!added.Add(z.m_uid)) continue;
                                output.Add(z);
                            }
                        }
                }
                yield break;
            }

            // The fallback returns every ZDO of each prefab in the world, whatever its distance,
            // and yields between chunks.
            List<ZDO> tmp = new List<ZDO>();
            foreach (string n in names)
            {
                yield return GetZdosAsync(n, tmp);
                output.AddRange(tmp);
            }
        }

        // Iterative prefab fetch so the main thread is never blocked. The guard bounds
        // the loop even if the game's contract ever changes.
        private static IEnumerator GetZdosAsync(string prefab, List<ZDO> result)
        {
            // The result list is cleared first. The iterative call returns true once it reaches
            // the end, and each partial step costs one frame.
            result.Clear();
            int index = 0, guard = 0;
            // After 100000 frames the loop stops and leaves whatever was collected so far in
            // result.
            while (guard < 100000)
            {
                if (ZDOMan.instance.GetAllZDOsWithPrefabIterative(prefab, result, ref index)) yield break;
                yield return null;
                guard++;
            }
        }

        /// <summary>
        /// Nullable in HarvestRoutine, where null means no sign accepted the plant.
        /// </summary>
        private struct HarvestSign
        {
            public Vector3 pos;
            public string filter;   // empty = any plant in range
            public long creator;
        }

        private struct Zone
        {
            public Vector3 pos;
            public GameObject prefab;
        }

        /// <summary>
        /// Passes when any enabled ward lies within wardRadius on the XZ plane and, if permission
        /// is required, lists the creator as its owner or among its permitted ids. A ward with
        /// permitted = 2 is checked against pu_id0 and pu_id1. Creator 0 matches any ward whose
        /// creator also reads as 0.
        /// </summary>
        private bool InPermittedWard(List<ZDO> wards, Vector3 pos, long creator)
        {
            foreach (ZDO ward in wards)
            {
                if (!ward.GetBool("enabled", false)) continue;
                if (Utils.DistanceXZ(ward.GetPosition(), pos) > wardRadius) continue;
                if (!cfgRequirePermission.Value) return true;
                if (ward.GetLong("creator", 0) == creator) return true;
                int n = ward.GetInt("permitted", 0);
                for (int i = 0; i < n; i++)
                    if (ward.GetLong("pu_id" + i, 0) == creator) return true;
            }
            return false;
        }

        // Spawns the plant, marks it as managed, records its creator and removes the
        // sign or sapling it replaces.
        private void SpawnPlant(GameObject prefab, Vector3 pos, bool snapToGround, Quaternion rot, long creator, ZDO old)
        {
            // Only plant signs are snapped. If no solid height is found, the sign's own height is
            // kept.
            if (snapToGround && ZoneSystem.instance.GetSolidHeight(pos, out float h, 1000)) pos.y = h;
            // Drops pitch and roll and keeps only the yaw.
            rot = Quaternion.Euler(0f, rot.eulerAngles.y, 0f);

            ZNetView view = UnityEngine.Object.Instantiate(prefab, pos, rot).GetComponent<ZNetView>();
            if (view != null && view.GetZDO() != null)
            {
                // The marker in the ZDO is what lets the managed set be rebuilt after a restart.
                view.GetZDO().Set(Marker, true);
                managed.Add(view.GetZDO().m_uid);
                // Only a non-zero creator is copied, so spawns from signs without a creator keep
                // whatever the prefab sets.
                if (creator != 0) view.GetZDO().Set("creator", creator);
            }

            // The old ZDO is removed even if the new object has no ZNetView or ZDO.
            RemoveZdo(old);
            Logger.LogInfo(string.Format("Planted {0} at {1}", prefab.name, pos));
        }

        /// <summary>
        /// A loaded object is claimed and destroyed through its view. Otherwise this session takes
        /// ownership of the ZDO and it is destroyed directly.
        /// </summary>
        private static void RemoveZdo(ZDO zdo)
        {
            ZNetView view = ZNetScene.instance.FindInstance(zdo);
            if (view != null && view.IsValid()) { view.ClaimOwnership(); view.Destroy(); }
            else { zdo.SetOwner(ZDOMan.GetSessionID()); ZDOMan.instance.DestroyZDO(zdo); }
        }

        /// <summary>
        /// Rebuilds the set of plants this mod created from the marker in their own ZDOs,
        /// so nothing else needs persisting across a restart.
        /// </summary>
        private IEnumerator RebuildManaged()
        {
            // Only alias target prefabs are searched; marked plants of any other prefab are not
            // restored.
            List<ZDO> list = new List<ZDO>();
            foreach (string n in aliases.Values.Distinct())
            {
                yield return GetZdosAsync(n, list);
                foreach (ZDO z in list)
                {
                    if (z.GetBool(Marker, false)) managed.Add(z.m_uid);
                }
            }
            Logger.LogInfo(string.Format("Tracking {0} existing managed plants", managed.Count));
        }

        /// <summary>Server-owns every plant this mod created, so biome and season logic never runs on a client for them.</summary>
        private void ClaimManaged()
        {
            // Iterates over a copy so that IDs of ZDOs that no longer exist can be removed during
            // the loop.
            foreach (ZDOID id in managed.ToArray())
            {
                ZDO z = ZDOMan.instance.GetZDO(id);
                if (z == null) { managed.Remove(id); continue; }
                // The owner is set only when it differs, so unchanged ZDOs are not written.
                if (z.GetOwner() != ZDOMan.GetSessionID()) z.SetOwner(ZDOMan.GetSessionID());
            }
        }

        // Replies once per changed message, remembered on the sign itself, and sends it to
        // the sign's creator if that player is online.
        private static void Reply(ZDO sign, long creator, string msg)
        {
            // The message is stored even when the creator is offline, so the same message is never
            // sent later; only a changed message is.
            if (sign.GetString(MsgKey, "") == msg) return;
            sign.Set(MsgKey, msg);
            try
            {
                foreach (ZNetPeer peer in ZNet.instance.GetPeers())
                {
                    ZDO character = ZDOMan.instance.GetZDO(peer.m_characterID);
                    // The creator is matched through each peer's character ZDO playerID, and only
                    // the first match gets the message.
                    if (character == null || character.GetLong("playerID", 0) != creator) continue;
                    ZRoutedRpc.instance.InvokeRoutedRPC(peer.m_uid, peer.m_characterID, "Message",
                        new object[] { (int)MessageHud.MessageType.TopLeft, msg });
                    break;
                }
            }
            catch { }
        }

        /// <summary>
        /// Postfix on Plant.GetStatus that changes only the returned value.
        /// </summary>
        [HarmonyPatch(typeof(Plant), "GetStatus")]
        private static class PlantStatusPatch
        {
            private static void Postfix(Plant __instance, ref Plant.Status __result)
            {
                // The null check covers calls made before Awake has bound the config.
                if (cfgBypassPlantChecks == null || !cfgBypassPlantChecks.Value) return;
                if (!IsDedicatedServer()) return;
                // The status is compared by its enum name.
                string res = __result.ToString();
                // Only for plants this mod created; world plants keep the game's checks.
                if (res != "WrongBiome" && res != "NotCultivated") return;
                // Traverse reads the private m_nview field to reach the plant's ZDO and its
                // marker.
                ZNetView nv = Traverse.Create(__instance).Field("m_nview").GetValue<ZNetView>();
                if (nv != null && nv.IsValid() && nv.GetZDO().GetBool(Marker, false))
                    __result = Plant.Status.Healthy;
            }
        }
    }
}
