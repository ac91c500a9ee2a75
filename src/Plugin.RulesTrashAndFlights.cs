/*
 * Extends the plugin with Harmony patches and helpers for four jobs: refilling cooking stations
 * and shield generators, Alt-click item rules with their grid badges, a Trash button for the
 * dragged stack, and flying icon effects after deposits. The cooking and shield patches share one
 * pattern. Each backs off to the game when the plugin or the user is not ready. Otherwise it picks
 * an item and hands it to StartRefill with a room check and an add callback. Several game members
 * are reached through reflection helpers such as CookingDone, GridElement, DragItem and SetDrag.
 * ItemIcon's cache feeds both DrawItemIcon and DrawFlights.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace VikingCraftingQuickDeposit
{
    public sealed partial class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// In Harmony's prefix convention, returning true lets the game's method run and returning
        /// false skips it with __result as the answer. A station that is out of reach answers false
        /// outright. A finished station, or one with no food room, falls back to the game. The add
        /// callback raises refillNative for the length of AddItem, and the finally block lowers it
        /// again even if AddItem throws.
        /// </summary>
        private static bool BeforeCookingInput(CookingStation __instance, Humanoid user, ref bool __result)
        {
            Plugin self = Instance; if (self == null || !self.RefillReady(user)) return true;
            Player player = Player.m_localPlayer; if (!self.NearRefill(__instance, player)) { __result = false; return false; }
            if ((bool)CookingDone.Invoke(__instance, null) || !self.CookingRoom(__instance, player, false)) return true;
            ItemDrop chosen = self.CookingResource(__instance, player);
            if (chosen == null) { __result = false; self.Notify("No usable cooking ingredients in your inventory or accessible storage."); return false; }
            var scope = new CookingScope { self = self, player = player, station = __instance, user = user };
            __result = self.StartRefill(player, chosen, scope.HasRoom, item => { refillNative++; try { return scope.AddItem(item); } finally { refillNative--; } });
            return false;
        }

        /// <summary>
        /// Replaces the game's ingredient pick only when cookingTarget is this station,
        /// cookingChoice is set and the inventory searched is the local player's own. The choice is
        /// returned only if that exact item object is still in the inventory, else null. Any other
        /// case lets the game choose.
        /// </summary>
        private static bool ChooseCookingItem(CookingStation __instance, Inventory inventory,
                                              ref ItemDrop.ItemData __result)
        {
            if (cookingTarget != __instance ||
                cookingChoice == null || Player.m_localPlayer == null ||
                !ReferenceEquals(inventory, Player.m_localPlayer.GetInventory())) return true;
            __result = inventory.GetAllItems().Contains(cookingChoice) ? cookingChoice : null;
            return false;
        }

        /// <summary>
        /// A null item, or one that passes OrdinaryMaterial, goes on to the game's handling. A
        /// non-ordinary item is refused with false.
        /// </summary>
        private static bool BeforeCookingExplicitItem(Humanoid user, ItemDrop.ItemData item, ref bool __result)
        {
            Plugin self = Instance; if (self == null || !self.RefillReady(user)) return true;
            if (item != null && !self.OrdinaryMaterial(item, true)) { __result = false; return false; }
            return true;
        }

        /// <summary>
        /// A null switch counts as the food switch. Any switch other than the station's fuel or
        /// food switch is left to the game. Fuel answers whether a refill of m_fuelItem exists, and
        /// food answers whether CookingResource finds an ingredient.
        /// </summary>
        private static bool CookingCanRefill(CookingStation __instance, Player player, Switch switchRef, ref bool __result)
        {
            Plugin self = Instance; if (self == null || !self.RefillReady(player)) return true;
            bool fuel = switchRef != null && switchRef == __instance.m_addFuelSwitch;
            if (!fuel && switchRef != null && switchRef != __instance.m_addFoodSwitch) return true;
            if (!self.CookingRoom(__instance, player, fuel)) return true;
            __result = fuel ? self.HasRefill(player, __instance.m_fuelItem) : self.CookingResource(__instance, player) != null;
            return false;
        }

        /// <summary>
        /// Room means at least one whole unit of space: with m_maxFuel 10, a fuel count of 9 passes
        /// and 9.5 does not.
        /// </summary>
        private bool ShieldRoom(ShieldGenerator target, Player player)
        {
            return NearRefill(target, player) && (float)ShieldFuelCount.Invoke(target, null) <= target.m_maxFuel - 1f;
        }

        /// <summary>
        /// A given item that fails OrdinaryMaterial is refused, and the candidate fuels are then
        /// narrowed to ordinary ones. drawable is a lazy query, so each FirstOrDefault below walks
        /// the fuel list again.
        /// </summary>
        private static bool BeforeShieldFuel(ShieldGenerator __instance, Switch sw, Humanoid user, ItemDrop.ItemData item, ref bool __result)
        {
            Plugin self = Instance; if (self == null || !self.RefillReady(user)) return true;
            Player player = Player.m_localPlayer;
            IEnumerable<ItemDrop> drawable = __instance.m_fuelItems.Where(i => i != null);
            if (item != null) {
                if (!self.OrdinaryMaterial(item, true)) { __result = false; return false; }
                drawable = drawable.Where(i => self.OrdinaryMaterial(i.m_itemData, true));
            }
            var scope = new ShieldScope { self = self, player = player, shield = __instance, sw = sw, user = user, item = item };
            // Without an item, a carried fuel is picked, then one in storage.
            // Two-pass match: first a fuel prefab equal to the used item in name, quality, world
            // level, equipped flag and drop prefab, then any prefab with the same name and
            // quality.
            ItemDrop data = item == null ? drawable.FirstOrDefault(scope.HasRefillItem) ?? drawable.FirstOrDefault(scope.CanRefill) : drawable.FirstOrDefault(i => i.m_itemData.m_shared.m_name == item.m_shared.m_name && i.m_itemData.m_quality == item.m_quality && i.m_itemData.m_worldLevel == item.m_worldLevel && item.m_equipped == i.m_itemData.m_equipped && item.m_dropPrefab == i.m_itemData.m_dropPrefab)
                ?? drawable.FirstOrDefault(i => item.m_shared.m_name == i.m_itemData.m_shared.m_name && item.m_quality == i.m_itemData.m_quality);
            // The callback raises refillNative around AddFuel and lowers it in finally, as in the
            // cooking refill.
            __result = self.StartRefill(player, data, scope.HasRoom, candidate => { refillNative++; try { return scope.AddFuel(candidate); } finally { refillNative--; } });
            return false;
        }

        /// <summary>
        /// Answers only while the shield has room. Otherwise the game's own check decides.
        /// </summary>
        private static bool ShieldCanRefill(ShieldGenerator __instance, Player player, ref bool __result)
        {
            Plugin self = Instance; if (self == null || !self.RefillReady(player) || !self.ShieldRoom(__instance, player)) return true;
            __result = __instance.m_fuelItems.Any(i => self.OrdinaryMaterial(i.m_itemData, true));
            return false;
        }

        /// <summary>
        /// AltRuleClick is tied to InventoryGrid.OnLeftDown and RuleBadges to
        /// InventoryGrid.UpdateGui, in the two hook slots that Hook takes.
        /// </summary>
        private void InstallRuleHooks()
        {
            Hook(typeof(InventoryGrid), "OnLeftDown", "AltRuleClick", null);
            Hook(typeof(InventoryGrid), "UpdateGui", null, "RuleBadges");
        }

        /// <summary>
        /// Without either Alt key, or outside the local player's own grid, the click goes on as
        /// normal. Once Alt is held on that grid, the click is always consumed, even on an empty
        /// slot or when blocked. It is blocked while supplies load, while an action runs, under
        /// BlockInput, or while an item is being dragged.
        /// </summary>
        private static bool AltRuleClick(InventoryGrid __instance, UIInputHandler clickHandler)
        {
            if (!ZInput.GetKey(KeyCode.LeftAlt, true) && !ZInput.GetKey(KeyCode.RightAlt, true)) return true;
            Plugin self = Instance; Player player = Player.m_localPlayer;
            if (self == null || player == null || __instance.GetInventory() != player.GetInventory()) return true;
            if (!self.supplyReady || self.actionRunning || BlockInput || (InventoryGui.instance != null && AccessTools.Field(typeof(InventoryGui), "m_dragItem").GetValue(InventoryGui.instance) != null)) {
                self.Notify("Finish the current storage action before changing rules."); return false;
            }
            // The clicked UI element is mapped to a grid cell, and the item stored at that cell is
            // the one whose rule changes.
            Vector2i position = (Vector2i)GridPosition.Invoke(__instance, new object[] { clickHandler.gameObject });
            ItemDrop.ItemData item = player.GetInventory().GetItemAt(position.x, position.y);
            if (item != null && item.m_dropPrefab != null && item.m_shared != null) self.CycleItemRule(item);
            return false;
        }

        /// <summary>
        /// Rules are keyed by prefab name, so every stack of that item type shares one rule. The
        /// max stack size is floored at 1, and the current stack count is passed to
        /// SupplyCycle.Next.
        /// </summary>
        private void CycleItemRule(ItemDrop.ItemData item)
        {
            SupplyRule next = SupplyCycle.Next(supplies.Get(item.m_dropPrefab.name, Math.Max(1, item.m_shared.m_maxStackSize)), item.m_stack);
            SaveSupply(next);
            // Drops this prefab's entry from targetText once the rule changes.
            targetText.Remove(next.Prefab);
            Notify(Localization.instance.Localize(item.m_shared.m_name) + ": " +
                (next.Blacklisted ? "Locked — never deposit" : next.Target > 0 ? "Restock total: " + next.Target : "Normal") + ". Applies to this item type.");
        }

        /// <summary>
        /// Runs after the grid refreshes. Each cell gets "LOCK" for a blacklisted rule, "R:n" for a
        /// restock target n, and an empty string otherwise.
        /// </summary>
        private static void RuleBadges(InventoryGrid __instance)
        {
            Plugin self = Instance; Player player = Player.m_localPlayer;
            if (self == null || !self.supplyReady || player == null || __instance.GetInventory() != player.GetInventory()) return;
            Inventory inventory = player.GetInventory();
            for (int y = 0; y < inventory.GetHeight(); y++) {
                for (int x = 0; x < inventory.GetWidth(); x++) {
                    // The third argument is the grid width, passed alongside x and y.
                    Component element = GridElement.Invoke(__instance, new object[] { x, y, inventory.GetWidth() }) as Component;
                    if (element == null) continue;
                    ItemDrop.ItemData item = inventory.GetItemAt(x, y);
                    SupplyRule rule = item == null || item.m_dropPrefab == null ? null : self.supplies.Get(item.m_dropPrefab.name, Math.Max(1, item.m_shared.m_maxStackSize));
                    string badge = rule == null ? "" : rule.Blacklisted ? "LOCK" : rule.Target > 0 ? "R:" + rule.Target : "";
                    Transform badgeTransform = element.transform.Find("VCQD_Rule");
                    TextMeshProUGUI text;
                    // A badge child is created only the first time a cell needs visible text.
                    // Later refreshes find it by the name "VCQD_Rule" and reuse it, so no
                    // duplicates pile up.
                    if (badgeTransform == null && badge.Length > 0) {
                        GameObject badgeObject = new GameObject("VCQD_Rule", typeof(RectTransform), typeof(TextMeshProUGUI));
                        badgeObject.transform.SetParent(element.transform, false);
                        badgeTransform = badgeObject.transform;
                        RectTransform rect = (RectTransform)badgeTransform;
                        rect.anchorMin = new Vector2(0f, 0f); rect.anchorMax = new Vector2(1f, 0f); rect.pivot = new Vector2(0.5f, 0f);
                        // Stretches across the cell's bottom edge, inset 2 px on each side and 14
                        // px tall, from 1 to 15 px above the bottom.
                        rect.offsetMin = new Vector2(2f, 1f); rect.offsetMax = new Vector2(-2f, 15f);
                        text = badgeObject.GetComponent<TextMeshProUGUI>();
                        if (InventoryGui.instance != null) text.font = InventoryGui.instance.m_containerName.font;
                        text.fontSize = 11f;
                        text.alignment = TextAlignmentOptions.BottomLeft;
                        // raycastTarget off keeps the badge from catching clicks meant for the
                        // slot.
                        text.raycastTarget = false;
                    }
                    if (badgeTransform != null) {
                        text = badgeTransform.GetComponent<TextMeshProUGUI>();
                        text.text = badge;
                        text.color = rule != null && rule.Blacklisted ? new Color(1f, 0.75f, 0.25f) : new Color(0.35f, 1f, 0.8f);
                        // Cells whose rule went back to normal keep their badge object, only
                        // hidden.
                        badgeTransform.gameObject.SetActive(badge.Length > 0);
                    }
                }
            }
        }

        /// <summary>
        /// The __result parameter makes this a postfix that acts only when the game's method
        /// returned true. It rewrites the amount as "required (available)" and fills the tooltip
        /// with the split between inventory and storage.
        /// </summary>
        private static void RequirementTotals(Transform elementRoot, Piece.Requirement req, Player player, bool craft, int quality, int craftMultiplier, bool __result)
        {
            Plugin self = Instance;
            if (!__result || self == null || !self.supplyReady || !self.StorageReady || player == null || player != Player.m_localPlayer || req.m_resItem == null) return;
            // Widened to long before multiplying. A requirement of 5 with a craftMultiplier of 3
            // gives 15, and 0 or less leaves the game's text alone.
            long required = (long)req.GetAmount(quality) * craftMultiplier;
            if (required <= 0L) return;
            string name = req.m_resItem.m_itemData.m_shared.m_name;
            // Matches by shared display name across every inventory stack, so stacks in different
            // slots add together.
            long carried = player.GetInventory().GetAllItems().Where(item => item.m_shared.m_name == name).Sum(item => (long)item.m_stack);
            long stored = self.NearbyMaterialCount(player, !craft, name, -1, false);
            Transform amountTransform = elementRoot.Find("res_amount");
            if (amountTransform != null) {
                TMP_Text amountText = amountTransform.GetComponent<TMP_Text>();
                if (amountText != null) {
                    // With 15 required, 7 carried and 15 stored, this shows "15 (22)". Auto-sizing
                    // between 10 and 18 lets the longer text fit.
                    amountText.text = required + " (" + (carried + stored) + ")";
                    amountText.enableAutoSizing = true;
                    amountText.fontSizeMin = 10f;
                    amountText.fontSizeMax = 18f;
                }
            }
            UITooltip tooltip = elementRoot.GetComponent<UITooltip>();
            if (tooltip != null)
                tooltip.m_text = Localization.instance.Localize(name) + "\nAvailable: " + (carried + stored) + " / Required: " + required +
                    "\nInventory: " + carried + " · Storage: " + stored;
        }

        private void SetupTrash()
        {
            trashEnabled = Config.Bind("Inventory", "ShowTrashButton", true, "Show a Trash button below the player inventory. Click while dragging to permanently delete the selected quantity. Equipped, quest, locked and protected-slot items cannot be trashed. Items dragged directly from a chest cannot be trashed.");
        }

        private void DestroyTrash()
        {
            // Both references are cleared so that the next UpdateTrash builds a fresh button.
            if (trashObject != null) UnityEngine.Object.Destroy(trashObject);
            trashObject = null;
            trashGui = null;
        }

        /// <summary>
        /// The button is rebuilt whenever InventoryGui.instance is a different object from the one
        /// it was built for. It is removed entirely when the GUI, the player or the setting is
        /// gone.
        /// </summary>
        private void UpdateTrash()
        {
            InventoryGui gui = InventoryGui.instance; Player player = Player.m_localPlayer;
            if (gui == null || player == null || !trashEnabled.Value) { DestroyTrash(); return; }
            if (trashObject == null || trashGui != gui) {
                DestroyTrash();
                if (gui.m_playerGrid == null || gui.m_containerName == null) return;
                trashGui = gui;
                trashObject = new GameObject("VCQD_InventoryTrash", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image), typeof(Button), typeof(UITooltip));
                trashObject.transform.SetParent(gui.m_playerGrid.transform, false);
                RectTransform rect = (RectTransform)trashObject.transform;
                // Anchored at the grid's bottom-right corner with a top-right pivot, so the 116×32
                // button hangs 8 px below the grid, flush with its right edge.
                rect.anchorMin = rect.anchorMax = new Vector2(1f, 0f);
                rect.pivot = new Vector2(1f, 1f);
                rect.anchoredPosition = new Vector2(0f, -8f);
                rect.sizeDelta = new Vector2(116f, 32f);
                Image background = trashObject.GetComponent<Image>();
                background.color = new Color(0.3f, 0.1f, 0.08f, 0.98f);
                trashButton = trashObject.GetComponent<Button>();
                trashButton.targetGraphic = background;
                trashButton.navigation = new Navigation { mode = Navigation.Mode.None };
                trashButton.onClick.AddListener(() => TrashDraggedItem());
                GameObject labelObject = new GameObject("Label", typeof(RectTransform), typeof(CanvasRenderer), typeof(TextMeshProUGUI));
                labelObject.transform.SetParent(trashObject.transform, false);
                RectTransform labelRect = (RectTransform)labelObject.transform;
                labelRect.anchorMin = Vector2.zero; labelRect.anchorMax = Vector2.one;
                labelRect.offsetMin = labelRect.offsetMax = Vector2.zero;
                trashLabel = labelObject.GetComponent<TextMeshProUGUI>();
                trashLabel.font = gui.m_containerName.font;
                trashLabel.fontSize = 17f;
                trashLabel.alignment = TextAlignmentOptions.Center;
                trashLabel.raycastTarget = false;
                trashTip = trashObject.GetComponent<UITooltip>();
                trashTip.m_topic = "Trash item";
            }
            trashObject.SetActive(InventoryGui.IsVisible());
            if (!InventoryGui.IsVisible()) return;
            // Drag state is read through reflection each time, and the button, label and tooltip
            // follow CanTrash's verdict.
            ItemDrop.ItemData item = DragItem.GetValue(gui) as ItemDrop.ItemData;
            Inventory inventory = DragInventory.GetValue(gui) as Inventory;
            int amount = (int)DragAmount.GetValue(gui);
            string reason;
            bool ready = CanTrash(inventory, item, amount, out reason);
            trashButton.interactable = ready;
            trashLabel.text = ready ? "Trash ×" + amount : "Trash";
            // When ready, item is non-null because CanTrash has already checked it. Otherwise the
            // tooltip shows a pick-up hint when nothing is dragged, or the reason from CanTrash.
            trashTip.m_text = ready ? "Permanently delete " + amount + " × " + Localization.instance.Localize(item.m_shared.m_name) + ". No resources returned."
                : item == null ? "Pick up an item from your inventory, then click Trash. Split a stack first to delete only part of it." : reason;
        }

        /// <summary>
        /// The checks run in a fixed order, and the first failure decides the message. Basic
        /// ownership and amount failures keep the first generic reason, and busy states come next.
        /// Equipped, quest, favourite-slot or blacklisted items come last. Amount must be between 1
        /// and the stack size, so dragging 3 of a 10 stack deletes 3.
        /// </summary>
        private bool CanTrash(Inventory inventory, ItemDrop.ItemData item, int amount, out string reason)
        {
            reason = "Pick up an item from your own inventory.";
            Player player = Player.m_localPlayer;
            if (!trashEnabled.Value || player == null || player.IsDead() || inventory != player.GetInventory() || item == null || item.m_shared == null ||
                item.m_dropPrefab == null || !inventory.ContainsItem(item) || amount <= 0 || amount > item.m_stack) return false;
            if (!supplyReady || actionRunning || NativeTransfer.IsBusy(inventory) || Modal.IsOpen) {
                reason = "Finish the current storage action first."; return false;
            }
            if (item.m_equipped || item.m_shared.m_questItem || favorites.Contains(item.m_gridPos.x, item.m_gridPos.y) ||
                supplies.Get(item.m_dropPrefab.name, Math.Max(1, item.m_shared.m_maxStackSize)).Blacklisted) {
                reason = "Unlock or unequip this item before trashing it. Quest items cannot be trashed."; return false;
            }
            reason = null;
            return true;
        }

        private bool ExecuteTrash(Inventory inventory, ItemDrop.ItemData item, int amount)
        {
            string reason;
            // Checks again right before removal, so no caller can remove an item that CanTrash
            // would refuse.
            if (!CanTrash(inventory, item, amount, out reason)) return false;
            return inventory.RemoveItem(item, amount);
        }

        private bool TrashDraggedItem()
        {
            InventoryGui gui = InventoryGui.instance;
            if (gui == null || !InventoryGui.IsVisible()) return false;
            ItemDrop.ItemData item = DragItem.GetValue(gui) as ItemDrop.ItemData;
            Inventory inventory = DragInventory.GetValue(gui) as Inventory;
            int amount = (int)DragAmount.GetValue(gui);
            string reason;
            if (!CanTrash(inventory, item, amount, out reason)) { Notify(reason); return false; }
            // The display name is read before the item is removed from the inventory.
            string itemName = Localization.instance.Localize(item.m_shared.m_name);
            if (!ExecuteTrash(inventory, item, amount)) return false;
            // Clears the drag with a null item, a null inventory and an amount of 1. The stale
            // dragged item is not left in the cursor.
            SetDrag.Invoke(gui, new object[] { null, null, 1 });
            InvalidateMaterials();
            Notify("Deleted " + amount + " × " + itemName + ".");
            // Refreshes the button at once so that it stops offering the deleted stack.
            UpdateTrash();
            return true;
        }

        /// <summary>
        /// Icons are cached under "prefab:variant", so prefab Foo at variant 2 uses "Foo:2".
        /// Out-of-range variants are clamped: 5 with three icons picks index 2, and -1 picks 0.
        /// </summary>
        private Sprite ItemIcon(string prefab, int variant)
        {
            if (string.IsNullOrEmpty(prefab) || ObjectDB.instance == null) return null;
            string key = prefab + ":" + variant;
            Sprite icon;
            if (itemIcons.TryGetValue(key, out icon) && icon != null) return icon;
            GameObject prefabObject = ObjectDB.instance.GetItemPrefab(prefab);
            ItemDrop drop = prefabObject == null ? null : prefabObject.GetComponent<ItemDrop>();
            if (drop == null || drop.m_itemData.m_shared.m_icons == null || drop.m_itemData.m_shared.m_icons.Length == 0) return null;
            Sprite[] icons = drop.m_itemData.m_shared.m_icons;
            icon = icons[Mathf.Clamp(variant, 0, icons.Length - 1)];
            // The cache is bounded by clearing it completely at 512 entries rather than evicting
            // single ones. Null icons are never cached.
            if (itemIcons.Count >= 512) itemIcons.Clear();
            if (icon != null) itemIcons[key] = icon;
            return icon;
        }

        private void DrawItemIcon(string prefab, int variant, float size = 36f)
        {
            // The rect is reserved on every IMGUI event so that layout stays the same across
            // passes. Drawing happens only on Repaint.
            Rect rect = GUILayoutUtility.GetRect(size, size, GUILayout.Width(size), GUILayout.Height(size));
            if (Event.current.type != EventType.Repaint) return;
            Sprite icon = ItemIcon(prefab, variant);
            if (icon == null) GUI.Label(rect, "?", muted);
            else DrawSprite(rect, icon);
        }

        private void DrawSprite(Rect rect, Sprite icon)
        {
            try {
                Texture2D texture = icon.texture;
                Rect source = icon.textureRect;
                if (texture == null || source.width <= 0f || source.height <= 0f) return;
                // Fits the sprite inside rect without stretching and centres it. A 64×32 sprite in
                // a 44×44 rect scales by 0.6875 to 44×22 and sits 11 px down.
                float scale = Math.Min(rect.width / source.width, rect.height / source.height);
                Rect target = new Rect(rect.x + (rect.width - source.width * scale) / 2f, rect.y + (rect.height - source.height * scale) / 2f, source.width * scale, source.height * scale);
                // Texture coordinates are the sprite's pixel rect divided by the texture size, so
                // sprites packed into an atlas draw only their own region.
                GUI.DrawTextureWithTexCoords(target, texture, new Rect(source.x / texture.width, source.y / texture.height, source.width / texture.width, source.height / texture.height));
            } catch (InvalidOperationException) {
                // An InvalidOperationException while reading the sprite is shown as the same "?"
                // placeholder used for a missing icon.
                GUI.Label(rect, "?", muted);
            }
        }

        private void SetupPolish()
        {
            depositEffects = Config.Bind("Feedback", "FlyingDepositIcons", true, "Animate item icons toward destination chests after successful deposits. Local cosmetic effect; capped at 24 icons.");
            depositFlightSeconds = Config.Bind("Feedback", "DepositFlightSeconds", 3f, "Duration of each deposit icon animation in seconds. Clamped to 2–8 seconds; first 0.8 seconds rise above the character.");
        }

        private static bool ShortcutDown(KeyboardShortcut key)
        {
            return ShortcutMatches(key, k => Input.GetKey(k), k => Input.GetKeyDown(k));
        }

        /// <summary>
        /// The main key must go down this frame with all listed modifiers held. Any Ctrl or Alt
        /// that is held but not listed rejects the match. With the shortcut F, Ctrl+F fails, while
        /// Shift+F passes because Shift is not among the checked extras.
        /// </summary>
        private static bool ShortcutMatches(KeyboardShortcut key, Func<KeyCode, bool> held, Func<KeyCode, bool> down)
        {
            if (key.MainKey == KeyCode.None || !down(key.MainKey) || key.Modifiers.Any(modifier => !held(modifier))) return false;
            KeyCode[] extras = { KeyCode.LeftControl, KeyCode.RightControl, KeyCode.LeftAlt, KeyCode.RightAlt };
            return !extras.Any(extra => held(extra) && !key.Modifiers.Contains(extra));
        }

        private void DepositFlight(TransferBatch batch, Player player, Container chest)
        {
            if (!depositEffects.Value || player == null || chest == null) return;
            // Lines are grouped by prefab and the first of each group is taken, for at most four
            // icons per batch. The shared list stops at 24 flights.
            foreach (TransferLine line in batch.Lines.GroupBy(l => l.Item.Prefab).Select(g => g.First()).Take(4)) {
                if (flights.Count >= 24) break;
                ItemDrop.ItemData restored = NativeSnapshot.Restore(line.Item);
                // Flights start from one unit above the player. Each start is delayed by 0.08 s
                // times the number of flights already queued, so with three queued the new one
                // starts 0.24 s later.
                flights.Add(new Flight {
                    From = player.transform.position + Vector3.up, To = chest.transform, Prefab = line.Item.Prefab, Variant = restored.m_variant,
                    Start = Time.realtimeSinceStartup + flights.Count * 0.08f, Duration = FlightDuration(depositFlightSeconds.Value)
                });
            }
        }

        private void DrawFlights()
        {
            Camera camera = Camera.main;
            if (camera == null) return;
            // Walks backwards so that RemoveAt does not skip the next entry. A flight is dropped
            // once finished or once its target Transform compares equal to null.
            for (int i = flights.Count - 1; i >= 0; i--) {
                Flight flight = flights[i];
                float elapsed = Time.realtimeSinceStartup - flight.Start;
                float progress = elapsed / flight.Duration;
                if (flight.To == null || progress >= 1f) { flights.RemoveAt(i); continue; }
                if (progress < 0f) continue;
                Vector3 target = flight.To.position + Vector3.up * 0.5f;
                Vector3 screen = camera.WorldToScreenPoint(FlightPosition(flight.From, target, elapsed, flight.Duration));
                // A z of 0 or less is at or behind the camera, where no icon is drawn.
                if (screen.z <= 0f) continue;
                Sprite icon = ItemIcon(flight.Prefab, flight.Variant);
                if (icon == null) continue;
                // IMGUI's y axis runs down from the top, so the screen y is flipped. The 44 px
                // icon is centred on the point.
                DrawSprite(new Rect(screen.x - 22f, Screen.height - screen.y - 22f, 44f, 44f), icon);
            }
        }

        private static float FlightDuration(float value)
        {
            // NaN or infinity falls back to 3 seconds. Other values are clamped, so 10 becomes 8
            // and 1 becomes 2.
            return float.IsNaN(value) || float.IsInfinity(value) ? 3f : Mathf.Clamp(value, 2f, 8f);
        }

        /// <summary>
        /// For the first 0.8 s the icon eases straight up 2.8 units. It then eases toward the
        /// target with a sine arc of up to 1.2 extra units at the midpoint. With a 3 s duration,
        /// elapsed 1.9 gives a travel of 0.5: halfway along, at the full 1.2 lift.
        /// </summary>
        private static Vector3 FlightPosition(Vector3 from, Vector3 to, float elapsed, float duration)
        {
            Vector3 peak = from + Vector3.up * 2.8f;
            if (elapsed <= 0.8f) return Vector3.Lerp(from, peak, Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(elapsed / 0.8f)));
            // Durations coming from FlightDuration are at least 2 s, so the divisor is at least
            // 1.2 and never zero.
            float travel = Mathf.Clamp01((elapsed - 0.8f) / (duration - 0.8f));
            float eased = Mathf.SmoothStep(0f, 1f, travel);
            return Vector3.Lerp(peak, to, eased) + Vector3.up * (Mathf.Sin(travel * 3.1415927f) * 1.2f);
        }
    }
}
