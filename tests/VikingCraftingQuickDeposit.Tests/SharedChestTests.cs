/*
 * Drives a shared view of a chest through the inventory screen. Every click, shift-click, drop,
 * stack-all and take-all must take the chest's lease, move items, write one journal summary and
 * release the lease again. Moved checks all three after each action, and Committed counts the
 * summaries written so far, so the expected commit number rises by one per action.
 */
using System.IO;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace VikingCraftingQuickDeposit.Tests
{
    public class SharedChestTests : ChestTest
    {
        Container chest;
        Inventory Box => chest.GetInventory();
        Inventory Bag => Player.GetInventory();
        /// <summary>Journal summaries of applied transfers.</summary>
        int Committed => Directory.GetFiles(ConfigDir, "*.json", SearchOption.AllDirectories).Count(f => File.ReadAllText(f).Contains("locally_applied"));
        /// <summary>
        /// Counts items lying in the world by summing the stacks of active objects named like the
        /// prefab.
        /// </summary>
        static int Dropped(ItemDrop prefab) => Engine.Objects.Where(g => g.activeInHierarchy && g.name == prefab.name).Sum(g => g.GetComponent<ItemDrop>().m_itemData.m_stack);
        void Moved(int items, int commits)
        {
            Engine.Frame();
            Assert.Equal(("Moved " + items + " items.", commits, false), (Labels.Single(), Committed, ChestOwnership.Leased(chest)));
        }
        void Start()
        {
            SpawnPlayer();
            Load();
            chest = Chest(2, Wood, 10);
            Put(Box, Stone, 6, 1, 0);
            Put(Bag, Wood, 4, 0, 1);
            Put(Bag, Resin, 3, 1, 1);
            Open(chest);
        }
        void With(KeyCode key, int x) { Engine.Hold(key); Cell(Gui.m_containerGrid, x, 0); Engine.Release(key); }

        [Fact]
        public void SharedDragsAndClicksRunUnderTheLeaseThroughTheJournal()
        {
            Start();
            // The chest is open but not marked in use, so this view does not hold it.
            Assert.False(chest.IsInUse());
            // Picks the 3 resin from the bag and places them on an empty chest cell.
            Cell(Gui.m_playerGrid, 1, 1);
            Cell(Gui.m_containerGrid, 4, 1);
            Moved(3, 1);
            Cell(Gui.m_containerGrid, 4, 1);
            Cell(Gui.m_playerGrid, 5, 2);
            Moved(3, 2);
            Assert.Equal((0, 3), (Count(Box, Resin), Bag.GetItemAt(5, 2).m_stack));
            // Shift-click moves the 6 stone from chest to bag; Q below throws the 10 wood on the
            // ground instead.
            With(KeyCode.LeftShift, 1);
            Moved(6, 3);
            Assert.Equal((0, 6), (Count(Box, Stone), Count(Bag, Stone)));
            With(KeyCode.Q, 0);
            Moved(10, 4);
            Assert.Equal((0, 4, 10), (Count(Box, Wood), Count(Bag, Wood), Dropped(Wood)));
        }

        [Fact]
        public void SharedStackAllRightClickDropOutsideTakeAllAndAChangedStack()
        {
            Start();
            Put(Box, Sword(), 1, 2, 0);
            Engine.Wait(1f);
            Gui.OnStackAll();
            Moved(4, 1);
            // Stack-all moves only the 4 wood because the chest holds no resin: 10 + 4 = 14.
            Assert.Equal((14, 3), (Count(Box, Wood), Count(Bag, Resin)));
            Gui.m_containerGrid.GetElement(2, 0, 5).OnPointerDown(true);
            Moved(1, 2);
            Assert.True(Bag.GetItem("Sword").m_equipped);
            Cell(Gui.m_containerGrid, 1, 0);
            Gui.OnDropOutside();
            Moved(6, 3);
            Assert.Equal((0, 6), (Count(Box, Stone) + Count(Bag, Stone), Dropped(Stone)));
            // Selects the chest's 10 wood, so the next click targets a stack that the other player
            // then changes.
            Cell(Gui.m_containerGrid, 0, 0);
            // Another player takes seven from the stack and the chest's saved items reach this peer.
            var theirs = new Inventory("theirs", null, 5, 2);
            Put(theirs, Wood, 7, 0, 0);
            var saved = new ZPackage(); theirs.Save(saved);
            ContainerStorage.View(chest).GetZDO().Set(ZDOVars.s_items, saved.GetArray());
            Cell(Gui.m_playerGrid, 5, 2);
            // The stale pick moves nothing, adds no summary and clears the drag.
            Assert.Equal(("That stack changed. Select it again.", 7, 0, 3), (Labels.Single(), Count(Box, Wood), Count(Bag, Wood), Committed));
            Assert.Null(AccessTools.Field(typeof(InventoryGui), "m_dragItem").GetValue(Gui));
            Gui.OnTakeAll();
            Moved(7, 4);
            Assert.Equal((0, 7), (Box.NrOfItems(), Count(Bag, Wood)));
        }
    }
}
