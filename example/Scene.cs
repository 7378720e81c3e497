/*
 * Sets up a repeatable test world the way the loader and game would. The LookingGlass entry goes
 * into the chainloader table before the plug-in component is created. The item catalog is then
 * filled and made available, and the shared static logs are emptied. A run then holds one Commando
 * (110 health, 40 shield), a Shrine of Chance, and the encounter and effect assets. Step advances
 * time by one physics step and messages the body and the plug-in; RechargeShield loops on Step,
 * and Dispose destroys only the plug-in.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using EntityStates;
using LookingGlass;
using LookingGlass.ItemStatsNameSpace;
using PersonalBalancePatch;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.Networking;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace Example
{
    /// <summary>
    /// The host's part, as BepInEx and the game do it: LookingGlass first (a soft dependency),
    /// then the plug-in, the item catalog, and a run with one Commando and a Shrine of Chance.
    /// </summary>
    public class Scene : IDisposable
    {
        public const string EncounterPath = "Prefabs/NetworkedObjects/Encounters/MonstersOnShrineUseEncounter";
        public const string EffectPath = "Prefabs/Effects/MonstersOnShrineUse";

        public readonly PersonalBalancePatchPlugin plugin;
        public readonly GlobalEventManager events;
        public readonly ProjectileManager projectiles;
        public readonly CharacterMaster master;
        public readonly PlayerCharacterMasterController player;
        public readonly CharacterBody body;
        public readonly HealthComponent healthComponent;
        public readonly Interactor interactor;
        public readonly SkillLocator skills;
        public readonly EntityStateMachine stateMachine;
        public readonly ShrineChanceBehavior shrine;

        public Scene(bool withLookingGlass = true)
        {
            // PluginInfos is static, so the entry is removed first. Otherwise a Scene built with
            // withLookingGlass false would still see one left by an earlier Scene.
            Chainloader.PluginInfos.Remove(LookingGlassPlugin.PluginGUID);
            if (withLookingGlass)
            {
                Chainloader.PluginInfos[LookingGlassPlugin.PluginGUID] = new PluginInfo
                {
                    Instance = new GameObject("LookingGlass").AddComponent<LookingGlassPlugin>()
                };
            }
            plugin = new GameObject("PersonalBalancePatch").AddComponent<PersonalBalancePatchPlugin>();
            // Indices follow array order, from MonstersOnShrineUse at 0 to ShieldBooster at 3.
            ItemCatalog.SetItemDefs(new[]
            {
                RoR2Content.Items.MonstersOnShrineUse, RoR2Content.Items.ShieldOnly,
                DLC1Content.Items.ElementalRingVoid, DLC3Content.Items.ShieldBooster
            });
            // Runs every callback queued with CallWhenAvailable so far, so anything the plug-in
            // queued while being created runs here. Availability is static and stays set, so in
            // any later Scene a callback runs as soon as it is queued.
            ItemCatalog.availability.MakeAvailable();

            // These are static and shared across Scenes, and Program reads index 0 of several of
            // them, so they are emptied here.
            NetworkServer.active = true;
            NetworkServer.spawnedObjects.Clear();
            Chat.log.Clear();
            Util.playedSounds.Clear();
            EffectManager.spawnedEffects.Clear();
            Random.InitState(0);
            Time.time = 0f;
            // With 0.25 s steps, the stub's 7 s out-of-danger delay is reached on step 28. Its
            // refill then adds 40 × 0.5 × 0.25 = 5 shield per step, so the shield is full after 8
            // steps, or 2 s.
            Time.fixedDeltaTime = 0.25f;

            Run.instance = new GameObject("Run").AddComponent<Run>();
            Run.instance.difficultyCoefficient = 2.5f;
            Stage.instance = new GameObject("Stage").AddComponent<Stage>();
            Stage.instance.entryDifficultyCoefficient = 1.5f;
            events = new GameObject("GlobalEventManager").AddComponent<GlobalEventManager>();
            projectiles = new GameObject("ProjectileManager").AddComponent<ProjectileManager>();

            GameObject masterObject = new GameObject("CommandoMaster");
            // Master and player share one GameObject because playerCharacterMasterController is a
            // GetComponent on the master's own object. KillBounty and LunarCoinChanges act only
            // when it is found.
            master = masterObject.AddComponent<CharacterMaster>();
            player = masterObject.AddComponent<PlayerCharacterMasterController>();

            GameObject bodyObject = new GameObject("Commando");
            master.body = body = bodyObject.AddComponent<CharacterBody>();
            body.inventory = masterObject.AddComponent<Inventory>();
            body.maxHealth = 110f;
            body.maxShield = 40f;
            healthComponent = bodyObject.AddComponent<HealthComponent>();
            healthComponent.health = body.maxHealth;
            healthComponent.shield = body.maxShield;
            // Placed on the body's object because OnInteractionBegin finds the body with
            // GetComponent<CharacterBody>().
            interactor = bodyObject.AddComponent<Interactor>();
            skills = bodyObject.AddComponent<SkillLocator>();
            // Two GenericSkill components sit on one object and are told apart only by these
            // fields; each starts at stock 0 of maxStock 1.
            skills.secondary = bodyObject.AddComponent<GenericSkill>();
            skills.special = bodyObject.AddComponent<GenericSkill>();
            stateMachine = bodyObject.AddComponent<EntityStateMachine>();

            shrine = new GameObject("ShrineChance").AddComponent<ShrineChanceBehavior>();
            // The stub's shrine succeeds when Random.value is above this value, on about 55% of
            // uses.
            shrine.failureChance = 0.45f;
            shrine.transform.position = new Vector3(10f, 0f, 5f);

            // The stub's SelectMonsterCardForCombatShrine takes the dearest card the credit
            // covers. For example, 50 credit gives Stone Golem, and less than 11 gives null.
            CombatDirector director = new GameObject("MonstersOnShrineUseEncounter").AddComponent<CombatDirector>();
            director.monsterCards.Add(new DirectorCard { name = "Lemurian", cost = 11 });
            director.monsterCards.Add(new DirectorCard { name = "Stone Golem", cost = 40 });
            director.monsterCards.Add(new DirectorCard { name = "Elder Lemurian", cost = 880 });
            LegacyResourcesAPI.resources[EncounterPath] = director.gameObject;
            LegacyResourcesAPI.resources[EffectPath] = new GameObject("MonstersOnShrineUse");
        }

        /// <summary>One physics step and one frame: the body's and plug-in's FixedUpdate and Update.</summary>
        public void Step()
        {
            Time.time += Time.fixedDeltaTime;
            body.gameObject.SendMessage("FixedUpdate");
            plugin.gameObject.SendMessage("Update");
        }

        /// <summary>
        /// Empties the shield with a hit, then steps until it is full again: when the refill
        /// starts and how long it takes, in seconds after the hit, and each sound played then.
        /// </summary>
        public (float startsAfter, float takes, List<string> sounds) RechargeShield()
        {
            // Stands in for a hit: the shield is emptied and the out-of-danger stopwatch starts
            // again.
            healthComponent.shield = 0f;
            body.outOfDangerStopwatch = 0f;
            float hitAt = Time.time;
            // A value of -1 means the refill has not started; it is set once, on the first step in
            // which the shield grew.
            float startsAfter = -1f;
            int refillSteps = 0;
            List<string> sounds = new List<string>();
            // With a fullShield of 0 the loop never runs, and the result is (-1, 0, no sounds).
            while (healthComponent.shield < healthComponent.fullShield)
            {
                float shieldBefore = healthComponent.shield;
                int soundsBefore = Util.playedSounds.Count;
                Step();
                if (healthComponent.shield > shieldBefore)
                {
                    startsAfter = startsAfter < 0f ? Time.time - hitAt : startsAfter;
                    refillSteps++;
                }
                sounds.AddRange(Util.playedSounds.Skip(soundsBefore).Select(sound => $"{Time.time - hitAt} s: {sound}"));
            }
            // Counts only the steps in which the shield grew; for example, 8 steps of 0.25 s give
            // 2 s.
            return (startsAfter, refillSteps * Time.fixedDeltaTime, sounds);
        }

        /// <summary>
        /// The LookingGlass rows the plug-in adds, each with its value: LookingGlass's own rows
        /// for an item stand first, so the added rows take the last values.
        /// </summary>
        public static List<string> LookingGlassRows(ItemDef item, int stacks)
        {
            // Uses the itemIndex that SetItemDefs assigned as the position in LookingGlass's list.
            ItemStatsDef definition = ItemDefinitions.allItemDefinitions[(int)item.itemIndex];
            List<float> values = definition.calculateValuesFlat(stacks);
            // Pairs each description with a value from the end of the list. For example, with 5
            // values and 2 descriptions, description 0 takes values[3] and description 1 takes
            // values[4].
            return definition.descriptions.Select((description, i) => description + values[values.Count - definition.descriptions.Count + i]).ToList();
        }

        /// <summary>Unloads the plug-in, as BepInEx does when the game quits.</summary>
        public void Dispose()
        {
            // Only the plug-in component is destroyed; the body, the managers and the static logs
            // stay, so Program can reuse them.
            Object.Destroy(plugin);
        }
    }
}
