/*
 * Host tests of the quick deposit key (Period). It moves carried stacks into nearby chests that
 * already hold the same item. It skips protected, equipped and unmatched stacks, and it refuses
 * chests that are disabled, in use or held by another operation. Each test stages chests and the
 * bag before Load, presses the key and then checks chest and bag counts. It also checks the
 * on-screen notice, and in the first test the per-character journal files on disk.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace VikingCraftingQuickDeposit.Tests
{
    public class QuickDepositTests : HostTest
    {
        [Fact]
        public void DepositMovesCarriedItemsIntoChestsHoldingThem()
        {
            ItemDrop arrow = HostWorld.Item("ArrowWood", "Wood arrow", ItemDrop.ItemData.ItemType.Ammo, 100);
            // Grid (4,1) is a favorite slot, so the 8 stone placed there must stay.
            PresetConfig("[Supplies 1001]\nFavoriteSlots = 4:1\n");
            SpawnPlayer();
            Container woods = HostWorld.SpawnChest("Woods", new Vector3(2, 0, 0)), stones = HostWorld.SpawnChest("Stones", new Vector3(-2, 0, 0));
            Put(woods.GetInventory(), Wood, 5, 0, 0);
            Put(woods.GetInventory(), arrow, 10, 1, 0);
            Put(stones.GetInventory(), Stone, 5, 0, 0);
            Inventory bag = Player.GetInventory();
            Put(bag, Wood, 12, 0, 0);
            Put(bag, Wood, 30, 0, 1);
            Put(bag, Stone, 10, 1, 1);
            Put(bag, Resin, 7, 2, 1);
            Put(bag, arrow, 20, 3, 1);
            // The equipped arrows stay carried even though the woods chest holds arrows.
            Player.EquipItem(bag.GetItemAt(3, 1));
            Put(bag, Stone, 8, 4, 1);
            Load();

            Engine.Press(KeyCode.Period);
            // A busy image appears on the press itself, before any waiting.
            Assert.Contains(GUI.Screen, c => c.Kind == "Image");
            Engine.Wait(1f);

            Assert.Equal(35, Count(woods.GetInventory(), Wood));
            Assert.Equal(15, Count(stones.GetInventory(), Stone));
            // Left carried: wood in row 0, resin that no chest holds, the equipped arrows and the
            // favorite stone.
            Assert.Equal(new[] { "Wood x12 (0, 0)", "Resin x7 (2, 1)", "Wood arrow x20 (3, 1)", "Stone x8 (4, 1)" },
                bag.GetAllItems().OrderBy(i => i.m_gridPos.y).ThenBy(i => i.m_gridPos.x).Select(i => i.m_shared.m_name + " x" + i.m_stack + " " + i.m_gridPos));
            // 40 = 30 wood into the woods chest + 10 stone into the stones chest.
            Assert.Contains("Deposited 40 items into 2 chests.", Labels);
            // The journal lives under the config folder, in subfolders 4242 and 1001; 1001 matches
            // the config section above.
            string journal = Path.Combine(ConfigDir, "VikingCraftingAndQuickDeposit", "4242", "1001");
            // A confirmed deposit leaves no pending.bin behind.
            Assert.False(File.Exists(Path.Combine(journal, "pending.bin")));
            Assert.Equal(2, Directory.GetFiles(journal, "*.json").Length);
            Assert.Equal(2, Directory.GetFiles(journal, "*.local.bin").Length);
            // After a few seconds the busy image is gone again.
            Engine.Wait(4f);
            Assert.DoesNotContain(GUI.Screen, c => c.Kind == "Image");
        }

        [Fact]
        public void DepositRefusesCooldownDisabledChestsAndChestsOpenElsewhere()
        {
            SpawnPlayer();
            Container woods = HostWorld.SpawnChest("Woods", new Vector3(2, 0, 0)), stones = HostWorld.SpawnChest("Stones", new Vector3(-2, 0, 0));
            Put(woods.GetInventory(), Wood, 5, 0, 0);
            Put(stones.GetInventory(), Stone, 5, 0, 0);
            Inventory bag = Player.GetInventory();
            Put(bag, Wood, 10, 0, 1);
            Put(bag, Stone, 10, 1, 1);
            Load();
            // The player turns quick deposit off on the stone chest with its own button.
            Assert.True(stones.Interact(Player, false, false));
            Engine.Frame();
            // Clicking this button turns quick deposit off for the stone chest.
            Button deposit = InventoryGui.instance.m_container.Find("VCQD_ChestRules/Deposit").GetComponent<Button>();
            Assert.True(deposit.Click());
            InventoryGui.instance.Hide();
            Engine.Frame();

            Engine.Press(KeyCode.Period);
            Engine.Wait(0.5f);
            Assert.Equal(15, Count(woods.GetInventory(), Wood));
            Assert.Equal(10, Count(bag, Stone));
            Assert.Contains("Deposited 10 items into 1 chest.", Labels);

            // Pressing again right away hits the 3-second cooldown, so these 4 wood stay carried.
            Put(bag, Wood, 4, 0, 1);
            Engine.Press(KeyCode.Period);
            Assert.Contains("Quick deposit and restock have a 3-second cooldown.", Labels);
            Assert.Equal(4, Count(bag, Wood));

            Engine.Wait(3f);
            // Another player has the wood chest open.
            woods.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_inUse, true);
            Engine.Press(KeyCode.Period);
            Engine.Wait(0.5f);
            Assert.Equal(4, Count(bag, Wood));
            Assert.Equal(15, Count(woods.GetInventory(), Wood));
            Assert.Contains("No eligible items to move.", Labels);

            Engine.Wait(3f);
            // Another player's storage action holds the wood chest: it is busy, so the run failed.
            ZDO wood = woods.GetComponent<ZNetView>().GetZDO();
            wood.Set(ZDOVars.s_inUse, false);
            // An unexpired lease held by another operation makes the chest busy, so the run fails
            // instead of skipping it.
            wood.Set("VCQD_Lease", "0123456789abcdef0123456789abcdef");
            // The lease runs 12 seconds past the current network time, counted in ticks.
            wood.Set("VCQD_LeaseUntil", ZNet.instance.GetTime().Ticks + System.TimeSpan.FromSeconds(12).Ticks);
            Engine.Press(KeyCode.Period);
            Engine.Wait(0.5f);
            Assert.Equal(4, Count(bag, Wood));
            Assert.Contains("Storage request failed. Check storage before retrying.", Labels);
        }
    }
}
