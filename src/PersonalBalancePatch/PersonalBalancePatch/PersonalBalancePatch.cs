/*
 * Plugin entry point: Awake stores the logger and initialises each change class. Update drives the
 * Transcendence sound queue. OnDestroy calls each class's Destroy so their hooks are removed.
 */
using BepInEx;
using BepInEx.Logging;
using PersonalBalancePatch.Changes.Economy;
using PersonalBalancePatch.Changes.Global;
using PersonalBalancePatch.Changes.Items.DefiantGouge;
using PersonalBalancePatch.Changes.Items.SingularityBand;
using PersonalBalancePatch.Changes.Items.Transcendence;
using PersonalBalancePatch.Changes.Survivors.Commando;
using R2API.Utils;
using RoR2;
namespace PersonalBalancePatch
{
    /// <summary>
    /// The stats-panel plugin is a soft dependency, loaded first when present, and the item classes
    /// check for it before patching it. Every player must run the same mod version.
    /// </summary>
    [BepInDependency("com.bepis.r2api")]
    [BepInDependency("com.bepis.r2api.language")]
    [BepInDependency("droppod.lookingglass", BepInDependency.DependencyFlags.SoftDependency)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.EveryoneNeedSameModVersion)]
    [BepInPlugin(PluginGUID, PluginName, PluginVersion)]
    public class PersonalBalancePatchPlugin : BaseUnityPlugin
    {
        public const string PluginAuthor = "LANNETRA";
        public const string PluginName = "PersonalBalancePatch";
        public const string PluginGUID = $"{PluginAuthor}.{PluginName}";
        public const string PluginVersion = "1.0.0";

        internal static ManualLogSource Log;

        private void Awake()
        {
            // The logger is set before any Init because the change classes report hook failures
            // through this static field.
            Log = Logger;
            LunarCoinChanges.Init();
            VoidBand.Init();
            KillBounty.Init();
            DefiantGougeChanges.Init();
            TranscendenceChanges.Init();
            GlobalChanges.Init();
            CommandoChanges.Init();
        }
        private void Update()
        {
            // Tick runs every frame before the run check, so queued sounds are played or discarded
            // even outside a run.
            TranscendenceChanges.Tick();
            if (Run.instance == null)
            {
                return;
            }
            var myBody = PlayerCharacterMasterController.instances.Count > 0 ? PlayerCharacterMasterController.instances[0].master.GetBody() : null;
            if (myBody != null)
            {
            }
        }
        private void OnDestroy()
        {

            LunarCoinChanges.Destroy();
            VoidBand.Destroy();
            KillBounty.Destroy();
            DefiantGougeChanges.Destroy();
            TranscendenceChanges.Destroy();
            GlobalChanges.Destroy();
            CommandoChanges.Destroy();
        }
    }
}
