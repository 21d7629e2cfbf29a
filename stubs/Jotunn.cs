// Stand-in for the Jotunn modding library: the logger, the recipe configs and entities, the prefab,
// item and sync managers and the network attribute, with the members the plugin calls. Where the
// real library is driven by the game, the host (example/ and the tests) plays that part through
// Cache.AddPrefab, the Invoke methods and Synchronize.
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace Jotunn
{
    public static class Main
    {
        public const string ModGuid = "jotunn";
    }

    public static class Logger
    {
        public static void LogInfo(object data)
        {
            Write("Info", data);
        }

        public static void LogWarning(object data)
        {
            Write("Warning", data);
        }

        public static void LogError(object data)
        {
            Write("Error", data);
        }

        // As the loader's console shows a line: its level, then the message.
        private static void Write(string level, object data)
        {
            Console.WriteLine("[" + level + "] " + data);
        }
    }
}

namespace Jotunn.Configs
{
    public class RecipeConfig
    {
        public string Name;
        public string Item;
        public int Amount = 1;
        public string CraftingStation;
        public int MinStationLevel;
        public bool RequireOnlyOneIngredient;
        public RequirementConfig[] Requirements;
    }

    public class RequirementConfig
    {
    }

    public class ConfigurationManagerAttributes
    {
        public bool IsAdminOnly;
    }
}

namespace Jotunn.Entities
{
    public class CustomRecipe
    {
        public CustomRecipe(RecipeConfig recipeConfig)
        {
            // RequirementConfig carries nothing here, so the recipe starts with no requirements.
            Recipe = new Recipe
            {
                name = recipeConfig.Name,
                m_item = PrefabManager.Cache.GetPrefab<ItemDrop>(recipeConfig.Item),
                m_amount = recipeConfig.Amount,
                m_craftingStation = PrefabManager.Cache.GetPrefab<CraftingStation>(recipeConfig.CraftingStation),
                m_minStationLevel = recipeConfig.MinStationLevel,
                m_requireOnlyOneIngredient = recipeConfig.RequireOnlyOneIngredient,
                m_resources = new Piece.Requirement[0],
            };
        }

        public Recipe Recipe { get; }
    }
}

namespace Jotunn.Extensions
{
    // The plugin imports this namespace and calls nothing from it.
    internal static class Placeholder
    {
    }
}

namespace Jotunn.Managers
{
    public class PrefabManager
    {
        public static event Action OnVanillaPrefabsAvailable;

        public static void InvokeOnVanillaPrefabsAvailable()
        {
            OnVanillaPrefabsAvailable?.Invoke();
        }

        public static class Cache
        {
            private static readonly Dictionary<string, GameObject> Prefabs = new Dictionary<string, GameObject>();

            public static void AddPrefab(GameObject prefab)
            {
                Prefabs[prefab.name] = prefab;
            }

            // The prefab of that name, or its component of type T; null for an unknown name.
            public static T GetPrefab<T>(string name) where T : UnityEngine.Object
            {
                if (name == null || !Prefabs.TryGetValue(name, out var prefab)) return null;
                return prefab as T ?? prefab.GetComponent<T>();
            }
        }
    }

    public class ItemManager
    {
        public static ItemManager Instance { get; } = new ItemManager();

        public static event Action OnItemsRegistered;

        // Every recipe added, as the game's crafting menu offers them.
        public readonly List<CustomRecipe> Recipes = new List<CustomRecipe>();

        public void AddRecipe(CustomRecipe customRecipe)
        {
            Recipes.Add(customRecipe);
        }

        public static void InvokeOnItemsRegistered()
        {
            OnItemsRegistered?.Invoke();
        }
    }

    public class SynchronizationManager
    {
        public static event EventHandler OnConfigurationSynchronized;

        // Plays a server's sync on join: its values go into the admin-only settings alone.
        public static void Synchronize(ConfigFile config, params (string Section, string Key, string Value)[] values)
        {
            foreach (var entry in config.Entries)
            {
                if (!Array.Exists(entry.Description.Tags, t => t is ConfigurationManagerAttributes a && a.IsAdminOnly)) continue;
                foreach (var v in values)
                {
                    if (v.Section == entry.Section && v.Key == entry.Key) entry.Serialized = v.Value;
                }
            }
            OnConfigurationSynchronized?.Invoke(null, EventArgs.Empty);
        }
    }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { EveryoneMustHaveMod }

    public enum VersionStrictness { Minor }

    [AttributeUsage(AttributeTargets.Class)]
    public class NetworkCompatibilityAttribute : Attribute
    {
        public NetworkCompatibilityAttribute(CompatibilityLevel enforceModOnClients, VersionStrictness enforceSameVersion)
        {
        }
    }
}
