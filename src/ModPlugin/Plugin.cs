/*
 * Changes several DLC4 interactables through hooks that Awake installs once, each only when its
 * config toggle is on at load time. Donating flowers to a healthy Soul Conduit adds charge to the
 * Ancient Sepulcher holdout zone. Each item taken in the HallowedCauldron DrainingItems state adds
 * seconds to the trial timer. An IL patch makes the Ritual Gong place its portal on a ground node
 * near whoever struck it. DropSacrificePage is attached to the Wake altar prefabs and drops a page
 * on success when no sacrifice was killed. GuaranteedWakeController is added to each run and rolls
 * per-stage chances to force at most one Ancient Sepulcher per loop.
 */
using BepInEx;
using BepInEx.Configuration;
using RoR2;
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.AddressableAssets;
using RoR2BepInExPack.GameAssetPathsBetter;
using EntityStates.HallowedCauldron;
using RoR2.Navigation;
using MonoMod.Cil;
using Mono.Cecil.Cil;
using UnityEngine.Networking;

namespace CertainHallowedConcepts
{
    [BepInPlugin(GUID, ModName, Version)]
    public class CertainHallowedConcepts : BaseUnityPlugin
    {
        public const string Author = "norlelor";
        public const string ModName = "CertainHallowedConcepts";
        public const string Version = "1.0.0";
        public const string GUID = "com." + Author + "." + ModName;

        public static ConfigEntry<bool> WakeEnableFlowerAdvancement; //Settings for Soul Conduit
        /// <summary>
        /// Read on every donation and compared directly with the conduit's health fraction, so a
        /// change applies without reloading.
        /// </summary>
        public static ConfigEntry<float> SacrificeHealthFraction;
        /// <summary>
        /// This is a percent, not a fraction: it is clamped to 0 to 100 and divided by 100 before
        /// it is added to the holdout charge.
        /// </summary>
        public static ConfigEntry<float> SacrificeHoldoutPercent;
        public static ConfigEntry<bool> WakeDropsSacrificeOnAllSouls;

        public static ConfigEntry<bool> GongSpawnPortalOnHitter; //Settings for Ritual Gong

        public static ConfigEntry<bool> GuaranteedWake; //Settings for Ancient Sepulcher
        /// <summary>
        /// Percent per stage, multiplied by the stage order (1 to 4) and divided by 100 to get the
        /// roll threshold.
        /// </summary>
        public static ConfigEntry<float> GuaranteedWakePercentPerStage;

        public static ConfigEntry<bool> CleansedHexesExtendTrialTimer; //Settings for Hexes
        /// <summary>
        /// Seconds added for each item taken, read each time the draining state exits.
        /// </summary>
        public static ConfigEntry<float> CleansedHexesBonusSeconds;

        /// <summary>
        /// The toggles are read only here, so switching one later does not add or remove its hook
        /// until the plugin loads again. The numeric settings are read at each use instead.
        /// </summary>
        private void Awake()
        {           
            // Logger must be handed to Log first, because every Log call goes through it and the
            // IL hook can log a warning.
            Log.Init(Logger);

            // Config must be bound before the toggle values below are read.
            InitiateConfigValue();

            if (WakeEnableFlowerAdvancement.Value)
            {
                On.RoR2.WakeDonationController.DonatePeaceFlowersServer += WakeDonationController_DonatePeaceFlowersServer;
            }
            if (WakeDropsSacrificeOnAllSouls.Value)
            {
                // WaitForCompletion blocks until the prefab is loaded, so AddDrops can modify it
                // right away.
                var wakeAltarPrefab = Addressables.LoadAssetAsync<GameObject>(RoR2_DLC4_Wake.WakeAltar_prefab).WaitForCompletion();
                AddDrops(wakeAltarPrefab);
                var wakeAltarPagePrefab = Addressables.LoadAssetAsync<GameObject>(RoR2_DLC4_Wake.WakeAltarPage_prefab).WaitForCompletion();
                AddDrops(wakeAltarPagePrefab);
            }
            if (GongSpawnPortalOnHitter.Value)
            {
                IL.RoR2.TrialGongInteraction.OnIncomingDamageServer += TrialGongInteraction_OnIncomingDamageServer;
            }
            if (GuaranteedWake.Value)
            {
                Run.onRunStartGlobal += Run_onRunStartGlobal;
            }
            if (CleansedHexesExtendTrialTimer.Value)
            {
                On.EntityStates.HallowedCauldron.DrainingItems.OnExit += DrainingItems_OnExit;
            }
        }

        /// <summary>
        /// Runs the original exit first, then adds time only when a progression controller with a
        /// trial selector exists and at least one item was taken. For example, 3 items at the
        /// default 5 seconds add 15 seconds to whatever time remains.
        /// </summary>
        private void DrainingItems_OnExit(On.EntityStates.HallowedCauldron.DrainingItems.orig_OnExit orig, DrainingItems self)
        {
            orig(self);

            if (!DLC4ProgressionController.instance) return;
            if (!DLC4ProgressionController.instance.trialSelector) return;

            if (self.itemsTaken == 0) return;

            var remainingTime = DLC4ProgressionController.instance.trialSelector.GetRemainingTrialTimeServer();

            DLC4ProgressionController.instance.trialSelector.SetRemainingTrialTimeServer(remainingTime + (self.itemsTaken * CleansedHexesBonusSeconds.Value));
        }


        /// <summary>
        /// Attaching the controller to the run's object ties its event subscriptions to that
        /// object, since OnEnable subscribes and OnDisable unsubscribes.
        /// </summary>
        private void Run_onRunStartGlobal(Run obj)
        {
            obj.gameObject.AddComponent<GuaranteedWakeController>();
        }

        /// <summary>
        /// Uses two cursors: c stops right after the first dup, and newCursor stops just before the
        /// ldarg that feeds the OnStruck call. Nothing is emitted unless both matches succeed.
        /// </summary>
        private void TrialGongInteraction_OnIncomingDamageServer(ILContext il)
        {
            var c = new ILCursor(il);

            /*<== IL_004b: dup
             IL_004c: ldc.i4.1
             IL_004d: ldloc.0
             IL_004e: bgt.s IL_005c
             */

            var instructionsMatch = c.TryGotoNext(MoveType.After,
               x => x.MatchDup()
               );

            var newCursor = new ILCursor(il);
            var newLabel = newCursor.DefineLabel();

            /*IL_00b9: ldarg.0
             IL_00ba: callvirt instance void EntityStates.Interactables.TrialGong.BaseTrialGongState::OnStruck()
             */
            var instructionsMatch2 = newCursor.TryGotoNext(MoveType.Before,
               x => x.MatchLdarg(out _),
               x => x.MatchCallvirt<EntityStates.Interactables.TrialGong.BaseTrialGongState>("OnStruck")
               );


            if (instructionsMatch && instructionsMatch2)
            {
                // The label is marked before emitting, so it points at the inserted ldarg.0 and
                // not at the original ldarg before OnStruck.
                newCursor.MarkLabel(newLabel);

                // Pushes the TrialGongInteraction instance and the DamageInfo argument, which the
                // delegate takes in that order.
                newCursor.Emit(OpCodes.Ldarg, 0);
                newCursor.Emit(OpCodes.Ldarg, 1);


                // Any path that reaches OnStruck now runs AdjustSpawnPosition first.
                newCursor.EmitDelegate<Action<TrialGongInteraction, DamageInfo>>((trialGongInteraction, damageInfo) =>
                {
                    AdjustSpawnPosition(trialGongInteraction, damageInfo);
                });


                // brtrue consumes the copy made by the matched dup. If that copy is non-zero or
                // non-null, control jumps straight to the inserted call and skips the original
                // code in between. On fall-through, the new dup restores the copy so the following
                // instructions see the stack they expect.
                c.Emit(OpCodes.Brtrue, newLabel);
                c.Emit(OpCodes.Dup);
            }
            else
            {
                Log.Warning("IL Hook Failed - RoR2.TrialGongInteraction.OnIncomingDamageServer: Gong teleporter won't spawn on attacker's position.");
            }
        }

        /// <summary>
        /// Sets preferredSpawnPosition only when the scene has ground nodes, the attacker has a
        /// CharacterBody, and a Human-hull ground node lies within 50 units of its core position.
        /// Otherwise the gong keeps whatever spawn position it already had.
        /// </summary>
        private void AdjustSpawnPosition(TrialGongInteraction trialGongInteraction, DamageInfo damageInfo)
        {
            if (!SceneInfo.instance || !SceneInfo.instance.groundNodes)
                return;

            if (!damageInfo.attacker.TryGetComponent<CharacterBody>(out CharacterBody characterBody))
                return;

            var characterPosition = characterBody.corePosition;

            var groundNodes = SceneInfo.instance.groundNodes;
            NodeGraph.NodeIndex closestNode =  groundNodes.FindClosestNode(characterPosition, HullClassification.Human, 50f);
            if (closestNode == NodeGraph.NodeIndex.invalid)
                return;

            // The portal goes to the found node's position, not to the body's core position.
            var node = groundNodes.nodes[closestNode.nodeIndex];

            //create temp object to "store" location for the gong to teleport
            var spawnLocation = new GameObject();
            spawnLocation.name = "CertainHallowedConcepts_GongPortalLocation";
            spawnLocation.transform.position = node.position;
            // preferredSpawnPosition takes a Transform, hence the empty GameObject; a new one is
            // created on each qualifying hit.
            trialGongInteraction.preferredSpawnPosition = spawnLocation.transform;
        }

        /// <summary>
        /// Flower count and conduit health are both read before orig runs, so they reflect the
        /// state before the donation. Charge is added only after the original donation completes.
        /// </summary>
        private void WakeDonationController_DonatePeaceFlowersServer(On.RoR2.WakeDonationController.orig_DonatePeaceFlowersServer orig, WakeDonationController self, Interactor donator)
        {
            // Without a Wake holdout zone there is nothing to charge, so the donation runs
            // unchanged.
            if (!WakeController.instance || !WakeController.instance.holdoutZoneController)
            {
                orig.Invoke(self, donator);
                return;
            }

            //Check inventory before the altar page is lost
            var flowerCount = 0;
            if (WakeController.instance)
            {
                var donatorBody = donator.GetComponent<CharacterBody>();
                if (donatorBody && donatorBody.inventory)
                {
                    // A count of zero means the donator held no flowers, and the charge bonus is
                    // skipped further down.
                    flowerCount = donatorBody.inventory.GetItemCountEffective(DLC4Content.Items.HelpWake);
                }
            }

            //Grab Soul Conduit health fraction data 
            float healthFraction = 0;
            // If the conduit instance is invalid or dead, healthFraction stays 0, which fails the
            // threshold check for any positive SacrificeHealthFraction.
            if (self.instanceData.isValid && self.instanceData.isAlive)
            {
                healthFraction = self.instanceData.body.healthComponent.healthFraction;
            }

            // Give Soul Conduit to the shrine
            orig.Invoke(self, donator);

            // Only proceed if Soul Conduit was donated
            if (flowerCount == 0)
            {
                return;
            }

            // If Soul Conduit is less than X, dont add holdout zone charge
            if (healthFraction < SacrificeHealthFraction.Value)
            {
                return;
            }

            // Increase charge by X%
            var newCharge = WakeController.instance.holdoutZoneController.charge + (Mathf.Clamp(SacrificeHoldoutPercent.Value, 0, 100) / 100f);
            WakeController.instance.holdoutZoneController.RaiseCharge(newCharge);
        }

        /// <summary>
        /// Adds the dropper to the prefab itself and registers DropItemServer as a persistent
        /// listener on the success event, so objects created from this prefab carry both. The
        /// prefab must already have the WakeEventCaller that GetComponent fetches here.
        /// </summary>
        private void AddDrops(GameObject prefab)
        {
            var dropSacrificePage = prefab.AddComponent<DropSacrificePage>();
            dropSacrificePage.itemToDrop = Addressables.LoadAssetAsync<ItemDef>(RoR2_DLC4_CursedBook.PageDie_asset).WaitForCompletion();

            Utils.AddPersistentListener(prefab.GetComponent<WakeEventCaller>().onWakeSuccessServer, dropSacrificePage.DropItemServer);
        }

        /// <summary>
        /// Binds every entry in the plugin's config file; the given defaults apply when the file
        /// lacks a key.
        /// </summary>
        private void InitiateConfigValue()
        {
            WakeEnableFlowerAdvancement = Config.Bind("Ancient Sepulcher", "Enable Flowers Advancing Charging", true, "Donating flowers to Soul Conduit will advance charge zone by configured ammount.");
            SacrificeHealthFraction = Config.Bind("Ancient Sepulcher", "Soul Conduit Health Fraction", 0.9f, "At what health fraction Soul Conduit has to be to give to charge zone.");
            SacrificeHoldoutPercent = Config.Bind("Ancient Sepulcher", "Soul Conduit Holdout Fraction Charge", 10.0f, "How much Ancient Sepulcher hold out zone gains from giving Soul Conduit flower.");
            WakeDropsSacrificeOnAllSouls = Config.Bind("Ancient Sepulcher", "Drop Reincarnation on All Souls Alive", true, "Ancient Sepulcher drops guaranteed Reincarnation page if it is charged with all Soul Conduits alive.");

            GongSpawnPortalOnHitter = Config.Bind("Ritual Gong", "Ritual Gong Spawns Portal on Interactor", true, "Ritual Gong spawns its portal on interactor instead of preditermined locations in front of it. This allow for hitting the gong to be actually useful.");

            GuaranteedWake = Config.Bind("Ancient Sepulcher", "Guaranteed Ancient Sepulcher within first four stages", true, "Enables guaranteed Ancient Sepulcher within first four stages, resets on loop, doesn't spawn if one spawns naturally.");
            GuaranteedWakePercentPerStage = Config.Bind("Ancient Sepulcher", "Guaranteed Ancient Sepulcher Spawn Chance Per Stage", 25f, "Spawn chance of Ancient Sepulcher per stage. Chances are rolled only on stages 1-4 and reset on loop. If one spawns naturally then chances are no longer rolled on this loop.");

            CleansedHexesExtendTrialTimer = Config.Bind("Hexes", "Cleansed Hexes Add To Trial Timer", true, "Hexes removed by Life hand give additional seconds to trial timer.");
            CleansedHexesBonusSeconds = Config.Bind("Hexes", "Bonus Seconds From Cleansed Hexes", 5f, "How many seconds each cleansed Hex gives to Trial timer.");
        }
    }

    /// <summary>
    /// Sits on a Wake altar object next to a WakeController and runs through the altar's success
    /// event.
    /// </summary>
    public class DropSacrificePage : MonoBehaviour
    {
        public ItemDef itemToDrop;

        WakeController controller;

        /// <summary>
        /// Caches the WakeController on the same object; DropItemServer returns early if none is
        /// found.
        /// </summary>
        private void Awake()
        {
            controller = GetComponent<WakeController>();
        }

        /// <summary>
        /// Drops one itemToDrop droplet, only on the server and only when sacrificesKilled is 0.
        /// </summary>
        public void DropItemServer()
        {
            if (!NetworkServer.active)
                return;

            if (!itemToDrop)
                return;

            if (!controller || !controller.shamanPickupCreator)
                return;

            if (controller.sacrificesKilled > 0)
                return;

            // The local transform belongs to the pickup creator and gives the spawn position,
            // while base.transform gives the forward direction. For example, pickupVelocityY 20
            // and pickupVelocityZ 5 launch the droplet at 20 upward plus 5 along this object's
            // forward.
            var transform = controller.shamanPickupCreator.transform;
            var velocity = Vector3.up * controller.shamanPickupCreator.pickupVelocityY + base.transform.forward * controller.shamanPickupCreator.pickupVelocityZ;
            PickupDropletController.CreatePickupDroplet(new UniquePickup(PickupCatalog.FindPickupIndex(itemToDrop.itemIndex)), transform.position, velocity, false);
        }
    }

    /// <summary>
    /// Remembers whether an Ancient Sepulcher exists in the current loop and, on stages 1 to 4
    /// without one, rolls to spawn it.
    /// </summary>
    public class GuaranteedWakeController : MonoBehaviour
    {
        bool spawnedWake = false;
        /// <summary>
        /// A separate generator seeded once from the run RNG, and only on the server.
        /// </summary>
        Xoroshiro128Plus rng;
        public float chancePerStage => CertainHallowedConcepts.GuaranteedWakePercentPerStage.Value;

        void Start()
        {
            if (NetworkServer.active)
            {
                rng = new Xoroshiro128Plus(Run.instance.runRNG.nextUlong);
            }
        }

        private void OnEnable()
        {
            SceneDirector.onPostPopulateSceneServer += SceneDirector_onPostPopulateSceneServer;
            Run.onLoopBeginServer += Run_onLoopBeginServer;
        }

        /// <summary>
        /// A new loop clears the flag, so the guarantee applies again on that loop's first four
        /// stages.
        /// </summary>
        private void Run_onLoopBeginServer(Run.LoopBeginArgs obj)
        {
            spawnedWake = false;
        }

        void OnDisable()
        {
            SceneDirector.onPostPopulateSceneServer -= SceneDirector_onPostPopulateSceneServer;
            Run.onLoopBeginServer -= Run_onLoopBeginServer;
        }
        private void SceneDirector_onPostPopulateSceneServer(SceneDirector obj)
        {
            if (!Run.instance)
                return;

            if (!Run.instance.IsExpansionEnabled(DLC4Content.DLC4))
                return;

            if (!DLC4ProgressionController.instance)
                return;

            // Any WakeController present after population, whether natural or not, counts as this
            // loop's spawn.
            if (WakeController.instance)
            {
                spawnedWake = true;
            }
            
            if (spawnedWake)
            {
                return;
            }

            // Stages outside 1 to 4 never roll.
            var stageOrder = SceneCatalog.GetSceneDefForCurrentScene().stageOrder;
            if (stageOrder < 1 || stageOrder > 4)
                return;

            // If i = 1 then roll 25% , if i = 2 then roll 50% , if i = 3 roll 75%

            if (rng.nextNormalizedFloat < stageOrder * chancePerStage / 100f)
            {
                // Reached when the roll is below stageOrder times chancePerStage over 100. With
                // the default 25, the threshold is 0.25, 0.50, 0.75 and then 1.00 on stage 4.
                var directorSpawnRequest = new DirectorSpawnRequest(DLC4ProgressionController.instance.wakeSpawnCard, new DirectorPlacementRule
                {
                    placementMode = DirectorPlacementRule.PlacementMode.Random
                }, rng);

                // The returned GameObject converts to true only when a spawn succeeded. On failure
                // the flag stays false and the next qualifying stage rolls again.
                spawnedWake = DirectorCore.instance.TrySpawnObject(directorSpawnRequest);
                if (spawnedWake)
                {
                    // Records the spawn on the progression controller along with the loop count in
                    // which it happened.
                    DLC4ProgressionController.instance.hasWakeSpawned = spawnedWake;
                    DLC4ProgressionController.instance.lastSpawnedWakeLoopIndex = Run.instance.loopClearCount;
                }
            }
        }
    }
}
