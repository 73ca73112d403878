// A stand-in host: loads the plugin as BepInEx does, plays each hooked moment.
using System;
using System.Collections.Generic;
using EntityStates.HallowedCauldron;
using RoR2;
using RoR2.Navigation;
using RoR2BepInExPack.GameAssetPathsBetter;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;

public static class Host
{
    /// <summary>
    /// Runs when Host is first used. The Addressables stub reads a dictionary that the GameContent
    /// module initializer has already filled, and the altar it holds comes with a
    /// HoldoutZoneController, a ShamanPickupCreator and a WakeEventCaller.
    /// </summary>
    public static readonly WakeController Sepulcher = Addressables.LoadAssetAsync<GameObject>(RoR2_DLC4_Wake.WakeAltar_prefab).WaitForCompletion().GetComponent<WakeController>();
    /// <summary>
    /// The one new object goes into both this field and DLC4ProgressionController.instance, so code
    /// that reads either one gets the same controller.
    /// </summary>
    public static readonly DLC4ProgressionController Progression = DLC4ProgressionController.instance = new GameObject().AddComponent<DLC4ProgressionController>();

    static Host()
    {
        // Stays on so that server-only paths run: SepulcherDropsAPage shows that no droplet is
        // made while it is false.
        NetworkServer.active = true;
        // A spawn request that uses this card puts the Sepulcher's GameObject into DirectorCore's
        // spawned list, and PopulateStage returns that list's count.
        Progression.wakeSpawnCard = new SpawnCard { prefab = Sepulcher.gameObject };
    }

    static void Main()
    {
        LoadPlugin();
        // The stub runs Run.Start inside AddComponent, so onRunStartGlobal fires before DLC4 is
        // added to the expansions.
        new GameObject().AddComponent<Run>().expansions.Add(DLC4Content.DLC4);
        for (var stageOrder = 1; stageOrder <= 4; stageOrder++)
        {
            // DirectorCore.instance.spawned is never cleared, so each printed count is the total
            // over all stages so far, not the count for that stage.
            Console.WriteLine($"Stage {stageOrder} populated: Sepulchers spawned {PopulateStage(stageOrder)}");
        }
        // GiveFlowers needs this: FlowersAdvanceTheCharge gets a charge of 0 once
        // WakeController.instance is null.
        WakeController.instance = Sepulcher;
        Console.WriteLine($"Flowers given to a healthy Soul Conduit: charge 0 -> {GiveFlowers(1, 1)}");
        Console.WriteLine($"Sepulcher charged with every soul alive: {string.Join(", ", SucceedWake(Sepulcher))}");
        Console.WriteLine($"Gong hit from (32, 1, 6), node at (30, 0, 5): portal at {HitGong(new(32, 1, 6), [new(new(30, 0, 5))])}");
        Console.WriteLine($"Life hand drained 3 hexes: trial time 60 -> {DrainHexes(3)}");
    }

    public static void LoadPlugin() => new GameObject().AddComponent<CertainHallowedConcepts.CertainHallowedConcepts>();

    public static int PopulateStage(int stageOrder)
    {
        SceneCatalog.currentSceneDef = new SceneDef { stageOrder = stageOrder };
        SceneDirector.onPostPopulateSceneServer?.Invoke(null);
        return DirectorCore.instance.spawned.Count;
    }

    public static float GiveFlowers(int flowers, float healthFraction)
    {
        // Resetting the charge first makes the return value the charge from this one donation.
        Sepulcher.holdoutZoneController.charge = 0;
        var conduit = new GameObject().AddComponent<WakeDonationController>();
        conduit.instanceData.body.healthComponent.healthFraction = healthFraction;
        var donator = new GameObject().AddComponent<CharacterBody>();
        donator.inventory.items[DLC4Content.Items.HelpWake] = flowers;
        conduit.DonatePeaceFlowersServer(donator.gameObject.AddComponent<Interactor>());
        return Sepulcher.holdoutZoneController.charge;
    }

    public static List<(UniquePickup pickup, Vector3 position, Vector3 velocity)> SucceedWake(WakeController sepulcher)
    {
        // The droplet list is static and is returned itself, not copied, so the next call clears
        // the list an earlier caller still holds.
        PickupDropletController.droplets.Clear();
        sepulcher.GetComponent<WakeEventCaller>().onWakeSuccessServer.Invoke();
        return PickupDropletController.droplets;
    }

    public static Vector3 HitGong(Vector3 hitter, NodeGraph.Node[] groundNodes)
    {
        SceneInfo.instance = new GameObject().AddComponent<SceneInfo>();
        SceneInfo.instance.groundNodes = new NodeGraph { nodes = groundNodes };
        var attacker = new GameObject().AddComponent<CharacterBody>();
        attacker.corePosition = hitter;
        // This gong has no preferredSpawnPosition, so the stub's OnStruck places the portal at the
        // gong's position plus forward times 10, which is (0, 0, 10).
        var gong = new GameObject().AddComponent<TrialGongInteraction>();
        gong.OnIncomingDamageServer(new DamageInfo(attacker.gameObject));
        return gong.portal.transform.position;
    }

    public static float DrainHexes(int hexes)
    {
        var trialSelector = Progression.trialSelector = new GameObject().AddComponent<TrialSelector>();
        trialSelector.SetRemainingTrialTimeServer(60);
        new DrainingItems { itemsTaken = hexes }.OnExit();
        return trialSelector.GetRemainingTrialTimeServer();
    }
}
