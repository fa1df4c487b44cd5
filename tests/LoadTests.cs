/*
 * Checks plugin start-up: the full config file is written with clamped values, the Harmony patches
 * carry the plugin GUID, her setup joins the configured difficulty tier, and the prefab gets its
 * health, model parts and sounds. A second test deletes a vanilla prefab the build needs. It
 * checks that the failure is logged while the patches stay and the level still generates without
 * her.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace Bibliothecaire.Tests;

public class LoadTests
{
    /// <summary>
    /// Reads the patch info of the named method and reports whether the plugin GUID is among its
    /// owners. An unpatched method gives null, which the == true comparison turns into false.
    /// </summary>
    static bool Patched(System.Type type, string method) =>
        Harmony.GetPatchInfo(AccessTools.Method(type, method))?.Owners.Contains(Plugin.GUID) == true;

    [Fact]
    public void StartLoadsThePluginWithItsConfigPrefabAndRegistration()
    {
        // Health and DifficultyTier are set before start so the load reads them.
        var s = new Script("config Combat Health 5", "config Spawn DifficultyTier 3", "start");

        Assert.Contains("[Info   :Bibliothecaire] Bibliothecaire v1.0.4 loaded: enemy prefab built and registered with REPOLib.", s.Log);
        var cfg = File.ReadAllText(s.Runner.ConfigPath);
        // The config is counted by its key = value lines, one per entry, 33 in all.
        Assert.Equal(33, Regex.Matches(cfg, @"^\w+ = ", RegexOptions.Multiline).Count);
        Assert.Contains("Health = 20", cfg);                                  // 5 is clamped to the range
        Assert.Contains("Language = Auto", cfg);
        Assert.True(Patched(typeof(EnemyDirector), "AmountSetup"));
        Assert.True(Patched(typeof(PhysGrabObjectImpactDetector), "EnemyInvestigate"));
        // DifficultyTier 3 places Plugin.Setup in the tier-3 list and not in tier 2.
        Assert.Contains(Plugin.Setup, EnemyDirector.instance.enemiesDifficulty3);
        Assert.DoesNotContain(Plugin.Setup, EnemyDirector.instance.enemiesDifficulty2);

        Assert.Equal(20, Plugin.Prefab.GetComponentInChildren<EnemyHealth>(true).health);
        var model = Plugin.Prefab.transform.Find("Enable/Visuals/BiblioModel");
        var names = model.GetComponentsInChildren<Transform>(true).Select(t => t.name).ToList();
        // 22 descendants of the model carry names from ModelLayout.Parts, alongside the named
        // handles, mouth, slots and eye light.
        Assert.Equal(22, names.Count(n => ModelLayout.Parts.Contains(n)));
        foreach (var n in new[] { "HandleL", "HandleR", "Mouth", "Slot0", "Slot1", "Slot2", "EyeLight" }) Assert.Contains(n, names);
        Assert.Equal(2, Sounds.Chut.Sounds.Length);
        Assert.Equal(2205, Sounds.Chut.Sounds[0].samples);
        Assert.NotNull(Sounds.Slam);                                          // borrowed from a vanilla enemy
    }

    [Fact]
    public void AMissingVanillaPrefabIsLoggedAndTheGameGoesOnWithoutHer()
    {
        var s = new Script();
        // Clearing the static Setup makes start build the prefab again instead of reusing one from
        // an earlier test.
        Plugin.Setup = null;                                                   // as in a new process
        // Destroying the Valuable Thrower prefab is what makes the build fail.
        Object.DestroyImmediate(Resources.Load<GameObject>("Enemies/Enemy - Valuable Thrower"));
        s.Do("config Spawn BonusChance 100", "start", "level", "wait 6");

        Assert.Contains("Failed to build/register the Bibliothecaire", s.Log);
        Assert.True(Patched(typeof(EnemyDirector), "AmountSetup"));
        Assert.Contains("Level generated", s.Log);
        Assert.Empty(Object.FindObjectsOfType<BiblioAI>());
    }
}
