/*
 * Tests that crafting and building draw missing materials from nearby chests whose crafting or
 * building pull is on, and leave chests alone when carried materials suffice or costs are waived.
 * Each test first builds the scene with World and extra Put calls. It then calls Load, so the
 * plugin starts with every stack already in place. Toggle switches a chest rule through the
 * plugin's own buttons, as a player would. Because gathering runs over several frames, the tests
 * wait with Engine.Wait before counting what ended up in the bag and in each chest.
 */
using System.IO;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace VikingCraftingQuickDeposit.Tests
{
    /// <summary>Crafting and building with materials from nearby chests (jobs 11 and 12).</summary>
    public class CraftingTests : HostTest
    {
        /// <summary>
        /// The item every recipe here produces; its count in the bag shows how many crafts
        /// completed.
        /// </summary>
        readonly ItemDrop Club;
        Container Chest;
        Inventory Bag => Player.GetInventory();
        public CraftingTests() => Club = HostWorld.Item("Club", "Club", ItemDrop.ItemData.ItemType.OneHandedWeapon, 1);
        /// <summary>
        /// Spawns the player and one chest 3 m away. Carried wood goes to grid (0,1) and stone to
        /// (1,1); a zero count puts nothing in the bag.
        /// </summary>
        void World(int wood = 0, int stone = 0)
        {
            SpawnPlayer();
            Chest = HostWorld.SpawnChest("Chest", new Vector3(3, 0, 0));
            if (wood > 0) Put(Bag, Wood, wood, 0, 1);
            if (stone > 0) Put(Bag, Stone, stone, 1, 1);
        }
        static Piece.Requirement Needs(ItemDrop item, int amount) => new Piece.Requirement { m_resItem = item, m_amount = amount };
        Recipe ClubRecipe(params Piece.Requirement[] resources) => new Recipe { m_item = Club, m_resources = resources };
        /// <summary>
        /// A fresh piece costing 10 wood and 2 stone, which is more than World(3, 2) carries, so
        /// placing it needs 7 wood from storage.
        /// </summary>
        Piece Bench() { var piece = new GameObject("Bench", typeof(Piece)).GetComponent<Piece>(); piece.m_resources = new[] { Needs(Wood, 10), Needs(Stone, 2) }; return piece; }
        /// <summary>
        /// Reads the amount label of requirement row i in the open crafting panel, such as "10
        /// (24)".
        /// </summary>
        static string Row(int i) => InventoryGui.instance.m_recipeRequirementList[i].transform.Find("res_amount").GetComponent<TMP_Text>().text;
        /// <summary>Opens the chest and clicks one of the plugin's rule buttons under it, as a player does.</summary>
        void Toggle(Container chest, string button)
        {
            // Opening the chest is what makes the plugin's rule panel exist under the container
            // grid.
            chest.Interact(Player, false, false);
            // Two frames let the panel be built before it is searched for.
            Engine.Frames(2);
            // The lookup throws if the panel or button is absent, and the click must report
            // success.
            Assert.True(InventoryGui.instance.m_container.Find("VCQD_ChestRules/" + button).GetComponent<Button>().Click());
            Engine.Frame();
            // Closing the chest keeps later interactions from running against an open container.
            InventoryGui.instance.Hide();
            Engine.Frame();
        }

        [Fact]
        public void CraftingGathersMissingMaterialsFromChestsWithCraftingPullsOn()
        {
            // The bag holds 4 wood and 5 stone, and the near chest holds 20 wood.
            World(wood: 4, stone: 5);
            Put(Chest.GetInventory(), Wood, 20, 0, 0);
            Container off = HostWorld.SpawnChest("Off", new Vector3(-3, 0, 0));
            // This chest holds 50 wood, but its Crafting rule is toggled off below, so it must not
            // be counted or drawn from.
            Put(off.GetInventory(), Wood, 50, 0, 0);
            Load();
            Toggle(off, "Crafting");
            Recipe recipe = ClubRecipe(Needs(Wood, 5), Needs(Stone, 1));
            InventoryGui.instance.m_recipes.Add(recipe);
            InventoryGui.instance.Show(null);
            // The last argument is 2 here, and the expected rows show twice the recipe's amounts:
            // 10 wood and 2 stone.
            InventoryGui.instance.SetRecipe(recipe, null, 2);
            Engine.Frames(2);
            Assert.Contains(recipe, InventoryGui.instance.m_availableRecipes);
            // 10 are needed and 24 are available: 4 carried plus 20 from the near chest, with the
            // disabled chest's 50 excluded.
            Assert.Equal("10 (24)", Row(0));
            Assert.Contains("Inventory: 4 · Storage: 20", InventoryGui.instance.m_recipeRequirementList[0].GetComponent<UITooltip>().m_text);
            Assert.Equal("2 (5)", Row(1));
            InventoryGui.instance.OnCraftPressed();
            Engine.Wait(2f);
            Assert.Equal(2, Count(Bag, Club));
            Assert.Equal(0, Count(Bag, Wood));
            Assert.Equal(3, Count(Bag, Stone));
            // Two crafts spend 10 wood: all 4 carried plus 6 from storage, so the near chest drops
            // from 20 to 14.
            Assert.Equal(14, Count(Chest.GetInventory(), Wood));
            Assert.Equal(50, Count(off.GetInventory(), Wood));
        }

        [Fact]
        public void CraftingLeavesProtectedSlotsAndEquippedItemsAlone()
        {
            var arrow = HostWorld.Item("Arrow", "Arrow", ItemDrop.ItemData.ItemType.Ammo, 100);
            // Marks grid (0,0) as a favorite slot in the config section for this character.
            PresetConfig("[Supplies 1001]\nFavoriteSlots = 0:0\n");
            World();
            Put(Bag, Wood, 5, 0, 0);
            // The arrows at (1,0) are then equipped, so neither the favorite wood nor the equipped
            // arrows may be spent.
            Put(Bag, arrow, 20, 1, 0);
            Assert.True(Player.EquipItem(Bag.GetItemAt(1, 0)));
            Put(Chest.GetInventory(), Wood, 5, 0, 0);
            Put(Chest.GetInventory(), arrow, 10, 1, 0);
            Load();
            Craft(ClubRecipe(Needs(Wood, 5), Needs(arrow, 10)));
            Assert.Equal(1, Count(Bag, Club));
            Assert.Equal(5, Bag.GetItemAt(0, 0).m_stack);
            Assert.Equal(20, Bag.GetItemAt(1, 0).m_stack);
            Assert.True(Bag.GetItemAt(1, 0).m_equipped);
            // A total of exactly 25 shows nothing gathered from the chest was left over in the
            // bag.
            Assert.Equal(25, Count(Bag, Wood) + Count(Bag, arrow));
            // The recipe's 5 wood and 10 arrows both come wholly from the chest.
            Assert.Empty(Chest.GetInventory().GetAllItems());
        }

        [Fact]
        public void OneIngredientRecipeTakesTheFirstQualityStorageCanSatisfy()
        {
            var trophy = HostWorld.Item("Trophy", "Trophy", ItemDrop.ItemData.ItemType.Trophy, 20, 3);
            World();
            Put(Bag, Resin, 1, 0, 1);
            // The chest gets a quality-3 trophy at (0,0) and a quality-2 trophy at (1,0), each a
            // separate clone of the prefab data.
            foreach (int quality in new[] { 3, 2 }) { var item = trophy.m_itemData.Clone(); item.m_quality = quality; Assert.True(Chest.GetInventory().AddItem(item, 1, quality, 0)); }
            Load();
            var recipe = ClubRecipe(Needs(Resin, 2), Needs(trophy, 1));
            // With only one ingredient required, either 2 resin or 1 trophy pays, and only 1 resin
            // is carried.
            recipe.m_requireOnlyOneIngredient = true;
            Craft(recipe);
            Assert.Equal(1, Count(Bag, Club));
            Assert.Equal(1, Count(Bag, Resin));
            Assert.Equal(0, Count(Bag, trophy));
            // The carried resin is untouched, and the quality-2 trophy was used while the
            // quality-3 one stayed.
            Assert.Equal(3, Chest.GetInventory().GetAllItems().Single().m_quality);
        }

        [Fact]
        public void BuildingGathersFromChestsWithBuildingPullsOnly()
        {
            World(wood: 3, stone: 2);
            Put(Chest.GetInventory(), Wood, 20, 0, 0);
            Load();
            Piece bench = Bench();
            // False means placement did not happen at once; it waits for the missing 7 wood to be
            // gathered.
            Assert.False(Player.TryPlacePiece(bench));
            Engine.Wait(2f);
            Assert.Single(Player.m_placed);
            Assert.Equal(0, Count(Bag, Wood) + Count(Bag, Stone));
            // 20 − 7 = 13: only the shortfall beyond the 3 carried wood was taken.
            Assert.Equal(13, Count(Chest.GetInventory(), Wood));
            // Turns off building pulls on the chest; the same placement must now fail for lack of
            // wood.
            Toggle(Chest, "Building");
            Put(Bag, Wood, 3, 0, 1);
            Put(Bag, Stone, 2, 1, 1);
            Assert.False(Player.TryPlacePiece(bench));
            Engine.Wait(2f);
            Assert.Single(Player.m_placed);
            // The refused placement consumes nothing: the 3 carried wood stay and the chest stays
            // at 13.
            Assert.Equal(3, Count(Bag, Wood));
            Assert.Equal(13, Count(Chest.GetInventory(), Wood));
        }

        [Fact]
        public void CarriedMaterialsAreUsedNativelyAndChestsStayUntouched()
        {
            World(wood: 20, stone: 5);
            Put(Chest.GetInventory(), Wood, 20, 0, 0);
            Load();
            Craft(ClubRecipe(Needs(Wood, 5)));
            // True means placement was immediate, because the carried 15 wood and 5 stone cover
            // the 10 and 2 needed.
            Assert.True(Player.TryPlacePiece(Bench()));
            Assert.Equal(1, Count(Bag, Club));
            Assert.Single(Player.m_placed);
            // 20 − 5 for the club − 10 for the bench = 5 carried wood left.
            Assert.Equal(5, Count(Bag, Wood));
            Assert.Equal(3, Count(Bag, Stone));
            Assert.Equal(20, Count(Chest.GetInventory(), Wood));
        }

        [Fact]
        public void NoCostCheatAndWorldKeysSkipGathering()
        {
            World();
            Put(Chest.GetInventory(), Wood, 20, 0, 0);
            Put(Chest.GetInventory(), Stone, 20, 1, 0);
            Load();
            // First the per-player no-cost flag is on; then the same pair of actions repeats under
            // the global no-cost keys.
            Player.m_noPlacementCost = true;
            Craft(ClubRecipe(Needs(Wood, 5)));
            Assert.True(Player.TryPlacePiece(Bench()));
            Player.m_noPlacementCost = false;
            ZoneSystem.instance.SetGlobalKey(GlobalKeys.NoCraftCost);
            ZoneSystem.instance.SetGlobalKey(GlobalKeys.NoBuildCost);
            Craft(ClubRecipe(Needs(Wood, 5)));
            Assert.True(Player.TryPlacePiece(Bench()));
            Engine.Wait(2f);
            Assert.Equal(2, Count(Bag, Club));
            Assert.Equal(2, Player.m_placed.Count);
            // Two crafts and two placements ran, yet both chests keep all 20 of each material.
            Assert.Equal(20, Count(Chest.GetInventory(), Wood));
            Assert.Equal(20, Count(Chest.GetInventory(), Stone));
        }
    }
}
