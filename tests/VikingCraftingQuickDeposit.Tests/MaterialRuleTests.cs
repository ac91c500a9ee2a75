/*
 * Unit tests of the rules that crafting and building pulls rest on; they build records directly,
 * with no game host. CraftPlanner.Plan matches ingredient needs against a set of inventories and
 * returns either a full plan or the list of what is missing. MaterialPull.Plan moves what one
 * chest can supply into a bag record. Ingredient validates the prefab name, the count and the
 * optional quality.
 */
using System;
using System.Linq;
using Xunit;

namespace VikingCraftingQuickDeposit.Tests
{
    /// <summary>The rules crafting and building pulls rest on: CraftPlanner, MaterialPull and Ingredient.</summary>
    public class MaterialRuleTests
    {
        /// <summary>
        /// Every item has a 50 stack limit; a different quality also gives it a distinct second
        /// name.
        /// </summary>
        static ItemRecord Item(string prefab, int quality = 1) => new ItemRecord(prefab, prefab + quality, 50, new byte[] { 1 }, false, false, MagicState.Normal, quality: quality);
        static StackRecord Stack(string prefab, int slot, int count, int quality = 1, int reserve = 0, bool locked = false) => new StackRecord(Item(prefab, quality), slot, count, reserve, false, locked);
        /// <summary>
        /// A 4-slot record whose third boolean decides whether crafting may pull from it.
        /// </summary>
        static InventoryRecord Box(string id, bool craft = true, params StackRecord[] stacks) => new InventoryRecord(id, 0, 4, stacks, true, craft, true);

        [Fact]
        public void PlannerServesExactQualityBeforeAnyQuality()
        {
            var bag = Box("bag", true, Stack("Trophy", 0, 1, quality: 2), Stack("Trophy", 1, 1));
            // One trophy of any quality and one of exactly quality 2. The quality-2 stack at slot
            // 0 must go to the exact need, or the second need could not be met.
            var plan = CraftPlanner.Plan(new[] { bag }, new[] { new Ingredient("Trophy", 1), new Ingredient("Trophy", 1, 2) });
            Assert.True(plan.Satisfied);
            Assert.Equal(new[] { 0, 1 }, plan.Lines.Select(l => l.Stack.Slot));
        }

        [Fact]
        public void PlannerKeepsReservesAndNeverReturnsAPartialPlan()
        {
            var bag = Box("bag", true, Stack("Wood", 0, 10, reserve: 4), Stack("Stone", 1, 3, locked: true));
            // Wood has 6 usable (10 minus 4 reserved) against 8 needed, and the only stone is
            // locked, so the plan fails.
            var plan = CraftPlanner.Plan(new[] { bag }, new[] { new Ingredient("Wood", 5), new Ingredient("Wood", 3), new Ingredient("Stone", 1) });
            Assert.False(plan.Satisfied);
            // A failed plan carries no lines at all, not even for the wood it could cover.
            Assert.Empty(plan.Lines);
            Assert.Equal(new[] { "Wood 2", "Stone 1" }, plan.Missing.Select(m => m.Prefab + " " + m.Count));
            // Asking for exactly the 6 usable wood yields one line of 6.
            Assert.Equal(6, CraftPlanner.Plan(new[] { bag }, new[] { new Ingredient("Wood", 6) }).Lines.Single().Count);
        }

        [Fact]
        public void PullTakesNothingFromAChestDisabledForThatUse()
        {
            var chest = Box("chest", false, Stack("Wood", 0, 10));
            // With the last argument false, the chest's disabled crafting flag holds and nothing
            // is planned; with true, 5 are.
            Assert.Empty(MaterialPull.Plan(Box("bag"), chest, new[] { new Ingredient("Wood", 5) }, false).Lines);
            Assert.Equal(5, MaterialPull.Plan(Box("bag"), chest, new[] { new Ingredient("Wood", 5) }, true).ItemCount);
        }

        [Fact]
        public void PullNeverPromisesOneStackBeyondItsCountToTwoNeeds()
        {
            var chest = Box("chest", true, Stack("Wood", 0, 6));
            // Two needs of 5 against one stack of 6 plan only 6 in total, never 10.
            Assert.Equal(6, MaterialPull.Plan(Box("bag"), chest, new[] { new Ingredient("Wood", 5, 1), new Ingredient("Wood", 5) }, false).ItemCount);
        }

        [Fact]
        public void PullKeepsGatheredMaterialsOutOfLockedPlayerSlots()
        {
            var bag = new InventoryRecord("bag", 0, 2, new[] { Stack("Wood", 0, 5, locked: true) });
            var line = MaterialPull.Plan(bag, Box("chest", true, Stack("Wood", 0, 5)), new[] { new Ingredient("Wood", 5) }, false).Lines.Single();
            // Slot 0 of the 2-slot bag is locked, so the gathered wood lands in slot 1.
            Assert.Equal((1, 5), (line.DestinationSlot, line.Count));
        }

        [Fact]
        public void IngredientRejectsMissingNamesCountsAndQualities()
        {
            foreach (Action bad in new Action[] { () => new Ingredient(null, 1), () => new Ingredient("", 1), () => new Ingredient("Wood", 0),
                () => new Ingredient("Wood", 1, 0), () => new Ingredient("Wood", 1, -2), () => new Ingredient("Wood", 1, 65536) })
                Assert.Throws<ArgumentException>(bad);
            // Without a quality, Ingredient reports −1; valid explicit qualities run from 1 to
            // 65535.
            Assert.Equal(-1, new Ingredient("Wood", 1).Quality);
            Assert.Equal(65535, new Ingredient("Wood", 1, 65535).Quality);
        }
    }
}
