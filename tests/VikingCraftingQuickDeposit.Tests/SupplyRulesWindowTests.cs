/*
 * Drives the storage-rule features end to end through the game UI. Each test fills a player
 * inventory, and sometimes a chest, then loads the plugin. It then works the rules window or
 * Alt-clicks inventory cells, and checks on-screen labels, the config file and item counts after
 * the Period deposit key. Rules are stored per character under a "[Supplies <id>]" config section,
 * and the test that presets section 1001 shows that the default spawned player reads that section.
 * Load comes after the inventory is filled and before any window is opened.
 */
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using TMPro;
using UnityEngine;
using Xunit;

namespace VikingCraftingQuickDeposit.Tests
{
    public class SupplyRulesWindowTests : SupplyTest
    {
        [Fact]
        public void ItemRulesAreValidatedSavedAndReadBackForTheSameCharacter()
        {
            SpawnPlayer();
            Put(Player.GetInventory(), Stone, 5, 0, 1);
            Put(Player.GetInventory(), Wood, 5, 1, 1);
            Load();
            OpenRules();
            // 60 is above the 0–50 range the label shows, so the error text appears and the Save
            // button at index 1 stays disabled.
            GUI.Type(2, "60"); Engine.Frame();
            Assert.Contains("Enter a whole number from 0 to 50.", Labels);
            Assert.False(Control("Button", "Save", 1).Enabled);
            SaveTarget(1, "20");
            GUI.Click("Never deposit", 1); Engine.Frame();
            // Unloading and loading again makes the rules come back from the config file rather
            // than from memory.
            Chainloader.Unload();
            Load();
            OpenRules();
            Assert.True(Control("Toggle", "Never deposit", 1).Value);
            Assert.Contains("0–50 · Saved: 20", Labels);
            // Only the toggle at index 1 was set, so the first toggle stays off.
            Assert.False(Control("Toggle", "Never deposit").Value);
            // A second character, 1002, has its own section, so none of the first character's
            // rules apply and the saved target reads 0.
            SpawnPlayer(1002);
            Put(Player.GetInventory(), Wood, 5, 1, 1);
            Engine.Frames(2); OpenRules();
            Assert.False(Control("Toggle", "Never deposit").Value);
            Assert.Contains("0–50 · Saved: 0", Labels);
        }

        [Fact]
        public void AProtectedSlotIsSavedAndItsItemIsNeitherDepositedNorConsumed()
        {
            SpawnPlayer();
            var chest = HostWorld.SpawnChest("Store", new Vector3(3, 0, 2));
            Put(chest.GetInventory(), Wood, 1, 0, 0);
            Put(Player.GetInventory(), Wood, 10, 0, 1);
            Put(Player.GetInventory(), Wood, 5, 1, 1);
            Load();
            OpenRules();
            GUI.Click("Protected slots"); Engine.Frame();
            // The label counts rows and slots from one, so "Row 2, slot 1" is grid cell x=0, y=1,
            // which is saved as "0:1".
            GUI.Click("Row 2, slot 1 — Wood"); Engine.Frame();
            Assert.True(Control("Toggle", "Row 2, slot 1 — Wood").Value);
            Assert.Contains("FavoriteSlots = 0:1", File.ReadAllText(ConfigFile));
            Engine.Press(KeyCode.Escape); Engine.Frames(2);
            var piece = new GameObject("Stake", typeof(Piece)).GetComponent<Piece>();
            piece.m_resources = new[] { new Piece.Requirement { m_resItem = Wood, m_amount = 3 } };
            // The stake costs 3 Wood. The protected 10-stack is skipped, so the 5-stack drops to
            // 2.
            Assert.True(Player.TryPlacePiece(piece));
            Assert.Equal(new[] { 10, 2 }, Player.GetInventory().GetAllItems().Select(i => i.m_stack));
            // The deposit moves only the unprotected 2 Wood, so the bag keeps its 10 and the chest
            // grows from 1 to 3.
            Engine.Press(KeyCode.Period); Engine.Wait(1f);
            Assert.Equal(10, Count(Player.GetInventory(), Wood));
            Assert.Equal(3, Count(chest.GetInventory(), Wood));
        }

        [Fact]
        public void AltClickCyclesTheItemRuleAndBadgesTheGrid()
        {
            SpawnPlayer();
            var chest = HostWorld.SpawnChest("Store", new Vector3(3, 0, 2));
            Put(chest.GetInventory(), Wood, 1, 0, 0);
            Put(Player.GetInventory(), Wood, 5, 1, 1);
            Load();
            InventoryGui.instance.Show(null); Engine.Frame();
            var cell = InventoryGui.instance.m_playerGrid.GetElement(1, 1, 8);
            // Holds Alt around a pointer-down on the Wood cell, then returns the badge text drawn
            // in the cell's "VCQD_Rule" child.
            string AltClick()
            {
                Engine.Hold(KeyCode.LeftAlt); cell.OnPointerDown(); Engine.Release(KeyCode.LeftAlt); Engine.Frame();
                return cell.transform.Find("VCQD_Rule").GetComponent<TMP_Text>().text;
            }
            // The rule cycles from Locked to Restock to Normal and back to Locked, and each step
            // both badges the cell and posts a status line.
            Assert.Equal("LOCK", AltClick());
            Assert.Contains("Wood: Locked — never deposit. Applies to this item type.", Labels);
            Assert.Equal("R:5", AltClick());
            Assert.Contains("Wood: Restock total: 5. Applies to this item type.", Labels);
            Assert.Equal("", AltClick());
            Assert.Contains("Wood: Normal. Applies to this item type.", Labels);
            // The cycle ends on Locked, so the deposit below moves nothing and both counts stay
            // where they started.
            Assert.Equal("LOCK", AltClick());
            InventoryGui.instance.Hide(); Engine.Frame();
            Engine.Press(KeyCode.Period); Engine.Wait(1f);
            Assert.Equal(5, Count(Player.GetInventory(), Wood));
            Assert.Equal(1, Count(chest.GetInventory(), Wood));
        }

        [Fact]
        public void AnUnreadableSavedRuleKeepsTransfersOffAndIsNotOverwritten()
        {
            // Writes a value under the 1001 section that cannot be parsed as a rule.
            PresetConfig("[Supplies 1001]\nItemRules = not-a-rule\n");
            SpawnPlayer();
            var chest = HostWorld.SpawnChest("Store", new Vector3(3, 0, 2));
            Put(chest.GetInventory(), Wood, 1, 0, 0);
            Put(Player.GetInventory(), Wood, 5, 1, 1);
            Load();
            Engine.Press(KeyCode.Period); Engine.Frame();
            Assert.Contains("Saved storage rules need attention; no items moved.", Labels);
            InventoryGui.instance.Show(null); Engine.Frame();
            // An Alt-click while the rules are unreadable must not change them, and the config
            // check below shows the bad text is still on disk.
            Engine.Hold(KeyCode.LeftAlt); InventoryGui.instance.m_playerGrid.GetElement(1, 1, 8).OnPointerDown(); Engine.Release(KeyCode.LeftAlt);
            InventoryGui.instance.Hide(); Engine.Wait(1f);
            Assert.Equal(5, Count(Player.GetInventory(), Wood));
            Assert.Contains("ItemRules = not-a-rule", File.ReadAllText(ConfigFile));
            Assert.Contains("Saved rules could not be read.", Log);
        }
    }
}
