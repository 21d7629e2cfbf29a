/*
 * Adds crafting recipes that turn trophies into the weapon and armor upgrade idols, one recipe
 * pair for each of seven tiers, with the station, station level and trophy list of each tier read
 * from admin-only config entries. Awake binds the config and hooks events. Build runs once, when
 * vanilla prefabs are available, and registers each recipe with no ingredients. ApplyAll then
 * looks up the trophy names and the station in the prefab cache and writes the results into the
 * live Recipe objects. ApplyAll runs again on item registration, on server config sync and on any
 * local setting change, so recipes follow the config without a restart.
 */
using System;
using System.Collections.Generic;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace TrophyIdols
{
    /// <summary>
    /// Trophy Idols: lets trophies be crafted into the upgrade idols (Upgrader1..7 Weapon/Armor),
    /// one tier per material, at a configurable crafting station and level.
    /// </summary>
    [BepInPlugin(Guid, ModName, Version)]
    [BepInDependency(Jotunn.Main.ModGuid, BepInDependency.DependencyFlags.HardDependency)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
    public class TrophyIdolsPlugin : BaseUnityPlugin
    {
        public const string Guid = "wellalia.trophyidols";
        public const string ModName = "Trophy Idols";
        public const string Version = "1.0.2";

        /// <summary>
        /// Prefix for every message this class writes to the log.
        /// </summary>
        private const string Tag = "[TrophyIdols] ";

        /// <summary>
        /// Built-in defaults for one tier. Index selects the Upgrader{Index}Weapon/Armor prefabs
        /// and numbers the config section, and Trophies is a comma-separated list of prefab names.
        /// </summary>
        private class Tier { public int Index; public string Material; public string Station; public int StationLevel; public string Trophies; }
        private static readonly Tier[] Tiers = new Tier[]
        {
            new Tier { Index = 1, Material = "Bronze",      Station = "forge",      StationLevel = 1, Trophies = "TrophyBoar,TrophyDeer,TrophyNeck,TrophyGreydwarf,TrophyGreydwarfBrute,TrophyGreydwarfShaman,TrophySkeleton,TrophyForestTroll" },
            new Tier { Index = 2, Material = "Iron",        Station = "forge",      StationLevel = 2, Trophies = "TrophyDraugr,TrophyDraugrFem,TrophyDraugrElite,TrophyLeech,TrophyBlob,TrophyWraith,TrophySurtling,TrophyAbomination" },
            new Tier { Index = 3, Material = "Silver",      Station = "forge",      StationLevel = 3, Trophies = "TrophyWolf,TrophyHatchling,TrophyFenring,TrophyCultist,TrophySGolem,TrophyUlv,TrophyFrostTroll" },
            new Tier { Index = 4, Material = "Black Metal", Station = "forge",      StationLevel = 4, Trophies = "TrophyGoblin,TrophyGoblinBrute,TrophyGoblinShaman,TrophyLox,TrophyDeathsquito,TrophyGrowth" },
            new Tier { Index = 5, Material = "Black Marble",Station = "blackforge", StationLevel = 1, Trophies = "TrophySeeker,TrophySeekerBrute,TrophyGjall,TrophyTick,TrophyDvergr,TrophyHare" },
            new Tier { Index = 6, Material = "Flametal",    Station = "blackforge", StationLevel = 3, Trophies = "TrophyCharredMelee,TrophyCharredArcher,TrophyCharredMage,TrophyMorgen,TrophyAsksvin,TrophyVolture" },
            new Tier { Index = 7, Material = "Bloodgold",   Station = "blackforge", StationLevel = 4, Trophies = "TrophyBarka,TrophyEyelessOne,TrophyFrostBlob,TrophyHexen,TrophyKrigen,TrophyLavaBlob,TrophyMoose,TrophyPulp,TrophySeal,TrophyWrithan" },
        };

        /// <summary>
        /// Links one tier to its config entries and its two created recipes. Weapon and Armor stay
        /// null when Build skipped or failed the tier, and ApplyAll and LogSummaryOnce then ignore
        /// it.
        /// </summary>
        private class Built
        {
            public Tier Tier;
            public ConfigEntry<string> Station;
            public ConfigEntry<int> Level;
            public ConfigEntry<string> Trophies;
            public Recipe Weapon;
            public Recipe Armor;
            /// <summary>
            /// Resolved, Total and Enabled hold the results of the latest ApplyTier and are only
            /// read for the summary log.
            /// </summary>
            public int Resolved;
            public int Total;
            public bool Enabled;
        }

        private readonly List<Built> _built = new List<Built>();
        /// <summary>
        /// Texts of warnings already logged. Messages embed the offending name, so a repeated
        /// problem is logged once, while a newly mistyped name still produces a fresh warning.
        /// </summary>
        private readonly HashSet<string> _warned = new HashSet<string>();

        private ConfigEntry<int> _trophyCost;
        private bool _summaryLogged;

        /// <summary>
        /// Wraps Config.Bind so that every entry carries Jotunn's IsAdminOnly attribute.
        /// </summary>
        private ConfigEntry<T> Bind<T>(string section, string key, T def, string desc, AcceptableValueBase accepted = null)
        {
            return Config.Bind(section, key, def,
                new ConfigDescription(desc, accepted, new ConfigurationManagerAttributes { IsAdminOnly = true }));
        }

        private void Awake()
        {
            // The cost applies to each listed trophy separately. Because recipes require only one
            // ingredient, a cost of 3 means three of any single listed trophy.
            _trophyCost = Bind("General", "TrophiesPerIdol", 1,
                "How many trophies one idol costs. You only ever pay with ONE kind of trophy from the tier's list, " +
                "so 3 means three boar trophies OR three deer trophies, not a mix. Allowed: 1 to 20.",
                new AcceptableValueRange<int>(1, 20));

            foreach (var t in Tiers)
            {
                // The section name joins index and material, for example tier 5 gives "Tier5 Black
                // Marble".
                string section = "Tier" + t.Index + " " + t.Material;
                _built.Add(new Built
                {
                    Tier = t,
                    Station = Bind(section, "CraftingStation", t.Station,
                        "Which crafting station you need to stand at. Use the station's prefab name: forge, blackforge, " +
                        "piece_workbench, piece_artisanstation, ... If the name is wrong, or it is the Forge of Potential " +
                        "(which can only refine, not craft), this tier's recipes are switched off and a warning is written " +
                        "to the BepInEx log."),
                    Level = Bind(section, "MinStationLevel", t.StationLevel,
                        "How upgraded that station must be before the recipe shows up. 1 means a brand new station. Allowed: 1 to 10.",
                        new AcceptableValueRange<int>(1, 10)),
                    Trophies = Bind(section, "Trophies", t.Trophies,
                        "Which trophies can be turned into an idol of this tier. Prefab names, separated by commas. " +
                        "Any ONE of them is enough. Unknown names are skipped and logged. If nothing valid is left, " +
                        "this tier's recipes are switched off."),
                });
            }

            // Waits for vanilla prefabs, because both the idol and trophy lookups and the station
            // lookup read the prefab cache.
            PrefabManager.OnVanillaPrefabsAvailable += Build;
            // These events can fire before Build has run. ApplyAll then finds no built tiers,
            // changes nothing and does not mark the summary as logged.
            ItemManager.OnItemsRegistered += ApplyAll;
            SynchronizationManager.OnConfigurationSynchronized += (s, e) => ApplyAll();
            Config.SettingChanged += (s, e) => ApplyAll();
        }

        // ----------------------------------------------------------------------------------
        // Recipes
        // ----------------------------------------------------------------------------------

        private void Build()
        {
            // Unsubscribes first so the recipes are registered only once, even if the event fires
            // again.
            PrefabManager.OnVanillaPrefabsAvailable -= Build;

            foreach (var b in _built)
            {
                int n = b.Tier.Index;
                try
                {
                    // A tier needs both idols; otherwise its recipes stay null and later passes
                    // skip it.
                    if (GetDrop("Upgrader" + n + "Weapon") == null || GetDrop("Upgrader" + n + "Armor") == null)
                    {
                        Jotunn.Logger.LogWarning(Tag + "Upgrader" + n + "Weapon/Armor not found (game update?), skipping tier " + n);
                        continue;
                    }
                    b.Weapon = AddRecipe("Upgrader" + n + "Weapon", b);
                    b.Armor  = AddRecipe("Upgrader" + n + "Armor", b);
                }
                catch (Exception e)
                {
                    // Clears both recipes, so a tier whose weapon recipe was added before the
                    // armor one threw is treated as skipped, not half built.
                    b.Weapon = null;
                    b.Armor = null;
                    Jotunn.Logger.LogError(Tag + "Could not register recipes for tier " + n + ", skipping it: " + e);
                }
            }
            // First real fill of the recipes. Until now they have no ingredients and use the
            // station and level straight from config.
            ApplyAll();
        }

        private Recipe AddRecipe(string itemName, Built b)
        {
            // For example, the item "Upgrader3Weapon" gets the recipe "Recipe_TT_Upgrader3Weapon".
            // Requirements start empty because ApplyTier writes m_resources directly onto the
            // returned Recipe.
            var rc = new CustomRecipe(new RecipeConfig
            {
                Name = "Recipe_TT_" + itemName,
                Item = itemName,
                Amount = 1,
                CraftingStation = b.Station.Value,
                MinStationLevel = b.Level.Value,
                RequireOnlyOneIngredient = true,
                Requirements = new RequirementConfig[0],
            });
            ItemManager.Instance.AddRecipe(rc);
            // Returns the underlying game Recipe so that later passes can change it in place.
            return rc.Recipe;
        }

        private void ApplyAll()
        {
            // Clamps to at least 1 even if a synced or edited value slips past the range check.
            int cost = Math.Max(1, _trophyCost.Value);
            foreach (var b in _built)
            {
                if (b.Weapon == null || b.Armor == null) continue;
                // A failure in one tier is logged and the remaining tiers are still applied.
                try { ApplyTier(b, cost); }
                catch (Exception e)
                {
                    Jotunn.Logger.LogError(Tag + "Could not apply settings for tier " + b.Tier.Index + ", its recipes were left as they were: " + e);
                }
            }
            LogSummaryOnce();
        }

        private void ApplyTier(Built b, int cost)
        {
            var reqs = new List<Piece.Requirement>();
            // Comparison is case-sensitive, so names differing only in case count as different
            // entries.
            var seen = new HashSet<string>(StringComparer.Ordinal);
            int total = 0;

            // A null value behaves like an empty list. For example, "TrophyBoar, ,TrophyBoar,Foo"
            // yields TrophyBoar and Foo, so total is 2, and Resolved is 1 if Foo is not a prefab.
            foreach (var raw in (b.Trophies.Value ?? string.Empty).Split(','))
            {
                string name = raw.Trim();
                if (name.Length == 0 || !seen.Add(name)) continue;
                // Counts unique non-blank names before the lookup, so the summary can show
                // resolved out of listed.
                total++;

                var drop = GetDrop(name);
                if (drop == null) { WarnOnce("Tier " + b.Tier.Index + ": trophy '" + name + "' not found, ignored"); continue; }

                // Each found trophy becomes one alternative ingredient costing `cost` of that
                // trophy, with no extra cost per quality level and nothing returned when
                // deconstructing.
                reqs.Add(new Piece.Requirement
                {
                    m_resItem = drop,
                    m_amount = cost,
                    m_amountPerLevel = 0,
                    m_recover = false,
                });
            }

            CraftingStation station = null;
            var stObj = PrefabManager.Cache.GetPrefab<GameObject>(b.Station.Value);
            if (stObj != null) station = stObj.GetComponent<CraftingStation>();
            if (station == null)
                WarnOnce("Tier " + b.Tier.Index + ": crafting station '" + b.Station.Value + "' not found, recipes switched off");
            // Stations flagged m_upgrader are rejected, and station is nulled so the tier ends up
            // disabled.
            if (station != null && station.m_upgrader)
            {
                WarnOnce("Tier " + b.Tier.Index + ": '" + b.Station.Value + "' is an idol upgrade station and cannot craft from trophies, recipes switched off");
                station = null;
            }
            if (reqs.Count == 0) WarnOnce("Tier " + b.Tier.Index + ": no valid trophies in the list, recipes switched off");

            // The recipes stay registered in every case. When there are no valid trophies or no
            // usable station they are only disabled, possibly with empty resources and a null
            // station.
            bool on = reqs.Count > 0 && station != null;
            Fill(b.Weapon, reqs, station, b.Level.Value, on);
            Fill(b.Armor, reqs, station, b.Level.Value, on);
            b.Resolved = reqs.Count;
            b.Total = total;
            b.Enabled = on;
        }

        private static void Fill(Recipe r, List<Piece.Requirement> reqs, CraftingStation station, int level, bool on)
        {
            // Every field set here is overwritten on each pass, so a new config value replaces the
            // previous state completely.
            r.m_resources = reqs.ToArray();
            r.m_craftingStation = station;
            r.m_minStationLevel = level;
            r.m_requireOnlyOneIngredient = true;
            r.m_enabled = on;
        }

        private void LogSummaryOnce()
        {
            // Once printed, the summary is not repeated for later config changes.
            if (_summaryLogged) return;
            var sb = new StringBuilder();
            bool any = false;
            foreach (var b in _built)
            {
                if (b.Weapon == null || b.Armor == null) continue;
                any = true;
                sb.Append("\n  Tier ").Append(b.Tier.Index).Append(' ').Append(b.Tier.Material).Append(": ")
                  .Append(b.Resolved).Append('/').Append(b.Total).Append(" trophies, ")
                  .Append(b.Station.Value).Append(" level ").Append(b.Level.Value)
                  .Append(b.Enabled ? ", ON" : ", OFF");
            }
            // Does not set the flag when no tier was built, so a later pass can still log the
            // summary.
            if (!any) return;
            _summaryLogged = true;
            Jotunn.Logger.LogInfo(Tag + "v" + Version + " recipes ready:" + sb);
        }

        // ----------------------------------------------------------------------------------
        // Helpers
        // ----------------------------------------------------------------------------------

        private static ItemDrop GetDrop(string prefab)
        {
            // Returns null for an empty name, an unknown prefab, or a prefab without an ItemDrop
            // component.
            if (string.IsNullOrEmpty(prefab)) return null;
            var go = PrefabManager.Cache.GetPrefab<GameObject>(prefab);
            return go != null ? go.GetComponent<ItemDrop>() : null;
        }

        private void WarnOnce(string msg)
        {
            // HashSet.Add returns false for a text already seen, which suppresses the repeat.
            if (_warned.Add(msg)) Jotunn.Logger.LogWarning(Tag + msg);
        }
    }
}
