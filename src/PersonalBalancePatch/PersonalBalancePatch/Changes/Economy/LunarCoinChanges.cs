/*
 * Stops a player killer's lunar-coin chance from shrinking, by wrapping the game's death handler.
 * Init attaches the hook and Destroy removes it.
 */
using RoR2;
namespace PersonalBalancePatch.Changes.Economy
{
    public class LunarCoinChanges
    {
        public static void Init()
        {
            On.RoR2.GlobalEventManager.OnCharacterDeath += GlobalEventManager_OnCharacterDeath;
        }

        public static void Destroy()
        {
            On.RoR2.GlobalEventManager.OnCharacterDeath -= GlobalEventManager_OnCharacterDeath;
        }

        // Vanilla halves the killer's lunar-coin chance each time a coin drops;
        // note it before the kill and put it back after.
        private static void GlobalEventManager_OnCharacterDeath(On.RoR2.GlobalEventManager.orig_OnCharacterDeath orig, GlobalEventManager self, DamageReport damageReport)
        {
            // A missing attacker, or one that is not a player, passes straight to the game's
            // handler.
            PlayerCharacterMasterController player = damageReport.attackerMaster ? damageReport.attackerMaster.playerCharacterMasterController : null;
            if (!player)
            {
                orig(self, damageReport);
                return;
            }

            float lunarCoinChance = player.lunarCoinChanceMultiplier;
            orig(self, damageReport);
            // For example, 0.5 is saved, a drop halves it to 0.25, and 0.5 is written back. If
            // orig throws, nothing is restored.
            player.lunarCoinChanceMultiplier = lunarCoinChance;
        }
    }
}
