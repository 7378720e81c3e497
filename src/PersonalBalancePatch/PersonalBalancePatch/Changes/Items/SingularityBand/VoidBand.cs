/*
 * Adjusts the Singularity Band. Every fired projectile whose prefab is the band's black hole has
 * its damage scaled by 1.5 before the original fire call. Requests for the band's cooldown buff
 * that run longer than the vanilla recharge time are dropped. Init also replaces the item
 * description with text built from the constants. When the stats-panel plugin is loaded, Init
 * defers a panel patch until the item catalog exists, so the item's index is valid.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Bootstrap;
using R2API;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
namespace PersonalBalancePatch.Changes.Items.SingularityBand
{
    public class VoidBand
    {
        private const float VanillaFlatDamage = 150f;
        private const float ExtraFlatDamagePerStack = 150f;
        /// <summary>
        /// This value is the cap in the cooldown-buff hook and also the recharge figure shown in
        /// the description and the panel.
        /// </summary>
        private const float VanillaRechargeSeconds = 13f;

        // The stats-panel plugin, consumed through reflection so neither plugin
        // references the other, or needs the other installed.
        private const string LookingGlassGuid = "droppod.lookingglass";

        public static void Init()
        {
            LanguageAPI.Add("ITEM_ELEMENTALRINGVOID_DESC", BuildDescription(), "en");
            On.RoR2.Projectile.ProjectileManager.FireProjectile_FireProjectileInfo += FireProjectile_FireProjectileInfo;
            On.RoR2.CharacterBody.AddTimedBuff_BuffDef_float += CharacterBody_AddTimedBuff_BuffDef_float;
            if(Chainloader.PluginInfos.ContainsKey(LookingGlassGuid))
            {
                ItemCatalog.availability.CallWhenAvailable(PatchLookingGlass);
            }
        }

        public static void Destroy()
        {
            On.RoR2.Projectile.ProjectileManager.FireProjectile_FireProjectileInfo -= FireProjectile_FireProjectileInfo;
            On.RoR2.CharacterBody.AddTimedBuff_BuffDef_float -= CharacterBody_AddTimedBuff_BuffDef_float;
        }

        private static void FireProjectile_FireProjectileInfo(On.RoR2.Projectile.ProjectileManager.orig_FireProjectile_FireProjectileInfo orig, ProjectileManager self, FireProjectileInfo info)
        {
            // The projectile is matched by prefab name, and the scaled info is what orig receives:
            // 100 damage becomes 150.
            if (info.projectilePrefab && info.projectilePrefab.name == "ElementalRingVoidBlackHole")
            {
                info.damage *= 1.5f;
            }
            orig(self, info);
        }

        private static void CharacterBody_AddTimedBuff_BuffDef_float(On.RoR2.CharacterBody.orig_AddTimedBuff_BuffDef_float orig,
            CharacterBody self, BuffDef buffDef, float duration)
        {
            // A cooldown request of 13 seconds or less passes through unchanged. A longer one
            // returns before orig, so that call applies no cooldown buff.
            if(buffDef == DLC1Content.Buffs.ElementalRingVoidCooldown && duration > VanillaRechargeSeconds)
            {
                return;
            }
            orig(self, buffDef, duration);
        }

        // -----------------------------------------------------------------
        // Description
        // -----------------------------------------------------------------

        private static string BuildDescription()
        {
            // The :0.# format prints the recharge time as 13, without a trailing decimal.
            return "Hits that deal <style=cIsDamage>more than 400% damage</style> also fire a black hole that " +
                   "<style=cIsUtility>draws enemies within 15m into its center</style>. " +
                   "Lasts <style=cIsUtility>5</style> seconds before collapsing, dealing " +
                   $"<style=cIsDamage>{VanillaFlatDamage}%</style> <style=cStack>(+{ExtraFlatDamagePerStack}% per stack)</style> TOTAL damage. " +
                   $"Recharges every <style=cIsUtility>{VanillaRechargeSeconds:0.#}</style> seconds. " +
                   "<style=cIsVoid>Corrupts all Runald's and Kjaro's Bands</style>.";
        }

        // -----------------------------------------------------------------
        // Stats panel (LookingGlass), reached through reflection so neither
        // plugin references the other.
        // -----------------------------------------------------------------

        private static void PatchLookingGlass()
        {
            // This takes the same reflective route into the panel plugin's definition table as the
            // other item patches, so the names must match its types exactly.
            IDictionary allItemDefinitions = (IDictionary)Chainloader.PluginInfos[LookingGlassGuid].Instance.GetType().Assembly
                .GetType("LookingGlass.ItemStatsNameSpace.ItemDefinitions")
                .GetField("allItemDefinitions")
                .GetValue(null);
            object definition = allItemDefinitions[(int)DLC1Content.Items.ElementalRingVoid.itemIndex];
            if (definition == null)
            {
                PersonalBalancePatchPlugin.Log.LogWarning(
                    "LookingGlass has no Singularity Band entry.");
                return;
            }

            Type definitionType = definition.GetType();
            IList descriptions = (IList)definitionType.GetField("descriptions").GetValue(definition);
            const string label = "Recharge Time: ";
            // The row is added only once, but the flat calculation below is overwritten on every
            // run rather than wrapped.
            if (!descriptions.Contains(label))
            {
                descriptions.Add(label);
                ((IList)definitionType.GetField("valueTypes").GetValue(definition))
                    .Add(Enum.Parse(definitionType.GetNestedType("ValueType"), "Utility"));
                ((IList)definitionType.GetField("measurementUnits").GetValue(definition))
                    .Add(Enum.Parse(definitionType.GetNestedType("MeasurementUnits"), "Seconds"));
            }

            // Replaces the panel's calculation outright with three values: 1.5 per stack, a
            // constant 1, and the recharge seconds. For example, 2 stacks yield 3, 1 and 13.
            definitionType.GetField("calculateValuesFlat").SetValue(definition,
                new Func<int, List<float>>(stack => new List<float> { stack * 1.5f, 1f, VanillaRechargeSeconds }));

            PersonalBalancePatchPlugin.Log.LogInfo("Patched LookingGlass stats for Singularity Band.");
        }
    }
}
