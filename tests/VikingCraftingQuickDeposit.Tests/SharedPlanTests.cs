/*
 * Checks the transfer planner against captured inventory records, and the chest lease against the
 * live world. Record captures a one-row inventory, Move plans a single click from bag to box using
 * the stack ids and counts seen now, and Layout renders one side of the planned batch as prefab,
 * count and slot for comparison.
 */
using System;
using System.Linq;
using UnityEngine;
using Xunit;

namespace VikingCraftingQuickDeposit.Tests
{
    public class SharedPlanTests : HostTest
    {
        static InventoryRecord Record(string id, int width, params (ItemDrop item, int count)[] stacks)
        {
            var inventory = new Inventory(id, null, width, 1);
            // A null item leaves its slot empty, so the other stacks keep their slot index.
            for (int slot = 0; slot < stacks.Length; slot++) if (stacks[slot].item != null) Put(inventory, stacks[slot].item, stacks[slot].count, slot, 0);
            return NativeTransfer.Capture(id, inventory, new EpicLootBridge());
        }
        static string Id(InventoryRecord record, int slot) => record.Stacks.First(s => s.Slot == slot).Item.Identity;
        /// <summary>
        /// An empty slot reads as 0, which Move turns into a null target id.
        /// </summary>
        static int N(InventoryRecord record, int slot) => record.Stacks.FirstOrDefault(s => s.Slot == slot)?.Count ?? 0;
        /// <summary>Moves from the bag into the box with the stacks as they are now, as a click does.</summary>
        static TransferBatch Move(InventoryRecord bag, InventoryRecord box, int from, int to, int amount) =>
            SharedChestPlan.Move(bag, box, false, true, from, to, amount, Id(bag, from), N(bag, from), N(box, to) == 0 ? null : Id(box, to), N(box, to));
        static void Refused(string message, Func<TransferBatch> plan) => Assert.Equal(message, Assert.Throws<InvalidOperationException>(() => plan()).Message);
        static string Layout(TransferBatch batch, string id) => string.Join(",", batch.After.First(r => r.Id == id).Stacks.Select(s => s.Item.Prefab + s.Count + "@" + s.Slot));

        [Fact]
        public void SharedChestPlanSwapsWholeStacksPlacesPartlyAndStacksExistingOnly()
        {
            InventoryRecord bag = Record("player:1", 3, (Wood, 10), (Resin, 3), (Stone, 2)), box = Record("box", 3, (Stone, 5), (Wood, 45));
            // Bag: wood 10, resin 3, stone 2; box: stone 5, wood 45, slot 2 empty. Moving 4 of the
            // 10 wood onto the stone is refused, while all 10 swaps the stacks.
            Refused("Move the whole stack to swap these slots.", () => Move(bag, box, 0, 0, 4));
            TransferBatch swap = Move(bag, box, 0, 0, 10);
            Assert.Equal(("Stone5@0,Resin3@1,Stone2@2", "Wood10@0,Wood45@1"), (Layout(swap, "player:1"), Layout(swap, "box")));
            Refused("That stack is full.", () => Move(bag, Record("box", 1, (Wood, 50)), 0, 0, 10));
            // Slot -1 lets the planner choose: only 5 more fit on the 45 wood, so 5 of 10 move and
            // 5 stay in the bag.
            TransferBatch partial = Move(bag, Record("box", 2, (Wood, 45), (Stone, 5)), 0, -1, 10);
            Assert.Equal((5, "Wood5@0,Resin3@1,Stone2@2"), (partial.ItemCount, Layout(partial, "player:1")));
            Refused("No space for that item.", () => Move(bag, Record("box", 1, (Stone, 5)), 1, -1, 3));
            // Stack-all adds 2 stone to 5 and the 10 wood to the 45, putting the 5 that overflow
            // into the empty slot: 12 moved, and the resin stays because the box has none.
            TransferBatch stack = SharedChestPlan.All(bag, box, false, true);
            Assert.Equal((12, "Stone7@0,Wood50@1,Wood5@2", "Resin3@1"), (stack.ItemCount, Layout(stack, "box"), Layout(stack, "player:1")));
        }

        [Fact]
        public void ChestOwnershipGrantsOneUnexpiredLeaseThatOnlyItsHolderReleases()
        {
            SpawnPlayer();
            Container chest = HostWorld.SpawnChest("Chest", new Vector3(2, 0, 0));
            var ownership = new ChestOwnership(() => 10f);
            ChestOwnership.Acquisition Acquire()
            {
                var lease = new ChestOwnership.Acquisition();
                // Advances the acquisition one frame at a time until its steps run out.
                var steps = ownership.Acquire(chest, Player, lease);
                while (steps.MoveNext()) Engine.Frame();
                return lease;
            }
            ChestOwnership.Acquisition first = Acquire(), second = Acquire();
            Assert.Equal((true, false, "Storage busy or inaccessible"), (first.Granted, second.Granted, second.Error));
            // Releasing with the refused acquisition's operation leaves the first lease in place.
            ChestOwnership.Release(chest, second.Operation);
            Assert.True(ChestOwnership.Holds(chest, first.Operation));
            ChestOwnership.Release(chest, first.Operation);
            Assert.False(ChestOwnership.Leased(chest));
            ChestOwnership.Acquisition third = Acquire();
            // 12.5 s is past the 10 that the constructor's lambda returns, and the third lease is
            // gone without a release.
            Engine.Wait(12.5f);
            Assert.False(ChestOwnership.Leased(chest) || ChestOwnership.Holds(chest, third.Operation));
            Assert.True(Acquire().Granted);
        }
    }
}
