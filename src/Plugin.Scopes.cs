/*
 * Holds small state objects that bind the plugin, a player and a target station, item or
 * container, so their methods can serve as predicates and callbacks for the gathering, refilling,
 * enchanting and deposit routines. It also holds two coroutines. GatherEpic pulls enchanting
 * materials and cancels the enchant unless its completion callback ran. AutoFuelOne claims a
 * fireplace, pulls one fuel item beyond what the player carries, then feeds one in. Refill
 * consumers raise the static refillNative and physicalOnly counters around the feeding call and
 * lower them in a finally block, so the counters stay balanced even if the call throws.
 */
using BepInEx;
using System;
using System.Collections.Generic;
using Splatform;
using UnityEngine;
using HarmonyLib;
using BepInEx.Configuration;
using System.Reflection;
using System.Collections;
using System.Linq;
using BepInEx.Bootstrap;
using System.Runtime.CompilerServices;

namespace VikingCraftingQuickDeposit
{
    public sealed partial class Plugin : BaseUnityPlugin
    {
        private sealed partial class GroupStockScope
        {
            public Player player;
            /// <summary>
            /// Sums, as long to avoid int overflow, the player's stacks whose name equals the group
            /// key and whose world level is at least the current one, then compares that with the
            /// group's total. For example, a group with stacks of 5 and 3 needs 8, so carrying 10
            /// qualified items gives true.
            /// </summary>
            public bool HasGroup(IGrouping<string, ItemDrop.ItemData> g)
            {
                long c = player.GetInventory().GetAllItems().Where(i => i.m_shared.m_name == g.Key && i.m_worldLevel >= Game.m_worldLevel).Sum(i => (long)i.m_stack);
                return c >= g.Sum(i => (long)i.m_stack);
            }
        }
        /// <summary>
        /// Shared by a resume object: the action method is invoked on target with no arguments once
        /// the enchant is confirmed unchanged.
        /// </summary>
        private sealed class EpicPatchScope
        {
            public Plugin self;
            public Player player;
            public object target;
            public MethodBase action;
        }
        private sealed class EpicResumeScope
        {
            public EpicPatchScope patch;
            public Component panel;
            public Component source;
            public IDictionary selection;
            public string key;
            public string options;
            /// <summary>
            /// Gathering spans frames, so the context, selection, cost key and option key must all
            /// still equal the values captured before gathering; any mismatch notifies the player
            /// and cancels instead of invoking the action.
            /// </summary>
            public void Resume()
            {
                if (patch.self.EpicContext(panel, patch.player, source) && SameEpicSelection(selection, EpicSelection(patch.target)) && key == EpicCostKey(EpicCosts(patch.target)) && options == EpicOptionKey(patch.target)) patch.action.Invoke(patch.target, null);
                else
                { patch.self.Notify("Enchanting selection changed. Gathered materials remain in your inventory."); patch.self.CancelEpic(panel, patch.player, source); }
            }
        }
        private sealed class NameMatchScope
        {
            public string name;
            public bool Matches(ItemDrop.ItemData i) => i.m_shared.m_name == name && i.m_worldLevel >= Game.m_worldLevel;
        }
        /// <summary>
        /// The finished flag is set only by the success callback, so the finally block cancels the
        /// enchant when gathering ends without completing, throws, or the iterator is disposed.
        /// </summary>
        private IEnumerator GatherEpic(Component panel, Player player, Component source, List<Ingredient> requirements, Action complete)
        {
            bool finished = false;
            try
            {
                yield return GatherMaterialsCore(player, requirements, false, () =>
                {
                    finished = true;
                    complete();
                }, "crafting_pull", null, () => EpicMissing(player, requirements));
            }
            finally
            {
                if (!finished) CancelEpic(panel, player, source);
            }
        }
        private sealed class PrefabMatchScope
        {
            public Plugin owner;
            public string prefab;
            /// <summary>
            /// OrdinaryMaterial is checked first, then the drop prefab name and the world level.
            /// </summary>
            public bool Matches(ItemDrop.ItemData i) => owner.OrdinaryMaterial(i, true) && i.m_dropPrefab.name == prefab && i.m_worldLevel >= Game.m_worldLevel;
        }
        private sealed class RefillScope
        {
            public Func<bool> apply;
            public Plugin owner;
            public Player player;
            public ItemDrop resource;
            public Func<bool> ready;
            public Func<ItemDrop.ItemData, bool> consume;
            /// <summary>
            /// Readiness is re-checked at consume time because containers are emptied over several
            /// frames. An unready target notifies and returns false, while a missing refill item
            /// returns false silently.
            /// </summary>
            public bool Consume()
            {
                if (!ready())
                { owner.Notify("Refill cancelled: target unavailable or full. Gathered fuel stays in your inventory."); return false; }
                ItemDrop.ItemData item = owner.RefillItem(player, resource.name);
                if (item == null) return false;
                refillNative++;
                physicalOnly++;
                try
                {
                    return consume(item);
                }
                finally
                {
                    physicalOnly--;
                    refillNative--;
                    // Runs even if consume throws, so cached material counts are rebuilt after the
                    // inventory changed.
                    owner.InvalidateMaterials();
                }
            }
            public void Apply() => apply();
        }
        private sealed class SmelterFuelScope
        {
            public Plugin self;
            public Player player;
            public Smelter smelter;
            public Switch sw;
            public Humanoid user;
            /// <summary>
            /// Passes false for the fuel slot. The ore scope passes true for the ore slot.
            /// </summary>
            public bool HasRoom() => self.SmelterRoom(smelter, player, false);
            /// <summary>
            /// The reflected call takes the switch, user and chosen item, and its result is cast to
            /// bool.
            /// </summary>
            public bool AddFuel(ItemDrop.ItemData chosen) => (bool)SmelterFuel.Invoke(smelter, new object[] { sw, user, chosen });
        }
        private sealed class SmelterOreScope
        {
            public Plugin self;
            public Player player;
            public Smelter smelter;
            public Switch sw;
            public Humanoid user;
            public ItemDrop.ItemData item;
            /// <summary>
            /// Compares an ItemDrop's name against the captured item's drop prefab name.
            /// </summary>
            public bool SameItem(ItemDrop i) => i.name == item.m_dropPrefab.name;
            public bool HasRefillItem(ItemDrop i) => self.RefillItem(player, i.name) != null;
            public bool CanRefill(ItemDrop i) => self.HasRefill(player, i);
            public bool HasRoom() => self.SmelterRoom(smelter, player, true);
            public bool AddOre(ItemDrop.ItemData chosen) => (bool)SmelterOre.Invoke(smelter, new object[] { sw, user, chosen });
        }
        private sealed class FireScope
        {
            public Plugin self;
            public Player player;
            public Fireplace fire;
            public Humanoid user;
            /// <summary>
            /// Unlike the smelter, cooking and shield scopes, feeds the fire through the public
            /// UseItem rather than a reflected method.
            /// </summary>
            public bool HasRoom() => self.FireRoom(fire, player);
            public bool AddFuel(ItemDrop.ItemData chosen) => fire.UseItem(user, chosen);
        }
        private sealed class ConversionScope
        {
            public Plugin self;
            public Player player;
            /// <summary>
            /// Checks refill availability for the conversion's input item.
            /// </summary>
            public bool CanRefill(Smelter.ItemConversion c) => self.HasRefill(player, c.m_from);
        }
        private sealed class RefillCheckScope
        {
            public Plugin owner;
            public Player player;
            public bool HasRefillItem(ItemDrop i) => owner.RefillItem(player, i.name) != null;
            public bool CanRefill(ItemDrop i) => owner.HasRefill(player, i);
        }
        private sealed class CookingFuelScope
        {
            public Plugin self;
            public Player player;
            public CookingStation station;
            public Switch sw;
            public Humanoid user;
            public bool HasRoom() => self.CookingRoom(station, player, true);
            public bool AddFuel(ItemDrop.ItemData chosen) => (bool)CookingFuel.Invoke(station, new object[] { sw, user, chosen });
        }
        private sealed class CookingScope
        {
            public Plugin self;
            public Player player;
            public CookingStation station;
            public Humanoid user;
            /// <summary>
            /// Room alone is not enough: the station must also not report done through the
            /// reflected check.
            /// </summary>
            public bool HasRoom() => self.CookingRoom(station, player, false) && !(bool)CookingDone.Invoke(station, null);
            /// <summary>
            /// Publishes the station and chosen item in the static cookingTarget and cookingChoice
            /// fields while the reflected interact runs. It then restores the previous values
            /// rather than clearing them, so a nested call leaves the outer one's values intact.
            /// </summary>
            public bool AddItem(ItemDrop.ItemData chosen)
            {
                var old = cookingTarget;
                var choice = cookingChoice;
                cookingTarget = station;
                cookingChoice = chosen;
                try { return (bool)CookingInteract.Invoke(station, new object[] { user }); }
                finally { cookingTarget = old; cookingChoice = choice; }
            }
        }
        private sealed class ShieldScope
        {
            public Plugin self;
            public Player player;
            public ShieldGenerator shield;
            public Switch sw;
            public Humanoid user;
            public ItemDrop.ItemData item;
            public bool SameItem(ItemDrop i) => i.name == item.m_dropPrefab.name;
            public bool HasRefillItem(ItemDrop i) => self.RefillItem(player, i.name) != null;
            public bool CanRefill(ItemDrop i) => self.HasRefill(player, i);
            public bool HasRoom() => self.ShieldRoom(shield, player);
            public bool AddFuel(ItemDrop.ItemData choice) => (bool)ShieldFuel.Invoke(shield, new object[] { sw, user, choice });
        }
        private sealed class RefillAnyScope
        {
            public Plugin self;
            public Player player;
            public bool CanRefill(ItemDrop i) => self.HasRefill(player, i);
        }
        private sealed class MaterialNameScope
        {
            public Plugin self;
            public string name;
            public bool Matches(ItemDrop.ItemData i) => self.OrdinaryMaterial(i, true) && i.m_shared.m_name == name;
        }
        private sealed class ShortcutScope
        {
            public KeyboardShortcut key;
            public Func<KeyCode, bool> held;
            public bool NotHeld(KeyCode k) => !held(k);
            /// <summary>
            /// True for a key that is held but is neither the shortcut's main key nor one of its
            /// modifiers. With Ctrl+D bound, a held Shift returns true.
            /// </summary>
            public bool ExtraHeld(KeyCode k) => k != key.MainKey && !key.Modifiers.Contains(k) && held(k);
        }
        private sealed class AutoFuelToggleScope
        {
            public Fireplace fire;
            /// <summary>
            /// Forwards to the static Instance, so only the fireplace needs capturing.
            /// </summary>
            public void Toggle(long sender, long id) => Instance.ToggleAutoFuel(fire, sender, id);
        }
        private IEnumerator AutoFuelOne(Fireplace fire, Player player)
        {
            FuelOwnership.Acquisition acquisition = new FuelOwnership.Acquisition();
            try
            {
                // Only the local player refuels. An ineligible fire exits before any ownership is
                // requested.
                if (player != Player.m_localPlayer || !AutoFuelEligible(fire, player)) yield break;
                yield return fuelOwnership.Acquire(fire, player, acquisition);
                if (!acquisition.Granted) yield break;
                // Combines fire readiness with still holding ownership for this operation, and is
                // re-evaluated after gathering and inside the callback.
                Func<bool> ready = () => AutoFuelReady(fire, player) && FuelOwnership.Holds(fire, acquisition.Operation);
                if (!ready()) yield break;
                string prefab = fire.m_fuelItem.name;
                // Counts qualifying fuel already carried, using the same filter as the prefab
                // match scope.
                int held = player.GetInventory().GetAllItems().Where(i => OrdinaryMaterial(i, true) && i.m_dropPrefab.name == prefab && i.m_worldLevel >= Game.m_worldLevel).Sum(i => i.m_stack);
                List<Ingredient> wanted = new List<Ingredient>();
                // Requesting held + 1 means gathering only needs to bring one item beyond what is
                // carried. Holding 4 wood requests 5. The checked addition throws on overflow
                // instead of wrapping.
                wanted.Add(new Ingredient(prefab, checked(held + 1), -1));
                yield return GatherMaterialsCore(player, wanted, false, () =>
                {
                    if (!ready()) return;
                    ItemDrop.ItemData item = RefillItem(player, prefab);
                    if (item == null) return;
                    refillNative++;
                    physicalOnly++;
                    try { fire.UseItem(player, item); }
                    finally { physicalOnly--; refillNative--; InvalidateMaterials(); }
                }, "auto_refuel_pull", c => ready() && Vector3.Distance(c.transform.position, fire.transform.position) <= PullRadius(false), null);
            }
            finally
            {
                // Runs on every exit path, including the early breaks, and also clears
                // actionRunning.
                FuelOwnership.Release(fire, acquisition.Operation);
                actionRunning = false;
            }
        }
        private sealed class NearbyScope
        {
            public Player player;
            public float range;
            public StorageUse use;
            /// <summary>
            /// Delegates the range and use check to ContainerStorage.
            /// </summary>
            public bool Eligible(Container c) => ContainerStorage.Eligible(c, player, range, use);
            /// <summary>
            /// Squared distance from the container to the player, which avoids a square root.
            /// </summary>
            public float DistanceSq(Container c) => (c.transform.position - player.transform.position).sqrMagnitude;
        }
        private sealed class NearbyCheckedScope
        {
            public Player player;
            public float range;
            public StorageUse use;
            /// <summary>
            /// Same as the unchecked scope, except that null containers are rejected before
            /// ContainerStorage is called.
            /// </summary>
            public bool Eligible(Container c) => c != null && ContainerStorage.Eligible(c, player, range, use);
            public float DistanceSq(Container c) => (c.transform.position - player.transform.position).sqrMagnitude;
        }
        private sealed class DepositScope
        {
            public Player player;
            public Plugin owner;
            /// <summary>
            /// Storage must be ready, and the player must be non-null, the local player and alive.
            /// </summary>
            public bool Ready() => owner.StorageReady && player != null && player == Player.m_localPlayer && !player.IsDead();
            /// <summary>
            /// Snapshots the player's inventory together with the plugin's bridge and favorites.
            /// </summary>
            public InventoryRecord CapturePlayer() => ContainerStorage.CapturePlayer(player, owner.bridge, owner.favorites);
        }
        private sealed class UseScope
        {
            /// <summary>
            /// One instance is referenced by both the chest scope and the hold scope, so both read
            /// the same use value.
            /// </summary>
            public StorageUse use;
        }
        private sealed class ChestScope
        {
            public UseScope useScope;
            public DepositScope deposit;
            public Container chest;
            /// <summary>
            /// Captures the chest with the plugin's current radius and keeps only the Inventory
            /// part of the result.
            /// </summary>
            public InventoryRecord Capture() => ContainerStorage.Capture(chest, deposit.player, deposit.owner.Radius(), useScope.use, deposit.owner.bridge).Inventory;
        }
        private sealed class ChestHoldScope
        {
            public ChestScope chestScope;
            public UseScope useScope;
            public DepositScope deposit;
            public ChestOwnership.Acquisition acquired;
            /// <summary>
            /// Ownership must still be held for the acquired operation and the chest must still be
            /// eligible. Either failing ends the hold.
            /// </summary>
            public bool Holds() => ChestOwnership.Holds(chestScope.chest, acquired.Operation) && ContainerStorage.Eligible(chestScope.chest, deposit.player, deposit.owner.Radius(), useScope.use);
        }
    }
}
