// Plays the host's part, as the loader and the game do: offers the game's prefabs, loads the plugin,
// raises the library's events, plays a server's sync and prints the crafting menu's recipes.
using System;
using System.IO;
using System.Linq;
using Jotunn.Managers;
using UnityEngine;

namespace TrophyIdols.Example
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            LoadPrefabs(args[0]);
            var plugin = new GameObject("BepInEx_Manager").AddComponent<TrophyIdolsPlugin>();
            PrefabManager.InvokeOnVanillaPrefabsAvailable();
            ItemManager.InvokeOnItemsRegistered();
            // Each further argument, Section:Key=Value, is a value the server pushes on join.
            var values = args.Skip(1).Select(a =>
            {
                int colon = a.IndexOf(':'), eq = a.IndexOf('=', colon + 1);
                return (a.Substring(0, colon), a.Substring(colon + 1, eq - colon - 1), a.Substring(eq + 1));
            });
            if (args.Length > 1) SynchronizationManager.Synchronize(plugin.Config, values.ToArray());
            foreach (var r in ItemManager.Instance.Recipes.Select(c => c.Recipe))
            {
                Console.WriteLine(r.name + ": " + (r.m_craftingStation?.gameObject.name ?? "no station") + " level " + r.m_minStationLevel + (r.m_enabled ? ", ON" : ", OFF"));
                foreach (var req in r.m_resources) Console.WriteLine("  " + req.m_amount + " x " + req.m_resItem.gameObject.name);
            }
        }

        // Each line of the file is a prefab's kind, then its name; lines starting with # are notes.
        public static void LoadPrefabs(string path)
        {
            foreach (var line in File.ReadAllLines(path).Where(l => l.Trim().Length > 0 && !l.StartsWith("#")))
            {
                var parts = line.Split(new[] { ' ' }, 2, StringSplitOptions.RemoveEmptyEntries);
                var prefab = new GameObject(parts[1].Trim());
                if (parts[0] == "item") prefab.AddComponent<ItemDrop>();
                else prefab.AddComponent<CraftingStation>().m_upgrader = parts[0] == "upgrader";
                PrefabManager.Cache.AddPrefab(prefab);
            }
        }
    }
}
