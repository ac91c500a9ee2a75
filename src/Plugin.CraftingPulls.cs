/*
 * Lets crafting and building count and use materials held in nearby storage containers as well as
 * the player's own inventory. TickStorageNetwork registers RPC handlers once per peer, and clients
 * send a hello that the server answers with a small settings package of pull radii and flags. The
 * server also grants per-player admissions, limited to one every three seconds. Harmony hooks open
 * nested count scopes around the game's requirement checks, so that CountStorage can add cached
 * container totals to the inventory counts. BeforeCraft and BeforeBuild first check the physical
 * inventory only, and when it falls short they start a gathering coroutine that retries the action
 * later.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Splatform;
using UnityEngine;
using UnityEngine.SceneManagement;
namespace VikingCraftingQuickDeposit
{
    public sealed partial class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Runs the storage network upkeep: it drops dead connections, registers RPCs for new peers
        /// and, on clients, sends the periodic hello to the server.
        /// </summary>
        private void TickStorageNetwork()
        {
            // Observations are ticked on every call, ahead of the network-instance check and the
            // half-second throttle below.
            TickObservations();
            // With no network instance, every server-derived value is dropped, so ranges and the
            // confirmation flag from an earlier session are never reused.
            if (ZNet.instance == null) { serverConfirmation = false; storageServer = null; serverRanges = null; storageConnections.Clear(); return; }
            // Scans run at most twice a second.
            if (Time.realtimeSinceStartup < nextNetworkScan) return; nextNetworkScan = Time.realtimeSinceStartup + 0.5f;
            var peers = ZNet.instance.GetPeers(); bool server = ZNet.instance.IsServer();
            // Removes connections whose RPC no longer belongs to a current peer. ToArray lets the
            // dictionary be changed while the query results are walked.
            foreach (ZRpc rpc in storageConnections.Keys.Where(r => !peers.Any(p => p.m_rpc == r)).ToArray()) storageConnections.Remove(rpc);
            // On a client, losing or switching the server peer clears the server settings until a
            // fresh settings reply arrives.
            ZNetPeer serverPeer = ZNet.instance.GetServerPeer(); if (!server && (serverPeer == null || serverPeer.m_rpc != storageServer)) { storageServer = null; serverRanges = null; }
            foreach (ZNetPeer peer in peers)
            {
                if (peer.m_rpc == null) continue;
                // Each RPC is registered only the first time it is seen, and its stored time of 0
                // lets the first hello go out at once. The server registers the request handlers
                // and clients register the reply handlers.
                if (!storageConnections.ContainsKey(peer.m_rpc)) { storageConnections.Add(peer.m_rpc, 0f); if (server) { peer.m_rpc.Register<int>(HelloRpc, ReceiveStorageHello); peer.m_rpc.Register<string>(AdmitRpc, ReceiveAdmission); peer.m_rpc.Register<ZPackage>(ConfirmRpc, ReceiveObservation); } else { peer.m_rpc.Register<ZPackage>(SettingsRpc, ReceiveStorageSettings); peer.m_rpc.Register<string, bool>(AdmitReplyRpc, ReceiveAdmissionReply); peer.m_rpc.Register<string, bool>(ConfirmReplyRpc, ReceiveObservationReply); } }
                // A client sends the hello only to a ready server peer, at most once every 15
                // seconds, and advertises version 3.
                if (!server && peer == serverPeer && peer.IsReady() && Time.realtimeSinceStartup >= storageConnections[peer.m_rpc]) { storageConnections[peer.m_rpc] = Time.realtimeSinceStartup + 15f; peer.m_rpc.Invoke(HelloRpc, new object[] { 3 }); }
            }
        }
        /// <summary>
        /// Server side. It answers a client hello with the settings package in the layout that
        /// matches the client's version.
        /// </summary>
        private void ReceiveStorageHello(ZRpc rpc, int version)
        {
            // Replies only to a current peer with version 1, 2 or 3 whose connection is known and
            // whose cooldown has run out.
            if (ZNet.instance == null || !ZNet.instance.IsServer() || !ZNet.instance.GetPeers().Any(p => p.m_rpc == rpc && (version == 1 || version == 2 || version == 3)) || !storageConnections.TryGetValue(rpc, out float next) || Time.realtimeSinceStartup < next) return;
            // Sets a 3 second cooldown. The layout is version, radius, craft pull radius and build
            // pull radius; version 2 appends the shared-chest flag and version 3 appends true,
            // which clients read as the confirmation flag.
            storageConnections[rpc] = Time.realtimeSinceStartup + 3f; var package = new ZPackage(); package.Write(version); package.Write(Radius()); package.Write(PullRadius(false)); package.Write(PullRadius(true)); if (version >= 2) package.Write(sharedChests.Value && SharedAvailable); if (version >= 3) package.Write(true); rpc.Invoke(SettingsRpc, new object[] { package });
        }
        /// <summary>
        /// Client side. It accepts settings only from the current server peer.
        /// </summary>
        private void ReceiveStorageSettings(ZRpc rpc, ZPackage package)
        {
            if (ZNet.instance == null || ZNet.instance.IsServer() || ZNet.instance.GetServerPeer() == null || ZNet.instance.GetServerPeer().m_rpc != rpc) return;
            // Packages over 64 bytes, unknown versions and any NaN, infinite or non-positive range
            // are rejected. Fields are read in the order they were written, and older versions
            // leave both flags false. Storing storageServer marks which connection replies must
            // come from, and invalidating the material caches forces a recount with the new
            // ranges. Read errors from short packages are caught and logged.
            try { if (package.Size() > 64) return; int version = package.ReadInt(); if ((version != 1 && version != 2 && version != 3)) return; float[] values = { package.ReadSingle(), package.ReadSingle(), package.ReadSingle() }; if (values.Any(r => float.IsNaN(r) || float.IsInfinity(r) || r <= 0f)) return; serverSharedChests = version >= 2 && package.ReadBool(); serverConfirmation = version >= 3 && package.ReadBool(); serverRanges = values; storageServer = rpc; InvalidateMaterials(); } catch (Exception e) { Warn("Storage settings rejected: " + e.Message); }
        }
        /// <summary>
        /// Rate-limits server actions per player id, removing expired entries first so the
        /// dictionary does not grow without bound.
        /// </summary>
        private bool AdmitAction(long playerId)
        {
            long[] expired = nextServerAction.Where(p => p.Value <= Time.realtimeSinceStartup).Select(p => p.Key).ToArray(); for (int i = 0; i < expired.Length; i++) nextServerAction.Remove(expired[i]);
            // Id 0 is refused. Example: a grant at t=10 sets 13, so a request at 12 is refused and
            // one at 13 is granted because its entry has expired.
            if (playerId == 0 || nextServerAction.ContainsKey(playerId)) return false; nextServerAction[playerId] = Time.realtimeSinceStartup + 3f; return true;
        }
        private void ReceiveAdmission(ZRpc rpc, string operation)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            // The operation must be a 32-character GUID in "N" format.
            if (operation == null || operation.Length != 32 || !Guid.TryParseExact(operation, "N", out Guid ignored)) return;
            ZNetPeer peer = ZNet.instance.GetPeers().FirstOrDefault(p => p.m_rpc == rpc); if (peer == null) return; ZDO actor = ZDOMan.instance.GetZDO(peer.m_characterID);
            // Grants only when the requesting peer owns its character object, that character is
            // not dead and the per-player limit passes.
            bool granted = actor != null && actor.GetOwner() == peer.m_uid && !actor.GetBool(ZDOVars.s_dead, false) && AdmitAction(actor.GetLong(ZDOVars.s_playerID, 0));
            // The operation id is echoed so the client can match the reply to its pending request.
            rpc.Invoke(AdmitReplyRpc, new object[] { operation, granted });
        }
        /// <summary>
        /// Ignores replies from any connection other than the accepted server, or for an operation
        /// other than the pending one.
        /// </summary>
        private void ReceiveAdmissionReply(ZRpc rpc, string operation, bool granted) { if (rpc != storageServer || operation != admissionOperation) return; admissionGranted = granted; admissionReceived = true; }
        /// <summary>
        /// An expiry of 0 makes the next NearbyMaterialCount call rebuild both caches.
        /// </summary>
        private void InvalidateMaterials() => craftCounts.Expires = buildCounts.Expires = 0;
        /// <summary>
        /// Uses the crafting or building radius setting, falling back to 100 when it is NaN,
        /// infinite or non-positive, and passes it to ConfiguredRadius with slot 2 for building and
        /// 1 for crafting.
        /// </summary>
        private float PullRadius(bool building) { float value = (building ? buildRadius : craftRadius).Value; return ConfiguredRadius(building ? 2 : 1, float.IsNaN(value) || float.IsInfinity(value) || value <= 0 ? 100f : value); }
        /// <summary>
        /// Returns the largest of the deposit radius and both pull radii.
        /// </summary>
        private float MaximumRadius() => Math.Max(Radius(), Math.Max(PullRadius(false), PullRadius(true)));
        private void SetupCraftPull()
        {
            craftRadius = Config.Bind("Crafting", "RadiusMetres", 100f, "Distance for pulling crafting materials from accessible storage.");
            buildRadius = Config.Bind("Building", "RadiusMetres", 100f, "Distance for pulling hammer materials from accessible storage.");
        }
        private void InstallCraftHooks()
        {
            // Piece requirement checks run inside a building count scope. The finalizer restores
            // the scope even if the method throws.
            patches.Patch(AccessTools.Method(typeof(Player), "HaveRequirements", new Type[] { typeof(Piece), typeof(Player.RequirementMode) }), new HarmonyMethod(typeof(Plugin), nameof(BuildCountBegin)), null, null, new HarmonyMethod(typeof(Plugin), nameof(CountEnd)));
            // Item checks and requirement rows get count scopes, and HookScoped throws if either
            // method is not found.
            HookScoped(AccessTools.Method(typeof(Player), "HaveRequirementItems"), nameof(CraftCountBegin)); HookScoped(AccessTools.Method(typeof(InventoryGui), "SetupRequirement"), nameof(RequirementCountBegin));
            // Recipe list refreshes and each requirement row are also wrapped in DisplayCounts
            // scopes.
            patches.Patch(AccessTools.Method(typeof(InventoryGui), "UpdateRecipeList"), new HarmonyMethod(typeof(DisplayCounts), nameof(DisplayCounts.BeginRefresh)), null, null, new HarmonyMethod(typeof(DisplayCounts), nameof(DisplayCounts.End)));
            patches.Patch(AccessTools.Method(typeof(InventoryGui), "SetupRequirement"), new HarmonyMethod(typeof(DisplayCounts), nameof(DisplayCounts.Begin)), null, null, new HarmonyMethod(typeof(DisplayCounts), nameof(DisplayCounts.End)));
            patches.Patch(AccessTools.Method(typeof(InventoryGui), "SetupRequirement"), null, new HarmonyMethod(typeof(Plugin), nameof(RequirementTotals)));
            // Prefix on CountItems that can replace the game's count with one that includes
            // storage.
            patches.Patch(AccessTools.Method(typeof(Inventory), "CountItems", new[] { typeof(string), typeof(int), typeof(bool) }), new HarmonyMethod(typeof(Plugin), nameof(CountStorage)));
            // The finalizer receives the prefix's state, which records whether physicalOnly was
            // raised for the native craft.
            patches.Patch(DoCraft, new HarmonyMethod(typeof(Plugin), nameof(BeforeCraft)), null, null, new HarmonyMethod(typeof(Plugin), nameof(CraftEnd)));
            Hook(typeof(Player), "TryPlacePiece", nameof(BeforeBuild), nameof(AfterBuild));
            // Prefix on the name-based RemoveItem overload, which takes over removal during
            // protected crafts and builds.
            patches.Patch(AccessTools.Method(typeof(Inventory), "RemoveItem", new[] { typeof(string), typeof(int), typeof(int), typeof(bool) }), new HarmonyMethod(typeof(Plugin), nameof(ConsumeProtectedMaterials)));
        }
        /// <summary>
        /// Patches a method with the given count-begin prefix and the shared CountEnd finalizer.
        /// </summary>
        private void HookScoped(MethodInfo method, string begin)
        {
            if (method == null) throw new MissingMethodException(begin);
            patches.Patch(method, new HarmonyMethod(typeof(Plugin), begin), null, null, new HarmonyMethod(typeof(Plugin), nameof(CountEnd)));
        }
        private static void BeginCount(bool building, out CountScope state)
        {
            // Saves the previous depth, mode and epic depth so that CountEnd can restore the
            // enclosing scope exactly.
            state = new CountScope
            {
                Depth = countDepth,
                Building = countBuilding,
                EpicDepth = epicCountDepth
            };
            // Any depth above zero makes CountStorage add storage totals.
            countDepth++;
            countBuilding = building;
        }
        private static void BuildCountBegin(
            out CountScope __state)
        {
            BeginCount(true, out __state);
        }
        private static void CraftCountBegin(
            out CountScope __state)
        {
            BeginCount(false, out __state);
        }
        private static void RequirementCountBegin(
            bool craft,
            out CountScope __state)
        {
            // The row's craft flag is true for crafting, so building mode is its negation.
            BeginCount(!craft, out __state);
        }
        /// <summary>
        /// Restores the saved values instead of decrementing, so the counters return to their outer
        /// state however the inner calls ended.
        /// </summary>
        private static void CountEnd(
            CountScope __state)
        {
            if (__state != null)
            {
                countDepth = __state.Depth;
                countBuilding = __state.Building;
                epicCountDepth = __state.EpicDepth;
            }
        }
        private bool OrdinaryMaterial(ItemDrop.ItemData item, bool player)
        {
            // Rejects null or prefab-less items, equipped and quest items, items whose custom data
            // the bridge does not treat as standard, and favorited player slots.
            if (item == null || item.m_dropPrefab == null || item.m_shared == null ||
                item.m_equipped || item.m_shared.m_questItem || item.m_customData == null || (item.m_customData.Count > 0 && !bridge.IsStandardMaterialMetadata(item)) ||
                (player && favorites.Contains(item.m_gridPos.x, item.m_gridPos.y))) return false;
            // Only resource-like item types qualify.
            switch (item.m_shared.m_itemType)
            {
                case ItemDrop.ItemData.ItemType.Material:
                case ItemDrop.ItemData.ItemType.Consumable:
                case ItemDrop.ItemData.ItemType.Ammo:
                case ItemDrop.ItemData.ItemType.Trophy:
                case ItemDrop.ItemData.ItemType.Fish:
                case ItemDrop.ItemData.ItemType.Misc:
                    break;
                default:
                    return false;
            }
            // The bridge must also report the item as Normal.
            return bridge.Inspect(item) == MagicState.Normal;
        }
        private InventoryRecord CraftSnapshot(InventoryRecord snapshot, Inventory native, bool player)
        {
            // Slots are keyed as y times width plus x, so with width 8 the slot (3,2) becomes 19.
            int width = native.GetWidth();
            var items = native.GetAllItems().ToDictionary(
                item => item.m_gridPos.y * width + item.m_gridPos.x,
                item => item);
            var stacks = snapshot.Stacks.Select(stack =>
            {
                // A stack whose live item is missing or is not an ordinary material keeps its
                // recorded entry.
                if (!items.TryGetValue(stack.Slot, out var item) ||
                    !OrdinaryMaterial(item, player)) return stack;
                // Replaces the recorded amount with the live stack size and keeps every other
                // stack field.
                return new StackRecord(stack.Item, stack.Slot, item.m_stack,
                    stack.Reserve, stack.Equipped, stack.Locked, stack.Hotbar);
            });
            return new InventoryRecord(snapshot.Id, snapshot.Revision,
                snapshot.Capacity, stacks, snapshot.QuickDepositEnabled,
                snapshot.CraftEnabled, snapshot.BuildEnabled,
                snapshot.Priority, snapshot.ReservedSlots);
        }
        /// <summary>
        /// Builds the player's inventory record with live stack sizes.
        /// </summary>
        private InventoryRecord CraftBag(Player player)
        {
            InventoryRecord snapshot = ContainerStorage.CapturePlayer(
                player, bridge, favorites);
            return CraftSnapshot(snapshot, player.GetInventory(), true);
        }
        private InventoryRecord CraftChest(Container chest, Player player,
            float range, StorageUse use)
        {
            StorageLocation location = ContainerStorage.Capture(
                chest, player, range, use, bridge);
            // Returns null when Capture gives no location for the chest.
            return location == null ? null
                : CraftSnapshot(location.Inventory, chest.GetInventory(), false);
        }
        /// <summary>
        /// Totals ordinary materials by name, quality and world level across accessible containers,
        /// using a short-lived per-mode cache.
        /// </summary>
        private long NearbyMaterialCount(Player player, bool building,
            string name, int quality, bool matchWorldLevel)
        {
            MaterialCache cache = building ? buildCounts : craftCounts;
            // Rebuilds when the player changes, after 0.5 s, or after moving more than 2 m, which
            // is a squared distance over 4.
            if (cache.Player != player ||
                Time.realtimeSinceStartup >= cache.Expires ||
                (cache.Position - player.transform.position).sqrMagnitude > 4f)
            {
                cache.Items.Clear();
                cache.Player = player;
                cache.Position = player.transform.position;
                cache.Expires = Time.realtimeSinceStartup + .5f;
                foreach (Container chest in AvailableStorage(player,
                             PullRadius(building),
                             building ? StorageUse.Build : StorageUse.Craft))
                {
                    // Containers that are in use or leased are skipped.
                    if (chest.IsInUse() || ChestOwnership.Leased(chest)) continue;
                    foreach (ItemDrop.ItemData item in
                             chest.GetInventory().GetAllItems())
                    {
                        if (!OrdinaryMaterial(item, false)) continue;
                        if (!cache.Items.TryGetValue(item.m_shared.m_name,
                                out var values))
                        {
                            values = new List<MaterialCount>();
                            cache.Items.Add(item.m_shared.m_name, values);
                        }
                        // Within a name, counts are kept separately for each pair of quality and
                        // world level.
                        var exact = values.FirstOrDefault(c =>
                            c.Quality == item.m_quality &&
                            c.World == item.m_worldLevel);
                        if (exact == null)
                        {
                            exact = new MaterialCount
                            {
                                Quality = item.m_quality,
                                World = item.m_worldLevel
                            };
                            values.Add(exact);
                        }
                        exact.Count += item.m_stack;
                    }
                }
            }
            // With quality below 0 every quality is summed. Otherwise quality must match exactly.
            // Either way world level must be at least the current one when required.
            return cache.Items.TryGetValue(name, out var counts)
                ? counts.Where(c =>
                    (quality < 0 || c.Quality == quality) &&
                    (!matchWorldLevel || c.World >= Game.m_worldLevel)).Sum(c => c.Count)
                : 0L;
        }
        /// <summary>
        /// Prefix on CountItems. Inside a count scope it returns the player's ordinary materials
        /// plus, unless restricted, nearby storage totals.
        /// </summary>
        private static bool CountStorage(Inventory __instance, string name,
            int quality, bool matchWorldLevel, ref int __result)
        {
            Player player = Player.m_localPlayer;
            var self = Instance;
            // Returning true runs the original count when no count scope is open or the inventory
            // is not the local player's.
            if (countDepth == 0 || self == null || !self.supplyReady || !self.StorageReady ||
                player == null ||
                !ReferenceEquals(__instance, player.GetInventory())) return true;
            // Quality is a minimum, and a negative quality accepts only quality above 0. Example:
            // with quality 2, stacks at 2 and 3 count and a stack at 1 does not.
            long count = __instance.GetAllItems().Where(item =>
                item.m_shared.m_name == name && self.OrdinaryMaterial(item, true) &&
                item.m_quality >= quality &&
                (!matchWorldLevel || item.m_worldLevel >= Game.m_worldLevel) &&
                (quality > -1 || item.m_quality > 0)).Sum(item =>
                (long)item.m_stack);
            // physicalOnly limits the count to the inventory, except while a display scope is
            // open.
            if (physicalOnly == 0 || displayCountDepth > 0)
                count += self.NearbyMaterialCount(player, countBuilding, name,
                    quality, matchWorldLevel);
            // The long sum is clamped to int.MaxValue before narrowing.
            __result = (int)Math.Min(int.MaxValue, count);
            return false;
        }
        /// <summary>
        /// Prefix on the craft action. It lets the native craft run when the inventory alone
        /// suffices, and otherwise starts material gathering and skips it.
        /// </summary>
        private static bool BeforeCraft(InventoryGui __instance, Player player,
            out bool __state)
        {
            __state = false;
            var self = Instance;
            if (self == null || !self.supplyReady || !self.StorageReady || player != Player.m_localPlayer) return true;
            Recipe recipe = CraftRecipe.GetValue(__instance) as Recipe;
            if (recipe == null) return true;
            ItemDrop.ItemData upgrade = UpgradeItem.GetValue(__instance)
                as ItemDrop.ItemData;
            // An upgrade crafts the next quality above the item's current one, and a new craft is
            // quality 1.
            int quality = upgrade == null ? 1 : upgrade.m_quality + 1;
            int multiplier = (bool)MultiCraft.GetValue(__instance)
                ? __instance.m_multiCraftAmount : 1;
            // physicalOnly is raised so this check ignores storage, and the finally lowers it even
            // if the check throws.
            physicalOnly++;
            bool nativeReady;
            try
            {
                nativeReady = player.HaveRequirements(recipe, false,
                    quality, multiplier);
            }
            finally { physicalOnly--; }
            // When the native craft will proceed, physicalOnly stays raised until CraftEnd, so the
            // removal prefix handles consumption from the inventory.
            if (nativeReady || player.NoCostCheat() ||
                ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoCraftCost))
            {
                physicalOnly++;
                __state = true;
                return true;
            }
            // Only one gathering run can be active at a time.
            if (self.actionRunning)
            {
                self.Notify("Storage request pending…");
                return false;
            }
            // Checked again without the physical-only restriction, and the craft is refused if it
            // still fails.
            if (!player.HaveRequirements(recipe, false, quality, multiplier))
                return false;
            // Null means no single-ingredient alternative can be fully met.
            var requirements = self.RecipeIngredients(player, recipe, quality,
                multiplier);
            if (requirements == null)
            {
                self.Notify(
                    "No complete, usable ingredient alternative is available.");
                return false;
            }
            self.actionRunning = true;
            // After gathering, the callback invokes the craft again, which passes through this
            // prefix once more.
            self.StartCoroutine(self.GatherMaterials(player, requirements,
                false, () => DoCraft.Invoke(__instance, new object[] { player })));
            return false;
        }
        private static void CraftEnd(bool __state)
        {
            // Balances the increment made when the native craft was allowed.
            if (__state) physicalOnly--;
        }
        /// <summary>
        /// Prefix on piece placement. It follows the same pattern as BeforeCraft, with the result
        /// reported through __result.
        /// </summary>
        private static bool BeforeBuild(Player __instance, Piece piece,
            ref bool __result)
        {
            Plugin self = Instance;
            if (self == null || !self.supplyReady || !self.StorageReady || !ReferenceEquals(__instance, Player.m_localPlayer) ||
                __instance.NoCostCheat() ||
                ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoBuildCost)) return true;
            physicalOnly++;
            bool nativeReady;
            try { nativeReady = __instance.HaveRequirements(
                piece, Player.RequirementMode.CanBuild); }
            finally { physicalOnly--; }
            if (nativeReady)
            {
                // Records the frame so removals during this placement count as protected
                // consumption.
                buildConsumptionFrame = Time.frameCount;
                return true;
            }
            __result = false;
            if (self.actionRunning)
            {
                self.Notify("Storage request pending…");
                return false;
            }
            self.actionRunning = true;
            // Build requirements use quality 0 and multiplier 1, with no upgrader filtering.
            self.StartCoroutine(self.GatherMaterials(__instance,
                self.Ingredients(__instance, piece.m_resources, 0, 1, true),
                true, () => __instance.TryPlacePiece(piece)));
            return false;
        }
        private static void AfterBuild(bool __result)
        {
            // A failed placement clears the frame mark so later removals in the same frame pass
            // through.
            if (!__result) buildConsumptionFrame = -1;
        }
        private static bool ConsumeProtectedMaterials(Inventory __instance,
            string name, int amount, int itemQuality,
            bool worldLevelBased)
        {
            Player player = Player.m_localPlayer;
            var self = Instance;
            // Passes through unless this is the local player's inventory during a physical-only
            // craft or the marked build frame, and also passes through while epicNativeActionDepth
            // is above zero.
            if (self == null || !self.supplyReady || player == null ||
                !ReferenceEquals(__instance, player.GetInventory()) ||
                epicNativeActionDepth > 0 ||
                (physicalOnly == 0 && buildConsumptionFrame !=
                 Time.frameCount)) return true;
            // A non-positive amount removes nothing and still skips the original.
            if (amount <= 0) return false;
            var matches = __instance.GetAllItems().Where(item =>
                item.m_shared.m_name == name && self.OrdinaryMaterial(item, true) &&
                item.m_quality >= itemQuality &&
                (!worldLevelBased || item.m_worldLevel >= Game.m_worldLevel)).ToList();
            // Throwing aborts the native action when the ordinary stacks no longer cover the
            // amount.
            if (matches.Sum(item => (long)item.m_stack) < amount)
                throw new InvalidOperationException(
                    "Crafting material changed during the native craft");
            // Takes from matching stacks in inventory order. Example: for 25 from stacks of 20 and
            // 10, it removes 20 and then 5.
            foreach (ItemDrop.ItemData item in matches)
            {
                int count = Math.Min(item.m_stack, amount);
                if (count > 0)
                {
                    __instance.RemoveItem(item, count);
                    amount -= count;
                }
                if (amount == 0) break;
            }
            return false;
        }
        private List<Ingredient> Ingredients(Player player, Piece.Requirement[] resources,
            int quality, int multiplier, bool building)
        {
            var station = player.GetCurrentCraftingStation();
            var values = new List<Ingredient>();
            foreach (var requirement in resources)
            {
                // For crafting, upgrader resources are kept only at an upgrader station, and
                // ordinary resources only elsewhere. Building keeps every resource.
                if (requirement.m_resItem == null ||
                    (!building && ((station != null && station.m_upgrader !=
                                     requirement.m_upgraderResource) ||
                                   (station == null &&
                                    requirement.m_upgraderResource)))) continue;
                // checked makes an overflowing amount throw instead of wrapping.
                int count = checked(requirement.GetAmount(quality) * multiplier);
                if (count > 0)
                    values.Add(new Ingredient(requirement.m_resItem.name, count, -1));
            }
            return values;
        }
        private List<Ingredient> RecipeIngredients(Player player,
            Recipe recipe, int quality, int multiplier)
        {
            // Recipes that need every ingredient use the plain list.
            if (!recipe.m_requireOnlyOneIngredient)
                return Ingredients(player, recipe.m_resources, quality,
                    multiplier, false);
            // Snapshots of the inventory and of each accessible container feed the planner.
            var snapshots = new List<InventoryRecord> { CraftBag(player) };
            foreach (Container chest in AvailableStorage(player,
                         PullRadius(false), StorageUse.Craft))
            {
                InventoryRecord record = CraftChest(chest, player,
                    PullRadius(false), StorageUse.Craft);
                if (record != null) snapshots.Add(record);
            }
            var requirements = Ingredients(player, recipe.m_resources, quality,
                multiplier, false);
            foreach (Ingredient requirement in requirements)
            {
                GameObject prefab = ObjectDB.instance.GetItemPrefab(
                    requirement.Prefab);
                if (prefab == null) continue;
                // Tries each requirement in order at each quality from 1 up to the item's maximum,
                // and returns the first single-ingredient list the planner can fully satisfy.
                for (int variant = 1; variant <=
                     prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_maxQuality;
                     variant++)
                {
                    var attempt = new List<Ingredient>
                        { new Ingredient(requirement.Prefab, requirement.Count, variant) };
                    if (CraftPlanner.Plan(snapshots, attempt,
                            false).Satisfied) return attempt;
                }
            }
            return null;
        }
        private IEnumerator GatherMaterials(Player player,
            List<Ingredient> requirements, bool building, Action complete)
        { return GatherMaterialsCore(player, requirements, building, complete, building ? "building_pull" : "crafting_pull", null, null); }
        private static void EpicCountBegin(
            out CountScope __state)
        {
            BeginCount(false, out __state);
            // Opens a crafting count scope and also raises epicCountDepth, which CountEnd
            // restores.
            epicCountDepth++;
        }
    }
}
