/*
 * Builds one Scene with LookingGlass and the plug-in loaded. It drives each change in turn through
 * the game's entry points and prints the results, then disposes the Scene and repeats a fall to
 * show the unpatched game. Every section uses the same body and the static logs that Scene
 * cleared, so order matters: the first fall starts from the full shield RechargeShield leaves, and
 * the shrine section reads index 0 of those logs.
 */
using System;
using System.Collections.Generic;
using EntityStates.Commando;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.Networking;

namespace Example
{
    public static class Program
    {
        public static void Main()
        {
            Scene scene = new Scene();
            CharacterBody body = scene.body;
            HealthComponent healthComponent = scene.healthComponent;

            // A kill by the player, with a coin chance high enough that every kill drops one.
            scene.player.lunarCoinChanceMultiplier = 100f;
            // With Scene's difficulty of 2.5, KillBounty pays RoundToInt(5 × 2.5) = 12 gold per
            // player kill, so 24 for the two kills below.
            uint goldBefore = scene.master.money;
            scene.events.OnCharacterDeath(new DamageReport { attackerMaster = scene.master });
            // On a drop the stub's roll halves 100 to 50, and LunarCoinChanges writes 100 back, so
            // this second kill rolls at 100 again.
            scene.events.OnCharacterDeath(new DamageReport { attackerMaster = scene.master });
            Console.WriteLine($"Two kills by the player: gold {goldBefore} -> {scene.master.money}, lunar-coin chance 100% -> {scene.player.lunarCoinChanceMultiplier}%");

            // Singularity Band.
            scene.projectiles.FireProjectile(new FireProjectileInfo { projectilePrefab = new GameObject("ElementalRingVoidBlackHole"), damage = 100f });
            Console.WriteLine($"Black hole fired at 100 damage: deals {scene.projectiles.firedProjectiles[0].damage}");
            for (int seconds = 1; seconds <= 20; seconds++)
            {
                // The stub keeps every buff it is given and ignores the duration, so a count below
                // 20 can only come from a hook.
                body.AddTimedBuff(DLC1Content.Buffs.ElementalRingVoidCooldown, seconds);
            }
            Console.WriteLine($"Cooldown buffs of 1..20 s applied: {body.GetBuffCount(DLC1Content.Buffs.ElementalRingVoidCooldown)} stay");

            // Defiant Gouge: use the shrine until it fails, then vanilla's own trigger.
            body.inventory.GiveItem(RoR2Content.Items.MonstersOnShrineUse, 2);
            int uses = 0;
            // The loop ends at the first chat message, and the stub's shrine never posts one
            // itself. The seed set in Scene makes the number of uses the same on every run.
            while (Chat.log.Count == 0)
            {
                scene.shrine.AddShrineStack(scene.interactor);
                uses++;
            }
            CombatDirector encounter = NetworkServer.spawnedObjects[0].GetComponent<CombatDirector>();
            // The last use is the one that posted the message, so uses - 1 counts the uses before
            // it.
            Console.WriteLine($"Shrine of Chance with 2 Defiant Gouges: {uses - 1} successes, then \"{Chat.log[0]}\"");
            Console.WriteLine($"  encounter credit {encounter.monsterCredit}, card {encounter.currentMonsterCard.name}, effect {EffectManager.spawnedEffects[0].name}");
            scene.events.OnInteractionBegin(scene.interactor, scene.shrine.gameObject);
            // The shrine section's effect already sits at index 0, hence the - 1.
            Console.WriteLine($"Vanilla's interaction trigger: {EffectManager.spawnedEffects.Count - 1} more effects");

            // Transcendence (with a Shield Booster): hit, then physics steps until the shield is full.
            body.inventory.GiveItem(RoR2Content.Items.ShieldOnly);
            body.inventory.GiveItem(DLC3Content.Items.ShieldBooster);
            (float startsAfter, float takes, List<string> sounds) = scene.RechargeShield();
            Console.WriteLine($"Transcendence: shield refill starts {startsAfter} s after the hit, takes {takes} s; sounds at {string.Join(", ", sounds)}");

            // A fall at 50 m/s with a full shield.
            scene.events.OnCharacterHitGroundServer(body, 50f);
            Console.WriteLine($"Fall at 50 m/s: shield 40 -> {healthComponent.shield}, health 110 -> {healthComponent.health}");

            // Commando rolls with secondary and special used up.
            new DodgeState { outer = scene.stateMachine, isAuthority = true }.OnEnter();
            // Both stocks start at 0 and the stub's OnEnter is empty, so any stock above 0 was set
            // by a hook.
            Console.WriteLine($"Roll: secondary stock {scene.skills.secondary.stock}, special stock {scene.skills.special.stock}");

            foreach (string token in new[] { "COMMANDO_UTILITY_DESCRIPTION", "ITEM_ELEMENTALRINGVOID_DESC", "ITEM_MONSTERSONSHRINEUSE_PICKUP",
                "ITEM_MONSTERSONSHRINEUSE_DESC", "ITEM_SHIELDONLY_PICKUP", "ITEM_SHIELDONLY_DESC" })
            {
                Console.WriteLine($"{token}: {Language.GetString(token)}");
            }
            foreach (ItemDef item in new[] { DLC1Content.Items.ElementalRingVoid, RoR2Content.Items.MonstersOnShrineUse, RoR2Content.Items.ShieldOnly })
            {
                Console.WriteLine($"LookingGlass {item.name} at 1 stack: {string.Join(", ", Scene.LookingGlassRows(item, 1))}");
            }

            // Unloaded, the game is vanilla again.
            scene.Dispose();
            // Same starting values as the first fall, so the two printed lines compare directly.
            healthComponent.health = 110f;
            healthComponent.shield = 40f;
            scene.events.OnCharacterHitGroundServer(body, 50f);
            Console.WriteLine($"Unloaded, the same fall: shield 40 -> {healthComponent.shield}, health 110 -> {healthComponent.health}");
        }
    }
}
