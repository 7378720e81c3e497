/*
 * Replaces the Defiant Gouge item's shrine behaviour by blinding vanilla's own trigger in the
 * interaction handler to the item. A hook on Shrine of Chance stacking then lowers the shrine's
 * failure chance while the original method runs. When the purchase count shows a failure, the hook
 * spawns a scaled combat encounter at the shrine. One per-stack formula feeds both the hook and
 * the optional stats-panel patch, so both show the same number. That panel patch is deferred until
 * the item catalog exists, because it looks items up by item index.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using Mono.Cecil.Cil;
using MonoMod.Cil;
using R2API;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using Random = UnityEngine.Random;
using SubjectFormatChatMessage = RoR2.Chat.SubjectFormatChatMessage;
namespace PersonalBalancePatch.Changes.Items.DefiantGouge
{
    public class DefiantGougeChanges
    {
        // Failure chance at one stack (the vanilla first-stack value).
        private const float FailureAtOneStack = 0.25f;

        // Each extra stack multiplies the failure chance by this, so it
        // shrinks toward 0 without reaching it.
        private const float FailureMultiplierPerExtraStack = 0.8f;

        // Spawn credit per stack handed to the encounter's director.
        private const float CreditPerStack = 80f;
        // The stats-panel plugin, consumed through reflection so neither plugin
        // references the other, or needs the other installed.
        private const string LookingGlassGuid = "droppod.lookingglass";

        /// <summary>
        /// Registers both hooks, the tooltip and chat tokens, and the deferred panel patch only if
        /// the stats-panel plugin is loaded. Destroy removes the two hooks but not the tokens.
        /// </summary>
        public static void Init()
        {
            IL.RoR2.GlobalEventManager.OnInteractionBegin += DisableVanillaTrigger;
            On.RoR2.ShrineChanceBehavior.AddShrineStack += ShrineChanceBehavior_AddShrineStack;
            LanguageAPI.Add(
                "ITEM_MONSTERSONSHRINEUSE_PICKUP",
                BuildPickup(),
                "en"
            );
            LanguageAPI.Add(
                "ITEM_MONSTERSONSHRINEUSE_DESC",
                BuildDescription(),
                "en"
            );
            LanguageAPI.Add("PERSONALBALANCEPATCH_GOUGE_WRONG_GOD", "<style=cShrine>{0} prayed to the wrong god...</color>", "en");
            LanguageAPI.Add("PERSONALBALANCEPATCH_GOUGE_WRONG_GOD_2P", "<style=cShrine>You prayed to the wrong god...</color>", "en");
            if (Chainloader.PluginInfos.ContainsKey(LookingGlassGuid))
            {
                ItemCatalog.availability.CallWhenAvailable(PatchLookingGlass);
            }
        }

        public static void Destroy()
        {
            IL.RoR2.GlobalEventManager.OnInteractionBegin -= DisableVanillaTrigger;
            On.RoR2.ShrineChanceBehavior.AddShrineStack -= ShrineChanceBehavior_AddShrineStack;
        }

        /// <summary>
        /// The failure chance decays geometrically from 25%: 1 stack gives 0.25, and 3 stacks give
        /// 0.25 × 0.8² = 0.16. Zero or negative stacks are clamped to the one-stack value.
        /// </summary>
        private static float FailureChance(int stacks)
        {
            return FailureAtOneStack * Mathf.Pow(FailureMultiplierPerExtraStack, Mathf.Max(1, stacks) - 1);
        }

        /// <summary>
        /// Makes vanilla read a MonstersOnShrineUse count of zero in
        /// OnInteractionBegin, so its own trigger never fires.
        /// </summary>
        private static void DisableVanillaTrigger(ILContext il)
        {
            ILCursor c = new ILCursor(il);

            if (!c.TryGotoNext(
                    MoveType.After,
                    x => x.MatchLdsfld(typeof(RoR2Content.Items), nameof(RoR2Content.Items.MonstersOnShrineUse)),
                    x => x.MatchCallvirt(typeof(Inventory), nameof(Inventory.GetItemCountEffective))))
            {
                PersonalBalancePatchPlugin.Log.LogError(
                    "DefiantGouge: could not find the item-count read in "
                  + "OnInteractionBegin; vanilla trigger is NOT disabled.");
                // When the match fails, the method body is left as vanilla wrote it.
                return;
            }

            // [inventory, count]: drop the count, force zero.
            c.Emit(OpCodes.Pop);
            c.Emit(OpCodes.Ldc_I4_0);
        }

        private static void ShrineChanceBehavior_AddShrineStack(On.RoR2.ShrineChanceBehavior.orig_AddShrineStack orig, ShrineChanceBehavior self, Interactor activator)
        {
            int stacks = 0;
            // An activator may lack a body or an inventory. Both cases count as zero stacks and
            // fall through to the unmodified shrine.
            CharacterBody body = activator ? activator.GetComponent<CharacterBody>() : null;
            if (body && body.inventory)
            {
                stacks = body.inventory.GetItemCountEffective(RoR2Content.Items.MonstersOnShrineUse);
            }

            // Clients and players without the item get plain vanilla behaviour. The failure-chance
            // change and the punishment only run on the server.
            if (!NetworkServer.active || stacks <= 0)
            {
                orig(self, activator);
                return;
            }

            // The shrine's own value is saved so the lowered chance applies to this one roll only.
            float originalFailureChance = self.failureChance;
            int purchasesBefore = self.successfulPurchaseCount;

            // Min keeps the item from ever raising the chance: a shrine already below the
            // formula's value stays where it is.
            self.failureChance = Mathf.Min(originalFailureChance, FailureChance(stacks));

            try
            {
                orig(self, activator);
            }
            finally
            {
                // The value is restored in finally, so an exception inside the original method
                // cannot leave the shrine at the lowered chance for the next user.
                self.failureChance = originalFailureChance;
            }

            // successfulPurchaseCount only rises on a successful purchase, so
            // an unchanged value means the shrine failed.
            if (self.successfulPurchaseCount == purchasesBefore)
            {
                Punish(self, activator, body, stacks);
            }
        }

        /// <summary>
        /// Broadcasts the failure line, then builds a combat encounter at the shrine. Each bail-out
        /// after NetworkServer.Spawn destroys the spawned root so no empty encounter lingers. The
        /// check before the spawn returns with only the chat line sent.
        /// </summary>
        private static void Punish(ShrineChanceBehavior shrine, Interactor activator, CharacterBody body, int stacks)
        {
            SubjectFormatChatMessage msg = new SubjectFormatChatMessage
            {
                subjectAsCharacterBody = body
            };
            msg.baseToken = "PERSONALBALANCEPATCH_GOUGE_WRONG_GOD";
            Chat.SendBroadcastChat(msg);

            GameObject encounterPrefab = LegacyResourcesAPI.Load<GameObject>(
                "Prefabs/NetworkedObjects/Encounters/MonstersOnShrineUseEncounter");

            // Without a stage there is no difficulty coefficient to scale the credit, so nothing
            // is spawned.
            if (!encounterPrefab || !Stage.instance)
            {
                return;
            }

            Vector3 spawnPosition = shrine.transform.position;

            GameObject encounterRoot = UnityEngine.Object.Instantiate(encounterPrefab, spawnPosition, Quaternion.identity);
            NetworkServer.Spawn(encounterRoot);

            CombatDirector director = encounterRoot.GetComponent<CombatDirector>();
            if (!director)
            {
                NetworkServer.Destroy(encounterRoot);
                return;
            }

            // Credit grows with stacks and with the stage's entry difficulty: 2 stacks at
            // coefficient 1.5 give 80 × 1.5 × 2 = 240.
            float monsterCredit = CreditPerStack * Stage.instance.entryDifficultyCoefficient * stacks;
            // A null card means no monster fits this budget, and the encounter is then torn down.
            DirectorCard chosenMonsterCard = director.SelectMonsterCardForCombatShrine(monsterCredit);
            if (chosenMonsterCard == null)
            {
                NetworkServer.Destroy(encounterRoot);
                return;
            }

            director.CombatShrineActivation(activator, monsterCredit, chosenMonsterCard);

            // Vanilla's punishment burst, after the encounter so a refused
            // spawn leaves only the "wrong god" line and no puff.
            GameObject fxPrefab = LegacyResourcesAPI.Load<GameObject>("Prefabs/Effects/MonstersOnShrineUse");
            EffectManager.SpawnEffect(fxPrefab, new EffectData
            {
                origin = spawnPosition,
                rotation = Quaternion.identity
            }, true);
        }

        // -----------------------------------------------------------------
        // Tooltips.
        // -----------------------------------------------------------------

        private static string BuildPickup()
        {
            return "Shrines of Chance fail less often, but failing summons enemies nearby.";
        }

        private static string BuildDescription()
        {
            // These figures are derived from the constants, so the text follows any change to
            // them: 0.25 gives 25, and 1 − 0.8 gives 20.
            int  failurePct      = Mathf.RoundToInt(FailureAtOneStack * 100f);
            int  failureReducePct = Mathf.RoundToInt((1f - FailureMultiplierPerExtraStack) * 100f);

            return
                $"<style=cIsUtility>Shrines of Chance</style> fail much less often: " +
                $"failure chance becomes <style=cIsUtility>{failurePct}%</style> " +
                $"<style=cStack>(each additional stack reduces it by {failureReducePct}%, multiplicatively)</style>. " +
                "<style=cIsHealth>A failed Shrine of Chance summons enemies</style> nearby. " +
                "<style=cIsUtility>Scales over time.</style>";
        }

        // -----------------------------------------------------------------
        // Stats panel (LookingGlass), reached through reflection so neither
        // plugin references the other.
        // -----------------------------------------------------------------

        private static void PatchLookingGlass()
        {
            // Each reflective lookup feeds straight into the next, so these type and field names
            // must match the panel plugin's own exactly.
            IDictionary allItemDefinitions = (IDictionary)Chainloader.PluginInfos[LookingGlassGuid].Instance.GetType().Assembly
                .GetType("LookingGlass.ItemStatsNameSpace.ItemDefinitions")
                .GetField("allItemDefinitions")
                .GetValue(null);
            // Definitions are keyed by the item's integer index, which is why this runs only once
            // the item catalog is available.
            object definition = allItemDefinitions[(int)RoR2Content.Items.MonstersOnShrineUse.itemIndex];
            if (definition == null)
            {
                PersonalBalancePatchPlugin.Log.LogWarning(
                    "LookingGlass has no Defiant Gouge entry.");
                return;
            }

            Type definitionType = definition.GetType();
            IList descriptions = (IList)definitionType.GetField("descriptions").GetValue(definition);
            const string label = "Shrine of Chance Failure: ";
            // The label doubles as a marker, so a second run adds no duplicate row.
            if (descriptions.Contains(label))
            {
                return;
            }

            // Descriptions, value types and units are parallel lists. One entry is appended to
            // each so the new row stays aligned with the value appended below.
            descriptions.Add(label);
            ((IList)definitionType.GetField("valueTypes").GetValue(definition))
                .Add(Enum.Parse(definitionType.GetNestedType("ValueType"), "Utility"));
            ((IList)definitionType.GetField("measurementUnits").GetValue(definition))
                .Add(Enum.Parse(definitionType.GetNestedType("MeasurementUnits"), "Percentage"));

            FieldInfo calculateField = definitionType.GetField("calculateValuesFlat");
            // The panel's existing calculation is wrapped rather than replaced. Its values come
            // first and the failure chance is appended last, matching the row added above; for
            // example, 3 stacks append 0.16.
            Func<int, List<float>> original = (Func<int, List<float>>)calculateField.GetValue(definition);
            calculateField.SetValue(definition, new Func<int, List<float>>(stack =>
            {
                List<float> values = original(stack);
                values.Add(FailureChance(stack));
                return values;
            }));

            PersonalBalancePatchPlugin.Log.LogInfo("Patched LookingGlass stats for Defiant Gouge.");
        }
    }
}
