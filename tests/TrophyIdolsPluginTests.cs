using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using Jotunn.Managers;
using TrophyIdols;
using TrophyIdols.Example;
using UnityEngine;
using Xunit;

// One class, so the tests run one after another: the stand-ins keep static state as the real ones do.
public class TrophyIdolsPluginTests : IDisposable
{
    private readonly TextWriter _console = Console.Out;
    private readonly StringWriter _log = new StringWriter();
    private readonly string _dir = Directory.CreateTempSubdirectory().FullName;

    // A new game session in its own folder, with the .cfg given and the prefabs of stubs/prefabs.txt
    // less the one left out; the plugin is loaded as the loader does.
    private TrophyIdolsPlugin Load(string cfg = null, string leaveOut = null)
    {
        foreach (var t in new[] { typeof(PrefabManager), typeof(PrefabManager.Cache), typeof(ItemManager), typeof(SynchronizationManager) })
        {
            foreach (var f in t.GetFields(BindingFlags.Static | BindingFlags.NonPublic))
            {
                if (f.GetValue(null) is IDictionary d) d.Clear();
                else if (!f.IsInitOnly) f.SetValue(null, null);
            }
        }
        // The loop leaves ItemManager.Instance alone because it is readonly, so its recipe list is
        // emptied here.
        ItemManager.Instance.Recipes.Clear();
        // This must come before the plugin is created, because BaseUnityPlugin builds its settings
        // path from the current directory.
        Directory.SetCurrentDirectory(_dir);
        Directory.CreateDirectory("BepInEx/config");
        if (cfg != null) File.WriteAllText("BepInEx/config/wellalia.trophyidols.cfg", cfg);
        // Lines ending in a space plus the left-out name are dropped, and with leaveOut null that
        // is any line ending in a space.
        File.WriteAllLines("prefabs.txt", File.ReadAllLines(Path.Combine(AppContext.BaseDirectory, "prefabs.txt")).Where(l => !l.EndsWith(" " + leaveOut)));
        Program.LoadPrefabs("prefabs.txt");
        // Output is captured only from here on, so the log holds the plugin's lines and not the
        // prefab loading.
        Console.SetOut(_log);
        return new GameObject("BepInEx_Manager").AddComponent<TrophyIdolsPlugin>();
    }

    public void Dispose()
    {
        Console.SetOut(_console);
        Directory.Delete(_dir, true);
    }

    private static Recipe Get(string item)
    {
        return ItemManager.Instance.Recipes.Single(c => c.Recipe.name == "Recipe_TT_" + item).Recipe;
    }

    private int Count(string text)
    {
        // Occurrences are counted by splitting, so "a,b,a" split on "a" gives three parts, which
        // counts as 2.
        return _log.ToString().Split(text).Length - 1;
    }

    private static void SetTrophiesPerIdol(TrophyIdolsPlugin plugin, int value)
    {
        // Bind returns the entry already bound under this key, so the default and description here
        // go unused, and setting Value clamps it and, if it changed, saves and raises
        // SettingChanged.
        plugin.Config.Bind("General", "TrophiesPerIdol", 0, new ConfigDescription("")).Value = value;
    }

    [Fact]
    public void Settings_are_written_to_the_plugins_cfg_and_read_back_in_range()
    {
        Load("[General]\nTrophiesPerIdol = 50\n[Tier2 Iron]\nCraftingStation = blackforge\nMinStationLevel = 0\n");
        PrefabManager.InvokeOnVanillaPrefabsAvailable();

        string cfg = File.ReadAllText("BepInEx/config/wellalia.trophyidols.cfg");
        // Save writes " = " once per bound setting, so this counts the settings in the file.
        Assert.Equal(22, cfg.Split(" = ").Length - 1);
        Assert.Contains("[Tier7 Bloodgold]", cfg);
        Assert.Contains("TrophiesPerIdol = 20\n", cfg);
        var r = Get("Upgrader2Weapon");
        // The stored 50 and 0 are expected back as 20 and 1, clamped by their ranges, while the
        // station read from the file is kept.
        Assert.Equal((20, "blackforge", 1), (r.m_resources[0].m_amount, r.m_craftingStation.gameObject.name, r.m_minStationLevel));
    }

    [Fact]
    public void Two_recipes_per_tier_are_registered_once_and_a_tier_without_its_idols_is_skipped()
    {
        Load(leaveOut: "Upgrader3Armor");
        PrefabManager.InvokeOnVanillaPrefabsAvailable();
        PrefabManager.InvokeOnVanillaPrefabsAvailable();

        var names = ItemManager.Instance.Recipes.Select(c => c.Recipe.name).ToList();
        Assert.Equal(12, names.Distinct().Count());
        // Twelve is seven tiers of two recipes, less the skipped tier's pair, and the second raise
        // must add none.
        Assert.Equal(12, names.Count);
        Assert.DoesNotContain("Recipe_TT_Upgrader3Weapon", names);
        Assert.Equal("Upgrader7Armor", Get("Upgrader7Armor").m_item.gameObject.name);
        Assert.Equal(1, Count("[Warning] [TrophyIdols] Upgrader3Weapon/Armor not found (game update?), skipping tier 3"));
    }

    [Fact]
    public void Each_listed_trophy_is_one_alternative_costing_TrophiesPerIdol()
    {
        // The list holds a duplicate and an empty entry, and each trophy is expected once, in
        // listed order.
        Load("[General]\nTrophiesPerIdol = 3\n[Tier1 Bronze]\nTrophies = TrophyBoar, TrophyBoar,, TrophyDeer\n");
        PrefabManager.InvokeOnVanillaPrefabsAvailable();

        foreach (var r in new[] { Get("Upgrader1Weapon"), Get("Upgrader1Armor") })
        {
            Assert.Equal(new[] { "TrophyBoar", "TrophyDeer" }, r.m_resources.Select(q => q.m_resItem.gameObject.name));
            Assert.All(r.m_resources, q => Assert.Equal((3, 0, false), (q.m_amount, q.m_amountPerLevel, q.m_recover)));
            Assert.Equal(("forge", 1, true, true), (r.m_craftingStation.gameObject.name, r.m_minStationLevel, r.m_requireOnlyOneIngredient, r.m_enabled));
        }
        Assert.Contains("Tier 1 Bronze: 2/2 trophies", _log.ToString());
    }

    [Fact]
    public void Unknown_names_and_unusable_stations_are_warned_about_once_and_switch_the_tier_off()
    {
        Load("[Tier1 Bronze]\nTrophies = TrophyBoar,TrophyNope\n[Tier2 Iron]\nCraftingStation = nowhere\n" +
             "[Tier3 Silver]\nCraftingStation = piece_idolupgrader\n[Tier4 Black Metal]\nTrophies = TrophyNope\n");
        PrefabManager.InvokeOnVanillaPrefabsAvailable();
        // This is raised after the prefabs so the counts below also show that a second pass
        // repeats no warning.
        ItemManager.InvokeOnItemsRegistered();

        var enabled = Enumerable.Range(1, 5).Select(n => (Get("Upgrader" + n + "Weapon").m_enabled, Get("Upgrader" + n + "Armor").m_enabled));
        // Tier 1 keeps one valid trophy and stays on, tiers 2 to 4 have one fault each, and tier 5
        // is untouched.
        Assert.Equal(new[] { (true, true), (false, false), (false, false), (false, false), (true, true) }, enabled);
        Assert.Null(Get("Upgrader3Armor").m_craftingStation);
        foreach (var warning in new[]
        {
            "Tier 1: trophy 'TrophyNope' not found, ignored",
            "Tier 2: crafting station 'nowhere' not found, recipes switched off",
            "Tier 3: 'piece_idolupgrader' is an idol upgrade station and cannot craft from trophies, recipes switched off",
            "Tier 4: no valid trophies in the list, recipes switched off",
        })
        {
            Assert.Equal(1, Count("[Warning] [TrophyIdols] " + warning));
        }
        Assert.Contains("Tier 1 Bronze: 1/2 trophies, forge level 1, ON", _log.ToString());
    }

    [Fact]
    public void Recipes_follow_item_registration_a_servers_sync_and_setting_changes()
    {
        var plugin = Load("[Tier1 Bronze]\nTrophies = TrophyBoar,TrophyNew\n");
        PrefabManager.InvokeOnVanillaPrefabsAvailable();
        Assert.Single(Get("Upgrader1Weapon").m_resources);

        var added = new GameObject("TrophyNew");
        added.AddComponent<ItemDrop>();
        PrefabManager.Cache.AddPrefab(added);
        ItemManager.InvokeOnItemsRegistered();
        Assert.Equal(2, Get("Upgrader1Armor").m_resources.Length);

        // Synchronize writes only admin-only entries through Serialized, which raises no
        // SettingChanged, so the recipe changes checked next must come through
        // OnConfigurationSynchronized.
        SynchronizationManager.Synchronize(plugin.Config, ("General", "TrophiesPerIdol", "4"),
            ("Tier1 Bronze", "CraftingStation", "blackforge"), ("Tier1 Bronze", "MinStationLevel", "2"), ("Tier1 Bronze", "Trophies", "TrophyDeer"));
        var r = Get("Upgrader1Weapon");
        Assert.Equal(("blackforge", 2, "TrophyDeer", 4), (r.m_craftingStation.gameObject.name, r.m_minStationLevel, r.m_resources.Single().m_resItem.gameObject.name, r.m_resources[0].m_amount));

        SetTrophiesPerIdol(plugin, 7);
        Assert.Equal(7, Get("Upgrader7Armor").m_resources[0].m_amount);
    }

    [Fact]
    public void Summary_is_logged_once_and_not_before_a_tier_is_registered()
    {
        var plugin = Load();
        SetTrophiesPerIdol(plugin, 2);
        PrefabManager.InvokeOnVanillaPrefabsAvailable();
        // One change comes before any tier is registered and one after, and neither may log the
        // summary.
        SetTrophiesPerIdol(plugin, 3);

        Assert.Equal(1, Count("recipes ready"));
        Assert.Contains("[Info] [TrophyIdols] v1.0.2 recipes ready:\n  Tier 1 Bronze: 8/8 trophies, forge level 1, ON\n", _log.ToString());
        // The last line ends with Environment.NewLine, as Console.WriteLine writes it, while lines
        // inside the summary are joined by "\n".
        Assert.Contains("\n  Tier 7 Bloodgold: 10/10 trophies, blackforge level 4, ON" + Environment.NewLine, _log.ToString());
    }
}
