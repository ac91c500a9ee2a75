/*
 * Tests of the deposit and transfer rules that operate on plain records instead of live game
 * objects. DepositPlanner.Plan turns a bag record, chest records and a DepositPolicy into transfer
 * lines and skip notes. TransferBatch.Prepare checks those lines against the given inventory
 * snapshots and computes the after state. NativeTransfer.Execute applies a prepared batch to real
 * Inventory objects through endpoints that can re-capture them. ResultText.Format builds the
 * player-facing summary from an action, a state and the counts.
 */
using System;
using System.Linq;
using Xunit;

namespace VikingCraftingQuickDeposit.Tests
{
    public class DepositRulesTests : HostTest
    {
        /// <summary>
        /// A wood item whose stacks top out at 50, as the deposit traces below show: 48 + 2 fills a
        /// slot, and 60 offered into one empty slot places 50.
        /// </summary>
        static readonly ItemRecord WoodItem = new ItemRecord("Wood", "wood", 50, new byte[] { 1 }, false, false, MagicState.Normal);
        /// <summary>
        /// A carried inventory with id "player:1", revision 0 and 8 slots.
        /// </summary>
        static InventoryRecord Bag(params StackRecord[] stacks) => new InventoryRecord("player:1", 0, 8, stacks);
        /// <summary>
        /// A chest record at revision 3 with the given slot capacity. Its reserved slot indexes may
        /// never receive items.
        /// </summary>
        static InventoryRecord Box(string id, int capacity, int[] reserved, params StackRecord[] stacks) => new InventoryRecord(id, 3, capacity, stacks, true, true, true, 0, reserved);

        [Fact]
        public void DepositPlannerKeepsTargetsSkipsReservedAndReportsWhatDoesNotFit()
        {
            var bag = Bag(new StackRecord(WoodItem, 0, 10), new StackRecord(WoodItem, 1, 10));
            // Hotbar protection is off, so the carried slots 0 and 1 may both be deposited.
            var policy = new DepositPolicy { ProtectHotbar = false };
            policy.KeepCounts["Wood"] = 15;
            var chest = Box("chest", 3, new[] { 1 }, new StackRecord(WoodItem, 0, 48));
            DepositResult kept = DepositPlanner.Plan(bag, new[] { chest }, policy);
            // 15 stay carried; of the 5 left, 2 top up slot 0 and 3 skip reserved slot 1 for slot 2.
            Assert.Equal(new[] { "1>0:2", "1>2:3" }, kept.Lines.Select(l => l.SourceSlot + ">" + l.DestinationSlot + ":" + l.Count));

            // One free slot and no wood inside: with the default policy, nothing is planned
            // because no existing stack matches.
            var empty = Box("empty", 1, null);
            Assert.Empty(DepositPlanner.Plan(bag, new[] { empty }, new DepositPolicy { ProtectHotbar = false }).Lines);
            // With matching off, 30 from slot 0 and 20 from slot 1 fill the 50-slot, leaving 10
            // from source slot 1 reported as not placed.
            DepositResult anywhere = DepositPlanner.Plan(Bag(new StackRecord(WoodItem, 0, 30), new StackRecord(WoodItem, 1, 30)), new[] { empty }, new DepositPolicy { ProtectHotbar = false, MatchExistingPrefab = false });
            Assert.Equal(50, anywhere.Lines.Sum(l => l.Count));
            Assert.Equal(new[] { "1: 10 not placed (no matching capacity)" }, anywhere.Skips.Where(s => s.Contains("not placed")));
        }

        [Fact]
        public void PrepareRefusesStaleRevisionsReservesAndProtectedStacks()
        {
            var chest = Box("chest", 4, null);
            // Slot 0 holds 10 with 4 reserved, so at most 6 can leave; slot 1 carries the
            // protected flag.
            var bag = Bag(new StackRecord(WoodItem, 0, 10, 4), new StackRecord(WoodItem, 1, 5, 0, false, true));
            // Same id as the chest, but a revision of 4 instead of the 3 the current record has.
            var stale = new InventoryRecord("chest", 4, 4, new StackRecord[0]);
            Assert.Throws<InvalidOperationException>(() => TransferBatch.Prepare(new[] { bag, chest }, new[] { new TransferLine(bag, stale, bag.Stacks[0], 0, 1) }));
            // Moving 7 would cut into the 4 reserved units, so the batch is refused.
            Assert.Throws<InvalidOperationException>(() => TransferBatch.Prepare(new[] { bag, chest }, new[] { new TransferLine(bag, chest, bag.Stacks[0], 0, 7) }));
            Assert.Throws<InvalidOperationException>(() => TransferBatch.Prepare(new[] { bag, chest }, new[] { new TransferLine(bag, chest, bag.Stacks[1], 0, 1) }));
            TransferBatch batch = TransferBatch.Prepare(new[] { bag, chest }, new[] { new TransferLine(bag, chest, bag.Stacks[0], 0, 6) });
            // After moving 6, the bag's slot 0 holds exactly its reserve of 4.
            Assert.Equal(4, batch.After[0].Stacks.First(s => s.Slot == 0).Count);
        }

        [Fact]
        public void ExecuteRefusesBusyOrChangedInventoriesAndFlagsObserverChanges()
        {
            var bridge = new EpicLootBridge();
            Inventory bag = new Inventory("bag", null, 4, 1), box = new Inventory("box", null, 4, 1);
            Put(bag, Wood, 10, 0, 0);
            // Each endpoint pairs a live inventory with an always-true check and a capture
            // callback, so Execute can re-read the inventory at commit time.
            NativeInventoryEndpoint[] Endpoints() => new[] {
                new NativeInventoryEndpoint("player:1", bag, () => true, () => NativeTransfer.Capture("player:1", bag, bridge)),
                new NativeInventoryEndpoint("box", box, () => true, () => NativeTransfer.Capture("box", box, bridge)) };
            TransferBatch Plan()
            {
                InventoryRecord from = NativeTransfer.Capture("player:1", bag, bridge), to = NativeTransfer.Capture("box", box, bridge);
                return TransferBatch.Prepare(new[] { from, to }, new[] { new TransferLine(from, to, from.Stacks[0], 0, 4) });
            }
            var finished = new System.Collections.Generic.List<bool>();

            NativeTransferResult inner = null;
            // The callback starts a second Execute while the first is still in progress. That
            // inner run is refused, while the outer one commits and moves 4 of 10 wood.
            NativeTransferResult outer = NativeTransfer.Execute(Plan(), Endpoints(), b => inner = NativeTransfer.Execute(Plan(), Endpoints(), _ => { }, finished.Add), finished.Add);
            Assert.Equal("Storage changed or is busy; nothing moved", inner.Error);
            Assert.True(outer.Committed);
            Assert.Equal(6, Count(bag, Wood));

            // Adding stone to the bag inside the callback changes the source after planning, so
            // the commit is abandoned with nothing to recover.
            NativeTransferResult changed = NativeTransfer.Execute(Plan(), Endpoints(), b => Put(bag, Stone, 1, 3, 0), finished.Add);
            Assert.Equal("Storage changed before commit", changed.Error);
            Assert.False(changed.NeedsRecovery);
            // Only the outer commit (true) and the changed run (false) reported through finished;
            // the refused inner run never called it.
            Assert.Equal(new[] { true, false }, finished);

            // The observer wipes the box on every change, so the committed result no longer
            // matches the plan.
            box.m_onChanged += () => box.GetAllItems().Clear();
            NativeTransferResult observed = NativeTransfer.Execute(Plan(), Endpoints(), _ => { }, finished.Add);
            Assert.Equal("An inventory observer changed the transfer outcome", observed.Error);
            Assert.True(observed.NeedsRecovery);
            // The observer-spoiled run needs recovery and adds no new finished entry.
            Assert.Equal(2, finished.Count);
        }

        [Fact]
        public void ResultTextListsShortagesInPlaceOfThePartialNotice()
        {
            Assert.Equal("Restocked 1 item from 1 chest. Some items could not be moved.", ResultText.Format(StorageAction.Restock, ResultState.Partial, 1, 1));
            // Angle brackets become parentheses, the blank entry is dropped, and the three entries
            // beyond the two shown collapse into "+3 more".
            Assert.Equal("Restocked 3 items from 2 chests. Unavailable: 5 (Wood), 2 Stone +3 more.",
                ResultText.Format(StorageAction.Restock, ResultState.Partial, 3, 2, new[] { "5 <Wood>", " ", "2 Stone", "a", "b", "c" }));
            // The failed message ignores the shortage list entirely.
            Assert.Equal("Storage request failed. Check storage before retrying.", ResultText.Format(StorageAction.QuickDeposit, ResultState.Failed, 0, 0, new[] { "x" }));
        }
    }
}
