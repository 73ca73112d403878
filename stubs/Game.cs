// Stands in for Risk of Rain 2's own assembly: RoR2 and EntityStates.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using RoR2;
using RoR2BepInExPack.GameAssetPathsBetter;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Events;
using EntityStates.Interactables.TrialGong;

namespace RoR2
{
    static class GameContent
    {
        [ModuleInitializer]
        internal static void Build()
        {
            foreach (var key in new[] { RoR2_DLC4_Wake.WakeAltar_prefab, RoR2_DLC4_Wake.WakeAltarPage_prefab })
            {
                var altar = new GameObject();
                var wakeController = altar.AddComponent<WakeController>();
                wakeController.holdoutZoneController = altar.AddComponent<HoldoutZoneController>();
                wakeController.shamanPickupCreator = new GameObject().AddComponent<ShamanPickupCreator>();
                wakeController.shamanPickupCreator.transform.position = new Vector3(0, 2, 3);
                altar.AddComponent<WakeEventCaller>();
                Addressables.assets[key] = altar;
            }
            Addressables.assets[RoR2_DLC4_CursedBook.PageDie_asset] = new ItemDef { itemIndex = 2 };
        }
    }

    public class ItemDef : ScriptableObject
    {
        public int itemIndex;
    }

    public class ExpansionDef : ScriptableObject { }

    public static class DLC4Content
    {
        public static ExpansionDef DLC4 = new();

        public static class Items
        {
            public static ItemDef HelpWake = new() { itemIndex = 1 };
        }
    }

    public class Xoroshiro128Plus(ulong seed)
    {
        ulong s0 = seed ^ 0x9E3779B97F4A7C15, s1 = seed * 0xBF58476D1CE4E5B9 ^ 0x94D049BB133111EB;

        public ulong nextUlong
        {
            get
            {
                ulong a = s0, b = s1 ^ s0;
                (s0, s1) = (ulong.RotateLeft(a, 24) ^ b ^ (b << 16), ulong.RotateLeft(b, 37));
                return a + (b ^ a);
            }
        }

        public float nextNormalizedFloat => (nextUlong >> 40) / (float)(1 << 24);
    }

    public class Run : MonoBehaviour
    {
        public static Run instance;
        public static Action<Run> onRunStartGlobal;
        public static Action<LoopBeginArgs> onLoopBeginServer;
        public Xoroshiro128Plus runRNG = new(1);
        public List<ExpansionDef> expansions = new();
        public int loopClearCount;

        void Start() => onRunStartGlobal?.Invoke(instance = this);
        public bool IsExpansionEnabled(ExpansionDef expansionDef) => expansions.Contains(expansionDef);

        public class LoopBeginArgs { }
    }

    public class Interactor : MonoBehaviour { }

    public class Inventory : MonoBehaviour
    {
        public Dictionary<ItemDef, int> items = new();
        public int GetItemCountEffective(ItemDef itemDef) => items.GetValueOrDefault(itemDef);
    }

    public class HealthComponent : MonoBehaviour
    {
        public float healthFraction = 1;
    }

    public class CharacterBody : MonoBehaviour
    {
        public Inventory inventory;
        public HealthComponent healthComponent;
        public Vector3 corePosition;

        void Awake() => (inventory, healthComponent) = (gameObject.AddComponent<Inventory>(), gameObject.AddComponent<HealthComponent>());
    }

    public class HoldoutZoneController : MonoBehaviour
    {
        public float charge;

        public void RaiseCharge(float value) => charge = Math.Min(value, 1);
    }

    public class ShamanPickupCreator : MonoBehaviour
    {
        public float pickupVelocityY = 20, pickupVelocityZ;
    }

    public class WakeController : MonoBehaviour
    {
        public static WakeController instance;
        public HoldoutZoneController holdoutZoneController;
        public ShamanPickupCreator shamanPickupCreator;
        public int sacrificesKilled;
    }

    public class WakeEventCaller : MonoBehaviour
    {
        public UnityEvent onWakeSuccessServer = new();
    }

    public class WakeDonationController : MonoBehaviour
    {
        public InstanceData instanceData;

        public record InstanceData(bool isValid, bool isAlive, CharacterBody body);
        void Awake() => instanceData = new(true, true, new GameObject().AddComponent<CharacterBody>());

        public void DonatePeaceFlowersServer(Interactor donator) =>
            On.RoR2.WakeDonationController.Call((self, d) => d.GetComponent<CharacterBody>().inventory.items.Remove(DLC4Content.Items.HelpWake), this, donator);
    }

    public record struct UniquePickup(int pickupIndex);

    public static class PickupCatalog
    {
        /// <summary>
        /// Returns the item index unchanged, while the game's catalog returns a PickupIndex from
        /// its own pickup table.
        /// </summary>
        public static int FindPickupIndex(int itemIndex) => itemIndex;
    }

    public static class PickupDropletController
    {
        public static List<(UniquePickup pickup, Vector3 position, Vector3 velocity)> droplets = new();
        public static void CreatePickupDroplet(UniquePickup pickup, Vector3 position, Vector3 velocity, bool isVoid) => droplets.Add((pickup, position, velocity));
    }

    public class TrialSelector : MonoBehaviour
    {
        float remainingTrialTime;

        public float GetRemainingTrialTimeServer() => remainingTrialTime;
        public void SetRemainingTrialTimeServer(float time) => remainingTrialTime = time;
    }

    public class SpawnCard : ScriptableObject
    {
        public GameObject prefab;
    }

    public class DLC4ProgressionController : MonoBehaviour
    {
        public static DLC4ProgressionController instance;
        public TrialSelector trialSelector;
        public SpawnCard wakeSpawnCard;
        public bool hasWakeSpawned;
        public int lastSpawnedWakeLoopIndex;
    }

    public class SceneDef : ScriptableObject
    {
        public int stageOrder;
    }

    public static class SceneCatalog
    {
        public static SceneDef currentSceneDef;

        public static SceneDef GetSceneDefForCurrentScene() => currentSceneDef;
    }

    public class SceneDirector : MonoBehaviour
    {
        public static Action<SceneDirector> onPostPopulateSceneServer;
    }

    public record DirectorPlacementRule(DirectorPlacementRule.PlacementMode placementMode = default)
    {
        public enum PlacementMode { Random }
    }

    public record DirectorSpawnRequest(SpawnCard spawnCard, DirectorPlacementRule placementRule, Xoroshiro128Plus rng);

    public class DirectorCore : MonoBehaviour
    {
        public static DirectorCore instance = new();
        public List<GameObject> spawned = new();

        /// <summary>
        /// Only records the card's prefab and returns it, ignoring the placement rule and the RNG,
        /// while the game creates a copy at a spot the placement rule picks.
        /// </summary>
        public GameObject TrySpawnObject(DirectorSpawnRequest request)
        {
            var prefab = request.spawnCard?.prefab;
            if (prefab)
                spawned.Add(prefab);
            return prefab;
        }
    }

    public record DamageInfo(GameObject attacker);

    public class SceneInfo : MonoBehaviour
    {
        public static SceneInfo instance;
        public Navigation.NodeGraph groundNodes;
    }

    public class TrialGongInteraction : MonoBehaviour
    {
        public BaseTrialGongState state = new();
        public Transform preferredSpawnPosition;
        public GameObject portal;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnIncomingDamageServer(DamageInfo damageInfo) => state?.OnStruck(this);
    }

    public enum HullClassification { Human }
}

namespace RoR2.Navigation
{
    public class NodeGraph : ScriptableObject
    {
        public Node[] nodes;

        public record struct Node(Vector3 position);

        public record struct NodeIndex(int nodeIndex)
        {
            public static readonly NodeIndex invalid = new(-1);
        }

        /// <summary>
        /// Ignores the hull classification and checks every node, while the game's node graph only
        /// considers nodes that the given hull can use.
        /// </summary>
        public NodeIndex FindClosestNode(Vector3 position, HullClassification hullClassification, float maxDistance)
        {
            var distances = nodes.Select(node => node.position + position * -1).Select(d => MathF.Sqrt(d.x * d.x + d.y * d.y + d.z * d.z)).Append(maxDistance).ToList();
            var closest = distances.IndexOf(distances.Min());
            return closest < nodes.Length ? new(closest) : NodeIndex.invalid;
        }
    }
}

namespace EntityStates.Interactables.TrialGong
{
    public class BaseTrialGongState
    {
        public virtual void OnStruck(TrialGongInteraction gong)
        {
            gong.portal = new GameObject();
            gong.portal.transform.position = gong.preferredSpawnPosition?.position ?? gong.transform.position + gong.transform.forward * 10;
        }
    }
}

namespace EntityStates.HallowedCauldron
{
    public class DrainingItems
    {
        public int itemsTaken;

        public void OnExit() => On.EntityStates.HallowedCauldron.DrainingItems.Call(self => { }, this);
    }
}
