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
namespace PersonalBalancePatch.Changes.Items.Transcendence
{
    public class TranscendenceChanges
    {
        // Vanilla: delay 7 + 1 per stack, refill 2 + 1 per stack, slow trickle once full.
        private const float VanillaDelay = 7f;
        private const float VanillaRefill = 2f;
        private const float VanillaRate = 0.5f;
        private const float ExtraDelayPerStack = 1f;
        private const float ExtraRefillPerStack = 1f;

        // The stats-panel plugin, consumed through reflection so neither plugin
        // references the other, or needs the other installed.
        private const string LookingGlassGuid = "droppod.lookingglass";

        /// <summary>
        /// Filled by the out-of-danger hook and drained by Tick. Entries are dropped when their
        /// body dies or once they play.
        /// </summary>
        private static readonly List<PendingSound> pendingSounds = new List<PendingSound>();

        private struct PendingSound
        {
            public CharacterBody body;
            public float playAt;
        }

        public static void Init()
        {
            IL.RoR2.HealthComponent.ServerFixedUpdate += ServerFixedUpdate_IL;
            On.RoR2.CharacterBody.OnOutOfDangerChanged += CharacterBody_OnOutOfDangerChanged;
            LanguageAPI.Add(
                "ITEM_SHIELDONLY_PICKUP",
                BuildPickup(),
                "en"
            );
            LanguageAPI.Add(
                "ITEM_SHIELDONLY_DESC",
                BuildDescription(),
                "en"
            );
            if (Chainloader.PluginInfos.ContainsKey(LookingGlassGuid))
            {
                ItemCatalog.availability.CallWhenAvailable(PatchLookingGlass);
            }
        }

        public static void Destroy()
        {
            IL.RoR2.HealthComponent.ServerFixedUpdate -= ServerFixedUpdate_IL;
            On.RoR2.CharacterBody.OnOutOfDangerChanged -= CharacterBody_OnOutOfDangerChanged;
            pendingSounds.Clear();
        }

        /// <summary>
        /// Returns 0 when the component, body or inventory is missing, so callers fall back to
        /// vanilla behaviour.
        /// </summary>
        private static int Stacks(HealthComponent hc)
        {
            CharacterBody body = hc ? hc.body : null;
            return body && body.inventory
                ? body.inventory.GetItemCountEffective(RoR2Content.Items.ShieldOnly)
                : 0;
        }

        /// <summary>
        /// 1 stack gives an 8 s delay and a 3 s refill. 3 stacks give a 10 s delay and a 5 s
        /// refill.
        /// </summary>
        private static float DelaySeconds(int stacks) => VanillaDelay + ExtraDelayPerStack * stacks;
        private static float RefillSeconds(int stacks) => VanillaRefill + ExtraRefillPerStack * stacks;

        private static void ServerFixedUpdate_IL(ILContext il)
        {
            ILCursor c = new ILCursor(il);

            // 1) Delay. Vanilla gates the recharge on `body.outOfDanger`; right
            //    after that read, the bool and this HealthComponent go to
            //    ShieldMayRecharge, which also waits out the per-stack delay
            //    on the body stopwatch.
            if (c.TryGotoNext(
                    MoveType.After,
                    x => x.MatchCallOrCallvirt<CharacterBody>("get_outOfDanger")))
            {
                // The outOfDanger bool is on the stack. Pushing this HealthComponent lets the
                // delegate replace the bool with its own result.
                c.Emit(OpCodes.Ldarg_0);
                c.EmitDelegate<Func<bool, HealthComponent, bool>>(ShieldMayRecharge);
            }
            else
            {
                PersonalBalancePatchPlugin.Log.LogError(
                    "Transcendence: could not find get_outOfDanger in "
                  + "ServerFixedUpdate; recharge delay NOT changed.");
            }

            // 2) Refill time. Vanilla multiplies maxShield by 0.5:
            //        callvirt CharacterBody::get_maxShield
            //        ldc.r4 0.5
            //    -> pop the 0.5 and push our rate in its place.
            c.Index = 0;
            if (c.TryGotoNext(
                    MoveType.After,
                    x => x.MatchCallOrCallvirt<CharacterBody>("get_maxShield"),
                    x => x.MatchLdcR4(VanillaRate)))
            {
                // The 0.5 is dropped and a per-body rate is pushed. The multiply that follows then
                // uses our rate.
                c.Emit(OpCodes.Pop);      // the 0.5
                c.Emit(OpCodes.Ldarg_0);  // hc
                c.EmitDelegate<Func<HealthComponent, float>>(RefillRate);
            }
            else
            {
                PersonalBalancePatchPlugin.Log.LogError(
                    "Transcendence: could not find the shield refill rate in "
                  + "ServerFixedUpdate; refill time NOT changed.");
            }
        }

        private static void CharacterBody_OnOutOfDangerChanged(
            On.RoR2.CharacterBody.orig_OnOutOfDangerChanged orig,
            CharacterBody self)
        {
            // Vanilla plays the "shield recharged" sound the instant we leave
            // danger. For Transcendence that lands while the delay is still
            // holding the shield back, so schedule it for when it actually
            // starts to refill instead.
            //
            // Only when that moment is known to exist: a full shield changes
            // nothing, so there is nothing to announce.
            int stacks = self && self.inventory
                ? self.inventory.GetItemCountEffective(RoR2Content.Items.ShieldOnly)
                : 0;

            // Entering danger, or carrying no item, keeps vanilla behaviour, including its sound.
            if (stacks <= 0 || !self.outOfDanger)
            {
                orig(self);
                return;
            }

            HealthComponent hc = self.healthComponent;
            // A full shield won't refill, so there is nothing to announce.
            if (hc && hc.shield != hc.fullShield)
            {
                pendingSounds.Add(new PendingSound
                {
                    body = self,
                    playAt = Time.time + ExtraDelayPerStack * stacks
                });
            }

            // orig is skipped on this path, which silences the immediate sound. Stats are still
            // marked dirty here.
            self.MarkAllStatsDirty();
        }

        /// <summary>
        /// Called every Update: plays whatever the held-back refill is due now.
        /// </summary>
        public static void Tick()
        {
            // Iterates backwards so RemoveAt doesn't skip the next entry.
            for (int i = pendingSounds.Count - 1; i >= 0; i--)
            {
                PendingSound pending = pendingSounds[i];

                if (!pending.body)
                {
                    pendingSounds.RemoveAt(i);
                    continue;
                }
                if (Time.time < pending.playAt)
                {
                    continue;
                }

                // Removed before checking, so each entry plays at most once. If the check below
                // fails, the sound is dropped, not retried.
                pendingSounds.RemoveAt(i);

                HealthComponent hc = pending.body.healthComponent;

                // Fired only while actually refilling: out of danger and short
                // of full. Taking a hit in the meantime puts it back on hold.
                if (pending.body.outOfDanger && hc && hc.shield < hc.fullShield)
                {
                    // Holders of the shield booster also get its regen sound.
                    if (pending.body.inventory
                        && pending.body.inventory.GetItemCountEffective(DLC3Content.Items.ShieldBooster) > 0)
                    {
                        Util.PlaySound("Play_item_use_shieldBooster_regen", pending.body.gameObject);
                    }
                    Util.PlaySound("Play_item_proc_personal_shield_recharge", pending.body.gameObject);
                }
            }
        }

        /// <summary>Vanilla's out-of-danger test, plus an item-driven stopwatch.</summary>
        private static bool ShieldMayRecharge(bool outOfDanger, HealthComponent hc)
        {
            if (!outOfDanger)
            {
                return false;
            }

            int stacks = Stacks(hc);
            if (stacks <= 0)
            {
                // Without the item, the vanilla gate passes through untouched.
                return true;
            }

            // Same stopwatch vanilla reads.
            return hc.body.outOfDangerStopwatch >= DelaySeconds(stacks);
        }

        /// <summary>
        /// Share of maxShield refilled per second: vanilla's rate without the
        /// item, otherwise the whole shield over <see cref="RefillSeconds"/>.
        /// </summary>
        private static float RefillRate(HealthComponent hc)
        {
            int stacks = Stacks(hc);
            // With 1 stack: 1 / 3 ≈ 0.333 of maxShield per second, so a full refill takes 3 s.
            return stacks <= 0 ? VanillaRate : 1f / RefillSeconds(stacks);
        }

        // -----------------------------------------------------------------
        // Tooltips.
        // -----------------------------------------------------------------

        private static string BuildPickup()
        {
            return "Convert all your health into shield. Increase maximum health. Shields recharge more slowly.";
        }

        private static string BuildDescription()
        {
            return 
                "<style=cIsHealing>Convert</style> all but <style=cIsHealing>1 health</style> into " +
                "<style=cIsHealing>regenerating shields</style>. " +
                "<style=cIsHealing>Gain 50% " +
                "<style=cStack>(+25% per stack)</style> maximum health</style>. " +
                $"Shields start recharging <style=cIsDamage>{ExtraDelayPerStack:0.#}</style> " +
                $"<style=cStack>(+{ExtraDelayPerStack:0.#} per stack)</style> seconds later " +
                $"and take <style=cIsDamage>{ExtraRefillPerStack:0.#}</style> " +
                $"<style=cStack>(+{ExtraRefillPerStack:0.#} per stack)</style> seconds longer to refill.";
        }

        // -----------------------------------------------------------------
        // Stats panel (LookingGlass), reached through reflection so neither
        // plugin references the other.
        // -----------------------------------------------------------------

        private static void PatchLookingGlass()
        {
            IDictionary allItemDefinitions = (IDictionary)Chainloader.PluginInfos[LookingGlassGuid].Instance.GetType().Assembly
                .GetType("LookingGlass.ItemStatsNameSpace.ItemDefinitions")
                .GetField("allItemDefinitions")
                .GetValue(null);
            object definition = allItemDefinitions[(int)RoR2Content.Items.ShieldOnly.itemIndex];
            if (definition == null)
            {
                PersonalBalancePatchPlugin.Log.LogWarning(
                    "LookingGlass has no Transcendence entry.");
                return;
            }

            Type definitionType = definition.GetType();
            IList descriptions = (IList)definitionType.GetField("descriptions").GetValue(definition);
            // The first added label acts as a marker, so a repeat call won't add rows or wrap
            // twice.
            if (descriptions.Contains("Shield Recharge Delay: "))
            {
                return;
            }

            IList valueTypes = (IList)definitionType.GetField("valueTypes").GetValue(definition);
            IList measurementUnits = (IList)definitionType.GetField("measurementUnits").GetValue(definition);
            object utility = Enum.Parse(definitionType.GetNestedType("ValueType"), "Utility");
            object seconds = Enum.Parse(definitionType.GetNestedType("MeasurementUnits"), "Seconds");

            // Each label gets a matching value type and unit in the parallel lists. The order here
            // must match the values appended below.
            descriptions.Add("Shield Recharge Delay: ");
            valueTypes.Add(utility);
            measurementUnits.Add(seconds);

            descriptions.Add("Shield Refill Time: ");
            valueTypes.Add(utility);
            measurementUnits.Add(seconds);

            FieldInfo calculateField = definitionType.GetField("calculateValuesFlat");
            Func<int, List<float>> original = (Func<int, List<float>>)calculateField.GetValue(definition);
            // Keeps the original values and appends delay then refill, matching the label order
            // above.
            calculateField.SetValue(definition, new Func<int, List<float>>(stack =>
            {
                List<float> values = original(stack);
                values.Add(DelaySeconds(stack));
                values.Add(RefillSeconds(stack));
                return values;
            }));

            PersonalBalancePatchPlugin.Log.LogInfo("Patched LookingGlass stats for Transcendence.");
        }
    }
}
