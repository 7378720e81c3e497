// Stand-in for the game, Risk of Rain 2 (RoR2 and EntityStates): the members the plug-in reads
// and calls, plain enough for a host to build a scene. The methods that the plug-in edits as IL
// hold the IL that its comments describe; those it hooks run their hooks first.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Networking;
using Random = UnityEngine.Random;

namespace RoR2
{
    public static class Language
    {
        public static readonly Dictionary<(string language, string token), string> strings = new Dictionary<(string, string), string>();

        public static string GetString(string token)
        {
            return strings.TryGetValue(("en", token), out string text) ? text : token;
        }
    }

    public static class LegacyResourcesAPI
    {
        // What the host puts under each path.
        public static readonly Dictionary<string, UnityEngine.Object> resources = new Dictionary<string, UnityEngine.Object>();

        public static T Load<T>(string path) where T : UnityEngine.Object
        {
            return resources.TryGetValue(path, out UnityEngine.Object asset) ? asset as T : null;
        }
    }

    public enum ItemIndex
    {
        None = -1
    }

    public class ItemDef : ScriptableObject
    {
        public ItemIndex itemIndex = ItemIndex.None;
    }

    public class BuffDef : ScriptableObject
    {
    }

    public static class RoR2Content
    {
        public static class Items
        {
            public static ItemDef MonstersOnShrineUse = new ItemDef { name = "MonstersOnShrineUse" };
            public static ItemDef ShieldOnly = new ItemDef { name = "ShieldOnly" };
        }
    }

    public static class DLC1Content
    {
        public static class Items
        {
            public static ItemDef ElementalRingVoid = new ItemDef { name = "ElementalRingVoid" };
        }

        public static class Buffs
        {
            public static BuffDef ElementalRingVoidCooldown = new BuffDef { name = "ElementalRingVoidCooldown" };
        }
    }

    public static class DLC3Content
    {
        public static class Items
        {
            public static ItemDef ShieldBooster = new ItemDef { name = "ShieldBooster" };
        }
    }

    public class ResourceAvailability
    {
        private readonly List<Action> pending = new List<Action>();
        private bool available;

        public void CallWhenAvailable(Action callback)
        {
            if (available)
            {
                callback();
                return;
            }
            pending.Add(callback);
        }

        public void MakeAvailable()
        {
            available = true;
            pending.ForEach(callback => callback());
            pending.Clear();
        }
    }

    public static class ItemCatalog
    {
        public static readonly ResourceAvailability availability = new ResourceAvailability();
        public static ItemDef[] itemDefs = Array.Empty<ItemDef>();

        public static void SetItemDefs(ItemDef[] newItemDefs)
        {
            itemDefs = newItemDefs;
            for (int i = 0; i < itemDefs.Length; i++)
            {
                itemDefs[i].itemIndex = (ItemIndex)i;
            }
        }
    }

    public class Inventory : MonoBehaviour
    {
        private readonly Dictionary<ItemDef, int> itemStacks = new Dictionary<ItemDef, int>();

        public void GiveItem(ItemDef itemDef, int count = 1)
        {
            itemStacks[itemDef] = GetItemCountEffective(itemDef) + count;
        }

        public int GetItemCountEffective(ItemDef itemDef)
        {
            return itemStacks.GetValueOrDefault(itemDef);
        }
    }

    public class Run : MonoBehaviour
    {
        public static Run instance;
        public float difficultyCoefficient = 1f;
    }

    public class Stage : MonoBehaviour
    {
        public static Stage instance;
        public float entryDifficultyCoefficient = 1f;
    }

    public class CharacterMaster : MonoBehaviour
    {
        public uint money;
        public CharacterBody body;

        public PlayerCharacterMasterController playerCharacterMasterController => GetComponent<PlayerCharacterMasterController>();

        public CharacterBody GetBody()
        {
            return body;
        }

        public void GiveMoney(uint amount)
        {
            money += amount;
        }
    }

    public class PlayerCharacterMasterController : MonoBehaviour
    {
        public static readonly List<PlayerCharacterMasterController> instances = new List<PlayerCharacterMasterController>();

        public float lunarCoinChanceMultiplier = 0.5f;

        public CharacterMaster master => GetComponent<CharacterMaster>();

        private void Awake()
        {
            instances.Add(this);
        }

        private void OnDestroy()
        {
            instances.Remove(this);
        }
    }

    public class CharacterBody : MonoBehaviour
    {
        private const float OutOfDangerDelay = 7f;

        public Inventory inventory;
        public float outOfDangerStopwatch;
        private readonly List<BuffDef> timedBuffs = new List<BuffDef>();

        public float maxHealth { get; set; }
        public float maxShield { get; set; }
        public bool outOfDanger => outOfDangerStopwatch >= OutOfDangerDelay;
        public HealthComponent healthComponent => GetComponent<HealthComponent>();

        // The host sets outOfDangerStopwatch back to 0 when the body is hit.
        private void FixedUpdate()
        {
            bool wasOutOfDanger = outOfDanger;
            outOfDangerStopwatch += Time.fixedDeltaTime;
            if (outOfDanger != wasOutOfDanger)
            {
                OnOutOfDangerChanged();
            }
        }

        public void OnOutOfDangerChanged() => On.RoR2.CharacterBody.onOutOfDangerChanged.Call(this);

        internal void orig_OnOutOfDangerChanged()
        {
            MarkAllStatsDirty();
            if (outOfDanger && healthComponent.shield < healthComponent.fullShield)
            {
                Util.PlaySound("Play_item_proc_personal_shield_recharge", gameObject);
            }
        }

        // The stand-in's stats are set by the host; there is nothing to recalculate.
        public void MarkAllStatsDirty()
        {
        }

        public void AddTimedBuff(BuffDef buffDef, float duration) => On.RoR2.CharacterBody.addTimedBuff.Call(this, buffDef, duration);

        /// <summary>
        /// The duration is ignored and each call adds a stack that never expires, unlike the game,
        /// where a timed buff is removed when its time runs out.
        /// </summary>
        internal void orig_AddTimedBuff(BuffDef buffDef, float duration)
        {
            timedBuffs.Add(buffDef);
        }

        public int GetBuffCount(BuffDef buffDef)
        {
            return timedBuffs.Count(buff => buff == buffDef);
        }
    }

    public class HealthComponent : MonoBehaviour
    {
        private const float ShieldRechargeRate = 0.5f;

        public float health;
        public float shield;

        public CharacterBody body => GetComponent<CharacterBody>();
        public float fullShield => body.maxShield;

        private void FixedUpdate()
        {
            ServerFixedUpdate();
        }

        // Out of danger, the shield refills at half its maximum a second.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ServerFixedUpdate()
        {
            if (body.outOfDanger && shield < fullShield)
            {
                shield = Mathf.Min(shield + body.maxShield * 0.5f * Time.fixedDeltaTime, fullShield);
            }
        }
    }

    public class Interactor : MonoBehaviour
    {
    }

    public class DamageReport
    {
        public CharacterMaster attackerMaster;
    }

    public class GlobalEventManager : MonoBehaviour
    {
        private const float LunarCoinDecay = 0.5f;
        private const float SafeLandingSpeed = 20f;
        private const float LethalLandingSpeedRange = 60f;

        public void OnCharacterDeath(DamageReport damageReport) => On.RoR2.GlobalEventManager.onCharacterDeath.Call(this, damageReport);

        // The killer's player rolls for a lunar coin; each coin dropped halves the chance.
        internal void orig_OnCharacterDeath(DamageReport damageReport)
        {
            PlayerCharacterMasterController player = damageReport.attackerMaster ? damageReport.attackerMaster.playerCharacterMasterController : null;
            if (player && Util.CheckRoll(player.lunarCoinChanceMultiplier))
            {
                // Only the chance is halved; unlike the game, no lunar coin pickup is dropped and
                // no other on-kill effects run.
                player.lunarCoinChanceMultiplier *= LunarCoinDecay;
            }
        }

        // A share of maxHealth, growing with the landing speed, taken from the shield first.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnCharacterHitGroundServer(CharacterBody characterBody, float landingSpeed)
        {
            float damage = characterBody.maxHealth * Mathf.Clamp01((landingSpeed - SafeLandingSpeed) / LethalLandingSpeedRange);
            HealthComponent healthComponent = characterBody.healthComponent;
            float shieldDamage = Mathf.Min(healthComponent.shield, damage);
            healthComponent.shield -= shieldDamage;
            healthComponent.health -= damage - shieldDamage;
        }

        // Vanilla's own Defiant Gouge trigger: any shrine used by a holder.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnInteractionBegin(Interactor interactor, GameObject interactableObject)
        {
            CharacterBody body = interactor.GetComponent<CharacterBody>();
            if (interactableObject.GetComponent<ShrineChanceBehavior>() && body.inventory.GetItemCountEffective(RoR2Content.Items.MonstersOnShrineUse) > 0)
            {
                EffectManager.SpawnEffect(LegacyResourcesAPI.Load<GameObject>("Prefabs/Effects/MonstersOnShrineUse"),
                    new EffectData { origin = interactableObject.transform.position, rotation = Quaternion.identity }, true);
            }
        }
    }

    public class ShrineChanceBehavior : MonoBehaviour
    {
        public float failureChance;
        public int successfulPurchaseCount;

        public void AddShrineStack(Interactor activator) => On.RoR2.ShrineChanceBehavior.addShrineStack.Call(this, activator);

        internal void orig_AddShrineStack(Interactor activator)
        {
            // Only successes are counted, drawn from Random.value. The game instead rolls on the
            // shrine's own seeded generator, drops an item and sends a success or failure chat
            // message.
            if (Random.value > failureChance)
            {
                successfulPurchaseCount++;
            }
        }
    }

    public static class Chat
    {
        public static readonly List<string> log = new List<string>();

        public class SubjectFormatChatMessage
        {
            public CharacterBody subjectAsCharacterBody;
            public string baseToken;
        }

        public static void SendBroadcastChat(SubjectFormatChatMessage message)
        {
            log.Add(string.Format(Language.GetString(message.baseToken), message.subjectAsCharacterBody.name));
        }
    }

    public static class Util
    {
        public static readonly List<string> playedSounds = new List<string>();

        public static bool CheckRoll(float percentChance)
        {
            return Random.value * 100f < percentChance;
        }

        /// <summary>
        /// Only records the event name, unlike the game, which posts it to the audio engine.
        /// </summary>
        public static void PlaySound(string soundString, GameObject gameObject)
        {
            playedSounds.Add(soundString);
        }
    }

    public class EffectData
    {
        public Vector3 origin;
        public Quaternion rotation;
    }

    public static class EffectManager
    {
        public static readonly List<GameObject> spawnedEffects = new List<GameObject>();

        public static void SpawnEffect(GameObject effectPrefab, EffectData effectData, bool transmit)
        {
            // Only records the prefab; unlike the game, no effect is created or sent to clients.
            spawnedEffects.Add(effectPrefab);
        }
    }

    public class DirectorCard
    {
        public string name;
        public int cost;
    }

    public class CombatDirector : MonoBehaviour
    {
        public List<DirectorCard> monsterCards = new List<DirectorCard>();
        public float monsterCredit;
        public DirectorCard currentMonsterCard;

        public DirectorCard SelectMonsterCardForCombatShrine(float monsterCredit)
        {
            // Takes the dearest card the credit covers, unlike the game, which draws a weighted
            // random card from those it can afford.
            return monsterCards.Where(card => card.cost <= monsterCredit).OrderByDescending(card => card.cost).FirstOrDefault();
        }

        public void CombatShrineActivation(Interactor interactor, float monsterCredit, DirectorCard chosenDirectorCard)
        {
            // Only records the credit and the card; unlike the game, the director is not switched
            // on and no monsters spawn.
            this.monsterCredit += monsterCredit;
            currentMonsterCard = chosenDirectorCard;
        }
    }

    public class GenericSkill : MonoBehaviour
    {
        public int maxStock = 1;
        public int stock;

        public void Reset()
        {
            stock = maxStock;
        }
    }

    public class SkillLocator : MonoBehaviour
    {
        public GenericSkill secondary;
        public GenericSkill special;
    }
}

namespace RoR2.Projectile
{
    public struct FireProjectileInfo
    {
        public GameObject projectilePrefab;
        public float damage;
    }

    public class ProjectileManager : MonoBehaviour
    {
        public readonly List<FireProjectileInfo> firedProjectiles = new List<FireProjectileInfo>();

        public void FireProjectile(FireProjectileInfo fireProjectileInfo) => On.RoR2.Projectile.ProjectileManager.fireProjectile.Call(this, fireProjectileInfo);

        internal void orig_FireProjectile(FireProjectileInfo fireProjectileInfo)
        {
            // Only records the info; unlike the game, no projectile is spawned.
            firedProjectiles.Add(fireProjectileInfo);
        }
    }
}

namespace EntityStates
{
    public class EntityStateMachine : MonoBehaviour
    {
    }

    public class EntityState
    {
        public EntityStateMachine outer;
        public bool isAuthority;
    }
}

namespace EntityStates.Commando
{
    public class DodgeState : EntityState
    {
        public void OnEnter() => On.EntityStates.Commando.DodgeState.onEnter.Call(this);

        // The roll's movement is the engine's; nothing of it is simulated.
        internal void orig_OnEnter()
        {
        }
    }
}
