/*
 * Pays a gold bounty, scaled by the run's difficulty, to the player whose master lands a kill, by
 * wrapping the game's death handler. Init attaches the hook and Destroy removes it.
 */
using RoR2;
using UnityEngine;
namespace PersonalBalancePatch.Changes.Economy
{
    public class KillBounty
    {
        // Gold paid to a player for each kill, before difficulty scaling (vanilla pays no bounty).
        private const float BountyGoldPerKill = 5f;

        public static void Init()
        {
            On.RoR2.GlobalEventManager.OnCharacterDeath += GlobalEventManager_OnCharacterDeath;
        }

        public static void Destroy()
        {
            On.RoR2.GlobalEventManager.OnCharacterDeath -= GlobalEventManager_OnCharacterDeath;
        }

        private static void GlobalEventManager_OnCharacterDeath(On.RoR2.GlobalEventManager.orig_OnCharacterDeath orig, GlobalEventManager self, DamageReport damageReport)
        {
            // The game's own death handling runs first, then the bounty is paid.
            orig(self, damageReport);

            CharacterMaster killer = damageReport.attackerMaster;
            // A null or destroyed attacker, or a master with no player controller, gets nothing.
            if (!killer || !killer.playerCharacterMasterController)
            {
                return;
            }

            // Needs Run.instance to be set. At difficulty 2.5, the 12.5 rounds half to even,
            // giving 12 gold.
            killer.GiveMoney((uint)Mathf.RoundToInt(BountyGoldPerKill * Run.instance.difficultyCoefficient));
        }
    }
}
