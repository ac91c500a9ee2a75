/*
 * Plans item transfers between inventory records, leases a fireplace's network object to one
 * client, and indexes which world containers hold which item prefabs. SharedChestPlan and
 * MaterialPull only build TransferLine lists and hand them to TransferBatch.Prepare together with
 * the inventories they were computed from. FuelOwnership runs a request/reply RPC exchange that
 * writes a short lease into the fire's ZDO and hands ZDO ownership to the requester.
 * ItemLocationIndex keeps several dictionaries in step: every refresh first forgets a container,
 * then re-adds it, and a timed queue re-scans a few containers per tick.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace VikingCraftingQuickDeposit
{
    /// <summary>
    /// Batch builders for a player bag and one chest; each result gets its Purpose tag through Same
    /// before it is returned.
    /// </summary>
    public static class SharedChestPlan
    {
        /// <summary>
        /// Reorders the chest in place: the sorted stacks are packed into slots 0..n-1, and a line
        /// is emitted only for a stack whose slot differs from its sorted index.
        /// </summary>
        public static TransferBatch Sort(InventoryRecord bag, InventoryRecord box, Func<ItemRecord, string> name)
        {
            // Ties on the display name fall back to prefab, then higher quality first, then larger
            // stacks first, so equal names still sort in a fixed order.
            var ordered = box.Stacks.OrderBy(s => name(s.Item), StringComparer.CurrentCultureIgnoreCase)
                .ThenBy(s => s.Item.Prefab, StringComparer.Ordinal)
                .ThenByDescending(s => s.Item.Quality)
                .ThenByDescending(s => s.Count)
                .ToArray();
            var lines = new List<TransferLine>();
            for (int slot = 0; slot < ordered.Length; slot++)
                if (ordered[slot].Slot != slot)
                    lines.Add(new TransferLine(box, box, ordered[slot], slot, ordered[slot].Count));
            // Both inventories are passed even though only the box changes, so every sort batch
            // has the same two-inventory shape as a move batch.
            return Same(TransferBatch.Prepare(new[] { bag, box }, lines), "shared_chest_sort");
        }

        /// <summary>
        /// Builds one move, either into an explicit slot or, when to is negative, by
        /// auto-placement; the expected identities and counts must match the current records, so a
        /// selection made on stale data is rejected with a message.
        /// </summary>
        public static TransferBatch Move(InventoryRecord bag, InventoryRecord box, bool fromBox, bool toBox, int from, int to,
            int amount, string expectedSource, int expectedCount, string expectedTarget, int targetCount)
        {
            var source = fromBox ? box : bag;
            var target = toBox ? box : bag;
            var item = source.Stacks.FirstOrDefault(s => s.Slot == from);
            // The amount must be between 1 and the stack's count; anything else counts as a
            // changed stack.
            if (item == null || item.Item.Identity != expectedSource || item.Count != expectedCount || amount <= 0 || amount > item.Count)
                throw new InvalidOperationException("That stack changed. Select it again.");
            var lines = new List<TransferLine>();
            if (to < 0)
            {
                // Auto-placement within one inventory is refused, because it would only shuffle
                // the stack onto itself.
                if (source.Id == target.Id) throw new InvalidOperationException("Choose another slot.");
                int remaining = amount;
                // Existing partial stacks are filled first, in slot order. Example: moving 30 onto
                // a 40/50 stack in slot 2 puts 10 there and leaves 20 for an empty slot.
                foreach (var partial in target.Stacks.Where(s => !s.Equipped && !s.Locked && s.Item.StacksWith(item.Item)).OrderBy(s => s.Slot))
                {
                    int space = Math.Min(remaining, partial.Item.MaxStack - partial.Count);
                    if (space > 0) { lines.Add(new TransferLine(source, target, item, partial.Slot, space)); remaining -= space; }
                }
                // Empty slots are used only if they are inside capacity, not reserved and not
                // occupied, each taking up to MaxStack.
                for (int slot = 0; slot < target.Capacity && remaining > 0; slot++)
                    if (!target.ReservedSlots.Contains(slot) && !target.Stacks.Any(s => s.Slot == slot))
                    { int space = Math.Min(remaining, item.Item.MaxStack); lines.Add(new TransferLine(source, target, item, slot, space)); remaining -= space; }
                // Throws only when nothing fits; if some of the amount fits, the rest stays behind
                // without an error.
                if (lines.Count == 0) throw new InvalidOperationException("No space for that item.");
            }
            else
            {
                var targetItem = target.Stacks.FirstOrDefault(s => s.Slot == to);
                // An empty destination matches only when expectedTarget is null and targetCount is
                // 0, because the null-conditional gives null for the identity and 0 for the count.
                if (targetItem?.Item.Identity != expectedTarget || (targetItem?.Count ?? 0) != targetCount)
                    throw new InvalidOperationException("The destination changed. Select it again.");
                // A stack that cannot merge is swapped: its whole count goes back into the
                // source's from slot, which is why a partial amount is refused here.
                if (targetItem != null && !targetItem.Item.StacksWith(item.Item))
                {
                    if (amount != item.Count) throw new InvalidOperationException("Move the whole stack to swap these slots.");
                    lines.Add(new TransferLine(target, source, targetItem, from, targetItem.Count));
                }
                else if (targetItem != null) amount = Math.Min(amount, targetItem.Item.MaxStack - targetItem.Count);
                if (amount <= 0) throw new InvalidOperationException("That stack is full.");
                lines.Add(new TransferLine(source, target, item, to, amount));
            }
            return Same(TransferBatch.Prepare(new[] { bag, box }, lines), "shared_chest_move");
        }

        /// <summary>
        /// Moves every eligible stack in one direction by chaining auto-placement Moves, so later
        /// stacks see the slots filled by earlier ones.
        /// </summary>
        public static TransferBatch All(InventoryRecord bag, InventoryRecord box, bool take, bool existingOnly)
        {
            var firstBag = bag;
            var firstBox = box;
            var lines = new List<TransferLine>();
            // Iterates the stacks of the starting inventory; bag and box are rebound inside the
            // loop, but this sequence is not.
            foreach (var original in (take ? box : bag).Stacks)
            {
                if (original.Equipped || original.Locked || original.Item.QuestItem) continue;
                var source = take ? box : bag;
                var target = take ? bag : box;
                // The existing-prefab test runs against the already updated target, so a prefab
                // placed earlier in this loop counts as existing.
                if (existingOnly && !target.Stacks.Any(s => s.Item.Prefab == original.Item.Prefab)) continue;
                try
                {
                    var one = Move(bag, box, take, !take, original.Slot, -1, original.Count, original.Item.Identity, original.Count, null, 0);
                    lines.AddRange(one.Lines);
                    // Rebinding to the After records makes the next Move validate and place
                    // against the state these lines produce.
                    bag = one.After.First(i => i.Id == bag.Id);
                    box = one.After.First(i => i.Id == box.Id);
                }
                catch (InvalidOperationException) { }
            }
            // Prepared against the starting inventories, because the accumulated lines describe
            // the whole change from that state.
            return Same(TransferBatch.Prepare(new[] { firstBag, firstBox }, lines), take ? "shared_chest_take_all" : "shared_chest_stack_all");
        }
        private static TransferBatch Same(TransferBatch batch, string purpose) { batch.Purpose = purpose; return batch; }
    }

    public static class MaterialPull
    {
        /// <summary>
        /// Works out which chest stacks would cover the player's missing ingredients, then lets
        /// DepositPlanner place only those amounts into the player's inventory.
        /// </summary>
        public static TransferBatch Plan(InventoryRecord player, InventoryRecord chest, IEnumerable<Ingredient> requirements,
            bool building, IEnumerable<Ingredient> missingOverride = null)
        {
            // With no override, the missing list comes from planning against the player alone, so
            // anything already carried is not pulled.
            var missing = (missingOverride ?? CraftPlanner.Plan(new[] { player }, requirements, building).Missing).ToList();
            var amounts = missing.Select(r => r.Count).ToArray();
            var chestStacks = new List<StackRecord>();
            // A chest disabled for building or crafting (whichever applies) contributes nothing,
            // and the batch then has no chest lines.
            if (building ? chest.BuildEnabled : chest.CraftEnabled)
                foreach (var stack in chest.Stacks.OrderBy(s => s.Slot))
                {
                    if (!CraftPlanner.CanConsume(stack)) continue;
                    int planned = 0;
                    for (int i = 0; i < missing.Count; i++)
                    {
                        var want = missing[i];
                        // A requirement quality of 0 accepts any quality; any other value must
                        // match exactly.
                        if (want.Prefab != stack.Item.Prefab || (want.Quality > 0 && want.Quality != stack.Item.Quality)) continue;
                        // Example: 5 wood missing and a stack with 3 available gives n = 3,
                        // leaving 2 for later stacks; planned stops one stack being promised
                        // twice.
                        int n = Math.Min(amounts[i], stack.Available - planned);
                        planned += n;
                        amounts[i] -= n;
                    }
                    // The planned record carries only the reserved amount, not the whole stack, so
                    // the deposit moves just that many.
                    if (planned > 0) chestStacks.Add(new StackRecord(stack.Item, stack.Slot, planned, 0, false, false, false));
                }
            var chestPlan = new InventoryRecord(chest.Id, chest.Revision, chest.Capacity, chestStacks, true, true, true, 0, null);
            // Locked player stacks are hidden and their slots reserved, so deposits neither merge
            // into them nor land on them.
            var playerPlan = new InventoryRecord(player.Id, player.Revision, player.Capacity,
                player.Stacks.Where(s => !s.Locked), true, true, true, 0,
                player.ReservedSlots.Concat(player.Stacks.Where(s => s.Locked).Select(s => s.Slot)));
            // MatchExistingPrefab is turned off, so ingredients are pulled whatever the player
            // already carries.
            var result = DepositPlanner.Plan(chestPlan, new[] { playerPlan }, new DepositPolicy { MatchExistingPrefab = false });
            return TransferBatch.Prepare(new[] { player, chest }, result.Lines);
        }
    }

    /// <summary>
    /// Grants a 12-second lease on a fireplace ZDO to one requester through two RPCs; eligible
    /// decides which player may hold it.
    /// </summary>
    public sealed class FuelOwnership
    {
        private const string RequestRpc = "VCQD_FuelOwner_v1", ReplyRpc = "VCQD_FuelOwnerReply_v1";
        private const string LeaseKey = "VCQD_FuelLease_v1", UntilKey = "VCQD_FuelLeaseUntil_v1";
        private readonly Func<Fireplace, Player, bool> eligible;
        private readonly Dictionary<string, Reply> replies = new Dictionary<string, Reply>();
        public FuelOwnership(Func<Fireplace, Player, bool> eligible) { this.eligible = eligible; }
        private static long Now() { return ZNet.instance.GetTime().Ticks; }
        public static ZNetView View(Fireplace fire) { return fire == null ? null : fire.GetComponent<ZNetView>() ?? fire.GetComponentInParent<ZNetView>(); }
        /// <summary>
        /// A lease is active only while its expiry lies ahead and an operation id is stored.
        /// </summary>
        private static bool Leased(ZDO z) { return z.GetLong(UntilKey, 0L) > Now() && !string.IsNullOrEmpty(z.GetString(LeaseKey, "")); }
        public static bool Holds(Fireplace fire, string operation)
        {
            var view = View(fire);
            // Holding needs local ownership of the ZDO plus an active lease under this exact
            // operation id.
            return view != null && view.IsValid() && view.IsOwner() && Leased(view.GetZDO()) && view.GetZDO().GetString(LeaseKey, "") == operation;
        }
        public static void Release(Fireplace fire, string operation)
        {
            if (!Holds(fire, operation)) return;
            var z = View(fire).GetZDO();
            z.Set(LeaseKey, ""); z.Set(UntilKey, 0L);
        }
        public void Register(Fireplace fire)
        {
            var view = View(fire);
            if (view == null || !view.IsValid()) return;
            // Requests are handled by the fire's owner; replies are only recorded into a pending
            // Reply.
            view.Register<string, long>(RequestRpc, (sender, operation, id) => Request(fire, sender, operation, id));
            view.Register<string, bool>(ReplyRpc, (sender, operation, granted) =>
            {
                Reply reply;
                // A reply counts only for a pending operation and only from the peer that owned
                // the ZDO when the request was sent.
                if (replies.TryGetValue(operation, out reply) && sender == reply.Owner)
                {
                    reply.Received = true; reply.Granted = granted;
                }
            });
        }
        /// <summary>
        /// Runs on the owner; it checks the request, and on success writes the lease, transfers
        /// ownership to the sender and pushes the ZDO to them.
        /// </summary>
        private void Request(Fireplace fire, long sender, string operation, long id)
        {
            var view = View(fire);
            if (view == null || !view.IsValid() || !view.IsOwner()) return;
            Guid parsed;
            // Only a 32-character GUID in "N" format is accepted as an operation id, the same form
            // Acquire creates.
            if (operation == null || operation.Length != 32 || !Guid.TryParseExact(operation, "N", out parsed)) return;
            bool granted = false;
            var player = Player.GetPlayer(id);
            var playerView = player == null ? null : player.GetComponent<ZNetView>();
            // The sender must own the named player's ZDO, no other lease may be active, and
            // eligible must approve.
            if (playerView != null && playerView.IsValid() && playerView.GetZDO().GetOwner() == sender && !Leased(view.GetZDO()) && eligible(fire, player))
            {
                var z = view.GetZDO();
                // checked makes an overflowing expiry throw instead of wrapping to a past time.
                z.Set(LeaseKey, operation); z.Set(UntilKey, checked(Now() + TimeSpan.FromSeconds(12).Ticks));
                z.SetOwner(sender); ZDOMan.instance.ForceSendZDO(sender, z.m_uid);
                granted = true;
            }
            view.InvokeRPC(sender, ReplyRpc, operation, granted);
        }
        private sealed class Reply { public long Owner; public bool Received, Granted; }
        public sealed class Acquisition { public string Operation; public bool Granted; }
        /// <summary>
        /// Coroutine that fills acquisition; Granted becomes true only once the lease is visible
        /// locally, not on the reply alone.
        /// </summary>
        public IEnumerator Acquire(Fireplace fire, Player player, Acquisition acquisition)
        {
            acquisition.Operation = Guid.NewGuid().ToString("N");
            var view = View(fire);
            if (view != null && view.IsValid() && player != null)
            {
                // The expected replier is taken from the current ZDO owner, the peer that handles
                // the request.
                var reply = new Reply { Owner = view.GetZDO().GetOwner() };
                replies.Add(acquisition.Operation, reply);
                try
                {
                    view.InvokeRPC(RequestRpc, acquisition.Operation, player.GetPlayerID());
                    float deadline = Time.realtimeSinceStartup + 5f;
                    // Waits up to 5 real seconds and stops early if the fire goes away or the
                    // local player changes.
                    while (Time.realtimeSinceStartup < deadline && fire != null && player == Player.m_localPlayer)
                    {
                        if (reply.Received && !reply.Granted) break;
                        // Success also needs Holds, so the ownership transfer and lease data must
                        // have arrived here, not just the grant message.
                        if (reply.Received && reply.Granted && Holds(fire, acquisition.Operation)) { acquisition.Granted = true; break; }
                        yield return null;
                    }
                }
                finally
                {
                    // The pending entry is always removed; on failure or timeout any lease that
                    // did arrive is released.
                    replies.Remove(acquisition.Operation);
                    if (!acquisition.Granted) Release(fire, acquisition.Operation);
                }
            }
        }
    }

    /// <summary>
    /// Maps item prefab names to the containers holding them, kept consistent with a reverse map,
    /// item snapshots and inventory lookups.
    /// </summary>
    public sealed class ItemLocationIndex
    {
        private float nextRepair;
        private bool seeded;
        private readonly Dictionary<string, HashSet<Container>> items = new Dictionary<string, HashSet<Container>>(StringComparer.Ordinal);
        private readonly Dictionary<Container, HashSet<string>> reverse = new Dictionary<Container, HashSet<string>>();
        private readonly Dictionary<Container, ItemDrop.ItemData[]> snapshots = new Dictionary<Container, ItemDrop.ItemData[]>();
        /// <summary>
        /// A container that sits under a Player maps to null, so Changed ignores changes to that
        /// inventory.
        /// </summary>
        private readonly Dictionary<Inventory, Container> inventories = new Dictionary<Inventory, Container>();
        private readonly Dictionary<Container, Inventory> chestInventories = new Dictionary<Container, Inventory>();
        private Queue<Container> repairQueue = new Queue<Container>();
        public int ChestCount { get { return reverse.Count; } }
        public void Clear() { items.Clear(); reverse.Clear(); inventories.Clear(); chestInventories.Clear(); snapshots.Clear(); nextRepair = 0f; seeded = false; repairQueue.Clear(); }
        public void Forget(Container chest)
        {
            HashSet<string> keys;
            if (!reverse.TryGetValue(chest, out keys)) return;
            foreach (var key in keys)
            {
                HashSet<Container> set;
                if (items.TryGetValue(key, out set)) { set.Remove(chest); if (set.Count == 0) items.Remove(key); }
            }
            reverse.Remove(chest); snapshots.Remove(chest);
            Inventory inventory;
            if (chestInventories.TryGetValue(chest, out inventory)) { inventories.Remove(inventory); chestInventories.Remove(chest); }
        }
        public void Refresh(Container chest)
        {
            if (chest == null) return;
            Forget(chest);
            var inventory = chest.GetInventory(); if (inventory == null) return;
            // Only real stacks with a drop prefab and shared data are indexed; empty or incomplete
            // items are left out.
            var current = inventory.GetAllItems().Where(i => i != null && i.m_stack > 0 && i.m_dropPrefab != null && i.m_shared != null).ToArray();
            snapshots[chest] = current;
            var keys = new HashSet<string>(current.Select(i => i.m_dropPrefab.name), StringComparer.Ordinal);
            reverse[chest] = keys; chestInventories[chest] = inventory;
            inventories[inventory] = chest.GetComponentInParent<Player>() == null ? chest : null;
            foreach (var key in keys)
            {
                HashSet<Container> set;
                if (!items.TryGetValue(key, out set)) { set = new HashSet<Container>(); items.Add(key, set); }
                set.Add(chest);
            }
        }
        public ItemDrop.ItemData[] Snapshot(Container chest) { ItemDrop.ItemData[] result; if (!snapshots.TryGetValue(chest, out result)) { Refresh(chest); snapshots.TryGetValue(chest, out result); } return result ?? new ItemDrop.ItemData[0]; }
        /// <summary>
        /// Returns the container refreshed for this inventory, or null if it is unknown or belongs
        /// to a player.
        /// </summary>
        public Container Changed(Inventory inventory)
        {
            Container chest;
            if (inventories.TryGetValue(inventory, out chest) && chest != null)
            {
                Refresh(chest);
                return chest;
            }
            return null;
        }
        public void PruneDestroyed()
        {
            // Destroyed Unity objects compare equal to null yet stay usable as keys, so they can
            // still be forgotten.
            foreach (var dead in reverse.Keys.Where(c => c == null).ToArray()) Forget(dead);
        }
        public void Rebuild()
        {
            Clear();
            foreach (var chest in ChestScanner.Containers.ToArray()) Refresh(chest);
            seeded = true; nextRepair = Time.realtimeSinceStartup + 30f;
        }
        /// <summary>
        /// Every 30 seconds, removes destroyed containers and queues all live ones, then refreshes
        /// at most four per call.
        /// </summary>
        public void TickRepair()
        {
            if (!seeded) return;
            if (repairQueue.Count == 0 && Time.realtimeSinceStartup >= nextRepair)
            {
                foreach (var dead in reverse.Keys.Where(c => c == null).ToArray()) Forget(dead);
                repairQueue = new Queue<Container>(ChestScanner.Containers.Where(c => c != null));
                nextRepair = Time.realtimeSinceStartup + 30f;
            }
            for (int i = 0; i < 4 && repairQueue.Count > 0; i++) Refresh(repairQueue.Dequeue());
        }
        /// <summary>
        /// Builds the index on first use, then returns the union of containers for the distinct
        /// prefab names, dropping destroyed ones.
        /// </summary>
        public List<Container> Find(IEnumerable<string> prefabs)
        {
            if (!seeded) Rebuild();
            var result = new HashSet<Container>();
            foreach (var prefab in prefabs.Distinct())
            {
                HashSet<Container> found;
                if (items.TryGetValue(prefab, out found)) result.UnionWith(found);
            }
            return result.Where(c => c != null).ToList();
        }
    }

    public sealed class SearchRow
    {
        public int Variant, Count, Quality;
        public bool DetailsPending;
        public string ChestId, ChestName, Prefab, Name, Rarity, Effects, Identity;
        public double X, Y, Z;
        /// <summary>
        /// Straight-line distance; for example, from (0,0,0) to (3,4,0) it is 5.
        /// </summary>
        public double Distance(double x, double y, double z) { double dx = X - x, dy = Y - y, dz = Z - z; return Math.Sqrt(dx * dx + dy * dy + dz * dz); }
    }
}
