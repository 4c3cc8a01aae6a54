// ItemManager replacement: takes a plug-in's items from its embedded asset bundles and adds them and their recipes to the game's object database.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace ItemManager
{
    public enum CraftingTable
    {
        Forge
    }

    public class CraftingStationList
    {
        internal readonly List<(string Station, int Level)> Stations = new();

        public void Add(CraftingTable table, int level) => Add(table.ToString().ToLowerInvariant(), level);

        public void Add(string customTable, int level) => Stations.Add((customTable, level));
    }

    public class RequiredResourceList
    {
        internal readonly List<(string ItemName, int Amount)> Requirements = new();

        public void Add(string itemName, int amount) => Requirements.Add((itemName, amount));

        internal int Amount(string itemName) => Requirements.Where(r => r.ItemName == itemName).Sum(r => r.Amount);
    }

    public static class PrefabManager
    {
        // The bundle is a resource of the plug-in's assembly, in folderName.
        internal static GameObject LoadPrefab(Assembly assembly, string assetBundleFileName, string prefabName, string folderName)
        {
            string plugin = assembly.GetName().Name!;
            return AssetBundle.LoadFromStream(assembly.GetManifestResourceStream($"{plugin}.{folderName}.{assetBundleFileName}")
                    ?? throw new FileNotFoundException($"{plugin} holds no asset bundle {folderName}/{assetBundleFileName}"))
                .LoadAsset<GameObject>(prefabName);
        }

        // A material is found by its prefab name among the game's items and the plug-ins' own; one that is not there
        // is left out.
        internal static Piece.Requirement? Requirement(ObjectDB objectDB, GameObject owner, string itemName, int amount,
            int amountPerLevel, bool recover)
        {
            if (objectDB.GetItemPrefab(itemName) is { } item)
                return new() { m_resItem = item, m_amount = amount, m_amountPerLevel = amountPerLevel, m_recover = recover };
            Debug.LogWarning($"{owner.name} needs {itemName}, which is not an item");
            return null;
        }
    }

    public class Item
    {
        static readonly List<Item> registeredItems = new();

        public readonly GameObject Prefab;
        public readonly CraftingStationList Crafting = new();
        public readonly RequiredResourceList RequiredItems = new();
        public readonly RequiredResourceList RequiredUpgradeItems = new();
        public Sprite? Icon;

        static Item() => new Harmony("ItemManager").Patch(AccessTools.Method(typeof(ObjectDB), "Awake"),
            postfix: new(typeof(Item), nameof(Patch_ObjectDBAwake)));

        [MethodImpl(MethodImplOptions.NoInlining)]
        public Item(string assetBundleFileName, string prefabName, string folderName = "assets")
        {
            Prefab = PrefabManager.LoadPrefab(Assembly.GetCallingAssembly(), assetBundleFileName, prefabName, folderName);
            registeredItems.Add(this);
        }

        // The renderer is not rebuilt: a blank sprite stands in for the picture of the item.
        public void Snapshot() => Icon = new() { name = Prefab.name };

        // Every item goes in first, so that a recipe can name another item of the plug-in's.
        static void Patch_ObjectDBAwake(ObjectDB __instance)
        {
            __instance.m_items.AddRange(registeredItems.Select(item => item.Prefab));
            foreach (Item item in registeredItems)
                foreach ((string station, int level) in item.Crafting.Stations)
                    __instance.m_recipes.Add(new()
                    {
                        m_item = item.Prefab, m_craftingStation = station, m_minStationLevel = level,
                        m_resources = item.Resources(__instance)
                    });
        }

        // Each material once, with its amount to craft and its amount for each upgrade level.
        Piece.Requirement[] Resources(ObjectDB objectDB) => RequiredItems.Requirements
            .Concat(RequiredUpgradeItems.Requirements).Select(r => r.ItemName).Distinct()
            .Select(name => PrefabManager.Requirement(objectDB, Prefab, name, RequiredItems.Amount(name),
                RequiredUpgradeItems.Amount(name), true))
            .OfType<Piece.Requirement>().ToArray();
    }
}
