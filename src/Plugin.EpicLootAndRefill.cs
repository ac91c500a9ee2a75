/*
 * Lets crafting and refuelling draw materials from nearby storage when the local player is not
 * carrying enough, as one part of the plugin class. For the enchanting-table panels it resolves
 * types by name, then patches each panel's DoMainAction with a prefix and finalizer. The prefix
 * either lets the native action run inside a counting scope or cancels it and starts a coroutine
 * that gathers the missing materials and resumes afterwards. Smelter, fireplace, cooking-station
 * and shield-generator hooks follow the same pattern. Carried items are used at once, otherwise
 * one unit is fetched and then fed through the native method while refillNative is non-zero so the
 * prefix lets it through.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;

namespace VikingCraftingQuickDeposit
{
    public sealed partial class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Resolves the enchanting-table UI by name and returns quietly when it is absent; after
        /// that, any of the four panels lacking CostList or DoMainAction throws, so
        /// epicCraftingReady is set only when every hook was installed.
        /// </summary>
        private void InstallEpicCrafting()
        {
            epicTableUi = AccessTools.TypeByName("EpicLoot_UnityLib.EnchantingTableUI");
            if (epicTableUi == null) return;
            epicListType = AccessTools.TypeByName("EpicLoot_UnityLib.MultiSelectItemList");
            epicCostFields.Clear();
            List<MethodInfo> actions = new List<MethodInfo>();
            foreach (string name in new[] { "EnchantUI", "ConvertUI", "AugmentUI", "DisenchantUI" })
            {
                Type type = AccessTools.TypeByName("EpicLoot_UnityLib." + name);
                if (type == null || AccessTools.Field(type, "CostList") == null) throw new MissingMemberException("Epic Loot cost panel: " + name);
                epicCostFields[type] = AccessTools.Field(type, "CostList");
                MethodInfo action = AccessTools.DeclaredMethod(type, "DoMainAction");
                if (action == null) throw new MissingMethodException(name + ".DoMainAction");
                actions.Add(action);
                // Only the callbacks each panel declares itself are wrapped, and missing ones are
                // skipped, so a panel without a rarity callback still installs.
                foreach (string buttonOnly in new[] { "OnSelectedItemsChanged", "OnRarityChanged" })
                {
                    MethodInfo callback = type.GetMethod(buttonOnly,
                        BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic |
                        BindingFlags.DeclaredOnly);
                    if (callback != null) HookScoped(callback, nameof(EpicCountBegin));
                }
            }
            Type controller = AccessTools.TypeByName("EpicLoot.CraftingV2.EnchantingUIController");
            HookScoped(AccessTools.Method(controller, "GetConversionRecipes"),
                nameof(EpicCountBegin));
            // The finalizer runs even when DoMainAction throws, so the scope opened in
            // BeforeEpicAction is always restored.
            foreach (MethodInfo action in actions)
                patches.Patch(action,
                    prefix: new HarmonyMethod(typeof(Plugin), nameof(BeforeEpicAction)),
                    finalizer: new HarmonyMethod(typeof(Plugin), nameof(AfterEpicAction)));
            // Row refreshes run inside a count scope only when the row belongs to a cost list;
            // CountEnd receives the scope, which stays null for other rows.
            patches.Patch(AccessTools.Method(AccessTools.TypeByName("EpicLoot_UnityLib.MultiSelectItemListElement"), "Refresh"),
                prefix: new HarmonyMethod(typeof(Plugin), nameof(EpicCostRowBegin)),
                finalizer: new HarmonyMethod(typeof(Plugin), nameof(CountEnd)));
            epicCraftingReady = true;
            Logger.LogInfo("Epic Loot enchanting, conversion, augmentation and disenchanting material adapter ready.");
        }
        /// <summary>
        /// Walks up to the owning item list, then checks whether any known panel above the row
        /// holds that same list in its CostList field; rows of the selectable-item list fail the
        /// reference check and get no scope.
        /// </summary>
        private static void EpicCostRowBegin(Component __instance, out CountScope __state)
        {
            __state = null;
            Component owner = __instance.GetComponentInParent(epicListType);
            if (owner == null) return;
            foreach (var link in epicCostFields)
            {
                Component panel = __instance.GetComponentInParent(link.Key);
                if (panel != null && ReferenceEquals(link.Value.GetValue(panel), owner))
                {
                    EpicCountBegin(out __state);
                    return;
                }
            }
        }
        /// <summary>
        /// Reads the rows currently shown in the panel's cost list and returns clones of their
        /// items. A null item or a negative stack throws, while zero-stack rows are skipped, so an
        /// action with no real cost yields an empty list.
        /// </summary>
        private static List<ItemDrop.ItemData> EpicCosts(object panel)
        {
            object list = AccessTools.Field(panel.GetType(), "CostList").GetValue(panel);
            Transform container = AccessTools.Field(list.GetType(), "ListContainer").GetValue(list) as Transform;
            List<ItemDrop.ItemData> result = new List<ItemDrop.ItemData>();
            if (container == null) throw new InvalidOperationException("Epic Loot cost list unavailable");
            Type elementType = AccessTools.TypeByName("EpicLoot_UnityLib.MultiSelectItemListElement");
            foreach (Transform child in container)
            {
                Component element = child.GetComponent(elementType);
                if (element == null) continue;
                ItemDrop.ItemData item = AccessTools.Method(elementType, "GetItem").Invoke(element, null) as ItemDrop.ItemData;
                if (item == null || item.m_stack < 0) throw new InvalidOperationException("Invalid Epic Loot cost");
                if (item.m_stack > 0) result.Add(item.Clone());
            }
            return result;
        }
        /// <summary>
        /// Returns null as soon as any cost fails OrdinaryMaterial, which makes the caller fall
        /// back to the native action instead of gathering from storage.
        /// </summary>
        private List<Ingredient> EpicRequirements(List<ItemDrop.ItemData> costs)
        {
            List<Ingredient> requirements = new List<Ingredient>();
            foreach (ItemDrop.ItemData cost in costs)
            {
                if (!OrdinaryMaterial(cost, false)) return null;
                requirements.Add(new Ingredient(cost.m_dropPrefab.name, cost.m_stack, -1));
            }
            return requirements;
        }
        /// <summary>
        /// Snapshot of the available-items list's current selection amounts, taken before the
        /// gathering coroutine starts.
        /// </summary>
        private static IDictionary EpicSelection(object panel)
        {
            object list = AccessTools.Field(panel.GetType(), "AvailableItems").GetValue(panel);
            return (IDictionary)AccessTools.Method(list.GetType(), "GetCurrentSelectionAmounts").Invoke(list, null);
        }
        /// <summary>
        /// Order-insensitive comparison: equal counts plus every key of before present in after
        /// with an Equals value. For example, {A:2, B:1} matches {B:1, A:2} but not {A:2, B:3}.
        /// </summary>
        private static bool SameEpicSelection(IDictionary before, IDictionary after)
        {
            if (before.Count != after.Count) return false;
            foreach (DictionaryEntry entry in before)
                if (!after.Contains(entry.Key) || !Equals(entry.Value, after[entry.Key])) return false;
            return true;
        }
        /// <summary>
        /// Sorting the joined entries makes the key independent of row order: rows Wood:10 and
        /// Coins:5 give "Coins:5|Wood:10" either way. A row without a drop prefab is written as
        /// "?".
        /// </summary>
        private static string EpicCostKey(List<ItemDrop.ItemData> costs)
        {
            return string.Join("|", costs.Select(i => (i.m_dropPrefab == null ? "?" : i.m_dropPrefab.name) + ":" + i.m_stack).OrderBy(i => i).ToArray());
        }
        /// <summary>
        /// Joins three private option fields in a fixed order; a missing field or null value
        /// becomes "null", so a panel with only _rarity set to 2 yields "2|null|null".
        /// </summary>
        private static string EpicOptionKey(object panel)
        {
            return string.Join("|", new[] { "_rarity", "_augmentIndex", "_mode" }
                .Select(name => (AccessTools.Field(panel.GetType(), name)?.GetValue(panel) ?? "null").ToString()).ToArray());
        }
        /// <summary>
        /// Reads the static instance of the table UI, then its SourceTable; null when no table UI
        /// instance exists.
        /// </summary>
        private Component EpicSource()
        {
            object instance = AccessTools.Property(epicTableUi, "instance").GetValue(null, null);
            return instance == null ? null : AccessTools.Property(epicTableUi, "SourceTable").GetValue(instance, null) as Component;
        }
        /// <summary>
        /// The panel must be active, the local player alive, the table still the one the UI is
        /// showing, and the player within interact range plus 2 units.
        /// </summary>
        private bool EpicContext(Component panel, Player player, Component source)
        {
            return panel != null && panel.gameObject.activeInHierarchy && player != null &&
                player == Player.m_localPlayer && !player.IsDead() &&
                source != null && EpicSource() == source &&
                Vector3.Distance(player.transform.position, source.transform.position) <= player.m_maxInteractDistance + 2f;
        }
        /// <summary>
        /// The previous counter values are stored rather than decremented later, so AfterEpicAction
        /// restores them exactly even when actions nest.
        /// </summary>
        private static void BeginEpicAction(out EpicActionScope state)
        {
            state = new EpicActionScope { Physical = physicalOnly, NativeDepth = epicNativeActionDepth };
            EpicCountBegin(out state.Count);
            physicalOnly++;
            epicNativeActionDepth++;
        }
        /// <summary>
        /// Sums costs per shared item name before comparing, so two rows of 5 and 3 of the same
        /// item need 8 carried.
        /// </summary>
        private static bool EpicBagCanAfford(Player player, List<ItemDrop.ItemData> costs)
        {
            return costs.GroupBy(c => c.m_shared.m_name).All(group => player.GetInventory().CountItems(group.Key) >= group.Sum(c => c.m_stack));
        }
        /// <summary>
        /// Harmony prefix: returning true runs the native action inside a count scope; returning
        /// false cancels it. A free or affordable action runs natively, a wrong context is blocked,
        /// and costs that are not ordinary materials fall back to native behaviour. A second
        /// request while one is pending is refused with a notice.
        /// </summary>
        private static bool BeforeEpicAction(object __instance, MethodBase __originalMethod, out EpicActionScope __state)
        {
            __state = null;
            Plugin self = Instance;
            Player player = Player.m_localPlayer;
            if (self == null || !self.epicCraftingReady || !self.supplyReady || !self.StorageReady || player == null) return true;
            try
            {
                List<ItemDrop.ItemData> costs = EpicCosts(__instance);
                if (player.NoCostCheat() || EpicBagCanAfford(player, costs)) { BeginEpicAction(out __state); return true; }
                Component panel = __instance as Component;
                Component source = self.EpicSource();
                if (!self.EpicContext(panel, player, source)) return false;
                List<Ingredient> requirements = self.EpicRequirements(costs);
                if (requirements == null) { BeginEpicAction(out __state); return true; }
                if (self.actionRunning) { self.Notify("Storage request pending…"); return false; }
                // Selection, cost key and option key are captured now and handed to the resume
                // scope together with the panel, table and original method.
                IDictionary selection = EpicSelection(__instance);
                string key = EpicCostKey(costs), options = EpicOptionKey(__instance);
                self.actionRunning = true;
                self.StartCoroutine(self.GatherEpic(panel, player, source, requirements, new EpicResumeScope { patch = new EpicPatchScope { self = self, player = player, target = __instance, action = __originalMethod },
                    panel = panel, source = source, selection = selection, key = key, options = options }.Resume));
                // The native call is skipped here; the coroutine's resume callback is what
                // continues the action after gathering.
                return false;
            }
            catch (Exception exception)
            {
                // Any reflection or lookup failure degrades to the native action with carried
                // materials only, inside the same count scope.
                self.Warn("Epic Loot storage adapter unavailable; using native carried materials: " + exception.Message);
                BeginEpicAction(out __state);
                return true;
            }
        }
        /// <summary>
        /// A null state means the prefix skipped or blocked the action, so there is nothing to
        /// restore.
        /// </summary>
        private static void AfterEpicAction(EpicActionScope __state)
        {
            if (__state != null) { physicalOnly = __state.Physical; epicNativeActionDepth = __state.NativeDepth; CountEnd(__state.Count); }
        }
        /// <summary>
        /// Calls the panel's Cancel only while the same context checks still pass.
        /// </summary>
        private void CancelEpic(Component panel, Player player, Component source)
        {
            if (EpicContext(panel, player, source)) AccessTools.Method(panel.GetType(), "Cancel").Invoke(panel, null);
        }
        /// <summary>
        /// Groups requirements per prefab and subtracts everything carried under that item's shared
        /// name. Needing 10 while carrying 4 adds an ingredient of 6; a surplus adds nothing. Sums
        /// use long, and the checked cast throws OverflowException if a shortfall exceeds int
        /// range.
        /// </summary>
        private static List<Ingredient> EpicMissing(Player player, List<Ingredient> requirements)
        {
            var missing = new List<Ingredient>();
            foreach (var group in requirements.GroupBy(item => item.Prefab))
            {
                GameObject p = ObjectDB.instance.GetItemPrefab(group.Key);
                string name = p.GetComponent<ItemDrop>().m_itemData.m_shared.m_name;
                long carried = player.GetInventory().GetAllItems().Where(i => i.m_shared.m_name == name).Sum(i => (long)i.m_stack);
                long count = group.Sum(i => (long)i.Count) - carried;
                if (count > 0) missing.Add(new Ingredient(group.Key, checked((int)count), -1));
            }
            return missing;
        }
        private void SetupRefill()
        {
            // Defaults to on; RefillReady reads this value on every interaction, so toggling it
            // takes effect immediately.
            refillEnabled = Config.Bind("Refilling", "PullFromChests", true,
                "Use accessible crafting storage when manually adding fuel or furnace input. Automatic refilling is separately toggled per fire with Alt+Use.");
        }
        private void InstallRefillHooks()
        {
            InstallCookingRefillHooks();
            Hook(typeof(Smelter), "OnAddFuel", nameof(BeforeSmelterFuel));
            Hook(typeof(Smelter), "OnAddOre", nameof(BeforeSmelterOre));
            Hook(typeof(Fireplace), "Interact", nameof(BeforeFireRefill));
            // The CanUseItems hooks can only raise a false result to true when storage can supply
            // the item.
            Hook(typeof(Fireplace), "GetHoverText", null, nameof(FireHover));
            Hook(typeof(Smelter), "CanUseItems", null, nameof(SmelterCanRefill));
            Hook(typeof(Fireplace), "CanUseItems", null, nameof(FireCanRefill));
        }
        /// <summary>
        /// refillNative is raised while a consume callback re-invokes the native method, so this
        /// check fails there and the hooks let that inner call run unchanged.
        /// </summary>
        private bool RefillReady(Humanoid user)
        {
            return refillNative == 0 && refillEnabled.Value && supplyReady && StorageReady &&
                Player.m_localPlayer != null && user == Player.m_localPlayer && !Player.m_localPlayer.IsDead();
        }
        /// <summary>
        /// The target needs a valid network view on itself or a parent, must be within interact
        /// range plus 1, and must pass the area-access check at its position.
        /// </summary>
        private bool NearRefill(Component target, Player player)
        {
            if (target == null || player == null || player != Player.m_localPlayer || player.IsDead()) return false;
            ZNetView view = target.GetComponent<ZNetView>() ?? target.GetComponentInParent<ZNetView>();
            return view != null && view.IsValid() &&
                Vector3.Distance(target.transform.position, player.transform.position) <= player.m_maxInteractDistance + 1f &&
                PrivateArea.CheckAccess(target.transform.position, 0f, false, false);
        }
        /// <summary>
        /// Matches by drop-prefab name and skips carried stacks that fail OrdinaryMaterial.
        /// </summary>
        private ItemDrop.ItemData RefillItem(Player player, string prefab)
        {
            return player.GetInventory().GetAllItems().FirstOrDefault(item => item.m_dropPrefab != null && item.m_dropPrefab.name == prefab && OrdinaryMaterial(item, true));
        }
        private bool HasRefill(Player player, ItemDrop item)
        {
            // A carried match is enough; otherwise storage is queried by shared name.
            return item != null && (RefillItem(player, item.name) != null || NearbyMaterialCount(player, false, item.m_itemData.m_shared.m_name, -1, true) > 0L);
        }
        /// <summary>
        /// Ore needs a free queue slot. Fuel needs a whole unit of room: with maximum 20, a count
        /// of 19 passes and 19.5 fails.
        /// </summary>
        private bool SmelterRoom(Smelter target, Player player, bool ore)
        {
            return NearRefill(target, player) && (ore
                ? (int)SmelterQueue.Invoke(target, null) < target.m_maxOre
                : (float)SmelterFuelCount.Invoke(target, null) <= target.m_maxFuel - 1);
        }
        /// <summary>
        /// Stored fuel is rounded up, so with maximum 10, fuel 5.2 counts as 6 and passes, while
        /// 9.1 counts as 10 and fails.
        /// </summary>
        private bool FireRoom(Fireplace target, Player player)
        {
            return NearRefill(target, player) && target.m_canRefill && !target.m_infiniteFuel && target.m_fuelItem != null &&
                Mathf.CeilToInt(target.GetComponent<ZNetView>().GetZDO().GetFloat(ZDOVars.s_fuel, 0f)) < target.m_maxFuel;
        }
        /// <summary>
        /// Returns the consume result only when the item is already carried. Otherwise it starts a
        /// one-unit gather and returns false, so the triggering interaction itself reports no use.
        /// The ready check is repeated in the callback because the station may have filled or the
        /// player moved during the gather.
        /// </summary>
        private bool StartRefill(Player player, ItemDrop resource, Func<bool> ready, Func<ItemDrop.ItemData, bool> consume)
        {
            if (actionRunning) { Notify("Storage request pending…"); return false; }
            if (resource == null || !ready()) return false;
            Func<bool> apply = delegate {
                var local = RefillItem(player, resource.name);
                return local == null ? false : consume(local);
            };
            // When a usable stack is carried, it is consumed right away without touching storage.
            if (RefillItem(player, resource.name) != null) return apply();
            if (!HasRefill(player, resource)) { Notify("No usable " + Localization.instance.Localize(resource.m_itemData.m_shared.m_name) + " in your inventory or accessible storage."); return false; }
            // Set before the coroutine starts so further requests are refused by the check above
            // while this one is pending.
            actionRunning = true;
            StartCoroutine(GatherMaterialsCore(player, new List<Ingredient> { new Ingredient(resource.name, 1, -1) }, false, delegate
            {
                // The setting and supply state are checked again because either may have changed
                // while gathering; one unit is consumed at most.
                if (refillEnabled.Value && supplyReady && ready()) { var local = RefillItem(player, resource.name); if (local != null) consume(local); }
            }, "refuel_pull", null, null));
            return false;
        }
        /// <summary>
        /// An offered item that is not this smelter's fuel goes to the native method; an offered
        /// fuel item that fails OrdinaryMaterial is refused outright.
        /// </summary>
        private static bool BeforeSmelterFuel(Smelter __instance, Switch sw, Humanoid user, ItemDrop.ItemData item, ref bool __result)
        {
            Plugin self = Instance;
            if (self == null || !self.RefillReady(user)) return true;
            if (item != null && (__instance.m_fuelItem == null || item.m_shared.m_name != __instance.m_fuelItem.m_itemData.m_shared.m_name)) return true;
            Player player = Player.m_localPlayer;
            if (item != null && !self.OrdinaryMaterial(item, true)) { __result = false; return false; }
            // The consume callback re-invokes the native OnAddFuel with the chosen carried stack
            // while refillNative is raised.
            __result = self.StartRefill(player, __instance.m_fuelItem, () => self.SmelterRoom(__instance, player, false), fuel =>
            {
                refillNative++;
                try { return (bool)AccessTools.Method(typeof(Smelter), "OnAddFuel").Invoke(__instance, new object[] { sw, user, fuel }); }
                finally { refillNative--; }
            });
            return false;
        }
        private static bool BeforeSmelterOre(Smelter __instance, Switch sw, Humanoid user, ItemDrop.ItemData item, ref bool __result)
        {
            Plugin self = Instance;
            if (self == null || !self.RefillReady(user)) return true;
            Player player = Player.m_localPlayer;
            // Candidate inputs come from the conversion list; when an item is offered, the list is
            // narrowed to inputs with its name, so an offered non-input leaves it empty and
            // StartRefill gets null.
            List<ItemDrop> inputs = __instance.m_conversion.Where(c => c.m_from != null).Select(c => c.m_from).ToList();
            if (item != null)
            {
                if (!self.OrdinaryMaterial(item, true)) { __result = false; return false; }
                inputs = inputs.Where(input => input.m_itemData.m_shared.m_name == item.m_shared.m_name).ToList();
            }
            // A carried input is preferred, then the input matching the offered item, then one
            // in storage.
            ItemDrop resource = inputs.FirstOrDefault(input => player.GetInventory().GetAllItems().Any(i => i.m_shared.m_name == input.m_itemData.m_shared.m_name && self.OrdinaryMaterial(i, true)))
                ?? inputs.FirstOrDefault(input => input.m_itemData.m_shared.m_name == item?.m_shared.m_name)
                ?? inputs.FirstOrDefault(input => self.HasRefill(player, input));
            __result = self.StartRefill(player, resource, () => self.SmelterRoom(__instance, player, true), ore =>
            {
                refillNative++;
                try { return (bool)AccessTools.Method(typeof(Smelter), "OnAddOre").Invoke(__instance, new object[] { sw, user, ore }); }
                finally { refillNative--; }
            });
            return false;
        }
        /// <summary>
        /// Alt+use (not hold) on a refillable, finite-fuel fire always consumes the interaction.
        /// Only when the player is in range is the per-player toggle RPC sent, identified by player
        /// ID.
        /// </summary>
        private static bool BeforeFireRefill(Fireplace __instance, Humanoid user, bool hold, bool alt, ref bool __result)
        {
            Plugin self = Instance;
            if (self != null && user == Player.m_localPlayer && !hold &&
                (Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt)) &&
                self.automaticRefill.Value && __instance.m_canRefill && !__instance.m_infiniteFuel)
            {
                ZNetView refillView = __instance.GetComponent<ZNetView>();
                if (refillView != null && refillView.IsValid() && self.NearRefill(__instance, Player.m_localPlayer))
                {
                    refillView.InvokeRPC(AutoFuelRpc, Player.m_localPlayer.GetPlayerID());
                    self.Notify("Automatic fuel toggle requested; check the fire hover text.");
                }
                __result = false;
                return false;
            }
            if (self == null || !self.RefillReady(user)) return true;
            ZNetView view = __instance.GetComponent<ZNetView>();
            if (view == null || !view.IsValid()) return true;
            // A fire that can be switched off and still has fuel keeps its native plain-use
            // behaviour, so this press does not add fuel.
            if (__instance.m_canTurnOff && !hold && !alt && view.GetZDO().GetFloat(ZDOVars.s_fuel, 0f) > 0f) return true;
            // Holding repeats only every m_holdRepeatInterval seconds from the last use; a
            // non-positive interval disables hold refilling entirely.
            if (hold)
            {
                float last = (float)AccessTools.Field(typeof(Fireplace), "m_lastUseTime").GetValue(__instance);
                if (__instance.m_holdRepeatInterval <= 0f || Time.time - last < __instance.m_holdRepeatInterval) { __result = false; return false; }
            }
            // The use time is recorded before starting, so a pending gather also throttles later
            // hold repeats.
            AccessTools.Field(typeof(Fireplace), "m_lastUseTime").SetValue(__instance, Time.time);
            Player player = Player.m_localPlayer;
            __result = self.StartRefill(player, __instance.m_fuelItem, () => self.FireRoom(__instance, player), fuel =>
            {
                refillNative++;
                // Feeds the fire through its own UseItem with the carried stack, under the raised
                // counter.
                try { return __instance.UseItem(user, fuel); }
                finally { refillNative--; }
            });
            return false;
        }
        /// <summary>
        /// Runs only when the native result is false. The wood switch checks fuel room and supply;
        /// the ore switch needs queue room and any conversion input available.
        /// </summary>
        private static void SmelterCanRefill(Smelter __instance, Player player, Switch switchRef, ref bool __result)
        {
            Plugin self = Instance;
            if (__result || self == null || !self.RefillReady(player)) return;
            if (switchRef == __instance.m_addWoodSwitch) __result = self.SmelterRoom(__instance, player, false) && self.HasRefill(player, __instance.m_fuelItem);
            else if (switchRef == __instance.m_addOreSwitch)
                __result = self.SmelterRoom(__instance, player, true) && __instance.m_conversion.Any(input => self.HasRefill(player, input.m_from));
        }
        /// <summary>
        /// Same upgrade as for smelters: a native false becomes true when the fire has room and
        /// fuel can be supplied.
        /// </summary>
        private static void FireCanRefill(Fireplace __instance, Player player, ref bool __result)
        {
            Plugin self = Instance;
            if (!__result && self != null && self.RefillReady(player)) __result = self.FireRoom(__instance, player) && self.HasRefill(player, __instance.m_fuelItem);
        }
        private void InstallCookingRefillHooks()
        {
            Hook(typeof(CookingStation), "OnAddFuelSwitch", "BeforeCookingFuel");
            Hook(typeof(CookingStation), "OnInteract", "BeforeCookingInput");
            Hook(typeof(CookingStation), "OnUseItem", "BeforeCookingExplicitItem");
            Hook(typeof(CookingStation), "FindCookableItem", "ChooseCookingItem");
            Hook(typeof(CookingStation), "CanUseItems", "CookingCanRefill");
            Hook(typeof(ShieldGenerator), "OnAddFuel", "BeforeShieldFuel");
            Hook(typeof(ShieldGenerator), "CanUseItems", "ShieldCanRefill");
        }
        /// <summary>
        /// Fuel needs the station to use fuel and one whole unit of room; input needs a CookingSlot
        /// result of at least 0 and, where required, a fire.
        /// </summary>
        private bool CookingRoom(CookingStation target, Player player, bool fuel)
        {
            return NearRefill(target, player) && (fuel
                ? target.m_useFuel && target.m_fuelItem != null && (float)CookingFuelCount.Invoke(target, null) <= target.m_maxFuel - 1
                : (int)CookingSlot.Invoke(target, null) >= 0 && (!target.m_requireFire || (bool)CookingFire.Invoke(target, null)));
        }
        /// <summary>
        /// Prefers an input that can be supplied; otherwise it takes the first input, so
        /// StartRefill still has an item to name in its not-found notice. Null when no conversion
        /// has an input.
        /// </summary>
        private ItemDrop CookingResource(CookingStation target, Player player)
        {
            IEnumerable<ItemDrop> inputs = target.m_conversion.Where(c => c.m_from != null).Select(c => c.m_from);
            return inputs.FirstOrDefault(input => HasRefill(player, input))
                ?? inputs.FirstOrDefault();
        }
        /// <summary>
        /// Mirrors the smelter fuel hook: foreign offered items go native, unusable offered fuel is
        /// refused, and fuel is re-added through OnAddFuelSwitch.
        /// </summary>
        private static bool BeforeCookingFuel(CookingStation __instance, Switch sw, Humanoid user, ItemDrop.ItemData item, ref bool __result)
        {
            Plugin self = Instance;
            if (self == null || !self.RefillReady(user)) return true;
            if (item != null && (__instance.m_fuelItem == null || item.m_shared.m_name != __instance.m_fuelItem.m_itemData.m_shared.m_name)) return true;
            if (item != null && !self.OrdinaryMaterial(item, true)) { __result = false; return false; }
            Player player = Player.m_localPlayer;
            __result = self.StartRefill(player, __instance.m_fuelItem, () => self.CookingRoom(__instance, player, true), fuel =>
            {
                refillNative++;
                try { return (bool)AccessTools.Method(typeof(CookingStation), "OnAddFuelSwitch").Invoke(__instance, new object[] { sw, user, fuel }); }
                finally { refillNative--; }
            });
            return false;
        }
    }
}
