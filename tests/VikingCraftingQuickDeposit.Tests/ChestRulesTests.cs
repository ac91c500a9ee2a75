/*
 * Tests of the plugin's per-chest rule controls, driven through the game's container window.
 * ChestTest spawns chests and opens them with Interact. It finds the buttons under the
 * VCQD_ChestRules panel and performs clicks, deposits and builds, letting engine frames or seconds
 * pass between steps. The tests cover several rules: shared-mode changes need the chest's lease,
 * unshared changes apply at once but need reach, and priority picks which chest gives or takes
 * first. Sorting must order the grid row by row and write the result into the ZDO item array, and
 * rules must be stored separately for each child container.
 */
using System.IO;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace VikingCraftingQuickDeposit.Tests
{
    /// <summary>Opens chests the way the game does and reaches the plugin's controls under them.</summary>
    public abstract class ChestTest : HostTest
    {
        protected static InventoryGui Gui => InventoryGui.instance;
        protected static ItemDrop Sword(int quality = 1) => HostWorld.Item("Sword", "Sword", ItemDrop.ItemData.ItemType.OneHandedWeapon, 1, quality);
        /// <summary>
        /// Config text given to PresetConfig before loading to turn shared chests off; tests using
        /// it expect rule changes without a lease and without a status label.
        /// </summary>
        protected const string Unshared = "[Shared chests]\nEnabled = false\n";
        /// <summary>
        /// The chest is named after its x position so that each spawned chest has a distinct name,
        /// and the stack always goes into slot (0, 0).
        /// </summary>
        protected Container Chest(float x, ItemDrop item, int count, int w = 5, int h = 2)
        {
            Container chest = HostWorld.SpawnChest("Chest" + x, new Vector3(x, 0, 0), w, h);
            Put(chest.GetInventory(), item, count, 0, 0);
            return chest;
        }
        /// <summary>
        /// Packs both chests' wood counts into a pair so one Assert.Equal checks where wood went,
        /// for example (5, 15) when all 10 of the player's wood reach the second chest.
        /// </summary>
        protected (int, int) Wood2(Container a, Container b) => (Count(a.GetInventory(), Wood), Count(b.GetInventory(), Wood));
        /// <summary>
        /// Interact must report success, and two frames then run before any control is looked up
        /// under the container window.
        /// </summary>
        protected void Open(Container chest) { Assert.True(chest.Interact(Player, false, false)); Engine.Frames(2); }
        /// <summary>
        /// Transform.Find returns null for a missing path, so an absent panel or button ends the
        /// test with an exception rather than a failed assertion.
        /// </summary>
        protected static Button Control(string name) => Gui.m_container.Find("VCQD_ChestRules/" + name).GetComponent<Button>();
        protected static string Text(string name) => Control(name).transform.Find("Label").GetComponent<TMP_Text>().text;
        /// <summary>
        /// Click must report that the button accepted the click, and one frame runs so labels and
        /// button text show the result.
        /// </summary>
        protected static void Click(string name) { Assert.True(Control(name).Click()); Engine.Frame(); }
        protected static void Cell(InventoryGrid grid, int x, int y) { grid.GetElement(x, y, grid.GetInventory().GetWidth()).OnPointerDown(); Engine.Frame(); }
        /// <summary>
        /// The inventory window is hidden before the deposit key is pressed, and one second of game
        /// time passes so the deposit can finish.
        /// </summary>
        protected static void Deposit() { Gui.Hide(); Engine.Frame(); Engine.Press(KeyCode.Period); Engine.Wait(1f); }
        /// <summary>
        /// Places a piece costing the given wood, so the test can read from chest counts which
        /// chest paid for it.
        /// </summary>
        protected void Build(int wood)
        {
            var piece = new GameObject("Bench", typeof(Piece)).GetComponent<Piece>();
            piece.m_resources = new[] { new Piece.Requirement { m_resItem = Wood, m_amount = wood } };
            Player.TryPlacePiece(piece);
            Engine.Wait(1f);
        }
    }

    public class ChestRulesTests : ChestTest
    {
        [Fact]
        public void SharedRuleButtonsTakeTheLeaseAndEachRuleSkipsTheChest()
        {
            SpawnPlayer();
            Load();
            Container near = Chest(2, Wood, 5), far = Chest(4, Wood, 5);
            Put(Player.GetInventory(), Wood, 10, 0, 1);
            Open(near);
            // Another player holds the chest's lease, so the change is refused until it expires.
            HostWorld.SpawnPlayer(2002, new Vector3(2, 0, 1), false);
            // The RPC name joins the prefix with the chest's identity, and it carries a fresh
            // lease token and player 2002 as holder; the later click is refused because of it.
            ContainerStorage.View(near).InvokeRPC("VCQD_Own_" + ContainerStorage.Identity(near), System.Guid.NewGuid().ToString("N"), 2002L);
            Click("Deposit");
            Assert.Equal(("Storage busy or inaccessible", "Quick deposit: On"), (Labels.Single(), Text("Deposit")));
            Engine.Wait(13f);
            // Each of the three clicks succeeds once the other lease has lapsed, and afterwards
            // this player no longer holds the lease either.
            foreach (string rule in new[] { "Deposit", "Crafting", "Building" }) Click(rule);
            Assert.Equal(("Chest setting updated.", false), (Labels.Single(), ChestOwnership.Leased(near)));
            Assert.Equal("Quick deposit: Off,Crafting pulls: Off,Building pulls: Off", string.Join(",", Text("Deposit"), Text("Crafting"), Text("Building")));
            Deposit();
            // With quick deposit off on the near chest, all 10 of the player's wood skip it and go
            // to the far chest: 5 + 10 = 15.
            Assert.Equal((5, 15), Wood2(near, far));
            Gui.SetRecipe(new Recipe { m_item = Stone, m_resources = new[] { new Piece.Requirement { m_resItem = Wood, m_amount = 3 } } });
            Gui.Show(null);
            Engine.Frame();
            // The recipe needs 3 wood, and 15 are shown as available: the far chest's 15, with the
            // near chest's 5 left out because its crafting pulls are off.
            Assert.Equal("3 (15)", Gui.m_recipeRequirementList[0].transform.Find("res_amount").GetComponent<TMP_Text>().text);
            Gui.Hide();
            Build(4);
            // Building pulls are off on the near chest too, so the 4 wood come from the far chest
            // (15 − 4 = 11) and the piece is still placed.
            Assert.Equal(((5, 11), 1), (Wood2(near, far), Player.m_placed.Count));
        }

        [Fact]
        public void UnsharedButtonsApplyAtOnceNeedReachAndHigherPriorityGoesFirst()
        {
            PresetConfig(Unshared);
            SpawnPlayer();
            Container near = Chest(2, Wood, 5), far = Chest(4, Wood, 5);
            // The priority is written straight into the near chest's ZDO before loading; it reads
            // back as -10 below, so stored values are held to -10 at the low end.
            ContainerStorage.View(near).GetZDO().Set("VCQD_Priority_v1", -25);
            Put(Player.GetInventory(), Wood, 10, 0, 1);
            Load();
            Open(far);
            int clicks = 0;
            while (Control("RaisePriority").Click()) clicks++;
            Assert.Equal((true, 10, "Priority: 10", -10), (far.IsInUse(), clicks, Text("Priority"), ContainerStorage.Priority(near)));
            // A direct request for 11 is refused as well, since it lies past the top of the range.
            Assert.False(ContainerStorage.SetPriority(far, Player, 11));
            Click("LowerPriority");
            // Unshared changes show no status label, so Labels stays empty.
            Assert.Equal(("Priority: 9", 0), (Text("Priority"), Labels.Length));
            Player.transform.position = new Vector3(-5, 0, 0);
            Engine.Frame();
            // At x = -5 the player is out of reach of the open chest, and every rule button
            // becomes non-interactable.
            Assert.DoesNotContain(new[] { "Deposit", "Crafting", "Building", "LowerPriority", "RaisePriority", "Sort" }, b => Control(b).interactable);
            Player.transform.position = Vector3.zero;
            Deposit();
            // The far chest at priority 9 ranks above the near chest at -10, so all 10 wood go to
            // it: (5, 15).
            Assert.Equal((5, 15), Wood2(near, far));
            Build(12);
            // Building also draws from the higher-priority chest first: the far chest pays all 12
            // (15 − 12 = 3) and the near chest keeps 5.
            Assert.Equal((5, 3), Wood2(near, far));
        }

        [Theory, InlineData(true), InlineData(false)]
        public void SortOrdersTheChestRowByRowAndSavesIt(bool shared)
        {
            if (!shared) PresetConfig(Unshared);
            SpawnPlayer();
            ItemDrop sword = Sword(3);
            Container chest = Chest(2, Wood, 2, 3, 3);
            Inventory box = chest.GetInventory(), saved = new Inventory("saved", null, 3, 3);
            var better = sword.m_itemData.Clone(); better.m_quality = 2;
            // The "Pebble" item's display name is "Stone", and a second copy of the sword with
            // quality 2 sits at (2, 1), giving seven stacks in the 3 × 3 grid.
            Put(box, Stone, 3, 1, 0); Put(box, sword, 1, 2, 0); Put(box, Wood, 7, 0, 1); Put(box, Resin, 1, 1, 1); Put(box, HostWorld.Item("Pebble", "Stone"), 4, 0, 2); box.AddItem(better, 1, 2, 1);
            Load();
            Open(chest);
            Click("Sort");
            // In shared mode the message counts items moved: 2 + 3 + 1 + 7 + 1 + 4 + 1 = 19.
            Assert.Equal(shared ? "Moved 19 items." : "Chest sorted. Item stacks and enchantments preserved.", Labels.Single());
            saved.Load(new ZPackage(ContainerStorage.View(chest).GetZDO().GetByteArray(ZDOVars.s_items)));
            // Expected order: the Pebble named "Stone" comes before the Stone prefab, quality 2
            // comes before quality 1, and the stack of 7 wood comes before the stack of 2.
            const string sorted = "Resin1x1,Pebble1x4,Stone1x3,Sword2x1,Sword1x1,Wood1x7,Wood1x2";
            // The same order must hold in the live inventory and in the copy loaded back from the
            // ZDO, with slot i read at column i % 3, row i / 3.
            foreach (Inventory inventory in new[] { box, saved })
                Assert.Equal(sorted, string.Join(",", Enumerable.Range(0, 7).Select(i => inventory.GetItemAt(i % 3, i / 3)).Select(i => i.m_dropPrefab.name + i.m_quality + "x" + i.m_stack)));
        }

        [Fact]
        public void RulesAreKeptPerChildContainer()
        {
            SpawnPlayer();
            Container[] crates = HostWorld.Spawn<Ship>("Boat", new Vector3(2, 0, 0), ship =>
            {
                // Two crates are added under one ship, so both Containers share the ship's object
                // while keeping separate rules.
                for (int i = 0; i < 2; i++) { var crate = new GameObject("Crate"); crate.transform.SetParent(ship.transform, false); crate.AddComponent<Container>(); }
            }).GetComponentsInChildren<Container>();
            Load();
            Open(crates[1]);
            Click("Deposit");
            Click("RaisePriority");
            // Only the opened second crate changes (deposit off, priority 1), while the first
            // keeps its default deposit on and priority 0.
            Assert.Equal((true, 0, false, 1), (ContainerStorage.DepositEnabled(crates[0]), ContainerStorage.Priority(crates[0]), ContainerStorage.DepositEnabled(crates[1]), ContainerStorage.Priority(crates[1])));
        }
    }
}
