/*
 * Confirms a storage transfer with the server before its journal record is finished, reports
 * committed transfer lines to the Storyteller add-on, and checks a pending transfer left over from
 * an interrupted action. ConfirmTransfer hashes the chest's saved item bytes and sends the pending
 * operation id, chest id and hash over an RPC, or confirms at once when running as server. It then
 * polls for up to five seconds before calling journal.Finish. CheckRecovery re-acquires each chest
 * named in the pending record, captures the current inventories and, when MatchPending accepts
 * them, hands off to ConfirmTransfer with the applied flag it reports. The static
 * confirmationToken, confirmationReceived and confirmationGranted fields carry the confirmation
 * state.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace VikingCraftingQuickDeposit;

public sealed partial class Plugin : BaseUnityPlugin
{
    sealed class Observation
    {
        public ZRpc Rpc;
        public ZDOID Chest;
        public string Token;
        public string Hash;
        public float Deadline;
    }
    /// <summary>
    /// Private game members are resolved by name once, when the type initializes; AccessTools
    /// returns null rather than throwing when a name is not found.
    /// </summary>
    static readonly MethodInfo ClearDrag = AccessTools.Method(typeof(InventoryGui), "SetupDragItem");
    static int buildConsumptionFrame = -1;
    static readonly FieldInfo CraftRecipe = AccessTools.Field(typeof(InventoryGui), "m_craftRecipe");
    static readonly FieldInfo UpgradeItem = AccessTools.Field(typeof(InventoryGui), "m_craftUpgradeItem");
    static readonly FieldInfo MultiCraft = AccessTools.Field(typeof(InventoryGui), "m_multiCrafting");
    static readonly MethodInfo DoCraft = AccessTools.Method(typeof(InventoryGui), "DoCrafting");
    static readonly Dictionary<Type, FieldInfo> epicCostFields = new Dictionary<Type, FieldInfo>();
    static readonly MethodInfo SmelterFuel = AccessTools.Method(typeof(Smelter), "OnAddFuel");
    static readonly MethodInfo SmelterOre = AccessTools.Method(typeof(Smelter), "OnAddOre");
    static readonly MethodInfo SmelterFuelCount = AccessTools.Method(typeof(Smelter), "GetFuel");
    static readonly MethodInfo SmelterQueue = AccessTools.Method(typeof(Smelter), "GetQueueSize");
    static readonly MethodInfo CookingFuel = AccessTools.Method(typeof(CookingStation), "OnAddFuelSwitch");
    static readonly MethodInfo CookingInteract = AccessTools.Method(typeof(CookingStation), "OnInteract");
    static readonly MethodInfo CookingDone = AccessTools.Method(typeof(CookingStation), "HaveDoneItem");
    static readonly MethodInfo CookingSlot = AccessTools.Method(typeof(CookingStation), "GetFreeSlot");
    static readonly MethodInfo CookingFire = AccessTools.Method(typeof(CookingStation), "IsFireLit");
    static readonly MethodInfo CookingFuelCount = AccessTools.Method(typeof(CookingStation), "GetFuel");
    static readonly MethodInfo ShieldFuel = AccessTools.Method(typeof(ShieldGenerator), "OnAddFuel");
    static readonly MethodInfo ShieldFuelCount = AccessTools.Method(typeof(ShieldGenerator), "GetFuel");
    static readonly MethodInfo GridPosition = AccessTools.Method(typeof(InventoryGrid), "GetButtonPos");
    static readonly MethodInfo GridElement = AccessTools.Method(typeof(InventoryGrid), "GetElement");
    static readonly FieldInfo DragItem = AccessTools.Field(typeof(InventoryGui), "m_dragItem");
    static readonly FieldInfo DragInventory = AccessTools.Field(typeof(InventoryGui), "m_dragInventory");
    static readonly FieldInfo DragAmount = AccessTools.Field(typeof(InventoryGui), "m_dragAmount");
    static readonly MethodInfo SetDrag = AccessTools.Method(typeof(InventoryGui), "SetupDragItem");
    static readonly FieldInfo CurrentChest = AccessTools.Field(typeof(InventoryGui), "m_currentContainer");
    static readonly int[] BoxPath = { 0, 1, 2, 3, 0, 4, 5, 1, 5, 6, 2, 6, 7, 3, 7, 4 };
    public sealed class CountScope { public int Depth; public int EpicDepth; public bool Building; }
    static class DisplayCounts
    {
        /// <summary>
        /// Harmony-style prefix: the depth in force before entry is saved in __state and the shared
        /// counter goes up by one, so a non-zero displayCountDepth means some counted call is
        /// running.
        /// </summary>
        internal static void Begin(out int __state)
        {
            __state = displayCountDepth;
            ++displayCountDepth;
        }

        internal static void BeginRefresh(out int __state)
        {
            Begin(out __state);
            if (Instance != null) Instance.InvalidateMaterials();
        }

        /// <summary>
        /// Restores the saved depth instead of decrementing, so Begin and End must be paired; after
        /// Begin at depth 2 and a nested Begin, End with the outer state puts the depth back to 2
        /// even if the inner End never ran.
        /// </summary>
        internal static void End(int __state)
        {
            displayCountDepth = __state;
        }
    }

    public sealed class EpicActionScope
    {
        public int Physical;
        public int NativeDepth;
        public CountScope Count;
    }

    sealed class AdmissionResult { public bool Granted; }

    sealed class MaterialCount
    {
        public int Quality;
        public int World;
        public long Count;
    }

    sealed class MaterialCache
    {
        public Player Player;
        public float Expires;
        public Vector3 Position;
        /// <summary>
        /// Ordinal comparison makes item keys case-sensitive and exact.
        /// </summary>
        public readonly Dictionary<string, List<MaterialCount>> Items = new Dictionary<string, List<MaterialCount>>(StringComparer.Ordinal);
    }

    sealed class Flight
    {
        public Vector3 From;
        public Transform To;
        public string Prefab;
        public int Variant;
        public float Start;
        public float Duration;
    }

    /// <summary>
    /// The finish callback for NativeTransfer.Execute. ConfirmTransfer finishes the journal after
    /// confirmation, so a commit needs nothing more here; a prepared record whose transfer never
    /// moved anything is archived as cancelled, which clears HasPending.
    /// </summary>
    static Action<bool> DeferCompletion(TransferJournal journal)
    {
        return committed => { if (!committed) journal.Finish(false); };
    }

    IEnumerator ConfirmTransfer(Player player, Container chest, TransferJournal journal, NativeTransferResult result, bool applied = true)
    {
        // Runs only for a result marked committed; any other result passes through untouched.
        if (result.Committed)
        {
            // The result is flipped to uncommitted and needing recovery before any check, so every
            // early exit below leaves the journal record pending for CheckRecovery.
            result.Committed = false;
            result.NeedsRecovery = true;
            ZNetPeer peer = ZNet.instance == null ? null : ZNet.instance.GetServerPeer();
            ZRpc rpc = peer == null ? null : peer.m_rpc;
            string error = null, operation = null, hash = null;
            ZDOID uid = ZDOID.None;
            try
            {
                ZNetView view = ContainerStorage.View(chest);
                // Confirmation requires that this client still owns the chest's ZDO and that the
                // caller is the living local player.
                if (view == null || !view.IsValid() || !view.IsOwner() || player == null || player != Player.m_localPlayer || player.IsDead()) throw new InvalidOperationException("Storage session changed before confirmation");
                uid = view.GetZDO().m_uid;
                hash = ItemHash(view.GetZDO().GetByteArray(ZDOVars.s_items));
                operation = journal.InspectPending().Operation;
                if (hash == null) throw new InvalidOperationException("Container save unavailable");
                if (!ZNet.instance.IsServer() && (!StorageReady || !serverConfirmation || rpc == null)) throw new InvalidOperationException("Server transfer confirmation unavailable");
            }
            catch (Exception unavailable) { error = unavailable.Message; }
            if (error != null) { result.Error = error; yield break; }
            confirmationToken = operation;
            // A server confirms its own writes, so both flags start true there and the wait loop
            // is skipped.
            confirmationReceived = confirmationGranted = ZNet.instance.IsServer();
            try
            {
                if (!ZNet.instance.IsServer())
                {
                    try
                    {
                        // The chest ZDO is pushed to the server before the RPC so the server can
                        // compare the sent hash with the same item data.
                        ZDOMan.instance.ForceSendZDO(peer.m_uid, uid);
                        ZPackage package = new ZPackage();
                        package.Write(operation);
                        package.Write(uid);
                        package.Write(hash);
                        rpc.Invoke(ConfirmRpc, new object[] { package });
                    }
                    catch (Exception confirmationError) { error = confirmationError.Message; }
                    if (error != null) { result.Error = "Confirmation interrupted: " + error; yield break; }
                    // Real time is used so the timeout ignores game time scaling; starting at
                    // 100.0 the wait ends at 105.0 at the latest.
                    float until = Time.realtimeSinceStartup + 5f;
                    while (!confirmationReceived && Time.realtimeSinceStartup < until && StorageReady && storageServer == rpc && player != null && player == Player.m_localPlayer && !player.IsDead()) yield return null;
                }
                bool storageReady = ZNet.instance != null && (ZNet.instance.IsServer() || StorageReady && storageServer == rpc);
                // Timeout, denial, a changed server connection or a changed player all leave the
                // record pending and Committed false.
                if (!confirmationReceived || !confirmationGranted || !storageReady || player == null || player != Player.m_localPlayer || player.IsDead()) result.Error = "Server did not confirm the chest update. Pending evidence retained; no automatic retry or refund.";
                else
                {
                    // Committed is set only after Finish succeeds; if Finish throws, NeedsRecovery
                    // stays true.
                    try { journal.Finish(applied); result.Committed = true; result.NeedsRecovery = false; }
                    catch (Exception finishError) { result.Error = finishError.Message; }
                }
            }
            finally
            {
                // Cleared whether the coroutine completes, fails or is stopped, so no later reply
                // is matched to this operation.
                confirmationToken = null;
            }
        }
    }

    /// <summary>
    /// Hands each line of a committed transfer to the Storyteller add-on. Slot counts start from
    /// the batch's Before records and follow the lines in order, so lines sharing a slot each get
    /// their own; Craft and Build report destination counts 0 and 0.
    /// </summary>
    void ReportCommit(Player player, Container chest, TransferBatch batch, string operation, StorageAction action)
    {
        // Keys are (endpoint id, slot) pairs.
        var counts = batch.Before.SelectMany(i => i.Stacks.Select(s => (i.Id, s.Slot, s.Count))).ToDictionary(s => (s.Id, s.Slot), s => s.Count);
        bool pull = action == StorageAction.Craft || action == StorageAction.Build;
        // The operation id must be 32 hex digits without hyphens; any other form throws a
        // FormatException.
        Guid transaction = Guid.ParseExact(operation, "N");
        for (int n = 0; n < batch.Lines.Count; n++)
        {
            TransferLine line = batch.Lines[n];
            // Before[0] is taken as the player's record; any other destination id resolves to the
            // chest inventory.
            Inventory destination = line.Destination == batch.Before[0].Id ? player.GetInventory() : chest.GetInventory();
            // Every source slot must appear in Before, since the indexer throws on a missing key;
            // a destination slot not listed starts from 0.
            int source = counts[(line.Source, line.SourceSlot)];
            counts.TryGetValue((line.Destination, line.DestinationSlot), out int held);
            // Example: a source slot holding 10 sends 4 to a slot holding 3, giving 6 and 7; a
            // later line from the same source slot then starts at 6.
            counts[(line.Source, line.SourceSlot)] = source - line.Count;
            counts[(line.Destination, line.DestinationSlot)] = held + line.Count;
            // The slot index is split into grid coordinates; slot 13 in an inventory 8 wide is x
            // 5, y 1.
            storyteller.Report(ZNet.instance.GetUID(), player.GetPlayerID().ToString(), transaction, n, action, chest,
                destination.GetItemAt(line.DestinationSlot % destination.GetWidth(), line.DestinationSlot / destination.GetWidth()),
                line.Count, true, source, source - line.Count, pull ? 0 : held, pull ? 0 : held + line.Count);
        }
    }

    IEnumerator CheckRecovery(Player player, TransferJournal journal)
    {
        NativeTransferResult recoveryResult = null;
        List<KeyValuePair<Container, string>> holds = new List<KeyValuePair<Container, string>>();
        // Default message stays in place whenever matching does not succeed.
        string message = "Recovery needs manual review; no items changed.";
        try
        {
            TransferJournal.PendingRecord pending = journal.InspectPending();
            string playerId = "player:" + player.GetPlayerID();
            // A record that does not list this character's player endpoint is left untouched.
            if (!pending.Before.Any(item => item.Id == playerId))
            {
                message = "Recovery belongs to another character.";
                yield break;
            }
            List<InventoryRecord> current = new List<InventoryRecord>();
            bool all = true;
            foreach (InventoryRecord endpoint in pending.Before)
            {
                if (endpoint.Id == playerId)
                {
                    continue;
                }
                // Each chest must be loaded, match the recorded identity and be reachable within
                // MaximumRadius; the first one missing stops the scan.
                Container container = ChestScanner.Containers.FirstOrDefault(candidate => candidate != null && ContainerStorage.Identity(candidate) == endpoint.Id && ChestScanner.Accessible(candidate, player, MaximumRadius()));
                if (container == null)
                {
                    all = false;
                    break;
                }
                ChestOwnership.Acquisition grant = new ChestOwnership.Acquisition();
                // Acquisition is a coroutine, so the grant is only read after it finishes.
                yield return ownership.Acquire(container, player, grant);
                if (!grant.Granted)
                {
                    all = false;
                    break;
                }
                // Each granted hold is recorded at once so the finally block releases it even if a
                // later step fails.
                holds.Add(new KeyValuePair<Container, string>(container, grant.Operation));
            }
            // Ownership and reach are re-checked after every acquisition, since earlier holds may
            // have lapsed while later ones were awaited.
            if (all && player == Player.m_localPlayer && !player.IsDead() && holds.All(entry => ChestOwnership.Holds(entry.Key, entry.Value) && ChestScanner.Accessible(entry.Key, player, MaximumRadius())))
            {
                // The player's record is captured first, followed by the chests in acquisition
                // order.
                current.Add(ContainerStorage.CapturePlayer(player, bridge, favorites));
                current.AddRange(holds.Select(entry => NativeTransfer.Capture(ContainerStorage.Identity(entry.Key), entry.Key.GetInventory(), bridge, 0)));
                // Only single-chest records are verified automatically; MatchPending reports
                // whether the current contents show the transfer applied or not applied.
                if (holds.Count == 1 && journal.MatchPending(current, out bool applied))
                {
                    // ConfirmTransfer acts only on a result marked committed, so the flag is set
                    // before the hand-off.
                    recoveryResult = new NativeTransferResult { Committed = true };
                    yield return ConfirmTransfer(player, holds[0].Key, journal, recoveryResult, applied);
                    if (recoveryResult.Committed) message = applied ? "Previous transfer verified complete. Press again for a new action." : "Previous transfer verified unchanged. Press again to try again.";
                }
            }
            else message = "Return within reach of the original chest to check the pending transfer.";
        }
        finally
        {
            // Runs on every exit, including the early yield break, so holds are released, the
            // action flag cleared and the message shown each time.
            foreach (KeyValuePair<Container, string> hold in holds) ChestOwnership.Release(hold.Key, hold.Value);
            actionRunning = false;
            Notify(message);
        }
    }
}
