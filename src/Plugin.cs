/*
 * Part of a BepInEx plugin that lets several players view the same chest at once and sends every
 * item change through one queued storage action. On the server, a peer's observation request waits
 * up to four seconds. It is answered true once that peer owns the chest's ZDO and the chest's item
 * bytes hash to the value the peer sent, and false otherwise. The client accepts only a reply from
 * its recorded storage server that carries its pending token. While a shared chest is shown,
 * Harmony hooks on InventoryGui and Container turn clicks, drags, take-all, stack-all, drops and
 * right-clicks into plans run by RunShared, guarded by the actionRunning flag. StorageReady and
 * ConfiguredRadius make clients use server-supplied settings once the server connection is
 * confirmed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using Splatform;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace VikingCraftingQuickDeposit
{
    [BepInPlugin("RenraRel.VikingCraftingAndQuickDeposit", "Viking Crafting & Quick Deposit", "0.0.5")]
    [BepInDependency("randyknapp.mods.epicloot", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("RenraRel.VikingStoryteller", BepInDependency.DependencyFlags.SoftDependency)]
    public sealed partial class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// RPC names this code invokes or answers; sender and receiver must use identical strings
        /// for a call to match.
        /// </summary>
        private const string ConfirmRpc = "VCQD_ObserveV1";
        private const string ConfirmReplyRpc = "VCQD_ObservedV1";
        private const string HelloRpc = "VCQD_HelloV1";
        private const string SettingsRpc = "VCQD_SettingsV1";
        private const string AdmitRpc = "VCQD_AdmitV1";
        private const string AdmitReplyRpc = "VCQD_AdmitReplyV1";
        private const string AutoFuelKey = "VCQD_AutoFuel_v1";
        private const string AutoFuelRpc = "VCQD_AutoFuelToggle_v1";
        private const float SearchRowHeight = 112f;
        /// <summary>
        /// Token of the client's pending observation; ReceiveObservationReply sets
        /// confirmationReceived and confirmationGranted only for a reply that carries this exact
        /// value.
        /// </summary>
        private string confirmationToken;
        private bool confirmationReceived;
        private bool confirmationGranted;
        /// <summary>
        /// Client-side flag that StorageReady requires before any shared storage action is allowed.
        /// </summary>
        private bool serverConfirmation;
        private ConfigEntry<bool> sharedChests;
        /// <summary>
        /// Sharing setting received from the server; SharedEnabled reads it on clients instead of
        /// the local sharedChests entry.
        /// </summary>
        private bool serverSharedChests;
        /// <summary>
        /// Null until SharedAvailable first runs, then caches its assembly scan for the rest of the
        /// session.
        /// </summary>
        private bool? sharedConflict;
        /// <summary>
        /// Chest opened through OpenShared; cleared when BeginSharedRender closes the view after
        /// access is lost or a refresh fails.
        /// </summary>
        private Container sharedView;
        private Container sharedSettingLease;
        /// <summary>
        /// Set only between BeginSharedRender and EndSharedRender, so the IsOwner postfix reports
        /// ownership just while the inventory GUI updates this chest.
        /// </summary>
        private static Container renderingShared;
        /// <summary>
        /// Realtime timestamp before which BeginSharedRender skips refreshing chest ownership.
        /// </summary>
        private float sharedRefresh;
        /// <summary>
        /// Connection that observation replies must arrive on; StorageReady also requires it to
        /// still be the server peer's RPC.
        /// </summary>
        private ZRpc storageServer;
        /// <summary>
        /// Indexed by the kind argument of ConfiguredRadius; null until values are received.
        /// </summary>
        private float[] serverRanges;
        private float nextNetworkScan;
        private string admissionOperation;
        private bool admissionReceived;
        private bool admissionGranted;
        private ConfigEntry<float> craftRadius;
        private ConfigEntry<float> buildRadius;
        private static int countDepth;
        private static int physicalOnly;
        private static int displayCountDepth;
        private static bool countBuilding;
        private Type epicTableUi;
        private static Type epicListType;
        private bool epicCraftingReady;
        private static int epicCountDepth;
        private static int epicNativeActionDepth;
        private ConfigEntry<bool> refillEnabled;
        private static int refillNative;
        private static CookingStation cookingTarget;
        private static ItemDrop.ItemData cookingChoice;
        private ConfigEntry<bool> trashEnabled;
        private GameObject trashObject;
        private InventoryGui trashGui;
        private Button trashButton;
        private TMP_Text trashLabel;
        private UITooltip trashTip;
        private ConfigEntry<bool> depositEffects;
        private ConfigEntry<float> depositFlightSeconds;
        private FuelOwnership fuelOwnership;
        private ConfigEntry<bool> automaticRefill;
        private float nextFuelScan;
        private float nextFireCleanup;
        private int fuelCursor;
        /// <summary>
        /// Returns the Base64 text of a SHA-256 digest, and null for null input. A 32-byte digest
        /// always encodes to 44 characters, which is the length ReceiveObservation demands.
        /// </summary>
        private static string ItemHash(byte[] bytes)
        {
            if (bytes == null) return null;
            using (SHA256 sha = SHA256.Create()) return Convert.ToBase64String(sha.ComputeHash(bytes));
        }
        /// <summary>
        /// True only when the ZDO owner is the sender and both the item bytes and the hash are
        /// present and equal after hashing; any null gives false.
        /// </summary>
        private static bool ObservationMatches(long owner, long sender, byte[] items, string hash)
        {
            return owner == sender && items != null && hash != null && ItemHash(items) == hash;
        }
        /// <summary>
        /// Server-side handler. It queues an observation for TickObservations, refuses at once only
        /// an unknown chest or a full or duplicate queue, and drops everything else without a
        /// reply.
        /// </summary>
        private void ReceiveObservation(ZRpc rpc, ZPackage package)
        {
            // Runs only on the server, and ignores packages over 256 bytes before anything is read
            // from them.
            if (ZNet.instance == null || !ZNet.instance.IsServer() || package.Size() > 256) return;
            try
            {
                // The sender is found by matching its connection object by reference; requests
                // from a connection without a peer get no reply.
                ZNetPeer peer = ZNet.instance.GetPeers().FirstOrDefault(candidate => (object)candidate.m_rpc == (object)rpc);
                if (peer == null) return;
                string token = package.ReadString();
                // The "N" format is exactly 32 hex digits with no hyphens, so a token that fails
                // either check is dropped without a reply.
                if (token.Length != 32 || !Guid.TryParseExact(token, "N", out Guid _)) return;
                ZDOID id = package.ReadZDOID();
                string hash = package.ReadString();
                // 44 is the Base64 length of a SHA-256 digest, matching what ItemHash produces.
                if (hash.Length != 44) return;
                ZDO zdo = ZDOMan.instance.GetZDO(id);
                // A chest ID unknown to the server is refused at once, echoing the token so the
                // client can match the answer.
                if (zdo == null) { rpc.Invoke(ConfirmReplyRpc, token, false); return; }
                // Allows one pending observation per connection and 64 in total. A repeat request,
                // or any request once 64 are pending, gets false, and the earlier pending entry
                // stays.
                if (observations.ContainsKey(rpc) || observations.Count >= 64)
                    { rpc.Invoke(ConfirmReplyRpc, token, false); return; }
                // Deadline is four realtime seconds; TickObservations resolves the entry as soon
                // as it is stable or at this deadline.
                observations.Add(rpc, new Observation { Rpc = rpc, Chest = id, Token = token, Hash = hash,
                    Deadline = Time.realtimeSinceStartup + 4f });
            }
            catch (Exception error) { Warn("Storage observation rejected: " + error.Message); }
        }
        /// <summary>
        /// Resolves pending observations. It iterates over a copy so entries can be removed inside
        /// the loop. Example: a request at t=10 is answered true at the first call after the peer
        /// owns the chest and its items hash to the sent value, and false at the first call with
        /// t&gt;=14 otherwise.
        /// </summary>
        private void TickObservations()
        {
            if (observations.Count == 0) return;
            foreach (KeyValuePair<ZRpc, Observation> pair in observations.ToArray())
            {
                Observation observation = pair.Value;
                ZNetPeer peer = ZNet.instance == null ? null :
                    ZNet.instance.GetPeers().FirstOrDefault(candidate => (object)candidate.m_rpc == (object)pair.Key);
                // A peer that has disconnected loses its entry with no reply.
                if (peer == null) { observations.Remove(pair.Key); continue; }
                ZDO zdo = ZDOMan.instance.GetZDO(observation.Chest);
                bool stable = zdo != null && zdo.GetOwner() == peer.m_uid && ObservationMatches(zdo.GetOwner(), peer.m_uid,
                    zdo.GetByteArray(ZDOVars.s_items), observation.Hash);
                if (stable || Time.realtimeSinceStartup >= observation.Deadline)
                {
                    observations.Remove(pair.Key);
                    pair.Key.Invoke(ConfirmReplyRpc, observation.Token, stable);
                }
            }
        }
        /// <summary>
        /// Client side. A reply from any other connection, or one carrying an older token, is
        /// ignored, so a late answer cannot grant a newer request.
        /// </summary>
        private void ReceiveObservationReply(ZRpc rpc, string token, bool accepted)
        {
            if (!ReferenceEquals(rpc, storageServer) || token != confirmationToken) return;
            confirmationReceived = true;
            confirmationGranted = accepted;
        }
        /// <summary>
        /// Built-in sharing is off for the whole session if an assembly named MultiUserChest is
        /// loaded; the warning is logged only on the first check.
        /// </summary>
        private bool SharedAvailable
        {
            get
            {
                if (!sharedConflict.HasValue)
                {
                    sharedConflict = AppDomain.CurrentDomain.GetAssemblies().Any(assembly => assembly.GetName().Name == "MultiUserChest");
                    if (sharedConflict.Value) Logger.LogWarning("Built-in shared chest access is disabled while another shared chest handler is installed. Remove MultiUserChest before enabling built-in access.");
                }
                return !sharedConflict.Value;
            }
        }
        private bool SharedEnabled
        {
            // The server reads its own config entry and clients read the value sent by the server;
            // both also need StorageReady and no conflicting handler.
            get { return StorageReady && SharedAvailable && (ZNet.instance.IsServer() ? sharedChests.Value : serverSharedChests); }
        }
        /// <summary>
        /// True only for the chest opened through OpenShared while it is still the inventory GUI's
        /// current container, read through the CurrentChest accessor.
        /// </summary>
        private bool ViewingShared(Container chest)
        {
            return chest != null && chest == sharedView && InventoryGui.instance != null
                && (CurrentChest.GetValue(InventoryGui.instance) as Container) == chest;
        }
        /// <summary>
        /// Editing also needs the local player in range and no storage action already running.
        /// </summary>
        internal bool CanEditShared(Container chest)
        {
            return SharedEnabled && ViewingShared(chest) && SharedAccess(chest, Player.m_localPlayer) && !actionRunning;
        }
        internal bool SettingShared(Container chest)
        {
            // True only for the chest holding the setting lease.
            return chest != null && sharedSettingLease == chest;
        }
        /// <summary>
        /// Unlike QueueShared, a busy or ineligible request is dropped silently. actionRunning is
        /// set before the coroutine starts, so a second request is refused right away.
        /// </summary>
        private void QueueSharedSetting(Container chest, Func<Container, bool> change)
        {
            if (!CanEditShared(chest)) return;
            actionRunning = true;
            StartCoroutine(RunShared(chest, null, "Chest setting updated.", change, null));
        }
        private void SetupSharedChests()
        {
            sharedChests = Config.Bind("Shared chests", "Enabled", true, "Allow simultaneous chest viewing. Every item change takes an exclusive short storage lease and validates the selected stacks. Server controls this setting.");
        }
        private void InstallSharedHooks()
        {
            // The finalizer runs even when UpdateContainer throws, so renderingShared never stays
            // set after the update.
            patches.Patch(AccessTools.Method(typeof(InventoryGui), "UpdateContainer"),
                prefix: new HarmonyMethod(typeof(Plugin), "BeginSharedRender"),
                finalizer: new HarmonyMethod(typeof(Plugin), "EndSharedRender"));
            // The argument order gives a prefix name, then a postfix name. IsOwner gets a postfix
            // and the other hooks get prefixes that can skip the game's method.
            Hook(typeof(Container), "IsOwner", null, "SharedRenderOwner");
            Hook(typeof(Container), "SetInUse", "SharedSetInUse", null);
            Hook(typeof(InventoryGui), "OnSelectedItem", "SharedSelect", null);
            Hook(typeof(InventoryGui), "OnTakeAll", "SharedTakeAll", null);
            Hook(typeof(InventoryGui), "OnStackAll", "SharedStackAll", null);
            Hook(typeof(Container), "StackAll", "SharedHoldStack", null);
            Hook(typeof(InventoryGui), "OnDropOutside", "SharedDropOutside", null);
            Hook(typeof(InventoryGui), "OnRightClickItem", "SharedRightClick", null);
        }
        /// <summary>
        /// Returns true when the interaction is handled here, so the game's own open should be
        /// skipped, and writes the interaction outcome to result. Tombstones, containers under a
        /// player, other users and disabled sharing return false and fall through to the game.
        /// </summary>
        private bool OpenShared(Container chest, Humanoid user, bool hold, ref bool result)
        {
            if (!SharedEnabled || user != Player.m_localPlayer || chest == null || chest.GetComponent<TombStone>() != null
                || chest.GetComponentInParent<Player>() != null) return false;
            result = false;
            // Hold interactions are taken over but report no result.
            if (hold) return true;
            // A chest already marked in use, for example opened the normal way, is not shared.
            if (!SharedAccess(chest, Player.m_localPlayer) || chest.IsInUse())
            {
                Notify("Chest busy or inaccessible.");
                return true;
            }
            if (InventoryGui.instance == null) return true;
            try
            {
                // sharedView is set before Show so that ViewingShared holds as soon as Show makes
                // this the current container. A sharedRefresh of zero forces a refresh on the next
                // render.
                sharedView = chest;
                sharedRefresh = 0f;
                ChestOwnership.Refresh(chest);
                InventoryGui.instance.Show(chest, 1);
                result = true;
            }
            catch (Exception error)
            {
                sharedView = null;
                Notify("Unable to open shared storage.");
                Warn("Shared open failed: " + error.Message);
            }
            return true;
        }
        /// <summary>
        /// Reach is the player's interact distance plus the chest's hover offset, with negatives
        /// clamped to zero. For example, 5 plus 0.5 gives 5.5. Wagon containers are refused while
        /// their wagon is in use.
        /// </summary>
        private bool SharedAccess(Container chest, Player player)
        {
            if (player == null || player.IsDead() || player.IsTeleporting()) return false;
            if (!ChestScanner.Accessible(chest, player, Math.Max(0f, player.m_maxInteractDistance) + Math.Max(0f, chest == null ? 0f : chest.m_hoverOffset))) return false;
            return chest.m_wagon == null || !chest.m_wagon.InUse();
        }
        /// <summary>
        /// Prefix on UpdateContainer. If sharing has been switched off or the player has lost
        /// access, it closes the container and forgets the shared view instead of rendering it.
        /// </summary>
        private static void BeginSharedRender(InventoryGui __instance)
        {
            Plugin plugin = Instance;
            renderingShared = null;
            if (plugin == null || !plugin.ViewingShared(plugin.sharedView)) return;
            if (!plugin.SharedEnabled || !plugin.SharedAccess(plugin.sharedView, Player.m_localPlayer))
            {
                AccessTools.Method(typeof(InventoryGui), "CloseContainer").Invoke(__instance, null);
                plugin.sharedView = null;
                return;
            }
            renderingShared = plugin.sharedView;
            // Refreshes at most every 0.25 realtime seconds and never while a storage action is
            // running. For example, a refresh at t=10.0 allows the next one at 10.25 or later.
            if (Time.realtimeSinceStartup < plugin.sharedRefresh || plugin.actionRunning) return;
            plugin.sharedRefresh = Time.realtimeSinceStartup + 0.25f;
            try { ChestOwnership.Refresh(plugin.sharedView); }
            catch (Exception error)
            {
                plugin.Warn("Shared storage refresh failed: " + error.Message);
                AccessTools.Method(typeof(InventoryGui), "CloseContainer").Invoke(__instance, null);
                plugin.sharedView = null;
                renderingShared = null;
            }
        }
        /// <summary>
        /// Returns the exception unchanged so the caller's behaviour is kept; it only clears the
        /// render marker.
        /// </summary>
        private static Exception EndSharedRender(Exception __exception)
        {
            renderingShared = null;
            return __exception;
        }
        private static void SharedRenderOwner(Container __instance, ref bool __result)
        {
            if (__instance == renderingShared) __result = true;
        }
        /// <summary>
        /// Skipping SetInUse for the shared view means opening or closing it never marks the chest
        /// busy for other players.
        /// </summary>
        private static bool SharedSetInUse(Container __instance)
        {
            return Instance == null || !Instance.ViewingShared(__instance);
        }
        /// <summary>
        /// Returning false suppresses the game's handling. Any click on the shared view is
        /// swallowed while an action runs. A drag into or out of the chest becomes a move to the
        /// clicked slot. A move-click crosses to the other side at any free slot. A drop-click on a
        /// chest item moves it to the bag and drops it. Everything else goes to the game.
        /// </summary>
        private static bool SharedSelect(InventoryGui __instance, InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos, InventoryGrid.Modifier mod)
        {
            Plugin plugin = Instance;
            if (plugin == null || !plugin.ViewingShared(plugin.sharedView)) return true;
            Inventory bag = Player.m_localPlayer.GetInventory();
            Inventory box = plugin.sharedView.GetInventory();
            ItemDrop.ItemData dragged = DragItem.GetValue(__instance) as ItemDrop.ItemData;
            Inventory dragSource = DragInventory.GetValue(__instance) as Inventory;
            if (plugin.actionRunning) return false;
            if (dragged != null && (dragSource == box || grid.GetInventory() == box))
            {
                plugin.QueueSharedMove(dragSource, grid.GetInventory(), dragged, pos, (int)DragAmount.GetValue(__instance), false, false);
                return false;
            }
            if (item == null) return true;
            if (mod == InventoryGrid.Modifier.Move && (grid.GetInventory() == box || grid.GetInventory() == bag))
            {
                plugin.QueueSharedMove(grid.GetInventory(), grid.GetInventory() == box ? bag : box, item, new Vector2i(-1, -1), item.m_stack, false, false);
                return false;
            }
            if (mod == InventoryGrid.Modifier.Drop && grid.GetInventory() == box)
            {
                plugin.QueueSharedMove(box, bag, item, new Vector2i(-1, -1), item.m_stack, true, false);
                return false;
            }
            return true;
        }
        /// <summary>
        /// Dragging a chest item out of the window moves the dragged amount into the bag and then
        /// drops it, rather than removing it from the chest directly.
        /// </summary>
        private static bool SharedDropOutside(InventoryGui __instance)
        {
            Plugin plugin = Instance;
            if (plugin == null || !plugin.ViewingShared(plugin.sharedView)) return true;
            ItemDrop.ItemData dragged = DragItem.GetValue(__instance) as ItemDrop.ItemData;
            Inventory dragSource = DragInventory.GetValue(__instance) as Inventory;
            if (dragSource != plugin.sharedView.GetInventory() || dragged == null) return true;
            plugin.QueueSharedMove(dragSource, Player.m_localPlayer.GetInventory(), dragged, new Vector2i(-1, -1), (int)DragAmount.GetValue(__instance), true, false);
            return false;
        }
        /// <summary>
        /// A right-click on a chest item moves the whole stack into the bag and then uses it; a
        /// right-click on an empty chest slot is swallowed.
        /// </summary>
        private static bool SharedRightClick(InventoryGrid grid, ItemDrop.ItemData item)
        {
            Plugin plugin = Instance;
            if (plugin == null || !plugin.ViewingShared(plugin.sharedView) || grid.GetInventory() != plugin.sharedView.GetInventory()) return true;
            if (item != null) plugin.QueueSharedMove(grid.GetInventory(), Player.m_localPlayer.GetInventory(), item, new Vector2i(-1, -1), item.m_stack, false, true);
            return false;
        }
        private static bool SharedTakeAll()
        {
            Plugin plugin = Instance;
            if (plugin == null || !plugin.ViewingShared(plugin.sharedView)) return true;
            plugin.QueueShared((bag, box) => SharedChestPlan.All(bag, box, true, false), null, null);
            return false;
        }
        private static bool SharedStackAll()
        {
            Plugin plugin = Instance;
            if (plugin == null || !plugin.ViewingShared(plugin.sharedView)) return true;
            plugin.QueueShared((bag, box) => SharedChestPlan.All(bag, box, false, true), null, null);
            return false;
        }
        /// <summary>
        /// For the shared view this queues the stack-all plan and returns false, because
        /// SharedStackAll returns false there, so the game's StackAll is skipped.
        /// </summary>
        private static bool SharedHoldStack(Container __instance)
        {
            return Instance == null || !Instance.ViewingShared(__instance) || SharedStackAll();
        }
        /// <summary>
        /// Plans receive the bag record first and the chest record second. A busy request shows a
        /// notice, while a disabled or closed view is ignored silently.
        /// </summary>
        private void QueueShared(Func<InventoryRecord, InventoryRecord, TransferBatch> plan, string message = null, Action<TransferBatch> after = null)
        {
            if (actionRunning) { Notify("Storage request pending…"); return; }
            if (!SharedEnabled || !ViewingShared(sharedView)) return;
            actionRunning = true;
            StartCoroutine(RunShared(sharedView, plan, message, null, after));
        }
        /// <summary>
        /// Queues a move of amount from one side of the shared view to the other. Slots are y *
        /// width + x, and pos (-1,-1) means anywhere. The stacks' identity and counts are taken now,
        /// so a stack that changes before the lease is refused. A drop or use follows the move as
        /// the game does it from the bag.
        /// </summary>
        private void QueueSharedMove(Inventory from, Inventory to, ItemDrop.ItemData item, Vector2i pos, int amount, bool drop, bool use)
        {
            Inventory box = sharedView.GetInventory();
            // Slot indices are row times width plus column. For example, an item at (3,2) in a
            // width-8 grid is slot 19, and pos (-1,-1) gives target -1.
            int slot = item.m_gridPos.y * from.GetWidth() + item.m_gridPos.x, target = pos.x < 0 ? -1 : pos.y * to.GetWidth() + pos.x, count = item.m_stack;
            string identity = NativeSnapshot.Capture(item, bridge).Identity;
            ItemDrop.ItemData there = target < 0 ? null : to.GetItemAt(pos.x, pos.y);
            string expected = there == null ? null : NativeSnapshot.Capture(there, bridge).Identity;
            int expectedCount = there == null ? 0 : there.m_stack;
            Action<TransferBatch> after = null;
            // Each line that landed in the first record of batch.Before is mapped back to a bag
            // position. For example, slot 19 in width 8 gives x=3, y=2. A drop handles every such
            // line, while a use stops after the first item found.
            if (drop || use) after = batch =>
            {
                Player player = Player.m_localPlayer;
                Inventory bag = player.GetInventory();
                foreach (TransferLine line in batch.Lines.Where(l => l.Destination == batch.Before[0].Id))
                {
                    ItemDrop.ItemData moved = bag.GetItemAt(line.DestinationSlot % bag.GetWidth(), line.DestinationSlot / bag.GetWidth());
                    if (moved == null) continue;
                    if (drop) player.DropItem(bag, moved, line.Count);
                    else { player.UseItem(bag, moved, true); break; }
                }
            };
            // The direction comes from comparing each side with the chest inventory, and the
            // captured identities and counts let the plan refuse stacks that changed before the
            // lease.
            QueueShared((bag, chest) => SharedChestPlan.Move(bag, chest, from == box, to == box, slot, target, amount, identity, count, expected, expectedCount), null, after);
        }
        /// <summary>
        /// The server is always ready. A client needs confirmation and a connected storage server
        /// that is still the current server peer's RPC, so after a reconnect to another server it
        /// is no longer ready.
        /// </summary>
        private bool StorageReady
        {
            get
            {
                return ZNet.instance != null && (ZNet.instance.IsServer() || serverConfirmation && storageServer != null && storageServer.IsConnected()
                    && ZNet.instance.GetServerPeer() != null && ZNet.instance.GetServerPeer().m_rpc == storageServer);
            }
        }
        /// <summary>
        /// A ready client uses the server's range for this kind once ranges have arrived; otherwise
        /// the local value applies.
        /// </summary>
        private float ConfiguredRadius(int kind, float local)
        {
            return ZNet.instance != null && !ZNet.instance.IsServer() && StorageReady && serverRanges != null ? serverRanges[kind] : local;
        }
        private ConfigEntry<float> radius;
        private ConfigEntry<bool> discovery;
        private ConfigEntry<KeyboardShortcut> searchKey;
        private ConfigEntry<KeyboardShortcut> depositKey;
        private ConfigEntry<KeyboardShortcut> restockKey;
        private ConfigEntry<float> noticeSeconds;
        private string notice = "";
        private float noticeUntil;
        private float nextActionTime;
        /// <summary>
        /// Single in-flight flag set by the queue methods before RunShared starts; while it is
        /// true, new shared requests are refused and clicks on the shared view are swallowed.
        /// </summary>
        private bool actionRunning;
        private ConfigEntry<bool> depositEquipment;
        private ConfigEntry<bool> depositEnchanted;
        private ConfigEntry<bool> protectHotbar;
        private GameObject chestControls;
        private InventoryGui chestGui;
        private Container displayedChest;
        private Button depositButton;
        private Button craftButton;
        private Button buildButton;
        private Button priorityDown;
        private Button priorityUp;
        private Button sortButton;
        private TMP_Text depositLabel;
        private TMP_Text craftLabel;
        private TMP_Text buildLabel;
        private TMP_Text priorityLabel;
        private GameObject locatorObject;
        private LineRenderer locatorOutline;
        private Material locatorMaterial;
        private Minimap locatorMap;
        private Minimap.PinData locatorPin;
        private Renderer[] locatorRenderers;
        /// <summary>
        /// The static Harmony hooks reach plugin state through this, and each hook passes through
        /// to the game when it is null.
        /// </summary>
        internal static Plugin Instance;
        private Harmony patches;
        private float nextScan;
        private float nextWarning;
        private Player lastPlayer;
        private Coroutine scan;
        private Coroutine discoveryScan;
        private bool ready;
        private bool searchRequested;
        private ChestOwnership ownership;
        private float nextStorageCleanup;
        private Rect window;
        private Vector2 scroll;
        private bool focusSearch;
        private int resultOrder;
        private Vector3 searchOrigin = Vector3.zero;
        private CursorLockMode cursorMode;
        private bool cursorVisible;
        private Texture2D background;
        private GUIStyle panel;
        private GUIStyle label;
        private GUIStyle muted;
        private GUIStyle button;
        private GUIStyle title;
        private string locateId = "";
        private float locateUntil;
        private float nextAccessCheck;
        private ConfigEntry<string> supplySetting;
        private ConfigEntry<string> favoriteSetting;
        private bool favoriteTab;
        private bool suppliesTab;
        private bool supplyReady;
        private Vector2 supplyScroll;
    }
}
