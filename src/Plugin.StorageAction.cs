/*
 * Runs a quick-deposit or restock pass as a coroutine over the nearby chests, moving items one
 * chest at a time. It loads the transfer journal and hands off to recovery if an earlier transfer
 * is still pending. Otherwise it waits for server admission. For each chest it probes for planned
 * moves, acquires ownership, and takes fresh snapshots. It then runs a native transfer through two
 * guarded endpoints, confirms the result and releases the chest. A final block clears the running
 * state and shows a summary.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using VikingStoryteller;

namespace VikingCraftingQuickDeposit {
public sealed partial class Plugin : BaseUnityPlugin {
    IEnumerator RunStorageAction(StorageAction action) {
        // Counters feed the closing summary; unsafeRecovery suppresses that summary in favour of a
        // blocking warning.
        int moved = 0, chests = 0, busy = 0; bool unsafeRecovery = false; TransferJournal journal = null; string readError = null;
        Player player = Player.m_localPlayer;
        // C# forbids yield inside a try that has a catch, so the failure is stored and handled
        // below the block.
        try { journal = Journal(player); }
        catch (Exception ex) { readError = ex.Message; }
        if (readError != null) {
            Notify(readError);
            Logger.LogError(readError + (journal == null ? "" : " " + journal.PendingPath));
            // This exit happens before the outer finally is entered, so the running flag must be
            // cleared here.
            actionRunning = false;
            yield break;
        }
        // A pending journal entry means an earlier transfer's outcome is unresolved, so no new
        // transfer starts until recovery has checked it.
        if (journal.HasPending) {
            yield return CheckRecovery(player, journal);
            yield break;
        }
        var admission = new AdmissionResult();
        yield return RequestAdmission(player, admission);
        if (!admission.Granted) {
            actionRunning = false;
            Notify("Server cooldown or storage connection unavailable. No items moved.");
            yield break;
        }
        StorageUse use = action == StorageAction.Restock ? StorageUse.Restock : StorageUse.QuickDeposit;
        try {
            foreach (var chest in AvailableStorage(player, Radius(), use)) {
                // Stops the pass once the local player changes or dies, since later transfers
                // would act for the wrong player.
                if (player == null || player != Player.m_localPlayer || player.IsDead()) break;
                bool eligible = false;
                try {
                    // A cheap plan against unlocked snapshots skips chests with nothing to move
                    // before any ownership request; a throwing capture counts as busy.
                    var probe = ContainerStorage.Capture(chest, player, Radius(), use, bridge);
                    eligible = probe != null && PlanStorage(action, ContainerStorage.CapturePlayer(player, bridge, favorites), probe.Inventory).Any();
                } catch { busy++; continue; }
                if (!eligible) continue;
                var acquired = new ChestOwnership.Acquisition();
                // Acquisition spans frames, and its outcome arrives through the shared Acquisition
                // object.
                yield return ownership.Acquire(chest, player, acquired);
                if (!acquired.Granted) {
                    busy++; Logger.LogDebug("Storage skipped: " + acquired.Error); continue;
                }
                try {
                    NativeTransferResult result = null; TransferBatch batch = null; string operation = null;
                    try {
                        // Contents are captured again after acquiring, because they may have
                        // changed while waiting; losing ownership in between counts as busy.
                        var data = ContainerStorage.Capture(chest, player, Radius(), use, bridge);
                        if (data == null || !ChestOwnership.Holds(chest, acquired.Operation)) { busy++; continue; }
                        var inventory = ContainerStorage.CapturePlayer(player, bridge, favorites);
                        var plan = PlanStorage(action, inventory, data.Inventory); if (!plan.Any()) continue;
                        batch = TransferBatch.Prepare(new[] { inventory, data.Inventory }, plan);
                        // The player side stays authorized only while the same living local player
                        // remains; the chest side requires the hold to still be in force. The
                        // journal prepares before the move, and completion is deferred.
                        result = NativeTransfer.Execute(batch, new[] {
                            new NativeInventoryEndpoint(inventory.Id, player.GetInventory(), () => player != null && player == Player.m_localPlayer && !player.IsDead(), () => ContainerStorage.CapturePlayer(player, bridge, favorites), true),
                            new NativeInventoryEndpoint(data.Inventory.Id, chest.GetInventory(), new ChestHoldScope { chestScope = new ChestScope { chest = chest }, useScope = new UseScope { use = use }, deposit = new DepositScope { player = player, owner = this }, acquired = acquired }.Holds, () => ContainerStorage.Capture(chest, player, Radius(), use, bridge).Inventory)
                        }, journal.Prepare, DeferCompletion(journal));
                        // The operation id is read from the still-pending journal entry so the
                        // commit report can name it.
                        if (result.Committed) operation = journal.InspectPending().Operation;
                    } catch (Exception ex) {
                        busy++; Logger.LogError("Storage action interrupted: " + ex);
                        // An exception that leaves a journal entry pending makes further chests
                        // unsafe, so the loop ends.
                        if (journal.HasPending) { unsafeRecovery = true; break; }
                    }
                    // A null result means the attempt failed before executing, so there is nothing
                    // to confirm.
                    if (result == null) continue;
                    yield return ConfirmTransfer(player, chest, journal, result, true);
                    if (result.Committed) {
                        moved += result.Items; chests++; ReportCommit(player, chest, batch, operation, action);
                        if (action == StorageAction.QuickDeposit) DepositFlight(batch, player, chest);
                    }
                    else {
                        busy++; Logger.LogWarning("Storage transfer stopped: " + result.Error);
                        // A transfer that needs recovery blocks every later chest in this pass.
                        if (result.NeedsRecovery) { unsafeRecovery = true; Logger.LogError("Prepared recovery data: " + journal.PendingPath); break; }
                    }
                } finally { ChestOwnership.Release(chest, acquired.Operation); } // close this chest before touching the next one
                // Yields one frame between chests.
                yield return null;
            }
        } finally {
            // Runs on every exit from the loop, including break and an unhandled exception, so the
            // action can be started again.
            actionRunning = false; nextScan = 0f; InvalidateMaterials();
            if (unsafeRecovery) Notify("Storage outcome needs recovery. Further transfers are blocked; see the plugin log.");
            else {
                var misses = new List<string>();
                if (busy > 0) misses.Add(busy + " busy or unavailable chest(s)");
                if (action == StorageAction.Restock && player != null && player == Player.m_localPlayer)
                    foreach (var m in RestockPlanner.Plan(ContainerStorage.CapturePlayer(player, bridge, favorites), new InventoryRecord[0], supplies.Rules).Missing) {
                        var prefab = ObjectDB.instance.GetItemPrefab(m.Prefab);
                        // Falls back to the raw prefab name when the item database has no prefab
                        // for it.
                        var name = prefab == null ? m.Prefab : prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_name;
                        misses.Add(m.Count + " " + (Localization.instance == null ? name : Localization.instance.Localize(name)));
                    }
                // For example, 12 items moved with 1 busy chest gives Partial. Nothing moved gives
                // Failed when a chest was busy or unavailable, else NoChange.
                ShowStorageResult(action, moved == 0 ? (busy > 0 ? ResultState.Failed : ResultState.NoChange) : misses.Count > 0 ? ResultState.Partial : ResultState.Complete, moved, chests, misses);
            }
        }
    }
}

/// <summary>
/// Pairs an inventory with an id, a callback checked for authorization, and a snapshot callback
/// used by the native transfer.
/// </summary>
public sealed class NativeInventoryEndpoint {
    public readonly string Id;
    public readonly Inventory Inventory;
    public readonly Func<bool> Authorized;
    public readonly Func<InventoryRecord> Snapshot;
    public readonly bool AllowPickupMark;
    public NativeInventoryEndpoint(string id, Inventory inventory, Func<bool> authorized, Func<InventoryRecord> snapshot, bool allowPickupMark = false) {
        // Any missing part rejects the endpoint at construction rather than at transfer time.
        if (string.IsNullOrEmpty(id) || inventory == null || authorized == null || snapshot == null) throw new ArgumentException();
        Id = id; Inventory = inventory; Authorized = authorized; Snapshot = snapshot; AllowPickupMark = allowPickupMark;
    }
}
/// <summary>
/// Outcome of one native transfer; NeedsRecovery signals that journal data must be resolved first.
/// </summary>
public sealed class NativeTransferResult {
    public int Items; public bool Committed; public bool NeedsRecovery; public string Error;
}
}
