/*
 * Unit tests of the supply rule model with no game host: encoding and decoding saved rules and
 * favourite slots, cycling a rule's state, and planning a restock from chests by priority.
 */
using System;
using System.Linq;
using Xunit;

namespace VikingCraftingQuickDeposit.Tests
{
    public class SupplyRulesTests
    {
        [Fact]
        public void PreferencesRoundTripAnyPrefabAndClampToTheCurrentStackSize()
        {
            var saved = new SupplyPreferences();
            saved.Set(new SupplyRule("Wood", 50, 50, false));
            saved.Set(new SupplyRule("a,b;c", 0, 20, true));
            saved.Set(new SupplyRule("Stone", 0, 50, false));
            // Only rules that differ from the default survive encoding, so Stone, with target 0
            // and no lock, is left out.
            var read = SupplyPreferences.Decode(saved.Encode());
            Assert.Equal(saved.Encode(), read.Encode());
            Assert.Equal(new[] { "Wood", "a,b;c" }, read.Rules.Select(r => r.Prefab));
            Assert.True(read.Get("a,b;c", 20).Blacklisted);
            // Get clamps the stored 50 to the stack size 20.
            Assert.Equal(20, read.Get("Wood", 20).Target);
            Assert.Equal(0, read.Get("Stone", 50).Target);
        }

        /// <summary>
        /// Each row is bad in one way: a missing field, a flag of 2, target 60 above 50, the same
        /// prefab twice, or a first field that fails to decode.
        /// </summary>
        [Theory]
        [InlineData("V29vZA==,20,50")]
        [InlineData("V29vZA==,20,50,2")]
        [InlineData("V29vZA==,60,50,0")]
        [InlineData("V29vZA==,1,50,0;V29vZA==,2,50,0")]
        [InlineData("!!,1,50,0")]
        [InlineData("/w==,1,50,0")]
        public void ABadSavedRowThrows(string saved) => Assert.ThrowsAny<Exception>(() => SupplyPreferences.Decode(saved));

        [Fact]
        public void CycleGoesNormalLockedRestockNormalAndKeepsAStoredTarget()
        {
            // A plain rule becomes locked. From locked, restock takes the rule's 20 when the
            // target is 0 but keeps a stored 7, and restock then returns to plain with target 0.
            var locked = SupplyCycle.Next(new SupplyRule("Wood", 0, 20, false), 30);
            Assert.True(locked.Blacklisted);
            var restock = SupplyCycle.Next(locked, 30);
            Assert.Equal((false, 20), (restock.Blacklisted, restock.Target));
            var normal = SupplyCycle.Next(restock, 30);
            Assert.Equal((false, 0), (normal.Blacklisted, normal.Target));
            Assert.Equal(7, SupplyCycle.Next(new SupplyRule("Wood", 7, 20, true), 30).Target);
            // A second argument of 0 is rejected.
            Assert.Throws<ArgumentException>(() => SupplyCycle.Next(normal, 0));
        }

        [Fact]
        public void FavoriteSlotsIndexRowMajorEncodeSortedAndRejectBadParts()
        {
            var slots = FavoriteSlots.Decode("9:0;3:2;3:2");
            // 3:2 is column 3 of row 2, so 2 × 8 + 3 = 19; 9:0 falls outside the 8 columns, and
            // the duplicate collapses into one entry.
            Assert.Equal(new[] { 19 }, slots.Indices(8, 4));
            Assert.Equal("3:2;9:0", slots.Encode());
            foreach (string bad in new[] { "3", "3:2;", "a:1", "256:0" })
                Assert.ThrowsAny<Exception>(() => FavoriteSlots.Decode(bad));
        }

        static readonly ItemRecord Wood = new ItemRecord("Wood", "Wood", 50, new byte[] { 1 }, false, false, MagicState.Normal);
        static InventoryRecord Chest(string id, int priority, params int[] counts) =>
            new InventoryRecord(id, 1, 10, counts.Select((n, slot) => new StackRecord(Wood, slot, n)), priority: priority);
        static readonly InventoryRecord Player = new InventoryRecord("player:1", 0, 32, new[] { new StackRecord(Wood, 8, 5) });

        [Fact]
        public void RestockDrainsHighestPriorityFirstAndReportsOnlyTheUnsuppliedPart()
        {
            // The player holds 5 of a 30 target, so 25 are wanted. The priority 5 chest gives 3
            // and 4 and the other chest 10, leaving 8 missing.
            var plan = RestockPlanner.Plan(Player, new[] { Chest("low", 0, 10), Chest("high", 5, 3, 4) }, new[] { new SupplyRule("Wood", 30, 50, false) });
            Assert.Equal(new[] { ("high", 3), ("high", 4), ("low", 10) }, plan.Lines.Select(l => (l.Source, l.Count)));
            Assert.Equal(("Wood", 8), (plan.Missing.Single().Prefab, plan.Missing.Single().Count));
        }

        [Fact]
        public void RestockGoalIsCappedByTheItemsMaxStack()
        {
            var plan = RestockPlanner.Plan(Player, new[] { Chest("box", 0, 50, 50) }, new[] { new SupplyRule("Wood", 80, 100, false) });
            // The 80 target is capped at the 50 max stack, so 45 are drawn on top of the 5 already
            // carried.
            Assert.Equal(45, plan.Lines.Sum(l => l.Count));
            Assert.Empty(plan.Missing);
        }
    }
}
