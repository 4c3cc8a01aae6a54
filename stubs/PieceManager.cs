// PieceManager replacement: takes a plug-in's build pieces from its embedded asset bundles and puts them on the hammer's build menu.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using ItemManager;
using UnityEngine;

namespace PieceManager
{
    public enum CraftingTable
    {
        Workbench,
        StoneCutter,
        PowderStation
    }

    public enum BuildPieceCategory
    {
        Misc
    }

    public class CraftingStationList
    {
        internal string Station = "";

        public void Set(CraftingTable table) => Station = table switch
        {
            CraftingTable.Workbench => "piece_workbench",
            CraftingTable.StoneCutter => "piece_stonecutter",
            CraftingTable.PowderStation => "powderstation",
            _ => throw new ArgumentOutOfRangeException(nameof(table))
        };
    }

    public class BuildingPieceCategory
    {
        internal BuildPieceCategory Category;

        public void Add(BuildPieceCategory category) => Category = category;
    }

    public class RequiredItemList
    {
        internal readonly List<(string ItemName, int Amount, bool Recover)> Requirements = new();

        public void Add(string itemName, int amount, bool recover) => Requirements.Add((itemName, amount, recover));
    }

    public class BuildPiece
    {
        static readonly List<BuildPiece> registeredPieces = new();

        // This replacement makes no settings per piece, and the plug-in turns them off.
        public static bool ConfigurationEnabled = true;

        public readonly GameObject Prefab;
        public readonly RequiredItemList RequiredItems = new();
        public readonly BuildingPieceCategory Category = new();
        public readonly CraftingStationList Crafting = new();

        static BuildPiece() => new Harmony("PieceManager").Patch(AccessTools.Method(typeof(ObjectDB), "Awake"),
            postfix: new(typeof(BuildPiece), nameof(Patch_ObjectDBAwake)));

        [MethodImpl(MethodImplOptions.NoInlining)]
        public BuildPiece(string assetBundleFileName, string prefabName, string folderName = "assets")
        {
            Prefab = PrefabManager.LoadPrefab(Assembly.GetCallingAssembly(), assetBundleFileName, prefabName, folderName);
            registeredPieces.Add(this);
        }

        static void Patch_ObjectDBAwake(ObjectDB __instance)
        {
            PieceTable hammer = __instance.GetItemPrefab("Hammer")!.GetComponent<PieceTable>()!;
            foreach (BuildPiece buildPiece in registeredPieces)
            {
                Piece piece = buildPiece.Prefab.GetComponent<Piece>() ?? buildPiece.Prefab.AddComponent<Piece>();
                piece.m_category = (Piece.PieceCategory)buildPiece.Category.Category;
                piece.m_craftingStation = buildPiece.Crafting.Station;
                piece.m_resources = buildPiece.RequiredItems.Requirements
                    .Select(r => PrefabManager.Requirement(__instance, buildPiece.Prefab, r.ItemName, r.Amount, 0, r.Recover))
                    .OfType<Piece.Requirement>().ToArray();
                ZNetScene.instance.m_prefabs.Add(buildPiece.Prefab);
                hammer.m_pieces.Add(buildPiece.Prefab);
            }
        }
    }
}
