/*
 * Checks the Trash button added beside the player grid while a chest is open. It deletes the
 * amount held on the cursor. For items it refuses, it disables itself and gives the reason in its
 * tooltip. State reads the label, clickability and tooltip together, so one assertion covers all
 * three.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace VikingCraftingQuickDeposit.Tests
{
    public class TrashTests : ChestTest
    {
        static Transform Trash => Gui.m_playerGrid.transform.Find("VCQD_InventoryTrash");
        static (string, bool, string) State => (Trash.Find("Label").GetComponent<TMP_Text>().text, Trash.GetComponent<Button>().interactable, Trash.GetComponent<UITooltip>().m_text);
        const string Pick = "Pick up an item from your inventory, then click Trash. Split a stack first to delete only part of it.";

        [Fact]
        public void TrashDeletesTheDraggedAmountAndRefusesWithTheReason()
        {
            // Protects the Stone cell at x=2, y=1 before the plugin loads.
            PresetConfig("[Supplies 1001]\nFavoriteSlots = 2:1\n");
            SpawnPlayer();
            ItemDrop sword = Sword(), key = HostWorld.Item("Key", "Key");
            key.m_itemData.m_shared.m_questItem = true;
            Inventory bag = Player.GetInventory();
            Put(bag, sword, 1, 0, 1); Put(bag, key, 1, 1, 1); Put(bag, Stone, 3, 2, 1); Put(bag, Resin, 4, 3, 1); Put(bag, Wood, 10, 4, 1);
            Container chest = Chest(2, Wood, 5);
            Load();
            Assert.False(Trash.gameObject.activeInHierarchy);
            Open(chest);
            Assert.True(Trash.gameObject.activeInHierarchy);
            // Ctrl-clicking the 10-Wood cell leaves 5 on the cursor, and the label shows this as
            // "Trash ×5".
            Engine.Hold(KeyCode.LeftControl);
            Cell(Gui.m_playerGrid, 4, 1);
            Engine.Release(KeyCode.LeftControl);
            Assert.Equal(("Trash ×5", true), (State.Item1, State.Item2));
            Assert.True(Trash.GetComponent<Button>().Click());
            Engine.Frame();
            // Only the held 5 are deleted, and the button returns to its idle label, disabled,
            // with the pick-up hint.
            Assert.Equal((5, "Deleted 5 × Wood.", ("Trash", false, Pick)), (Count(bag, Wood), Labels[0], State));
            // Equips the sword, and the Alt-click below locks Resin, so each remaining cell gives
            // one refusal case.
            Gui.m_playerGrid.GetElement(0, 1, 8).OnPointerDown(true);
            Engine.Hold(KeyCode.LeftAlt);
            Cell(Gui.m_playerGrid, 3, 1);
            Engine.Release(KeyCode.LeftAlt);
            Assert.Equal(("Resin: Locked — never deposit. Applies to this item type.", true), (Labels[0], bag.GetItemAt(0, 1).m_equipped));
            Assert.Equal(("Trash", false, Pick), State);
            // The sword (equipped), key (quest item), Stone (protected slot), Resin (locked) and a
            // chest cell are each refused. Closing and reopening the chest resets the cursor
            // between picks.
            foreach ((InventoryGrid grid, int x) in new[] { (Gui.m_playerGrid, 0), (Gui.m_playerGrid, 1), (Gui.m_playerGrid, 2), (Gui.m_playerGrid, 3), (Gui.m_containerGrid, 0) })
            {
                Cell(grid, x, grid == Gui.m_playerGrid ? 1 : 0);
                Assert.False(Trash.GetComponent<Button>().Click());
                Assert.Equal(grid == Gui.m_playerGrid ? "Unlock or unequip this item before trashing it. Quest items cannot be trashed." : "Pick up an item from your own inventory.", State.Item3);
                Gui.Hide();
                Open(chest);
            }
        }
    }
}
