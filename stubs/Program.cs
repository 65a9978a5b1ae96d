/*
 * The stand-in dedicated server, not the game's: it loads the game data (prefabs.txt beside it)
 * and a world file, loads the objects around online players, runs the chainloader on
 * BepInEx/plugins/, runs simulated frames, prints each loaded plant's status and saves the world
 * back to its file, so that a second run is a restart.
 *
 *   dotnet run --project stubs -- WORLD [SECONDS]
 *
 * World file, one object a line, '#' starts a comment:
 *   PREFAB X Y Z [rot=YAW] [owner=ID] [peer=UID] [key=value ...]
 * Other keys are ZDO values: "quoted" a string, true/false a bool, a whole number a long.
 * peer=UID marks an online player's character.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx;
using UnityEngine;

internal static class Program
{
    private const float FrameSeconds = 0.1f;

    private static void Main(string[] args)
    {
        float seconds = args.Length > 1 ? Number(args[1]) : 60f;
        Console.WriteLine("Session id: " + ZDOMan.GetSessionID());
        LoadPrefabs(Path.Combine(AppContext.BaseDirectory, "prefabs.txt"));
        LoadWorld(args[0]);
        LoadAroundPlayers();
        Chainloader.Start();
        for (int frame = 1; frame <= Math.Round(seconds / FrameSeconds); frame++)
        {
            Time.time = frame * FrameSeconds;
            MonoBehaviour.RunFrame();
        }
        foreach (ZNetView view in ZNetScene.instance.m_instances.Values)
        {
            Plant plant = view.GetComponent<Plant>();
            if (plant != null) Console.WriteLine(string.Format("Plant {0} at {1}: {2}", view.gameObject.name, view.GetZDO().GetPosition(), plant.GetStatus()));
        }
        SaveWorld(args[0]);
    }

    /// <summary>
    /// One prefab a line: its name, then its parts (Plant, Pickable, PrivateArea, Piece), each
    /// followed by its settings. Every prefab has a ZNetView.
    /// </summary>
    private static void LoadPrefabs(string path)
    {
        Dictionary<Pickable, string> items = new Dictionary<Pickable, string>();
        foreach (string[] words in Lines(path))
        {
            GameObject prefab = new GameObject { name = words[0] };
            prefab.Attach(new ZNetView());
            Component part = null;
            foreach (string word in words.Skip(1))
            {
                string[] kv = word.Split('=', 2);
                switch (kv[0])
                {
                    case "Plant": part = prefab.Attach(new Plant()); break;
                    case "Pickable": part = prefab.Attach(new Pickable()); break;
                    case "PrivateArea": part = prefab.Attach(new PrivateArea()); break;
                    case "Piece": part = prefab.Attach(new Piece()); break;
                    case "biome": ((Plant)part).m_biome = kv[1]; break;
                    case "radius": ((PrivateArea)part).m_radius = Number(kv[1]); break;
                    case "item": items[(Pickable)part] = kv[1]; break;
                    case "amount": ((Pickable)part).m_amount = int.Parse(kv[1]); break;
                    case "respawn": ((Pickable)part).m_respawnTimeMinutes = Number(kv[1]); break;
                    default: throw new InvalidDataException(path + ": unknown part or setting " + word);
                }
            }
            ZNetScene.instance.m_prefabs.Add(prefab);
        }
        foreach (KeyValuePair<Pickable, string> item in items) item.Key.m_itemPrefab = ZNetScene.instance.GetPrefab(item.Value);
    }

    private static void LoadWorld(string path)
    {
        foreach (string[] words in Lines(path))
        {
            GameObject prefab = ZNetScene.instance.GetPrefab(words[0]) ?? throw new InvalidDataException(path + ": unknown prefab " + words[0]);
            ZDO zdo = ZDOMan.instance.CreateNewZDO(new Vector3(Number(words[1]), Number(words[2]), Number(words[3])), prefab.name.GetStableHashCode());
            zdo.SetOwner(0);
            foreach (string word in words.Skip(4))
            {
                string[] kv = word.Split('=', 2);
                string key = kv[0], value = kv[1];
                if (key == "rot") zdo.SetRotation(Quaternion.Euler(0f, Number(value), 0f));
                else if (key == "owner") zdo.SetOwner(long.Parse(value));
                else if (key == "peer") ZNet.instance.GetPeers().Add(new ZNetPeer { m_uid = long.Parse(value), m_characterID = zdo.m_uid });
                else if (value.StartsWith("\"")) zdo.Set(key, value.Trim('"'));
                else if (bool.TryParse(value, out bool flag)) zdo.Set(key, flag);
                else zdo.Set(key, long.Parse(value));
            }
        }
    }

    // Objects in the 3 x 3 zones around an online player are loaded; the rest stay stored data.
    private static void LoadAroundPlayers()
    {
        List<Vector2s> players = ZNet.instance.GetPeers().Select(p => ZoneSystem.GetZone(ZDOMan.instance.GetZDO(p.m_characterID).GetPosition())).ToList();
        foreach (ZDO zdo in ZDOMan.instance.All)
        {
            Vector2s zone = ZoneSystem.GetZone(zdo.GetPosition());
            if (!players.Any(p => Math.Abs(p.x - zone.x) <= 1 && Math.Abs(p.y - zone.y) <= 1)) continue;
            ZNetView.m_initZDO = zdo;
            UnityEngine.Object.Instantiate(PrefabOf(zdo), zdo.GetPosition(), zdo.GetRotation());
        }
        ZNetView.m_initZDO = null;
    }

    private static void SaveWorld(string path)
    {
        List<string> lines = new List<string>();
        foreach (ZDO zdo in ZDOMan.instance.All)
        {
            Vector3 p = zdo.GetPosition();
            List<string> words = new List<string> { PrefabOf(zdo).name, Text(p.x), Text(p.y), Text(p.z), "rot=" + Text(zdo.GetRotation().eulerAngles.y), "owner=" + zdo.GetOwner() };
            ZNetPeer peer = ZNet.instance.GetPeers().Find(x => x.m_characterID == zdo.m_uid);
            if (peer != null) words.Add("peer=" + peer.m_uid);
            foreach (KeyValuePair<string, object> v in zdo.m_values)
                words.Add(v.Key + "=" + (v.Value is string s ? "\"" + s + "\"" : v.Value is bool b ? (b ? "true" : "false") : v.Value));
            lines.Add(string.Join(" ", words));
        }
        File.WriteAllLines(path, lines);
    }

    private static GameObject PrefabOf(ZDO zdo)
    {
        return ZNetScene.instance.m_prefabs.Find(p => p.name.GetStableHashCode() == zdo.GetPrefab());
    }

    // The words of each line, a "quoted string" kept whole, up to a word that starts with '#'.
    private static IEnumerable<string[]> Lines(string path)
    {
        return File.ReadAllLines(path)
            .Select(line => Regex.Matches(line, "(?:[^\\s\"]+|\"[^\"]*\")+").Select(m => m.Value).TakeWhile(w => !w.StartsWith("#")).ToArray())
            .Where(words => words.Length > 0);
    }

    private static float Number(string text) { return float.Parse(text, CultureInfo.InvariantCulture); }
    private static string Text(float f) { return f.ToString(CultureInfo.InvariantCulture); }
}
