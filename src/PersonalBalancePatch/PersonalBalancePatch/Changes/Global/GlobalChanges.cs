/*
 * Raises fall damage for bodies with shields by rewriting the server's hit-ground handler so the
 * max-health value it reads becomes max health plus max shield. Init attaches the IL edit and
 * Destroy removes it.
 */
using System;
using Mono.Cecil.Cil;
using MonoMod.Cil;
using RoR2;
namespace PersonalBalancePatch.Changes.Global
{
    public class GlobalChanges
    {
        public static void Init()
        {
            IL.RoR2.GlobalEventManager.OnCharacterHitGroundServer += HitGround_IL;
        }

        public static void Destroy()
        {
            IL.RoR2.GlobalEventManager.OnCharacterHitGroundServer -= HitGround_IL;
        }

        private static void HitGround_IL(ILContext il)
        {
            ILCursor c = new ILCursor(il);

            // Fall damage reads characterBody.maxHealth; add the shield to it.
            if (c.TryGotoNext(
                    MoveType.After,
                    x => x.MatchLdarg(1),
                    x => x.MatchCallOrCallvirt<CharacterBody>("get_maxHealth")))
            {
                // The cursor sits just after get_maxHealth, so that float is already on the stack.
                // Pushing the body as argument 1 lets the delegate replace it: 100 health and 50
                // shield give 150, and a missing body adds no shield.
                c.Emit(OpCodes.Ldarg_1);
                c.EmitDelegate<Func<float, CharacterBody, float>>(FallDamagePool);
            }
            else
            {
                PersonalBalancePatchPlugin.Log.LogError(
                    "Global: could not find maxHealth in OnCharacterHitGroundServer; "
                  + "fall damage NOT changed.");
            }
        }
        private static float FallDamagePool(float maxHealth, CharacterBody body)
        {
            return maxHealth + (body ? body.maxShield : 0f);
        }
    }
}
