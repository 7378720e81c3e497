/*
 * Makes Commando's roll refresh the secondary and special skill cooldowns, and rewrites the
 * utility description to say so.
 */
using EntityStates;
using R2API;
using RoR2;

namespace PersonalBalancePatch.Changes.Survivors.Commando
{
    public class CommandoChanges
    {
        public static void Init()
        {
            On.EntityStates.Commando.DodgeState.OnEnter += DodgeState_OnEnter;

            LanguageAPI.Add("COMMANDO_UTILITY_DESCRIPTION", $"<style=cIsUtility>Roll</style> a short distance. <style=cIsUtility>Refreshes the cooldowns</style> of your other skills.", "en");
        }

        public static void Destroy()
        {
            On.EntityStates.Commando.DodgeState.OnEnter -= DodgeState_OnEnter;
        }
        /// <summary>
        /// Runs the vanilla roll first, then acts only on the authority instance, which owns the
        /// skills. A missing locator or skill slot is skipped.
        /// </summary>
        private static void DodgeState_OnEnter(On.EntityStates.Commando.DodgeState.orig_OnEnter orig, EntityStates.Commando.DodgeState self)
        {
            orig(self);

            if (!self.isAuthority)
            {
                return;
            }

            SkillLocator skillLocator = self.outer.GetComponent<SkillLocator>();

            if (!skillLocator)
            {
                return;
            }

            if (skillLocator.secondary)
            {
                // Each slot is reset under its own guard, so a loadout missing one still refreshes
                // the other.
                skillLocator.secondary.Reset();
            }
            if (skillLocator.special)
            {
                skillLocator.special.Reset();
            }
        }
    }
}
