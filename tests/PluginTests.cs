/*
 * Checks the plugin with xUnit through the Host helpers. A static constructor first writes a
 * config file that sets only the hex bonus, to 7, and then loads the plugin once. The tests share
 * static state (the Host's Sepulcher and Progression, WakeController.instance,
 * NetworkServer.active and DirectorCore's spawned list), so a value one test leaves set is seen by
 * the others.
 */
using System.IO;
using System.Linq;
using EntityStates.HallowedCauldron;
using RoR2;
using RoR2BepInExPack.GameAssetPathsBetter;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using Xunit;
using static Host;

public class PluginTests
{
    const string ConfigPath = "BepInEx/config/com.norlelor.CertainHallowedConcepts.cfg";

    static PluginTests()
    {
        Directory.CreateDirectory("BepInEx/config");
        File.WriteAllText(ConfigPath, "[Hexes]\nBonus Seconds From Cleansed Hexes = 7");
        LoadPlugin();
    }

    [Fact]
    public void ConfigFileHoldsEverySetting()
    {
        // Compares only the section headers and key = value lines. Every default is written back,
        // with booleans as True, while the hex bonus keeps the 7 read from the file.
        Assert.Equal("[Ancient Sepulcher]|Enable Flowers Advancing Charging = True|Soul Conduit Health Fraction = 0.9|Soul Conduit Holdout Fraction Charge = 10|Drop Reincarnation on All Souls Alive = True|"
            + "Guaranteed Ancient Sepulcher within first four stages = True|Guaranteed Ancient Sepulcher Spawn Chance Per Stage = 25|[Ritual Gong]|Ritual Gong Spawns Portal on Interactor = True|"
            + "[Hexes]|Cleansed Hexes Add To Trial Timer = True|Bonus Seconds From Cleansed Hexes = 7", string.Join("|", File.ReadLines(ConfigPath).Where(line => line != "" && line[0] != '#')));

        // Turns every switch off. Convert.ChangeType reads "false" as a bool, and the reloaded
        // plugin must add no listener, so only the one from the first load remains.
        File.WriteAllText(ConfigPath, File.ReadAllText(ConfigPath).Replace("= True", "= false"));
        LoadPlugin();
        Assert.Single(Sepulcher.GetComponent<WakeEventCaller>().onWakeSuccessServer.m_PersistentCalls);
    }

    [Fact]
    public void FlowersAdvanceTheCharge()
    {
        WakeController.instance = Sepulcher;
        // Two flowers at full health raise the charge from 0 to 0.1. With the conduit at 0.8
        // health, under the 0.9 set in the config, no charge is added.
        Assert.Equal(0.1f, GiveFlowers(2, 1));
        Assert.Equal(0, GiveFlowers(2, 0.8f));
        Assert.Equal(0, GiveFlowers(0, 1));
        WakeController.instance = null;
        Assert.Equal(0, GiveFlowers(2, 1));
    }

    [Fact]
    public void SepulcherDropsAPage()
    {
        foreach (var wakeController in new[] { Sepulcher, Addressables.LoadAssetAsync<GameObject>(RoR2_DLC4_Wake.WakeAltarPage_prefab).WaitForCompletion().GetComponent<WakeController>() })
        {
            var droplet = Assert.Single(SucceedWake(wakeController));
            // The stub's pickup index is the item index, so the drop carries PageDie's index 2 and
            // starts at the pickup creator's position, (0, 2, 3).
            Assert.Equal((Addressables.LoadAssetAsync<ItemDef>(RoR2_DLC4_CursedBook.PageDie_asset).WaitForCompletion().itemIndex, wakeController.shamanPickupCreator.transform.position), (droplet.pickup.pickupIndex, droplet.position));
        }
        Sepulcher.sacrificesKilled = 1;
        Assert.Empty(SucceedWake(Sepulcher));
        Sepulcher.sacrificesKilled = 0;
        NetworkServer.active = false;
        Assert.Empty(SucceedWake(Sepulcher));
        NetworkServer.active = true;
    }

    [Fact]
    public void GongPortalStandsAtItsHitter()
    {
        // From (24, 1, 0), the node at (20, 0, 0) is about 4.1 away and the one at (50, 0, 0)
        // about 26, so the nearer node wins. From (-40, 0, 0), the gong's own default of (0, 0,
        // 10) is kept.
        Assert.Equal(new(20, 0, 0), HitGong(new(24, 1, 0), [new(new(50, 0, 0)), new(new(20, 0, 0))]));
        Assert.Equal(new(0, 0, 10), HitGong(new(-40, 0, 0), [new(new(50, 0, 0)), new(new(20, 0, 0))]));
    }

    [Fact]
    public void SepulcherIsGuaranteedEachLoop()
    {
        CertainHallowedConcepts.CertainHallowedConcepts.GuaranteedWakePercentPerStage.Value = 100;
        var run = new GameObject().AddComponent<Run>();
        run.loopClearCount = 2;
        Assert.Equal(0, PopulateStage(1));
        run.expansions.Add(DLC4Content.DLC4);
        Assert.Equal(0, PopulateStage(5));
        WakeController.instance = Sepulcher;
        Assert.Equal(0, PopulateStage(1));
        WakeController.instance = null;
        // This calls the Action field directly, which throws unless the plugin has subscribed.
        // Stage 2 still gives 1 because the spawned count adds up across stages.
        Run.onLoopBeginServer(null);
        Assert.Equal(1, PopulateStage(1));
        Assert.Equal((true, 2), (Progression.hasWakeSpawned, Progression.lastSpawnedWakeLoopIndex));
        Assert.Equal(1, PopulateStage(2));
    }

    [Fact]
    public void CleansedHexesExtendTheTrialTimer()
    {
        // 60 seconds plus 3 hexes times the configured 7 gives 81.
        Assert.Equal(60 + 3 * 7, DrainHexes(3));
        Assert.Equal(60, DrainHexes(0));
        Progression.trialSelector = null;
        new DrainingItems { itemsTaken = 3 }.OnExit();
    }
}
