// Stand-in for the LookingGlass plug-in (GUID droppod.lookingglass), the item stats panel: one
// empty definition per catalog item, made when the item catalog becomes available.
using System;
using System.Collections.Generic;
using BepInEx;
using RoR2;

namespace LookingGlass
{
    [BepInPlugin(PluginGUID, "LookingGlass", "1.0.0")]
    public class LookingGlassPlugin : BaseUnityPlugin
    {
        public const string PluginGUID = "droppod.lookingglass";

        private void Awake()
        {
            ItemCatalog.availability.CallWhenAvailable(ItemStatsNameSpace.ItemDefinitions.RegisterItemStatsDefs);
        }
    }
}

namespace LookingGlass.ItemStatsNameSpace
{
    public class ItemStatsDef
    {
        public enum ValueType
        {
            Utility
        }

        public enum MeasurementUnits
        {
            Seconds,
            Percentage
        }

        public List<string> descriptions = new List<string>();
        public List<ValueType> valueTypes = new List<ValueType>();
        public List<MeasurementUnits> measurementUnits = new List<MeasurementUnits>();
        public Func<int, List<float>> calculateValuesFlat = stack => new List<float>();
    }

    public static class ItemDefinitions
    {
        public static readonly Dictionary<int, ItemStatsDef> allItemDefinitions = new Dictionary<int, ItemStatsDef>();

        internal static void RegisterItemStatsDefs()
        {
            foreach (ItemDef itemDef in ItemCatalog.itemDefs)
            {
                allItemDefinitions[(int)itemDef.itemIndex] = new ItemStatsDef();
            }
        }
    }
}
