/*
 * Draws the storage search window with immediate-mode GUI and keeps per-character supply settings.
 * The chest-search tab filters scanned chest stacks by text and rarity, sorts them and draws only
 * the rows in view. Its Locate button hands a chest id to a short-lived on-screen locator that
 * DrawLocator paints each frame. The second tab edits deposit blacklists, restock totals and
 * protected inventory slots, which are stored as encoded strings in config entries. LoadSupplies
 * must run for the current player before those editors or SaveSupply can write anything, because
 * both check the supplyReady flag it sets.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System.Collections.Generic;
using System;
using System.Globalization;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace VikingCraftingQuickDeposit
{
    public sealed partial class Plugin : BaseUnityPlugin
    {
        private readonly Dictionary<ZRpc, Observation> observations = new Dictionary<ZRpc, Observation>(); private readonly Dictionary<ZRpc, float> storageConnections = new Dictionary<ZRpc, float>(); private readonly Dictionary<long, float> nextServerAction = new Dictionary<long, float>(); private readonly MaterialCache craftCounts = new MaterialCache();
        private readonly MaterialCache buildCounts = new MaterialCache();
        private readonly Dictionary<string, Sprite> itemIcons = new Dictionary<string, Sprite>();
        private readonly List<Flight> flights = new List<Flight>();
        private readonly HashSet<Fireplace> fires = new HashSet<Fireplace>();
        private readonly ItemLocationIndex materialIndex = new ItemLocationIndex();
        private readonly Vector3[] locatorCorners = new Vector3[8];
        internal readonly ModalInputState Modal = new ModalInputState();
        private readonly ChestScanner scanner = new ChestScanner();
        private readonly EpicLootBridge bridge = new EpicLootBridge();
        private readonly StorytellerBridge storyteller = new StorytellerBridge();
        /// <summary>
        /// Current search filters. The empty rarity means no rarity filter. Changing either filter
        /// sets shownRevision to -1 so the next Layout pass rebuilds the results.
        /// </summary>
        private string query = "", rarity = "";
        /// <summary>
        /// -1 is the value the drawing code writes whenever a filter changes, which marks the shown
        /// results as stale.
        /// </summary>
        private int shownRevision = -1;
        /// <summary>
        /// Sorted rows drawn by DrawWindow. SortResults replaces the list instead of sorting it in
        /// place.
        /// </summary>
        private List<SearchRow> results = new List<SearchRow>();
        /// <summary>
        /// Start as empty defaults. LoadSupplies replaces them with the decoded saved values.
        /// </summary>
        private SupplyPreferences supplies = new SupplyPreferences();
        private FavoriteSlots favorites = new FavoriteSlots();
        /// <summary>
        /// supplyError is shown in place of both rule editors while saved rules cannot be decoded.
        /// </summary>
        private string supplyQuery = "", supplyError = "";
        /// <summary>
        /// Holds the restock text typed for each prefab, so partial or invalid input survives
        /// between frames until it is saved. LoadSupplies clears it.
        /// </summary>
        private readonly Dictionary<string, string> targetText = new Dictionary<string, string>();

        /// <summary>
        /// Builds an inventory record from the container's storage identity and inventory. The
        /// string value of the pair is not used.
        /// </summary>
        private InventoryRecord CaptureChest(KeyValuePair<Container, string> p) { return NativeTransfer.Capture(ContainerStorage.Identity(p.Key), p.Key.GetInventory(), bridge, 0); }
        /// <summary>
        /// Runs once per GUI event. Layout and Repaint passes must issue the same controls, so the
        /// result list is rebuilt only during Layout.
        /// </summary>
        private void DrawWindow(int id)
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label("VIKING  /  BASE STORAGE", title);
            GUILayout.FlexibleSpace();
            if (GUILayout.Button("Refresh storage", button, GUILayout.Width(145))) RefreshStorageIndex();
            // ExitGUI stops the rest of this pass, so no further controls are drawn for a window
            // that has just closed.
            if (GUILayout.Button("Close", button, GUILayout.Width(75))) { CloseSearch(); GUIUtility.ExitGUI(); }
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            // The two toggles act as tabs. Each frame, whichever one reads as on sets suppliesTab.
            if (GUILayout.Toggle(!suppliesTab, "Chest search", button)) suppliesTab = false;
            if (GUILayout.Toggle(suppliesTab, "Deposit & restock rules", button)) suppliesTab = true;
            GUILayout.EndHorizontal();
            // The supplies tab returns early but still registers the drag strip. The strip is the
            // top 42 px, minus the right 100 px where the buttons sit.
            if (suppliesTab) { DrawSupplies(); GUI.DragWindow(new Rect(0f, 0f, window.width - 100f, 42f)); return; }
            // The status line prefers pending item details over the indexing state.
            GUILayout.Label(scanner.Chests + " accessible chests · " + Radius().ToString("0") + " m · " + (scanner.PendingDetails > 0 ? scanner.PendingDetails + " item details loading" : scanner.Scanning ? "Indexing…" : "Loaded storage"), muted);
            GUILayout.Label("Find an item or enchantment", muted);
            GUI.SetNextControlName("StorageQuery"); string q = GUILayout.TextField(query, 128, GUILayout.Height(30f));
            // A text change also scrolls back to the top, because the old offset may not exist in
            // the new list.
            if (q != query) { query = q; shownRevision = -1; scroll = Vector2.zero; }
            // Focus is requested once, on a Repaint, after the window asks for it.
            if (focusSearch && Event.current.type == EventType.Repaint) { GUI.FocusControl("StorageQuery"); focusSearch = false; }
            GUILayout.BeginHorizontal();
            string[] rarities = { "", "Normal", "Magic", "Rare", "Epic", "Legendary", "Unknown" };
            // Selecting the toggle that is already active does nothing, which avoids needless
            // rebuilds.
            foreach (string r in rarities) if (GUILayout.Toggle(rarity == r, r == "" ? "All" : r, button) && rarity != r) { rarity = r; shownRevision = -1; }
            GUILayout.EndHorizontal();
            if (Event.current.type == EventType.Layout) RefreshResults();
            GUILayout.BeginHorizontal();
            // Counts are summed as long, so many large stacks cannot overflow the total.
            GUILayout.Label(results.Sum(r => (long)r.Count) + " items  ·  " + results.Count + " stacks  ·  " + results.Select(r => r.ChestId).Distinct().Count() + " chests", muted);
            GUILayout.FlexibleSpace();
            string[] orders = { "Name", "Nearest", "Most items" };
            // Labels map to resultOrder 0, 1 and 2, the codes SortResults reads. Re-sorting
            // happens at once, with no full rebuild.
            foreach (string o in orders) { int order = o == "Name" ? 0 : o == "Nearest" ? 1 : 2; if (GUILayout.Toggle(resultOrder == order, o, button, GUILayout.Width(92)) && resultOrder != order) { resultOrder = order; SortResults(); scroll = Vector2.zero; } }
            GUILayout.EndHorizontal();
            scroll = GUILayout.BeginScrollView(scroll);
            // Only rows from first up to last are drawn. The spacers above (first × row height)
            // and below (remaining rows × row height) keep the scroll view's content height equal
            // to the full list.
            int first = SearchSlice.First(results.Count, scroll.y, SearchRowHeight), last = SearchSlice.End(results.Count, first, window.height, SearchRowHeight);
            GUILayout.Space(first * SearchRowHeight);
            for (int i = first; i < last; i++)
            {
                SearchRow row = results[i];
                Rect r = GUILayoutUtility.GetRect(0f, SearchRowHeight, GUILayout.ExpandWidth(true));
                // The box is drawn 108 px tall inside each row rectangle.
                GUI.Box(new Rect(r.x, r.y, r.width, 108f), "");
                Sprite icon = ItemIcon(row.Prefab, row.Variant);
                if (icon != null) DrawSprite(new Rect(r.x + 10f, r.y + 14f, 44f, 44f), icon);
                // Copies the shared label style so the rarity tint does not change every other
                // label.
                GUIStyle nameStyle = new GUIStyle(label); nameStyle.normal.textColor = RarityTint(row.Rarity);
                // Leaves 156 px for the icon and the Locate button, but never narrows the text
                // below 80 px.
                float textX = r.x + 66f, textW = Math.Max(80f, r.width - 156f);
                GUI.Label(new Rect(textX, r.y + 7f, textW, 27f), new GUIContent(row.Name + "  ×" + row.Count, row.Name), nameStyle);
                GUI.Label(new Rect(textX, r.y + 36f, textW, 22f), (row.DetailsPending ? "Checking enchantments…" : row.Rarity) + "  ·  Quality " + row.Quality, muted);
                string location = row.ChestName + " · " + row.Distance(searchOrigin.x, searchOrigin.y, searchOrigin.z).ToString("0") + " m" + (string.IsNullOrEmpty(row.Effects) ? "" : " · " + row.Effects);
                GUI.Label(new Rect(textX, r.y + 61f, textW, 40f), new GUIContent(location, location), muted);
                // Starts the locator for this chest, then closes the window and ends the GUI pass.
                if (GUI.Button(new Rect(r.xMax - 80f, r.y + 36f, 70f, 30f), "Locate", button)) { StartLocator(row.ChestId); CloseSearch(); GUIUtility.ExitGUI(); }
            }
            GUILayout.Space((results.Count - last) * SearchRowHeight);
            // The empty-list message tells a scan in progress apart from a finished scan with no
            // matches.
            if (results.Count == 0) GUILayout.Label(scanner.Scanning ? "Searching storage…" : "No matching items in loaded, accessible storage.", label);
            GUILayout.EndScrollView();
            GUILayout.Label("All " + results.Count + " matching stacks · Scroll to browse · Refresh storage to update contents", muted);
            GUI.DragWindow(new Rect(0f, 0f, window.width - 100f, 42f));
        }
        /// <summary>
        /// Ties are broken by chest id with ordinal comparison. For example, two "Iron" stacks in
        /// chests "b" and "a" always list "a" first, so the order stays stable across refreshes.
        /// </summary>
        private void SortResults()
        {
            IOrderedEnumerable<SearchRow> ordered = resultOrder == 1 ? results.OrderBy(r => r.Distance(searchOrigin.x, searchOrigin.y, searchOrigin.z))
                : resultOrder == 2 ? results.OrderByDescending(r => r.Count) : results.OrderBy(r => r.Name, StringComparer.OrdinalIgnoreCase);
            results = ordered.ThenBy(r => r.ChestId, StringComparer.Ordinal).ToList();
        }
        /// <summary>
        /// Normal, Unknown and any unlisted rarity share the same near-white default.
        /// </summary>
        private static Color RarityTint(string rarity)
        {
            switch (rarity)
            {
                case "Magic": return new Color(0.45f, 0.80f, 1.00f);
                case "Rare": return new Color(1.00f, 0.86f, 0.40f);
                case "Epic": return new Color(0.80f, 0.55f, 1.00f);
                case "Legendary": return new Color(1.00f, 0.64f, 0.30f);
                default: return new Color(0.92f, 0.94f, 0.96f);
            }
        }
        /// <summary>
        /// Draws nothing once the locate deadline passes on real time, so game pause or time
        /// scaling does not extend it.
        /// </summary>
        private void DrawLocator()
        {
            if (locateId == null || Time.realtimeSinceStartup > locateUntil) return;
            Container chest;
            // The label disappears if the chest drops out of the scan or falls outside the
            // accessible radius.
            if (!scanner.Locations.TryGetValue(locateId, out chest) || !ChestScanner.Accessible(chest, Player.m_localPlayer, Radius())) return;
            Camera camera = Camera.main; if (camera == null) return; Styles();
            Vector3 point = camera.WorldToScreenPoint(chest.transform.position + Vector3.up); float distance = Vector3.Distance(chest.transform.position, Player.m_localPlayer.transform.position);
            // GUI y is measured from the top while the screen point is measured from the bottom,
            // so y is flipped. Both axes are clamped so the box stays on screen.
            float x = Mathf.Clamp(point.x, 100f, Screen.width - 100), y = Mathf.Clamp(Screen.height - point.y, 35f, Screen.height - 35f);
            // A point at or behind the camera projects to misleading coordinates, so the box is
            // pinned near bottom centre and says the chest is behind.
            if (point.z <= 0f) { x = Screen.width / 2; y = Screen.height - 60f; }
            GUI.Box(new Rect(x - 105f, y - 18f, 210f, 45f), ""); GUI.Label(new Rect(x - 100f, y - 15f, 200f, 40f), (point.z <= 0f ? "Chest behind you" : "Chest") + " · " + distance.ToString("0") + " m", label);
        }
        /// <summary>
        /// Each character gets its own config section, named from the player ID formatted with
        /// invariant culture.
        /// </summary>
        private void LoadSupplies(Player player)
        {
            // Resets state first, so rules from a previously loaded character cannot stay active
            // if decoding fails.
            targetText.Clear(); supplyReady = false; supplyError = "";
            supplySetting = Config.Bind("Supplies " + player.GetPlayerID().ToString(CultureInfo.InvariantCulture), "ItemRules", "", "Character-specific deposit blacklist and restock totals. Edit using the in-game storage window.");
            favoriteSetting = Config.Bind("Supplies " + player.GetPlayerID().ToString(CultureInfo.InvariantCulture), "FavoriteSlots", "", "Protected inventory coordinates. Items in these slots cannot be deposited or consumed by remote crafting/building; empty protected slots are not filled automatically.");
            // supplyReady becomes true only if both values decode. On failure nothing is written
            // back, which leaves the saved text untouched.
            try { supplies = SupplyPreferences.Decode(supplySetting.Value); favorites = FavoriteSlots.Decode(favoriteSetting.Value); supplyReady = true; }
            catch (Exception error) { supplyError = "Saved rules could not be read. They have been preserved; transfers must remain disabled."; Logger.LogError(supplyError + " " + error.Message); }
        }
        /// <summary>
        /// Refuses to save when loading failed, so an unreadable saved value is never overwritten
        /// with defaults.
        /// </summary>
        private void SaveSupply(SupplyRule rule)
        {
            if (!supplyReady) return;
            supplies.Set(rule); supplySetting.Value = supplies.Encode(); Config.Save();
        }
        /// <summary>
        /// Lists every item in the player's inventory, in scanned chests or in saved rules, keyed
        /// by drop-prefab name and sorted by that name.
        /// </summary>
        private void DrawSupplies()
        {
            GUILayout.BeginHorizontal(); if (GUILayout.Toggle(!favoriteTab, "Item rules", button)) favoriteTab = false;
            if (GUILayout.Toggle(favoriteTab, "Protected slots", button)) favoriteTab = true; GUILayout.EndHorizontal();
            if (favoriteTab) { DrawFavorites(); return; }
            GUILayout.Label("Alt-click an inventory item: Normal > Locked > Restock > Normal. Blacklist: never quick-deposit that item. Restock: the TOTAL to carry, not an amount added on each press. Use 0 to turn it off.", muted);
            if (!supplyReady) { GUILayout.Label(supplyError, label); return; }
            supplyQuery = GUILayout.TextField(supplyQuery, 128, GUILayout.Height(28f));
            Dictionary<string, ItemDrop.ItemData> known = new Dictionary<string, ItemDrop.ItemData>(StringComparer.Ordinal);
            // Inventory items are added first. Chest and rule lookups skip prefabs that are
            // already known.
            foreach (ItemDrop.ItemData data in Player.m_localPlayer.GetInventory().GetAllItems()) if (data != null && data.m_dropPrefab != null && data.m_shared != null) known[data.m_dropPrefab.name] = data;
            foreach (string prefab in scanner.Rows.Select(r => r.Prefab).Distinct(StringComparer.Ordinal)) if (!known.ContainsKey(prefab) && ObjectDB.instance != null)
            {
                GameObject item = ObjectDB.instance.GetItemPrefab(prefab); ItemDrop drop = item == null ? null : item.GetComponent<ItemDrop>();
                if (drop != null) known[prefab] = drop.m_itemData;
            }
            foreach (SupplyRule saved in supplies.Rules) if (!known.ContainsKey(saved.Prefab) && ObjectDB.instance != null)
            {
                // Saved rules are listed even when the prefab is missing. The value stays null so
                // the rule can still be shown.
                GameObject item = ObjectDB.instance.GetItemPrefab(saved.Prefab); ItemDrop drop = item == null ? null : item.GetComponent<ItemDrop>(); known[saved.Prefab] = drop == null ? null : drop.m_itemData;
            }
            supplyScroll = GUILayout.BeginScrollView(supplyScroll);
            foreach (KeyValuePair<string, ItemDrop.ItemData> pair in known.OrderBy(p => p.Key, StringComparer.Ordinal))
            {
                ItemDrop.ItemData data = pair.Value; string display = data != null ? Localization.instance.Localize(data.m_shared.m_name) : pair.Key;
                if (!string.IsNullOrEmpty(supplyQuery) && display.IndexOf(supplyQuery, StringComparison.OrdinalIgnoreCase) < 0 && pair.Key.IndexOf(supplyQuery, StringComparison.OrdinalIgnoreCase) < 0) continue;
                // A null value only comes from the saved-rules loop, so First always finds that
                // rule's stored MaxStack. Installed items use their stack size, with 1 as the
                // minimum.
                int maxStack = data != null ? Math.Max(1, data.m_shared.m_maxStackSize) : supplies.Rules.First(r => r.Prefab == pair.Key).MaxStack; SupplyRule rule = supplies.Get(pair.Key, maxStack);
                GUILayout.BeginVertical(GUI.skin.box);
                GUILayout.BeginHorizontal(); DrawItemIcon(pair.Key, data == null ? 0 : data.m_variant, 28f); GUILayout.Label(display, label); GUILayout.EndHorizontal();
                GUILayout.BeginHorizontal(); bool black = GUILayout.Toggle(rule.Blacklisted, "Never deposit", GUILayout.Width(145));
                // The blacklist toggle saves at once and keeps the rule's current target.
                if (black != rule.Blacklisted) { rule = new SupplyRule(pair.Key, rule.Target, maxStack, black); SaveSupply(rule); }
                // Shows the unsaved typed text if there is any, otherwise the saved target.
                string text = targetText.TryGetValue(pair.Key, out string found) ? found : rule.Target.ToString(); GUILayout.Label("Restock total", muted, GUILayout.Width(95));
                text = GUILayout.TextField(text, 7, GUILayout.Width(65)); targetText[pair.Key] = text;
                // Only whole numbers from 0 to maxStack are accepted. With a stack size of 50,
                // "75" disables Save and shows the hint below.
                int target; bool valid = int.TryParse(text, out target) && target >= 0 && target <= maxStack; GUI.enabled = valid;
                // Saves with this frame's toggle state alongside the typed target.
                if (GUILayout.Button("Save", button, GUILayout.Width(60))) SaveSupply(new SupplyRule(pair.Key, target, maxStack, black));
                GUI.enabled = true; GUILayout.Label("0–" + maxStack + " · Saved: " + rule.Target, muted); GUILayout.EndHorizontal();
                if (!valid) GUILayout.Label("Enter a whole number from 0 to " + maxStack + ".", muted);
                if (data == null) GUILayout.Label("Item is not currently installed; saved rules retained.", muted);
                GUILayout.EndVertical();
            }
            GUILayout.EndScrollView();
            GUILayout.Label("Restock targets protect that many items from quick deposit. A blacklist protects ALL of that item and does not block restocking.", muted);
        }

        /// <summary>
        /// Walks the grid row by row. Each toggle change writes the encoded slots and saves the
        /// config at once.
        /// </summary>
        private void DrawFavorites()
        {
            if (!supplyReady) { GUILayout.Label(supplyError, label); return; }
            GUILayout.Label("Protect a slot from quick deposit and crafting/building consumption. Protection stays with the slot when you move items. Empty protected slots stay reserved; restock can top up an existing stack.", muted);
            Inventory inventory = Player.m_localPlayer.GetInventory(); var items = inventory.GetAllItems(); supplyScroll = GUILayout.BeginScrollView(supplyScroll);
            for (int y = 0; y < inventory.GetHeight(); y++) for (int x = 0; x < inventory.GetWidth(); x++)
            {
                // Finds the item at this grid cell. An unoccupied cell is labelled Empty but can
                // still be protected.
                ItemDrop.ItemData item = items.FirstOrDefault(i => i.m_gridPos.x == x && i.m_gridPos.y == y); string name = item == null ? "Empty" : Localization.instance.Localize(item.m_shared.m_name);
                bool enabled = favorites.Contains(x, y), now = GUILayout.Toggle(enabled, "Row " + (y + 1) + ", slot " + (x + 1) + " — " + name);
                if (now != enabled) { favorites.Set(x, y, now); favoriteSetting.Value = favorites.Encode(); Config.Save(); }
            }
            GUILayout.EndScrollView();
        }
    }
}
