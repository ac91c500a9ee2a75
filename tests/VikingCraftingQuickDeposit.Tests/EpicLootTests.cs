/*
 * Host tests with the Epic Loot add-on loaded before the plugin. They check enchanting that draws
 * its missing cost from chests, cancelling when the pick changes mid-gather, search rows with
 * rarity and effects, and quick deposit of enchanted items. Magic makes an enchanted copy of a
 * prefab's item, and OpenTable stages the enchanting scene. Pick drives the add-on's item list the
 * way a player selects entries in it. Results are read back from inventories, UI text and the
 * shared Log and Labels captured by HostTest.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using EpicLoot;
using EpicLoot_UnityLib;
using TMPro;
using UnityEngine;
using Xunit;

namespace VikingCraftingQuickDeposit.Tests
{
    /// <summary>The host loads the Epic Loot add-on before the plugin in each of these tests.</summary>
    [Collection(AddOnsLast.Collection)]
    public class EpicLootTests : HostTest
    {
        ItemDrop Sword;
        Container Chest;
        public EpicLootTests()
        {
            // Loads the add-on assembly by name before any item prefab is made.
            Assembly.Load("EpicLoot");
            Sword = HostWorld.Item("SwordIron", "Iron sword", ItemDrop.ItemData.ItemType.OneHandedWeapon, 1);
        }
        static ItemDrop.ItemData Magic(ItemDrop prefab, ItemRarity rarity, params MagicItemEffect[] effects)
        {
            ItemDrop.ItemData item = prefab.m_itemData.Clone();
            item.SaveMagicItem(new MagicItem { Rarity = rarity, Effects = effects.ToList() });
            return item;
        }
        /// <summary>A player carrying a sword, a shield and 2 resin at an enchanting table, 5 resin in a chest beside it.</summary>
        EnchantUI OpenTable()
        {
            ItemDrop shield = HostWorld.Item("ShieldWood", "Wood shield", ItemDrop.ItemData.ItemType.Shield, 1);
            SpawnPlayer();
            Put(Player.GetInventory(), Sword, 1, 0, 1);
            Put(Player.GetInventory(), shield, 1, 1, 1);
            Put(Player.GetInventory(), Resin, 2, 2, 1);
            Chest = HostWorld.SpawnChest("Resins", new Vector3(3, 0, 0));
            Put(Chest.GetInventory(), Resin, 5, 0, 0);
            Load();
            EnchantUI enchant = EnchantingTableUI.Show(HostWorld.Spawn<CraftingStation>("piece_enchanter", new Vector3(1, 0, 0))).EnchantUI;
            // The cost is 5 resin against 2 carried, so 3 must come from the chest.
            enchant.Cost = new[] { new Piece.Requirement { m_resItem = Resin, m_amount = 5 } };
            return enchant;
        }
        static void Pick(EnchantingTableUIPanelBase panel, string name, int amount) =>
            panel.AvailableItems.ListContainer.Find(name).GetComponent<MultiSelectItemListElement>().Select(amount);

        [Fact]
        public void EnchantPullsTheMissingCostFromStorageThenSpendsIt()
        {
            EnchantUI enchant = OpenTable();
            Assert.Contains("Epic Loot enchanting, conversion, augmentation and disenchanting material adapter ready.", Log);
            Assert.Contains("Epic Loot: available.", Log);
            enchant.OnRarityChanged(ItemRarity.Rare);
            Pick(enchant, "Iron sword", 1);
            // The cost row and the button count the chest's resin with the carried.
            Assert.Equal("Resin 7/5", enchant.CostList.ListContainer.GetChild(0).GetComponent<TMP_Text>().text);
            Assert.True(enchant.MainButton.Click());
            Engine.Wait(2f);

            // The enchant spent 5 resin: the 2 carried plus 3 gathered, leaving 2 in the chest.
            Assert.Equal(0, Count(Player.GetInventory(), Resin));
            Assert.Equal(2, Count(Chest.GetInventory(), Resin));
            Assert.Equal(ItemRarity.Rare, Player.GetInventory().GetItem("Iron sword").GetMagicItem().Rarity);
            Assert.Null(Player.GetInventory().GetItem("Wood shield").GetMagicItem());
            // Carried and stored resin together no longer cover a second enchant.
            Pick(enchant, "Wood shield", 1);
            // Only 2 stored resin remain against a cost of 5, so the button refuses.
            Assert.False(enchant.MainButton.Click());
        }

        [Fact]
        public void EnchantCancelsWhenThePickChangesWhileGathering()
        {
            EnchantUI enchant = OpenTable();
            // The nearest chest belongs to a peer that does not answer, so gathering waits on it first.
            Container busy = HostWorld.SpawnChest("Busy", new Vector3(2, 0, 0));
            Put(busy.GetInventory(), Resin, 1, 0, 0);
            // Hands ownership of the chest to peer 999, which is what makes gathering wait on it.
            busy.GetComponent<ZNetView>().GetZDO().SetOwner(999);
            Pick(enchant, "Iron sword", 1);
            Assert.True(enchant.MainButton.Click());
            Engine.Frame();
            // Swaps the pick from the sword to the shield while gathering is still under way.
            Pick(enchant, "Iron sword", 0);
            Pick(enchant, "Wood shield", 1);
            Engine.Wait(6f);

            // The 3 resin already pulled from the 3 m chest stay carried: 2 + 3 = 5, and no item
            // was enchanted.
            Assert.Equal(5, Count(Player.GetInventory(), Resin));
            Assert.Equal(2, Count(Chest.GetInventory(), Resin));
            Assert.All(Player.GetInventory().GetAllItems(), item => Assert.Null(item.GetMagicItem()));
            Assert.Empty(enchant.AvailableItems.GetCurrentSelectionAmounts());
            Assert.Contains("Enchanting selection changed. Gathered materials remain in your inventory.", Labels);
        }

        [Fact]
        public void SearchRowsShowRarityAndEffectsAndFilterByRarity()
        {
            SpawnPlayer();
            Container armory = HostWorld.SpawnChest("Armory", new Vector3(2, 0, 0));
            Put(armory.GetInventory(), Wood, 10, 0, 0);
            Assert.True(armory.GetInventory().AddItem(Magic(Sword, ItemRarity.Rare, new MagicItemEffect { EffectType = "AddFireDamage", EffectValue = 5.5f }), 1, 1, 0));
            Load();
            // Ctrl+F opens the storage search view.
            Engine.Press(KeyCode.F, KeyCode.LeftControl);
            Engine.Wait(1f);
            Assert.Contains("Rare  ·  Quality 1", Labels);
            Assert.Contains("Normal  ·  Quality 1", Labels);
            // Each row gives the chest name, its distance and the item's magic effects with their
            // values.
            Assert.Contains("Armory · 2 m · AddFireDamage 5.5", Labels);

            // Clicking the rarity filter leaves only the rare sword in the totals.
            GUI.Click("Rare");
            Engine.Frames(2);
            Assert.Contains("1 items  ·  1 stacks  ·  1 chests", Labels);
            Assert.DoesNotContain("Normal  ·  Quality 1", Labels);
        }

        [Fact]
        public void QuickDepositKeepsEnchantedItemsUnlessAllowed()
        {
            // Equipment may be deposited, but enchanted items are still held back until
            // AllowEnchanted is set.
            PresetConfig("[Quick Deposit]\nAllowEquipment = true\n");
            SpawnPlayer();
            Container armory = HostWorld.SpawnChest("Armory", new Vector3(2, 0, 0));
            // A plain sword in the chest gives carried swords a matching stack to deposit into.
            Put(armory.GetInventory(), Sword, 1, 0, 0);
            Inventory bag = Player.GetInventory();
            Assert.True(bag.AddItem(Magic(Sword, ItemRarity.Epic), 1, 0, 1));
            Put(bag, Sword, 1, 1, 1);
            Plugin plugin = Load();

            Engine.Press(KeyCode.Period);
            Engine.Wait(0.5f);
            Assert.Equal(ItemRarity.Epic, bag.GetItemAt(0, 1).GetMagicItem().Rarity);
            // Only the plain sword at (1,1) went in, joining the stored one.
            Assert.Equal(2, Count(armory.GetInventory(), Sword));

            plugin.Config.Bind("Quick Deposit", "AllowEnchanted", false, "").Value = true;
            // Lets the setting change apply and the 3-second deposit cooldown pass before pressing
            // again.
            Engine.Wait(3f);
            Engine.Press(KeyCode.Period);
            Engine.Wait(0.5f);
            Assert.Equal(0, Count(bag, Sword));
            Assert.Equal(ItemRarity.Epic, armory.GetInventory().GetAllItems().Single(i => i.GetMagicItem() != null).GetMagicItem().Rarity);
        }
    }
}
