/*
 * Applies a planned multi-inventory item transfer directly to game inventories as one
 * all-or-nothing step, and provides the snapshot comparisons it relies on. Execute checks that
 * every endpoint still matches its Before record and is not in use, then marks those inventories
 * busy. It builds the new item lists, runs the caller's prepare callback, rechecks, swaps the
 * lists in, raises the inventory change notification and verifies the result against After. finish
 * gets true on commit, or false when a failure comes after prepare but before anything moved;
 * failures after items moved are reported as needing recovery instead.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;

namespace VikingCraftingQuickDeposit
{
    public static class NativeTransfer
    {
        /// <summary>
        /// Reflection handle for the two-bool Changed overload; if it is not found, Execute rejects
        /// every batch.
        /// </summary>
        private static readonly MethodInfo Changed = AccessTools.Method(typeof(Inventory), "Changed", new[] { typeof(bool), typeof(bool) });
        /// <summary>
        /// Inventories currently inside Execute, shared by all calls; a nested Execute touching one
        /// of them fails its busy check.
        /// </summary>
        private static readonly HashSet<Inventory> Busy = new HashSet<Inventory>();
        /// <summary>
        /// Prefabs must match. Identities may differ only when allowPickupMark is set and marking
        /// an unpicked copy of expected as picked up yields exactly actual's identity. For example,
        /// an item whose only change is m_pickedUp going from false to true passes, while one
        /// already marked picked up never does.
        /// </summary>
        private static bool ExpectedIdentity(ItemRecord expected, ItemRecord actual, bool allowPickupMark)
        {
            if (expected.Prefab != actual.Prefab) return false;
            if (expected.Identity == actual.Identity) return true;
            if (!allowPickupMark) return false;
            var probe = NativeSnapshot.Restore(expected);
            if (probe.m_pickedUp) return false;
            probe.m_pickedUp = true;
            return NativeSnapshot.Capture(probe, new EpicLootBridge()).Identity == actual.Identity;
        }
        public static bool IsBusy(Inventory inventory)
        {
            return inventory != null && Busy.Contains(inventory);
        }
        /// <summary>
        /// Looser than Same: compares only id, capacity and each slot's count, max stack and item
        /// identity, ignoring revision, flags, reservations and equip state. Duplicate slots in
        /// actual make ToDictionary throw.
        /// </summary>
        public static bool SameContents(InventoryRecord expected, InventoryRecord actual, bool allowPickupMark)
        {
            if (expected == null || actual == null || expected.Id != actual.Id || expected.Capacity != actual.Capacity ||
                expected.Stacks.Count != actual.Stacks.Count) return false;
            var s = actual.Stacks.ToDictionary(i => i.Slot);
            foreach (var i in expected.Stacks)
                if (!s.TryGetValue(i.Slot, out var o) || i.Count != o.Count || i.Item.MaxStack != o.Item.MaxStack ||
                    !ExpectedIdentity(i.Item, o.Item, allowPickupMark)) return false;
            return true;
        }
        /// <summary>
        /// Slots are numbered row by row: with width 8, the item at x 3, y 2 gets slot 19, and
        /// capacity is width times height. The other record and stack arguments are fixed values,
        /// so two captures of unchanged contents compare equal.
        /// </summary>
        public static InventoryRecord Capture(string id, Inventory inventory, EpicLootBridge bridge, long revision = 0)
        {
            var width = inventory.GetWidth();
            var items = inventory.GetAllItems().Select(i => new StackRecord(NativeSnapshot.Capture(i, bridge), i.m_gridPos.y * width + i.m_gridPos.x, i.m_stack, 0, i.m_equipped, false, false));
            return new InventoryRecord(id, revision, width * inventory.GetHeight(), items, true, true, true, 0, null);
        }
        /// <summary>
        /// Strict equality used as the concurrency check: every record field and every stack
        /// attribute must match, and reserved slots must match in order. Stacks are matched by
        /// slot, so list order does not matter, but duplicate slots in b throw.
        /// </summary>
        public static bool Same(InventoryRecord a, InventoryRecord b)
        {
            if (a.Id != b.Id || a.Revision != b.Revision || a.Capacity != b.Capacity || a.Priority != b.Priority ||
                a.QuickDepositEnabled != b.QuickDepositEnabled || a.CraftEnabled != b.CraftEnabled ||
                a.BuildEnabled != b.BuildEnabled || !a.ReservedSlots.SequenceEqual(b.ReservedSlots) ||
                a.Stacks.Count != b.Stacks.Count) return false;
            var s = b.Stacks.ToDictionary(i => i.Slot);
            foreach (var i in a.Stacks)
                if (!s.TryGetValue(i.Slot, out var o) || i.Count != o.Count || i.Item.Prefab != o.Item.Prefab ||
                    i.Item.Identity != o.Item.Identity || i.Item.MaxStack != o.Item.MaxStack ||
                    i.Reserve != o.Reserve || i.Locked != o.Locked || i.Equipped != o.Equipped || i.Hotbar != o.Hotbar) return false;
            return true;
        }
        public static NativeTransferResult Execute(TransferBatch batch, IEnumerable<NativeInventoryEndpoint> native, Action<TransferBatch> prepare, Action<bool> finish)
        {
            var result = new NativeTransferResult();
            var endpoints = native.ToList();
            bool prepared = false, moved = false;
            var lockedInventories = new List<Inventory>();
            try
            {
                // Each Before record needs exactly one endpoint, and no id (compared ordinally) or
                // inventory may repeat, so one inventory is never locked or rewritten twice.
                if (batch == null || prepare == null || finish == null || Changed == null ||
                    endpoints.Count != batch.Before.Count || endpoints.Any(e => e == null) ||
                    endpoints.Select(e => e.Id).Distinct(StringComparer.Ordinal).Count() != endpoints.Count ||
                    endpoints.Select(e => e.Inventory).Distinct().Count() != endpoints.Count)
                    throw new ArgumentException("Invalid native batch");
                var endpointById = endpoints.ToDictionary(e => e.Id, StringComparer.Ordinal);
                foreach (var before in batch.Before)
                {
                    // Authorization, busy state and an exact snapshot match are checked per
                    // inventory before it is locked. Any mismatch aborts with nothing changed, and
                    // inventories locked so far are unlocked in finally.
                    if (!endpointById.TryGetValue(before.Id, out var endpoint) || !endpoint.Authorized() ||
                        IsBusy(endpoint.Inventory) || !Same(before, endpoint.Snapshot()))
                        throw new InvalidOperationException("Storage changed or is busy; nothing moved");
                    Busy.Add(endpoint.Inventory);
                    lockedInventories.Add(endpoint.Inventory);
                }
                // New item lists are built before prepare runs, so lookup failures here, such as
                // an After id with no endpoint or an id repeated in After, throw while nothing has
                // moved.
                var staged = new Dictionary<Inventory, List<ItemDrop.ItemData>>();
                foreach (var after in batch.After)
                {
                    var endpoint = endpointById[after.Id];
                    var width = endpoint.Inventory.GetWidth();
                    var currentItems = endpoint.Inventory.GetAllItems().ToDictionary(i => i.m_gridPos.y * width + i.m_gridPos.x);
                    var copies = new List<ItemDrop.ItemData>();
                    foreach (var stack in after.Stacks)
                    {
                        var sourceStack = batch.Before.First(i => i.Id == after.Id).Stacks.FirstOrDefault(s => s.Slot == stack.Slot);
                        ItemDrop.ItemData copy;
                        // The live item object in a slot is reused only when Before had the same
                        // identity in that slot and the inventory still has an item there.
                        // Otherwise a fresh item is restored from the record and placed at (slot %
                        // width, slot / width), so slot 19 at width 8 becomes (3, 2).
                        if (sourceStack == null || sourceStack.Item.Identity != stack.Item.Identity || !currentItems.TryGetValue(stack.Slot, out copy))
                        {
                            copy = NativeSnapshot.Restore(stack.Item);
                            copy.m_stack = stack.Count;
                            copy.m_gridPos = new Vector2i(stack.Slot % width, stack.Slot / width);
                        }
                        copies.Add(copy);
                    }
                    staged.Add(endpoint.Inventory, copies);
                }
                // prepare may run arbitrary code, so authorization and contents are checked again
                // afterwards; a mismatch here still leads to finish(false).
                prepare(batch);
                prepared = true;
                foreach (var before in batch.Before)
                {
                    var endpoint = endpointById[before.Id];
                    if (!endpoint.Authorized() || !Same(before, endpoint.Snapshot()))
                        throw new InvalidOperationException("Storage changed before commit");
                }
                // Set before the first list is touched: from here on, any exception means
                // inventories may be partly rewritten, so finish is not called and the result asks
                // for recovery.
                moved = true;
                foreach (var after in batch.After)
                {
                    var endpoint = endpointById[after.Id];
                    var items = endpoint.Inventory.GetAllItems();
                    items.Clear();
                    items.AddRange(staged[endpoint.Inventory]);
                    // Counts are written by index, relying on the staged list having been built in
                    // the same order as after.Stacks; reused item objects get their count updated
                    // here too.
                    for (var i = 0; i < after.Stacks.Count; i++) items[i].m_stack = after.Stacks[i].Count;
                }
                // The change notification can trigger observers, which is why contents are read
                // back and checked against After right after it.
                foreach (var endpoint in endpoints) Changed.Invoke(endpoint.Inventory, new object[] { false, false });
                foreach (var after in batch.After)
                {
                    var endpoint = endpointById[after.Id];
                    var actual = endpoint.Snapshot();
                    // Each expected stack must appear with the same slot and count and an
                    // acceptable identity, with the pickup mark allowed when the endpoint permits
                    // it.
                    if (actual.Capacity != after.Capacity || actual.Stacks.Count != after.Stacks.Count ||
                        after.Stacks.Any(s => !actual.Stacks.Any(t => t.Slot == s.Slot && t.Count == s.Count &&
                            ExpectedIdentity(s.Item, t.Item, endpoint.AllowPickupMark))))
                        throw new InvalidOperationException("An inventory observer changed the transfer outcome");
                }
                finish(true);
                result.Committed = true;
                result.Items = batch.ItemCount;
            }
            catch (Exception ex)
            {
                // Reflection wraps exceptions thrown inside Changed, so the inner message is
                // reported instead.
                result.Error = (ex is TargetInvocationException && ex.InnerException != null ? ex.InnerException : ex).Message;
                // After items moved, recovery is left to the caller. After prepare alone,
                // finish(false) is called, and if that also throws the result is flagged for
                // recovery too.
                if (moved) result.NeedsRecovery = true;
                else if (prepared) { try { finish(false); } catch { result.NeedsRecovery = true; } }
            }
            finally
            {
                // Unlocks exactly what this call locked, whether it committed or failed.
                foreach (var inventory in lockedInventories) Busy.Remove(inventory);
            }
            return result;
        }
    }
}
