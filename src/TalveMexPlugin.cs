/*
 * Registers a set of Valheim weapons, crafting materials and three build pieces through
 * ItemManager and PieceManager, then sets up configuration handling and a version handshake on
 * connection. Awake does all setup in one pass. It binds the lock setting through the config
 * helpers so ServerSync can share it, declares every item and piece with its station and
 * ingredients, applies the Harmony patches, and starts watching the config file. Edits to that
 * file on disk trigger a reload on the main thread, and the config is saved when the plugin object
 * is destroyed. The Harmony patch at the bottom sends this plugin's version string over RPC to
 * every peer that connects.
 */
using System;
using System.Linq;
using BepInEx;
using System.IO;
using BepInEx.Configuration;
using UnityEngine;
using BepInEx.Logging;
using JetBrains.Annotations;
using BepInEx.Bootstrap;
using ItemManager;
using PieceManager;
using System.Reflection;
using LocalizationManager;
using HarmonyLib;
using ServerSync;
using CraftingTable = ItemManager.CraftingTable;

namespace TalveMex
{
    /// <summary>
    /// BepInEx loads this class as a plugin under the GUID built below. The same GUID also names
    /// the Harmony instance, the ConfigSync channel and the config file, so changing ModName or
    /// Author moves all of them together.
    /// </summary>
    [BepInPlugin(ModGUID, ModName, ModVersion)]
    public class TalveMexPlugin : BaseUnityPlugin
    {
        internal const string ModName = "TalveMex";
        /// <summary>
        /// ModVersion is written into the handshake package on every new connection and given to
        /// ConfigSync as both the current and the minimum version.
        /// </summary>
        internal const string ModVersion = "1.2.2";
        internal const string Author = "Ixdefen";
        /// <summary>
        /// Built as Author + "." + ModName. The config file name and full path below are derived
        /// from it.
        /// </summary>
        private const string ModGUID = Author + "." + ModName;
        private static string ConfigFileName = ModGUID + ".cfg";
        /// <summary>
        /// Built from the BepInEx config folder, a directory separator and the file name.
        /// ReadConfigValues checks this exact path, while the watcher filters only on the bare file
        /// name.
        /// </summary>
        private static string ConfigFileFullPath = BepInEx.Paths.ConfigPath + Path.DirectorySeparatorChar + ConfigFileName;
        internal static string ConnectionError = "";

        /// <summary>
        /// One Harmony instance keyed by the GUID. Awake uses it to apply every patch class in this
        /// assembly, including RegisterAndCheckVersion.
        /// </summary>
        private readonly Harmony _harmony = new(ModGUID);

        /// <summary>
        /// Shared log source, used both by the plugin and by the static patch class below for debug
        /// and error output.
        /// </summary>
        public static readonly ManualLogSource TalveMexLogger =
            BepInEx.Logging.Logger.CreateLogSource(ModName);

        /// <summary>
        /// ServerSync channel for this plugin. Because MinimumRequiredVersion equals
        /// CurrentVersion, a remote side reporting an older version than this one does not meet the
        /// requirement.
        /// </summary>
        private static readonly ConfigSync ConfigSync = new(ModGUID)
            { DisplayName = ModName, CurrentVersion = ModVersion, MinimumRequiredVersion = ModVersion };

        public Texture2D PluginTexture;

        private Sprite mySprite;

        private SpriteRenderer sr;

        /// <summary>
        /// Assigned at the start of Awake before any other config use; null! only silences the
        /// nullable warning until then.
        /// </summary>
        private static ConfigEntry<Toggle> _serverConfigLocked = null!;

        public void Awake()
        {
            // Defaults to On. It goes through the config helper, so its description gains the "
            // [Synced with Server]" suffix and it is registered with ConfigSync like any other
            // synced entry.
            _serverConfigLocked = config("1 - General", "Lock Configuration", Toggle.On,
                "If on, the configuration is locked and can be changed by server admins only.");
            // Registering it as the locking entry lets ServerSync use its value to decide whether
            // non-admin clients may change synced settings.
            ConfigSync.AddLockingConfigEntry(_serverConfigLocked);

            // Language
            Localizer.Load();


            // Elven Sword
            Item bk_elven_sword = new("bk_weapons", "bk_elven_sword", "assets");
            // Every weapon follows the same pattern. The prefab is loaded from the bk_weapons
            // bundle in the assets folder. Crafting.Add names the station and the minimum station
            // level. RequiredItems is the cost of the first craft, and RequiredUpgradeItems is the
            // cost of upgrading.
            bk_elven_sword.Crafting.Add(CraftingTable.Forge, 1);
            bk_elven_sword.RequiredItems.Add("FineWood", 10);
            bk_elven_sword.RequiredItems.Add("Bronze", 8);
            // The vanilla SwordBronze is itself an ingredient, so crafting this sword uses up one
            // existing bronze sword. The bow, hammer and spear below do the same with their own
            // base weapon.
            bk_elven_sword.RequiredItems.Add("SwordBronze", 1);
            bk_elven_sword.RequiredUpgradeItems.Add("FineWood", 5);
            bk_elven_sword.RequiredUpgradeItems.Add("Bronze", 2);
            // Snapshot asks ItemManager to render the item's icon from its model. Every weapon in
            // this list ends with it; the crafting materials further down do not call it.
            bk_elven_sword.Snapshot();
            // Elven Bow
            Item bk_elven_bow = new("bk_weapons", "bk_elven_bow", "assets");
            bk_elven_bow.Crafting.Add(CraftingTable.Forge, 1);
            bk_elven_bow.RequiredItems.Add("FineWood", 10);
            bk_elven_bow.RequiredItems.Add("Bronze", 8);
            bk_elven_bow.RequiredItems.Add("BowFineWood", 1);
            bk_elven_bow.RequiredUpgradeItems.Add("FineWood", 5);
            bk_elven_bow.RequiredUpgradeItems.Add("Bronze", 2);
            bk_elven_bow.Snapshot();
            // AXE
            Item bk_elven_battle_axe = new("bk_weapons", "bk_elven_battle_axe", "assets");
            bk_elven_battle_axe.Crafting.Add(CraftingTable.Forge, 1);
            bk_elven_battle_axe.RequiredItems.Add("FineWood", 10);
            bk_elven_battle_axe.RequiredItems.Add("Bronze", 10);
            // Unlike the other elven weapons, the axe takes leather scraps as its third ingredient
            // instead of a base weapon. The scraps appear in both the craft and the upgrade costs.
            bk_elven_battle_axe.RequiredItems.Add("LeatherScraps", 2);
            bk_elven_battle_axe.RequiredUpgradeItems.Add("FineWood", 5);
            bk_elven_battle_axe.RequiredUpgradeItems.Add("Bronze", 2);
            bk_elven_battle_axe.RequiredUpgradeItems.Add("LeatherScraps", 1);
            bk_elven_battle_axe.Snapshot();
            // Elven Hammer
            Item bk_elven_hammer = new("bk_weapons", "bk_elven_hammer", "assets");
            bk_elven_hammer.Crafting.Add(CraftingTable.Forge, 1);
            bk_elven_hammer.RequiredItems.Add("FineWood", 10);
            bk_elven_hammer.RequiredItems.Add("Bronze", 5);
            bk_elven_hammer.RequiredItems.Add("SledgeStagbreaker", 1);
            bk_elven_hammer.RequiredUpgradeItems.Add("FineWood", 5);
            bk_elven_hammer.RequiredUpgradeItems.Add("Bronze", 2);
            bk_elven_hammer.Snapshot();
            // Spear Bronze
            Item bk_elven_spear = new("bk_weapons", "bk_elven_spear", "assets");
            bk_elven_spear.Crafting.Add(CraftingTable.Forge, 1);
            bk_elven_spear.RequiredItems.Add("FineWood", 10);
            bk_elven_spear.RequiredItems.Add("Bronze", 5);
            bk_elven_spear.RequiredItems.Add("SpearBronze", 1);
            bk_elven_spear.RequiredUpgradeItems.Add("FineWood", 5);
            bk_elven_spear.RequiredUpgradeItems.Add("Bronze", 2);
            bk_elven_spear.Snapshot();
            // Bone Claymore
            Item bk_bone_claymore = new("bk_weapons", "bk_bone_claymore", "assets");
            bk_bone_claymore.Crafting.Add(CraftingTable.Forge, 1);
            bk_bone_claymore.RequiredItems.Add("Bronze", 4);
            // bk_white_powder is one of this plugin's own materials, made at the powder station
            // from bone fragments. So this claymore needs that station's chain before it can be
            // crafted.
            bk_bone_claymore.RequiredItems.Add("bk_white_powder", 3);
            bk_bone_claymore.RequiredUpgradeItems.Add("Bronze", 2);
            bk_bone_claymore.RequiredUpgradeItems.Add("bk_white_powder", 1);
            bk_bone_claymore.Snapshot();
            // Iron Claymore
            Item bk_iron_claymore = new("bk_weapons", "bk_iron_claymore", "assets");
            // Forge level 4. Every iron-tier item in this file asks for level 4, the lava claymore
            // for level 8, and every bronze-tier item for level 1.
            bk_iron_claymore.Crafting.Add(CraftingTable.Forge, 4);
            bk_iron_claymore.RequiredItems.Add("Iron", 25);
            bk_iron_claymore.RequiredItems.Add("Obsidian", 20);
            bk_iron_claymore.RequiredItems.Add("TrophyTheElder", 1);
            bk_iron_claymore.RequiredUpgradeItems.Add("Iron", 5);
            bk_iron_claymore.RequiredUpgradeItems.Add("Obsidian", 4);
            bk_iron_claymore.RequiredUpgradeItems.Add("TrophyTheElder", 2);
            bk_iron_claymore.Snapshot();
            // Lava Claymore
            Item bk_lava_claymore = new("bk_weapons", "bk_lava_claymore", "assets");
            // Level 8 is the highest station requirement in the file. This recipe combines
            // BlackMetal, YggdrasilWood and two boss trophies.
            bk_lava_claymore.Crafting.Add(CraftingTable.Forge, 8);
            bk_lava_claymore.RequiredItems.Add("BlackMetal", 20);
            bk_lava_claymore.RequiredItems.Add("TrophyGoblinKing", 2);
            bk_lava_claymore.RequiredItems.Add("YggdrasilWood", 10);
            bk_lava_claymore.RequiredUpgradeItems.Add("BlackMetal", 5);
            bk_lava_claymore.RequiredUpgradeItems.Add("TrophyGoblinKing", 1);
            bk_lava_claymore.RequiredUpgradeItems.Add("YggdrasilWood", 4);
            bk_lava_claymore.Snapshot();
            //Fire Sword - Bronze
            Item bk_sword_surtling = new("bk_weapons", "bk_sword_surtling", "assets");
            // The bronze elemental swords share one shape: 8 Bronze, 10 Wood and some of the
            // matching coloured powder, upgraded with 2 Bronze, 5 Wood and one or two powder.
            bk_sword_surtling.Crafting.Add(CraftingTable.Forge, 1);
            bk_sword_surtling.RequiredItems.Add("Bronze", 8);
            bk_sword_surtling.RequiredItems.Add("bk_red_powder", 2);
            bk_sword_surtling.RequiredItems.Add("Wood", 10);
            bk_sword_surtling.RequiredUpgradeItems.Add("Bronze", 2);
            bk_sword_surtling.RequiredUpgradeItems.Add("bk_red_powder", 1);
            bk_sword_surtling.RequiredUpgradeItems.Add("Wood", 5);
            bk_sword_surtling.Snapshot();
            //Ice Sword - Bronze
            Item bk_frozen_sword = new("bk_weapons", "bk_sword_freeze", "assets");
            // The variable name and the prefab name differ here (bk_frozen_sword loads
            // bk_sword_freeze). Only the prefab string matters to ItemManager, so renaming the
            // variable is harmless, but changing the string points at a different asset.
            bk_frozen_sword.Crafting.Add(CraftingTable.Forge, 1);
            bk_frozen_sword.RequiredItems.Add("Bronze", 8);
            bk_frozen_sword.RequiredItems.Add("bk_blue_powder", 3);
            bk_frozen_sword.RequiredItems.Add("Wood", 10);
            bk_frozen_sword.RequiredUpgradeItems.Add("Bronze", 2);
            bk_frozen_sword.RequiredUpgradeItems.Add("bk_blue_powder", 1);
            bk_frozen_sword.RequiredUpgradeItems.Add("Wood", 5);
            bk_frozen_sword.Snapshot();
            //Electric Sword - Bronze
            Item bk_electric_sword = new("bk_weapons", "bk_sword_thunder", "assets");
            bk_electric_sword.Crafting.Add(CraftingTable.Forge, 1);
            bk_electric_sword.RequiredItems.Add("Bronze", 8);
            bk_electric_sword.RequiredItems.Add("bk_yellow_powder", 3);
            bk_electric_sword.RequiredItems.Add("Wood", 10);
            bk_electric_sword.RequiredUpgradeItems.Add("Bronze", 2);
            bk_electric_sword.RequiredUpgradeItems.Add("bk_yellow_powder", 2);
            bk_electric_sword.RequiredUpgradeItems.Add("Wood", 5);
            bk_electric_sword.Snapshot();
            //Ice Sword - Iron
            Item bk_iceironsword = new("bk_weapons", "bk_ironsword_ice", "assets");
            // The iron elemental swords cost 20 Iron, 6 coloured bar and 10 ElderBark, with
            // upgrades of 10 Iron, 2 bar and 5 ElderBark. The bars are this plugin's own items,
            // declared at the end of Awake.
            bk_iceironsword.Crafting.Add(CraftingTable.Forge, 4);
            bk_iceironsword.RequiredItems.Add("Iron", 20);
            bk_iceironsword.RequiredItems.Add("bk_green_bar", 6);
            bk_iceironsword.RequiredItems.Add("ElderBark", 10);
            bk_iceironsword.RequiredUpgradeItems.Add("Iron", 10);
            bk_iceironsword.RequiredUpgradeItems.Add("bk_green_bar", 2);
            bk_iceironsword.RequiredUpgradeItems.Add("ElderBark", 5);
            bk_iceironsword.Snapshot();
            //Poison Sword - Iron
            Item bk_poisonironsword = new("bk_weapons", "bk_ironsword_poison", "assets");
            bk_poisonironsword.Crafting.Add(CraftingTable.Forge, 4);
            bk_poisonironsword.RequiredItems.Add("Iron", 20);
            bk_poisonironsword.RequiredItems.Add("bk_green_bar", 6);
            bk_poisonironsword.RequiredItems.Add("ElderBark", 10);
            bk_poisonironsword.RequiredUpgradeItems.Add("Iron", 10);
            bk_poisonironsword.RequiredUpgradeItems.Add("bk_green_bar", 2);
            bk_poisonironsword.RequiredUpgradeItems.Add("ElderBark", 5);
            bk_poisonironsword.Snapshot();
            //Fire Sword - Iron
            Item bk_fireironsword = new("bk_weapons", "bk_ironsword_fire", "assets");
            bk_fireironsword.Crafting.Add(CraftingTable.Forge, 4);
            bk_fireironsword.RequiredItems.Add("Iron", 20);
            bk_fireironsword.RequiredItems.Add("bk_red_bar", 6);
            bk_fireironsword.RequiredItems.Add("ElderBark", 10);
            bk_fireironsword.RequiredUpgradeItems.Add("Iron", 10);
            bk_fireironsword.RequiredUpgradeItems.Add("bk_red_bar", 2);
            bk_fireironsword.RequiredUpgradeItems.Add("ElderBark", 5);
            bk_fireironsword.Snapshot();
            //Poison Spear
            Item bk_spear_poison = new("bk_weapons", "bk_spear_poison", "assets");
            // The bronze spears and atgeirs share one template: 10 Wood, 5 Bronze and 3 of the
            // matching coloured powder, upgraded with 5 Wood, 2 Bronze and 1 powder.
            bk_spear_poison.Crafting.Add(CraftingTable.Forge, 1);
            bk_spear_poison.RequiredItems.Add("Wood", 10);
            bk_spear_poison.RequiredItems.Add("Bronze", 5);
            bk_spear_poison.RequiredItems.Add("bk_green_powder", 3);
            bk_spear_poison.RequiredUpgradeItems.Add("Wood", 5);
            bk_spear_poison.RequiredUpgradeItems.Add("Bronze", 2);
            bk_spear_poison.RequiredUpgradeItems.Add("bk_green_powder", 1);
            bk_spear_poison.Snapshot();
            //Ice Spear
            Item bk_frozen_spear = new("bk_weapons", "bk_spear_ice", "assets");
            bk_frozen_spear.Crafting.Add(CraftingTable.Forge, 1);
            bk_frozen_spear.RequiredItems.Add("Wood", 10);
            bk_frozen_spear.RequiredItems.Add("Bronze", 5);
            bk_frozen_spear.RequiredItems.Add("bk_blue_powder", 3);
            bk_frozen_spear.RequiredUpgradeItems.Add("Wood", 5);
            bk_frozen_spear.RequiredUpgradeItems.Add("Bronze", 2);
            bk_frozen_spear.RequiredUpgradeItems.Add("bk_blue_powder", 1);
            bk_frozen_spear.Snapshot();
            //Lava Spear
            Item bk_lava_spear = new("bk_weapons", "bk_spear_fire", "assets");
            bk_lava_spear.Crafting.Add(CraftingTable.Forge, 1);
            bk_lava_spear.RequiredItems.Add("Wood", 10);
            bk_lava_spear.RequiredItems.Add("Bronze", 5);
            bk_lava_spear.RequiredItems.Add("bk_red_powder", 3);
            bk_lava_spear.RequiredUpgradeItems.Add("Wood", 5);
            bk_lava_spear.RequiredUpgradeItems.Add("Bronze", 2);
            bk_lava_spear.RequiredUpgradeItems.Add("bk_red_powder", 1);
            bk_lava_spear.Snapshot();
            //FireAtgeir
            Item bk_fire_atgeir = new("bk_weapons", "bk_atgeir_fire", "assets");
            bk_fire_atgeir.Crafting.Add(CraftingTable.Forge, 1);
            bk_fire_atgeir.RequiredItems.Add("Wood", 10);
            bk_fire_atgeir.RequiredItems.Add("Bronze", 5);
            bk_fire_atgeir.RequiredItems.Add("bk_red_powder", 3);
            bk_fire_atgeir.RequiredUpgradeItems.Add("Wood", 5);
            bk_fire_atgeir.RequiredUpgradeItems.Add("Bronze", 2);
            bk_fire_atgeir.RequiredUpgradeItems.Add("bk_red_powder", 1);
            bk_fire_atgeir.Snapshot();
            //IceAtgeir
            Item bk_ice_atgeir = new("bk_weapons", "bk_atgeir_ice", "assets");
            bk_ice_atgeir.Crafting.Add(CraftingTable.Forge, 1);
            bk_ice_atgeir.RequiredItems.Add("Wood", 10);
            bk_ice_atgeir.RequiredItems.Add("Bronze", 5);
            bk_ice_atgeir.RequiredItems.Add("bk_blue_powder", 3);
            bk_ice_atgeir.RequiredUpgradeItems.Add("Wood", 5);
            bk_ice_atgeir.RequiredUpgradeItems.Add("Bronze", 2);
            bk_ice_atgeir.RequiredUpgradeItems.Add("bk_blue_powder", 1);
            bk_ice_atgeir.Snapshot();
            //ThunderAtgeir
            Item bk_thunder_atgeir = new("bk_weapons", "bk_atgeir_thunder", "assets");
            bk_thunder_atgeir.Crafting.Add(CraftingTable.Forge, 1);
            bk_thunder_atgeir.RequiredItems.Add("Wood", 10);
            bk_thunder_atgeir.RequiredItems.Add("Bronze", 5);
            bk_thunder_atgeir.RequiredItems.Add("bk_yellow_powder", 3);
            bk_thunder_atgeir.RequiredUpgradeItems.Add("Wood", 5);
            bk_thunder_atgeir.RequiredUpgradeItems.Add("Bronze", 2);
            bk_thunder_atgeir.RequiredUpgradeItems.Add("bk_yellow_powder", 1);
            bk_thunder_atgeir.Snapshot();
            //PoisonIronspear
            Item bk_poison_spear = new("bk_weapons", "bk_ironspear_poison", "assets");
            // The iron spears list ElderBark first but use the same amounts as the iron swords: 10
            // ElderBark, 20 Iron and 6 bar, with upgrades of 5, 10 and 2.
            bk_poison_spear.Crafting.Add(CraftingTable.Forge, 4);
            bk_poison_spear.RequiredItems.Add("ElderBark", 10);
            bk_poison_spear.RequiredItems.Add("Iron", 20);
            bk_poison_spear.RequiredItems.Add("bk_green_bar", 6);
            bk_poison_spear.RequiredUpgradeItems.Add("ElderBark", 5);
            bk_poison_spear.RequiredUpgradeItems.Add("Iron", 10);
            bk_poison_spear.RequiredUpgradeItems.Add("bk_green_bar", 2);
            bk_poison_spear.Snapshot();
            //IceIronspear
            Item bk_ice_spear = new("bk_weapons", "bk_ironspear_ice", "assets");
            bk_ice_spear.Crafting.Add(CraftingTable.Forge, 4);
            bk_ice_spear.RequiredItems.Add("ElderBark", 10);
            bk_ice_spear.RequiredItems.Add("Iron", 20);
            bk_ice_spear.RequiredItems.Add("bk_blue_bar", 6);
            bk_ice_spear.RequiredUpgradeItems.Add("ElderBark", 5);
            bk_ice_spear.RequiredUpgradeItems.Add("Iron", 10);
            bk_ice_spear.RequiredUpgradeItems.Add("bk_blue_bar", 2);
            bk_ice_spear.Snapshot();
            //FireIronspear
            Item bk_ironspear_fire = new("bk_weapons", "bk_ironspear_fire", "assets");
            bk_ironspear_fire.Crafting.Add(CraftingTable.Forge, 4);
            bk_ironspear_fire.RequiredItems.Add("ElderBark", 10);
            bk_ironspear_fire.RequiredItems.Add("Iron", 20);
            bk_ironspear_fire.RequiredItems.Add("bk_red_bar", 6);
            bk_ironspear_fire.RequiredUpgradeItems.Add("ElderBark", 5);
            bk_ironspear_fire.RequiredUpgradeItems.Add("Iron", 10);
            bk_ironspear_fire.RequiredUpgradeItems.Add("bk_red_bar", 2);
            bk_ironspear_fire.Snapshot();
            //Ice_Knife
            Item bk_frozen_knife = new("bk_weapons", "bk_knife_frozen", "assets");
            // The bronze knives use FineWood instead of Wood: 4 Bronze and 5 FineWood plus powder,
            // upgraded with 2 Bronze, 3 FineWood and 1 powder.
            bk_frozen_knife.Crafting.Add(CraftingTable.Forge, 1);
            bk_frozen_knife.RequiredItems.Add("Bronze", 4);
            bk_frozen_knife.RequiredItems.Add("bk_blue_powder", 3);
            bk_frozen_knife.RequiredItems.Add("FineWood", 5);
            bk_frozen_knife.RequiredUpgradeItems.Add("Bronze", 2);
            bk_frozen_knife.RequiredUpgradeItems.Add("bk_blue_powder", 1);
            bk_frozen_knife.RequiredUpgradeItems.Add("FineWood", 3);
            bk_frozen_knife.Snapshot();
            //Knife_Poison
            Item bk_venom_blade = new("bk_weapons", "bk_knife_poison", "assets");
            bk_venom_blade.Crafting.Add(CraftingTable.Forge, 1);
            bk_venom_blade.RequiredItems.Add("bk_green_powder", 2);
            bk_venom_blade.RequiredItems.Add("Bronze", 4);
            bk_venom_blade.RequiredItems.Add("FineWood", 5);
            bk_venom_blade.RequiredUpgradeItems.Add("bk_green_powder", 1);
            bk_venom_blade.RequiredUpgradeItems.Add("Bronze", 2);
            bk_venom_blade.RequiredUpgradeItems.Add("FineWood", 3);
            bk_venom_blade.Snapshot();
            //Lava_Dagger
            Item bk_lava_dagger = new("bk_weapons", "bk_knife_lava", "assets");
            bk_lava_dagger.Crafting.Add(CraftingTable.Forge, 1);
            bk_lava_dagger.RequiredItems.Add("bk_red_powder", 2);
            bk_lava_dagger.RequiredItems.Add("Bronze", 4);
            bk_lava_dagger.RequiredItems.Add("FineWood", 5);
            bk_lava_dagger.RequiredUpgradeItems.Add("bk_red_powder", 1);
            bk_lava_dagger.RequiredUpgradeItems.Add("Bronze", 2);
            bk_lava_dagger.RequiredUpgradeItems.Add("FineWood", 3);
            bk_lava_dagger.Snapshot();
            //Fire_Iron_Knife
            Item bk_ironknife_fire = new("bk_weapons", "bk_ironknife_fire", "assets");
            // The iron knives are cheaper than the iron swords: 4 bar, 15 Iron and 10 ElderBark,
            // upgraded with 2 bar, 7 Iron and 5 ElderBark.
            bk_ironknife_fire.Crafting.Add(CraftingTable.Forge, 4);
            bk_ironknife_fire.RequiredItems.Add("bk_red_bar", 4);
            bk_ironknife_fire.RequiredItems.Add("Iron", 15);
            bk_ironknife_fire.RequiredItems.Add("ElderBark", 10);
            bk_ironknife_fire.RequiredUpgradeItems.Add("bk_red_bar", 2);
            bk_ironknife_fire.RequiredUpgradeItems.Add("Iron", 7);
            bk_ironknife_fire.RequiredUpgradeItems.Add("ElderBark", 5);
            bk_ironknife_fire.Snapshot();
            //Ice_Iron_Knife
            Item bk_ironknife_ice = new("bk_weapons", "bk_ironknife_ice", "assets");
            bk_ironknife_ice.Crafting.Add(CraftingTable.Forge, 4);
            bk_ironknife_ice.RequiredItems.Add("bk_blue_bar", 4);
            bk_ironknife_ice.RequiredItems.Add("Iron", 15);
            bk_ironknife_ice.RequiredItems.Add("ElderBark", 10);
            bk_ironknife_ice.RequiredUpgradeItems.Add("bk_blue_bar", 2);
            bk_ironknife_ice.RequiredUpgradeItems.Add("Iron", 7);
            bk_ironknife_ice.RequiredUpgradeItems.Add("ElderBark", 5);
            bk_ironknife_ice.Snapshot();
            // Poison_Iron_Knife
            Item bk_ironknife_poison = new("bk_weapons", "bk_ironknife_poison", "assets");
            bk_ironknife_poison.Crafting.Add(CraftingTable.Forge, 4);
            bk_ironknife_poison.RequiredItems.Add("bk_green_bar", 4);
            bk_ironknife_poison.RequiredItems.Add("Iron", 15);
            bk_ironknife_poison.RequiredItems.Add("ElderBark", 10);
            bk_ironknife_poison.RequiredUpgradeItems.Add("bk_green_bar", 2);
            bk_ironknife_poison.RequiredUpgradeItems.Add("Iron", 7);
            bk_ironknife_poison.RequiredUpgradeItems.Add("ElderBark", 5);
            bk_ironknife_poison.Snapshot();

            // ELEMENT POWDER STATION
            // Build Hammer

            BuildPiece.ConfigurationEnabled = false;
            // ConfigurationEnabled was switched off just above, before any BuildPiece is created,
            // so PieceManager does not generate its own config entries for these pieces. All three
            // pieces load from the bk_crafting bundle.
            BuildPiece bk_powder_station = new BuildPiece("bk_crafting", "piece_powderstation", "assets");
            BuildPiece bk_powder_station_ext = new BuildPiece("bk_crafting", "piece_powderstation_ext1", "assets");
            BuildPiece bk_melting_station = new BuildPiece("bk_crafting", "piece_meltingstation", "assets");

            // The third argument of PieceManager's RequiredItems.Add marks whether that resource
            // is given back when the piece is removed. Every ingredient here passes true except
            // the melting station's Coal.
            bk_powder_station.RequiredItems.Add("FineWood", 10, true);
            bk_powder_station.RequiredItems.Add("Bronze", 5, true);
            bk_powder_station.Category.Add(BuildPieceCategory.Misc);
            // Crafting.Set picks the station the piece is built against. The powder station uses
            // the workbench, its extension uses the stonecutter, and the melting station uses the
            // PowderStation entry.
            bk_powder_station.Crafting.Set(PieceManager.CraftingTable.Workbench);

            bk_powder_station_ext.RequiredItems.Add("FineWood", 10, true);
            bk_powder_station_ext.RequiredItems.Add("Iron", 10, true);
            bk_powder_station_ext.Category.Add(BuildPieceCategory.Misc);
            bk_powder_station_ext.Crafting.Set(PieceManager.CraftingTable.StoneCutter);

            bk_melting_station.RequiredItems.Add("Stone", 20, true);
            bk_melting_station.RequiredItems.Add("Coal", 10, false);
            bk_melting_station.Category.Add(BuildPieceCategory.Misc);
            bk_melting_station.Crafting.Set(PieceManager.CraftingTable.PowderStation);


            // Powder Liquids
            Item bk_redliquid = new("bk_crafting", "bk_red_liquid");
            // The station is given as the string "powderstation" rather than an enum value, so a
            // typo is not caught at compile time. Every liquid, powder and core recipe below uses
            // this same string.
            bk_redliquid.Crafting.Add("powderstation", 1);
            // Each liquid costs five of one gathered resource: Mushroom for red, Blueberries for
            // blue, MushroomYellow for yellow and Pukeberries for green. White powder is made the
            // same way from BoneFragments.
            bk_redliquid.RequiredItems.Add("Mushroom", 5);

            Item bk_blueliquid = new("bk_crafting", "bk_blue_liquid");
            bk_blueliquid.Crafting.Add("powderstation", 1);
            bk_blueliquid.RequiredItems.Add("Blueberries", 5);

            Item bk_yellowliquid = new("bk_crafting", "bk_yellow_liquid");
            bk_yellowliquid.Crafting.Add("powderstation", 1);
            bk_yellowliquid.RequiredItems.Add("MushroomYellow", 5);

            Item bk_greenliquid = new("bk_crafting", "bk_green_liquid");
            bk_greenliquid.Crafting.Add("powderstation", 1);
            bk_greenliquid.RequiredItems.Add("Pukeberries", 5);

            Item bk_whitepowder = new("bk_crafting", "bk_white_powder");
            bk_whitepowder.Crafting.Add("powderstation", 1);
            bk_whitepowder.RequiredItems.Add("BoneFragments", 5);

            // Powders
            Item bk_red_powder = new("bk_crafting", "bk_red_powder");
            bk_red_powder.Crafting.Add("powderstation", 1);
            // Worked chain at one output per craft: one red powder takes 2 red liquid plus 1 white
            // powder, so from raw resources it costs 2 × 5 = 10 Mushroom and 5 BoneFragments. The
            // other three powders mirror this with their own liquid.
            bk_red_powder.RequiredItems.Add("bk_red_liquid", 2);
            bk_red_powder.RequiredItems.Add("bk_white_powder", 1);

            Item bk_blue_powder = new("bk_crafting", "bk_blue_powder");
            bk_blue_powder.Crafting.Add("powderstation", 1);
            bk_blue_powder.RequiredItems.Add("bk_blue_liquid", 2);
            bk_blue_powder.RequiredItems.Add("bk_white_powder", 1);

            Item bk_yellow_powder = new("bk_crafting", "bk_yellow_powder");
            bk_yellow_powder.Crafting.Add("powderstation", 1);
            bk_yellow_powder.RequiredItems.Add("bk_yellow_liquid", 2);
            bk_yellow_powder.RequiredItems.Add("bk_white_powder", 1);

            Item bk_green_powder = new("bk_crafting", "bk_green_powder");
            bk_green_powder.Crafting.Add("powderstation", 1);
            bk_green_powder.RequiredItems.Add("bk_green_liquid", 2);
            bk_green_powder.RequiredItems.Add("bk_white_powder", 1);

            // Cores
            Item bk_core_green = new("bk_crafting", "bk_core_green");
            // Cores need powder station level 2, while the liquids and powders above need level 1.
            bk_core_green.Crafting.Add("powderstation", 2);
            bk_core_green.RequiredItems.Add("bk_green_powder", 1);
            // Each core combines one coloured powder with one SurtlingCore. Only green and blue
            // cores are declared here.
            bk_core_green.RequiredItems.Add("SurtlingCore", 1);

            Item bk_core_blue = new("bk_crafting", "bk_core_blue");
            bk_core_blue.Crafting.Add("powderstation", 2);
            bk_core_blue.RequiredItems.Add("bk_blue_powder", 1);
            bk_core_blue.RequiredItems.Add("SurtlingCore", 1);

            // Loads the three bar prefabs from the crafting bundle. The iron-tier weapons and
            // knives above name these bars as ingredients.
            Item bk_blue_bar = new("bk_crafting", "bk_blue_bar");
            Item bk_green_bar = new("bk_crafting", "bk_green_bar");
            Item bk_red_bar = new("bk_crafting", "bk_red_bar");

            // PatchAll scans this assembly for [HarmonyPatch] classes, which applies
            // RegisterAndCheckVersion's prefix. It runs after every item and piece has been
            // declared.
            _harmony.PatchAll(Assembly.GetExecutingAssembly());
            // The watcher starts last, after the lock entry has been bound to the config.
            SetupWatcher();
        }

        private void OnDestroy()
        {
            // Writes the current values of all bound entries back to the .cfg file when the plugin
            // object is torn down.
            Config.Save();
        }

        private void SetupWatcher()
        {
            // Watches the BepInEx config folder, filtered to this plugin's file name. With
            // IncludeSubdirectories on, a file of the same name in a subfolder also fires the
            // handler, which still checks only the top-level path.
            FileSystemWatcher watcher = new(BepInEx.Paths.ConfigPath, ConfigFileName);
            // Changed, Created and Renamed all lead to the same reload, so editors that save by
            // writing a temporary file and renaming it are handled too.
            watcher.Changed += ReadConfigValues;
            watcher.Created += ReadConfigValues;
            watcher.Renamed += ReadConfigValues;
            watcher.IncludeSubdirectories = true;
            // ThreadingHelper's synchronizing object marshals the events onto Unity's main thread.
            // Without it, the handlers would run on the watcher's own thread.
            watcher.SynchronizingObject = ThreadingHelper.SynchronizingObject;
            // No events are raised until this is set, so it comes after the handlers and the
            // synchronizing object are in place.
            watcher.EnableRaisingEvents = true;
        }

        private void ReadConfigValues(object sender, FileSystemEventArgs e)
        {
            // Returns silently when the file is missing, for example after a rename away from this
            // name, so nothing is reloaded or logged.
            if (!File.Exists(ConfigFileFullPath)) return;
            try
            {
                TalveMexLogger.LogDebug("ReadConfigValues called");
                // Reload re-reads the file into the entries already bound. Any exception, such as
                // one from a malformed value, is caught and reported below instead of escaping
                // into the watcher callback.
                Config.Reload();
            }
            catch
            {
                TalveMexLogger.LogError($"There was an issue loading your {ConfigFileName}");
                TalveMexLogger.LogError("Please check your config entries for spelling and format!");
            }
        }

        #region ConfigOptions

        /// <summary>
        /// Appends a sync marker to the description, binds the entry and registers it with
        /// ConfigSync. Example: "If on, ..." with synchronizedSetting true is stored as "If on, ...
        /// [Synced with Server]". Passing false adds " [Not Synced with Server]" and sets
        /// SynchronizedConfig to false. AcceptableValues and Tags carry over from the given
        /// description.
        /// </summary>
        ConfigEntry<T> config<T>(string group, string name, T value, ConfigDescription description, bool synchronizedSetting = true)
        {
            ConfigDescription extendedDescription =
                new(
                    description.Description +
                    (synchronizedSetting ? " [Synced with Server]" : " [Not Synced with Server]"),
                    description.AcceptableValues, description.Tags);
            ConfigEntry<T> configEntry = Config.Bind(group, name, value, extendedDescription);

            SyncedConfigEntry<T> syncedConfigEntry = ConfigSync.AddConfigEntry(configEntry);
            syncedConfigEntry.SynchronizedConfig = synchronizedSetting;

            return configEntry;
        }

        /// <summary>
        /// Wraps the plain text in a ConfigDescription with no acceptable values or tags and
        /// forwards it to the overload above, keeping the same sync flag.
        /// </summary>
        ConfigEntry<T> config<T>(string group, string name, T value, string description, bool synchronizedSetting = true)
        {
            return config(group, name, value, new ConfigDescription(description), synchronizedSetting);
        }

        /// <summary>
        /// Uses explicit 1 and 0 values. The lock entry is bound with this enum, so BepInEx writes
        /// it to the .cfg file by name, as On or Off.
        /// </summary>
        public enum Toggle
        {
            On = 1,
            Off = 0
        }

        /// <summary>
        /// Shape recognised by the Configuration Manager plugin when an instance is passed among a
        /// ConfigDescription's tags. Every field is nullable, so null leaves the manager's default.
        /// [UsedImplicitly] tells JetBrains analysis that the fields are read by reflection.
        /// </summary>
        class ConfigurationManagerAttributes
        {
            [UsedImplicitly]
            public int? Order;

            [UsedImplicitly]
            public bool? Browsable;

            [UsedImplicitly]
            public string? Category;

            [UsedImplicitly]
            public Action<ConfigEntryBase>? CustomDrawer;
        }

        /// <summary>
        /// Acceptable-value descriptor for KeyboardShortcut entries. Clamp returns the value
        /// unchanged and IsValid accepts anything, so this class only adds description text listing
        /// every key code.
        /// </summary>
        class AcceptableShortcuts : AcceptableValueBase
        {
            public AcceptableShortcuts() : base(typeof(KeyboardShortcut))
            {
            }

            public override object Clamp(object value) => value;
            public override bool IsValid(object value) => true;

            public override string ToDescriptionString() =>
                "# Acceptable values: " + string.Join(", ", KeyboardShortcut.AllKeyCodes);
        }

        #endregion
    }

    /// <summary>
    /// Harmony prefix on ZNet.OnNewConnection. It runs once per newly connected peer, before the
    /// game's own handling of that connection.
    /// </summary>
    [HarmonyPatch(typeof(ZNet), nameof(ZNet.OnNewConnection))]
    public static class RegisterAndCheckVersion
    {
        /// <summary>
        /// Registers the handler before sending, so this side can already receive the other side's
        /// message under the same name on that peer. The RPC name is ModName + "_VersionCheck",
        /// which gives "TalveMex_VersionCheck".
        /// </summary>
        static void Prefix(ZNetPeer peer, ref ZNet __instance)
        {
            TalveMexPlugin.TalveMexLogger.LogDebug("Registering version RPC handler");

            peer.m_rpc.Register<ZPackage>($"{TalveMexPlugin.ModName}_VersionCheck",
                RpcHandlers.RPC_TalveMex_Version);

            TalveMexPlugin.TalveMexLogger.LogDebug("Invoking version check");

            // The payload holds only the ModVersion string. The registered handler reads whatever
            // is written here, so both ends must agree on this format.
            ZPackage package = new();
            package.Write(TalveMexPlugin.ModVersion);
            // Invoked on the peer's RPC object under the exact name registered a few lines above.
            peer.m_rpc.Invoke($"{TalveMexPlugin.ModName}_VersionCheck", new object[] { package });
        }
    }
}
