/*
 * Runs coroutine-driven storage transfers for the local player: a single move against a shared
 * chest, and a pull of missing crafting or building ingredients from nearby chests. Both load the
 * player's transfer journal first and won't start a new transfer while an earlier one is pending.
 * Each chest is leased through ownership before records are captured, a batch is planned and
 * NativeTransfer.Execute runs it against live-checked endpoints. ConfirmTransfer is awaited before
 * any report, and finally blocks release the lease and clear actionRunning. RequestAdmission asks
 * for server admission, answering locally on a server or by RPC with a five-second wait.
 */
using BepInEx;
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;

namespace VikingCraftingQuickDeposit
{
    public sealed partial class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// With setting given, only that chest setting is applied and the plan is ignored;
        /// otherwise plan builds a batch from the bag and chest records. Callers enter with
        /// actionRunning set, and every exit path clears it.
        /// </summary>
        private IEnumerator RunShared(Container chest, Func<InventoryRecord, InventoryRecord, TransferBatch> plan,
            string message, Func<Container, bool> setting = null, Action<TransferBatch> after = null)
        {
            Player player = Player.m_localPlayer;
            TransferJournal journal = null;
            string preflight = null;
            // A failing journal lookup is caught into preflight and reported as a notice instead
            // of escaping the coroutine.
            try { journal = Journal(player); }
            catch (Exception ex) { preflight = ex.Message; }
            // This exit comes before the outer try, so actionRunning has to be cleared by hand
            // here.
            if (preflight != null) { actionRunning = false; Notify(preflight); yield break; }
            // A pending journal entry sends control to recovery and starts no new transfer.
            if (journal.HasPending) { yield return CheckRecovery(player, journal); yield break; }
            ChestOwnership.Acquisition lease = new ChestOwnership.Acquisition();
            try {
                // Acquire may take several frames and reports its outcome through the lease
                // object, not a return value.
                yield return ownership.Acquire(chest, player, lease);
                if (!lease.Granted) { Notify(lease.Error); yield break; }
                NativeTransferResult result = null;
                TransferBatch batch = null;
                try {
                    // Chest view, access and local player are checked again because they may have
                    // changed while the lease was awaited.
                    if (!ViewingShared(chest) || !SharedAccess(chest, player) || player != Player.m_localPlayer) { yield break; }
                    if (setting != null) {
                        // sharedSettingLease marks the chest only while setting runs, and the
                        // finally resets it even if setting throws.
                        sharedSettingLease = chest;
                        try { Notify(setting(chest) ? message : "Chest setting could not be changed."); }
                        finally { sharedSettingLease = null; }
                        yield break;
                    }
                    InventoryRecord bag = PlayerRecord(player, player), before = ChestRecord(chest);
                    batch = plan(bag, before);
                    if (batch.ItemCount == 0) { Notify("Nothing to move."); yield break; }
                    // Endpoint ids come from batch.Before[0] and [1], so plan must put the bag
                    // record first and the chest second. Each endpoint pairs a liveness check with
                    // a recapture function, and only the bag is flagged true.
                    NativeInventoryEndpoint[] ep = new NativeInventoryEndpoint[] {
                        new NativeInventoryEndpoint(batch.Before[0].Id, player.GetInventory(), () => Game.instance != null, () => PlayerRecord(player, player), true),
                        new NativeInventoryEndpoint(batch.Before[1].Id, chest.GetInventory(), () => ViewingShared(chest) && SharedAccess(chest, player) && player != null && !player.IsDead(), () => ChestRecord(chest), false)
                    };
                    result = NativeTransfer.Execute(batch, ep, journal.Prepare, DeferCompletion(journal));
                    // ClearDrag is invoked by reflection with (null, null, 1), both after a normal
                    // execute and after an exception.
                    if (InventoryGui.instance != null) ClearDrag.Invoke(InventoryGui.instance, new object[] { null, null, 1 });
                }
                catch (Exception ex) {
                    if (InventoryGui.instance != null) ClearDrag.Invoke(InventoryGui.instance, new object[] { null, null, 1 });
                    Notify(ex.Message);
                }
                // A null result means Execute threw or was never reached, so there is nothing to
                // confirm.
                if (result == null) yield break;
                yield return ConfirmTransfer(player, chest, journal, result, true);
                try {
                    // A commit drops the cached materials and the scanner's view of this chest. A
                    // null message becomes "Moved N items.", and after receives the batch that was
                    // run.
                    if (result.Committed) { InvalidateMaterials(); scanner.Invalidate(chest); Notify(message ?? "Moved " + result.Items + " items."); if (after != null) after(batch); }
                    else Notify(result.NeedsRecovery ? "Transfer outcome needs recovery. Do not retry; reopen storage after checking inventories." : result.Error);
                }
                catch (Exception ex) { if (InventoryGui.instance != null) ClearDrag.Invoke(InventoryGui.instance, new object[] { null, null, 1 }); Notify(ex.Message); }
            } finally { ChestOwnership.Release(chest, lease.Operation); actionRunning = false; }
        }

        /// <summary>
        /// The bag's record, with the local player's protected slots; the shared chest's record.
        /// Two takes with nothing changed are equal under NativeTransfer.Same.
        /// </summary>
        private InventoryRecord PlayerRecord(Player player, Player local) { return ContainerStorage.CapturePlayer(player, bridge, favorites); }
        /// <summary>
        /// The chest is captured under its storage identity, with 0 as the last capture argument.
        /// </summary>
        private InventoryRecord ChestRecord(Container chest) { return NativeTransfer.Capture(ContainerStorage.Identity(chest), chest.GetInventory(), bridge, 0); }

        private IEnumerator RequestAdmission(Player player, AdmissionResult result)
        {
            // Returning without setting Granted leaves the caller's result in whatever state it
            // came in with.
            if (ZNet.instance == null || player == null || player.IsDead()) yield break;
            if (ZNet.instance.IsServer()) {
                result.Granted = AdmitAction(player.GetPlayerID());
                yield break;
            }
            if (!StorageReady) yield break;
            // A new operation id is set and both flags are reset before the RPC, so this request
            // starts with no answer recorded.
            admissionOperation = Guid.NewGuid().ToString("N");
            admissionReceived = admissionGranted = false;
            try {
                storageServer.Invoke(AdmitRpc, admissionOperation);
                // The wait is measured in real time and yields one frame per loop; it ends early
                // on a reply, lost storage or a change of local player.
                float deadline = Time.realtimeSinceStartup + 5f;
                while (!admissionReceived && StorageReady && player == Player.m_localPlayer && Time.realtimeSinceStartup < deadline) yield return null;
                // A timeout leaves admissionReceived false, so Granted is false; a reply counts
                // only if the same living player is still local.
                result.Granted = admissionReceived && admissionGranted && StorageReady && player == Player.m_localPlayer && !player.IsDead();
            }
            finally { admissionOperation = null; }
        }

        /// <summary>
        /// Walks candidate chests in order, pulling per chest until nothing is missing, and calls
        /// complete only when the bag then covers every requirement.
        /// </summary>
        private IEnumerator GatherMaterialsCore(Player player, List<Ingredient> requirements, bool building, Action complete, string purpose, Func<Container,bool> extraAccess=null, Func<List<Ingredient>> missingOverride=null)
        {
            TransferJournal journal = null;
            string preflight = null;
            // Unlike RunShared, a pending journal entry aborts here with a notice instead of
            // starting recovery.
            try { journal = Journal(player); if (journal.HasPending) preflight = "An earlier transfer needs recovery."; }
            catch (Exception ex) { preflight = ex.Message; }
            if (preflight != null) { actionRunning = false; Notify(preflight); yield break; }
            bool confirmed = false, failed = false;
            int moved = 0;
            try {
                StorageUse use = building ? StorageUse.Build : StorageUse.Craft;
                float range = PullRadius(building);
                // By default the missing list is planned from the bag record alone;
                // missingOverride replaces that calculation.
                Func<List<Ingredient>> currentMissing = missingOverride ?? (() => CraftPlanner.Plan(new InventoryRecord[] { CraftBag(player) }, requirements, building).Missing.ToList());
                List<Ingredient> missing = currentMissing();
                foreach (Container chest in MaterialCandidates(player, range, use, requirements)) {
                    if (player == null || player != Player.m_localPlayer || player.IsDead()) break;
                    if (extraAccess != null && !extraAccess(chest)) continue;
                    if (missing.Count == 0) break;
                    // Chests are skipped without leasing unless some item matches a missing prefab
                    // (quality 0 or less accepts any quality), has a world level at least the
                    // game's and passes OrdinaryMaterial.
                    if (!chest.GetInventory().GetAllItems().Any(i => i.m_dropPrefab != null && missing.Any(r => r.Prefab == i.m_dropPrefab.name && (r.Quality <= 0 || r.Quality == i.m_quality)) && i.m_worldLevel >= Game.m_worldLevel && OrdinaryMaterial(i, false))) continue;
                    ChestOwnership.Acquisition acquired = new ChestOwnership.Acquisition();
                    yield return ownership.Acquire(chest, player, acquired);
                    if (!acquired.Granted) continue;
                    try {
                        NativeTransferResult result = null; TransferBatch batch = null; string operation = null;
                        try {
                            InventoryRecord before = CraftChest(chest, player, range, use);
                            // continue inside this try still runs the inner finally, so the lease
                            // is released for skipped chests.
                            if (before == null) continue;
                            InventoryRecord beforeBag = CraftBag(player);
                            batch = MaterialPull.Plan(beforeBag, before, requirements, building, currentMissing());
                            if (batch.Lines.Count == 0) continue;
                            NativeInventoryEndpoint[] ep = new NativeInventoryEndpoint[] {
                                new NativeInventoryEndpoint(beforeBag.Id, player.GetInventory(), () => StorageReady && player != null && player == Player.m_localPlayer && !player.IsDead(), () => CraftBag(player), true),
                                new NativeInventoryEndpoint(before.Id, chest.GetInventory(), () => ChestOwnership.Holds(chest, acquired.Operation) && ContainerStorage.Eligible(chest, player, range, use) && (extraAccess == null || extraAccess(chest)), () => CraftChest(chest, player, range, use), false)
                            };
                            batch.Purpose = purpose;
                            result = NativeTransfer.Execute(batch, ep, journal.Prepare, DeferCompletion(journal));
                            // The journal's pending operation id is read right after a commit and
                            // passed to ReportCommit.
                            if (result.Committed) operation = journal.InspectPending().Operation;
                        } catch (Exception ex) { Logger.LogError("Material pull: " + ex); failed = true; break; }
                        yield return ConfirmTransfer(player, chest, journal, result, true);
                        // Missing is recomputed after each commit. For example, pulls of 3 and 5
                        // items leave moved at 8, which the final notice reports if something is
                        // still missing.
                        if (result.Committed) { moved += result.Items; missing = currentMissing(); ReportCommit(player, chest, batch, operation, building ? StorageAction.Build : StorageAction.Craft); }
                        else if (result.NeedsRecovery) { failed = true; break; }
                    } finally { ChestOwnership.Release(chest, acquired.Operation); }
                }
                // Success needs no failure, the same local player and an empty missing list,
                // checked again here.
                confirmed = !failed && player != null && player == Player.m_localPlayer && currentMissing().Count == 0;
            } finally { actionRunning = false; nextScan = 0f; InvalidateMaterials(); }
            // complete runs only after the finally, once actionRunning is already cleared.
            if (confirmed) complete();
            else Notify(failed ? "Material transfer stopped; check the plugin log." : "Could not gather every ingredient. Check free inventory space and storage access. " + moved + " items gathered.");
        }
    }
}
