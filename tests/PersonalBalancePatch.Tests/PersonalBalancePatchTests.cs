using System.Collections.Generic;
using EntityStates.Commando;
using Example;
using LookingGlass.ItemStatsNameSpace;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using Xunit;

// Hooks and patches are process-wide.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PersonalBalancePatch.Tests
{
    public class PersonalBalancePatchTests
    {
        private const string ShieldSound = "Play_item_proc_personal_shield_recharge";

        /// <summary>
        /// Advances the scene by count calls to Step; the Transcendence sound test uses it to move
        /// time forward between shield and danger changes.
        /// </summary>
        private static void Steps(Scene scene, int count)
        {
            for (int i = 0; i < count; i++)
            {
                scene.Step();
            }
        }

        /// <summary>
        /// The report carries only the attacker; a null attacker is allowed, and the bounty test
        /// uses it to check that an unowned kill pays no one.
        /// </summary>
        private static void Kill(Scene scene, CharacterMaster attacker)
        {
            scene.events.OnCharacterDeath(new DamageReport { attackerMaster = attacker });
        }

        /// <summary>
        /// The prefab is named after the projectile, and damage starts at 100, so any changed
        /// damage reads directly as a multiple of 100.
        /// </summary>
        private static void Fire(Scene scene, string projectile)
        {
            scene.projectiles.FireProjectile(new FireProjectileInfo { projectilePrefab = new GameObject(projectile), damage = 100f });
        }

        /// <summary>
        /// isAuthority chooses whether the roll is handled as this client's own; only an authority
        /// roll should refresh skills.
        /// </summary>
        private static void Roll(Scene scene, bool isAuthority)
        {
            new DodgeState { outer = scene.stateMachine, isAuthority = isAuthority }.OnEnter();
        }

        [Fact]
        public void UnloadingRestoresVanilla()
        {
            // Disposed before anything runs, so every call below goes through the game methods
            // with no plug-in hooks in place.
            Scene scene = new Scene();
            scene.Dispose();
            scene.player.lunarCoinChanceMultiplier = 100f;
            Kill(scene, scene.master);
            scene.events.OnCharacterHitGroundServer(scene.body, 50f);
            Fire(scene, "ElementalRingVoidBlackHole");
            scene.body.AddTimedBuff(DLC1Content.Buffs.ElementalRingVoidCooldown, 20f);
            Roll(scene, true);
            // Once unloaded, one 20 s cooldown call leaves one stack, and a roll refreshes
            // nothing; the loaded plug-in gives 13 stacks and one stock.
            Assert.Equal((1, 0), (scene.body.GetBuffCount(DLC1Content.Buffs.ElementalRingVoidCooldown), scene.skills.secondary.stock));
            // Vanilla behaviour halves the multiplier on a kill (100 to 50) and pays no bounty.
            Assert.Equal((50f, 0u), (scene.player.lunarCoinChanceMultiplier, scene.master.money));
            Assert.Equal((0f, 95f), (scene.healthComponent.shield, scene.healthComponent.health));
            Assert.Equal(100f, scene.projectiles.firedProjectiles[0].damage);
        }

        [Fact]
        public void LunarCoinChanceDoesNotDecay()
        {
            using Scene scene = new Scene();
            // With the plug-in loaded, two kills must leave 100 where one unloaded kill gives 50.
            scene.player.lunarCoinChanceMultiplier = 100f;
            Kill(scene, scene.master);
            Kill(scene, scene.master);
            Assert.Equal(100f, scene.player.lunarCoinChanceMultiplier);
        }

        [Fact]
        public void KillBountyPaysOnlyPlayers()
        {
            using Scene scene = new Scene();
            CharacterMaster monster = new GameObject("LemurianMaster").AddComponent<CharacterMaster>();
            Kill(scene, scene.master);
            Kill(scene, monster);
            // A kill with no attacker must not throw.
            Kill(scene, null);
            // Only the player's single kill pays, so 12 is the bounty for one kill; the monster
            // master gets nothing.
            Assert.Equal((12u, 0u), (scene.master.money, monster.money));
        }

        [Fact]
        public void SingularityBandHitsHarderAndRechargesIn13Seconds()
        {
            using Scene scene = new Scene();
            BuffDef cooldown = DLC1Content.Buffs.ElementalRingVoidCooldown;
            BuffDef otherBuff = new BuffDef();
            Fire(scene, "ElementalRingVoidBlackHole");
            Fire(scene, "FMJ");
            // Twenty cooldown stacks with durations of 1 to 20 s.
            for (int seconds = 1; seconds <= 20; seconds++)
            {
                scene.body.AddTimedBuff(cooldown, seconds);
            }
            scene.body.AddTimedBuff(otherBuff, 20f);
            // Only the band's black hole is scaled, 100 to 150; the FMJ projectile keeps 100.
            Assert.Equal((150f, 100f), (scene.projectiles.firedProjectiles[0].damage, scene.projectiles.firedProjectiles[1].damage));
            // Thirteen of the twenty cooldown stacks remain, matching a 13 s recharge, while a 20
            // s stack of an unrelated buff stays.
            Assert.Equal((13, 1), (scene.body.GetBuffCount(cooldown), scene.body.GetBuffCount(otherBuff)));
        }

        [Fact]
        public void DefiantGougeShrineFailureSummonsAnEncounter()
        {
            using Scene scene = new Scene();
            scene.body.inventory.GiveItem(RoR2Content.Items.MonstersOnShrineUse, 2);
            int uses = 0;
            // uses is incremented after each call, before the chat check, so a failure on the
            // third use leaves uses at 3 and two successful purchases. The cap of 100 keeps the
            // loop from running forever; if no failure occurs, Assert.Single below fails.
            for (; uses < 100 && Chat.log.Count == 0; uses++)
            {
                // No effect may appear before the failure; the one effect checked at the end must
                // come from the failure itself.
                Assert.Empty(EffectManager.spawnedEffects);
                scene.shrine.AddShrineStack(scene.interactor);
            }
            CombatDirector encounter = Assert.Single(UnityEngine.Networking.NetworkServer.spawnedObjects).GetComponent<CombatDirector>();
            Assert.Equal(new[] { "<style=cShrine>Commando prayed to the wrong god...</color>" }, Chat.log);
            Assert.Equal(uses - 1, scene.shrine.successfulPurchaseCount);
            // The summoned encounter is fixed at 240 monster credit and a Stone Golem card.
            Assert.Equal((240f, "Stone Golem"), (encounter.monsterCredit, encounter.currentMonsterCard.name));
            Assert.Equal(LegacyResourcesAPI.resources[Scene.EffectPath], Assert.Single(EffectManager.spawnedEffects));
        }

        [Fact]
        public void DefiantGougeFailureChanceShrinksPerStackNeverAboveTheShrines()
        {
            // -1 marks that the hook never ran.
            float seen = -1f;
            On.RoR2.ShrineChanceBehavior.hook_AddShrineStack watch = (orig, self, activator) =>
            {
                seen = self.failureChance;
                orig(self, activator);
            };
            // Added before the plug-in loads, so the plug-in's hook runs around it.
            On.RoR2.ShrineChanceBehavior.AddShrineStack += watch;
            using Scene scene = new Scene();
            // Sets the shrine's own chance, makes one use, and returns the chance the watch hook
            // saw inside the plug-in's hook; the shrine's stored value must be unchanged
            // afterwards.
            float ChanceSeen(float shrineChance)
            {
                scene.shrine.failureChance = shrineChance;
                scene.shrine.AddShrineStack(scene.interactor);
                Assert.Equal(shrineChance, scene.shrine.failureChance);
                return seen;
            }
            Assert.Equal(0.45f, ChanceSeen(0.45f));
            scene.body.inventory.GiveItem(RoR2Content.Items.MonstersOnShrineUse);
            // With one gouge, a 0.45 shrine fails at 0.25, and a 0.1 shrine stays at 0.1 rather
            // than being raised.
            Assert.Equal((0.25f, 0.1f), (ChanceSeen(0.45f), ChanceSeen(0.1f)));
            scene.body.inventory.GiveItem(RoR2Content.Items.MonstersOnShrineUse, 2);
            // Three gouges in total lower the 0.45 shrine to 0.16, compared to five decimal
            // places.
            Assert.Equal(0.16f, ChanceSeen(0.45f), 5);
            // Unsubscribing is needed because hooks persist across tests for the whole process.
            On.RoR2.ShrineChanceBehavior.AddShrineStack -= watch;
        }

        [Fact]
        public void VanillaDefiantGougeTriggerNeverFires()
        {
            // Not in a using block, because the test disposes it halfway through.
            Scene scene = new Scene();
            scene.body.inventory.GiveItem(RoR2Content.Items.MonstersOnShrineUse);
            // With a gouge held and the plug-in loaded, interacting with the shrine must spawn
            // nothing; after Dispose the same call spawns one effect.
            scene.events.OnInteractionBegin(scene.interactor, scene.shrine.gameObject);
            Assert.Empty(EffectManager.spawnedEffects);
            scene.Dispose();
            scene.events.OnInteractionBegin(scene.interactor, scene.shrine.gameObject);
            Assert.Single(EffectManager.spawnedEffects);
        }

        [Fact]
        public void TranscendenceDelaysAndSlowsTheRefillAndHoldsTheSoundBack()
        {
            using Scene scene = new Scene();
            (float startsAfter, float takes, List<string> sounds) = scene.RechargeShield();
            // Without Transcendence the refill starts after 7 s, takes 2 s, and its sound plays at
            // 7 s.
            Assert.Equal((7f, 2f), (startsAfter, takes));
            Assert.Equal(new[] { "7 s: " + ShieldSound }, sounds);

            scene.body.inventory.GiveItem(RoR2Content.Items.ShieldOnly, 2);
            scene.body.inventory.GiveItem(DLC3Content.Items.ShieldBooster);
            (startsAfter, takes, sounds) = scene.RechargeShield();
            // Two Transcendence stacks plus a ShieldBooster give a 9 s delay and a 4 s refill; the
            // booster sound and the shield sound both play at 9 s.
            Assert.Equal((9f, 4f), (startsAfter, takes));
            Assert.Equal(new[] { "9 s: Play_item_use_shieldBooster_regen", "9 s: " + ShieldSound }, sounds);
        }

        [Fact]
        public void TranscendenceDropsTheHeldBackSoundWhenFullOrHitAgain()
        {
            using Scene scene = new Scene();
            scene.body.inventory.GiveItem(RoR2Content.Items.ShieldOnly, 2);
            // The shield is full here, so no recharge sound may play.
            Steps(scene, 30);
            scene.healthComponent.shield = 0f;
            scene.body.outOfDangerStopwatch = 0f;
            Steps(scene, 30);
            // Resetting the stopwatch again counts as a new hit before the held-back sound plays.
            scene.body.outOfDangerStopwatch = 0f;
            Steps(scene, 20);
            Assert.Empty(Util.playedSounds);
        }

        [Fact]
        public void FallDamageCountsTheShield()
        {
            using Scene scene = new Scene();
            scene.events.OnCharacterHitGroundServer(scene.body, 50f);
            // The same 50 fall damage that leaves health at 95 once unloaded leaves 75 here; the
            // shield is 0 either way.
            Assert.Equal((0f, 75f), (scene.healthComponent.shield, scene.healthComponent.health));
        }

        [Fact]
        public void RollRefreshesSecondaryAndSpecialOnlyOnTheAuthority()
        {
            using Scene scene = new Scene();
            Roll(scene, false);
            Assert.Equal((0, 0), (scene.skills.secondary.stock, scene.skills.special.stock));
            Roll(scene, true);
            Assert.Equal((1, 1), (scene.skills.secondary.stock, scene.skills.special.stock));
        }

        [Fact]
        public void LookingGlassShowsTheNewRows()
        {
            using Scene scene = new Scene();
            Assert.Equal(new[] { "Recharge Time: 13" }, Scene.LookingGlassRows(DLC1Content.Items.ElementalRingVoid, 1));
            Assert.Equal(new[] { "Shrine of Chance Failure: 0.25" }, Scene.LookingGlassRows(RoR2Content.Items.MonstersOnShrineUse, 1));
            // Same values the gameplay tests check: 13 s recharge, 0.25 failure at one gouge, 9 s
            // and 4 s at two Transcendence stacks.
            Assert.Equal(new[] { "Shield Recharge Delay: 9", "Shield Refill Time: 4" }, Scene.LookingGlassRows(RoR2Content.Items.ShieldOnly, 2));
        }

        [Fact]
        public void LoadsWithoutLookingGlass()
        {
            // The definitions dictionary is static, so earlier tests have already filled it; it is
            // cleared first so the empty check below means anything.
            ItemDefinitions.allItemDefinitions.Clear();
            using Scene scene = new Scene(withLookingGlass: false);
            Assert.Empty(ItemDefinitions.allItemDefinitions);
            // The roll still refreshing the secondary shows that the other hooks loaded even
            // without LookingGlass.
            Roll(scene, true);
            Assert.Equal(1, scene.skills.secondary.stock);
        }
    }
}
