// Stand-in for the game's own screens and input (global namespace): the inventory screen with its
// grids, drag state, chest panel and crafting rows, the map, the menu, chat, console, text input,
// the camera's mouse capture and button input, each doing the plain game thing.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;

public static class ZInput
{
    /// <summary>
    /// Button names resolve only through this fixed table of five keyboard keys, so any other name
    /// reads as not pressed. The game's own input instead reads rebindable keys and gamepads.
    /// </summary>
    public static readonly Dictionary<string, KeyCode> m_buttons = new Dictionary<string, KeyCode>
    { { "Use", KeyCode.E }, { "Inventory", KeyCode.Tab }, { "Map", KeyCode.M }, { "Jump", KeyCode.Space }, { "Hide", KeyCode.R } };
    public static float m_scroll;
    public static bool GetKey(KeyCode key, bool logWarning = true) => Input.GetKey(key);
    public static bool GetKeyDown(KeyCode key, bool logWarning = true) => Input.GetKeyDown(key);
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetButtonDown(string name) => m_buttons.TryGetValue(name, out KeyCode key) && Input.GetKeyDown(key);
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetButton(string name) => m_buttons.TryGetValue(name, out KeyCode key) && Input.GetKey(key);
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetButtonUp(string name) => m_buttons.TryGetValue(name, out KeyCode key) && Input.GetKeyUp(key);
    /// <summary>
    /// Returns whatever value was last stored in m_scroll instead of reading the mouse wheel as the
    /// game does.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static float GetMouseScrollWheel() => m_scroll;
}
public class Chat { public static Chat instance; public bool m_focused; public bool HasFocus() => m_focused; }
public class Console { public static bool m_visible; public static bool IsVisible() => m_visible; }
public class TextInput
{
    public static bool m_visible;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool IsVisible() => m_visible;
}
/// <summary>Escape opens and closes the game menu.</summary>
public class Menu : MonoBehaviour
{
    public static Menu instance;
    bool m_visible;
    void Awake() => instance = this;
    public static bool IsActive() => instance != null && instance.m_visible;
    [MethodImpl(MethodImplOptions.NoInlining)]
    void Update() { if (Input.GetKeyDown(KeyCode.Escape)) m_visible = !m_visible; }
}
/// <summary>Locks the cursor for steering while no screen is open.</summary>
public class GameCamera : MonoBehaviour
{
    void Update() => UpdateMouseCapture();
    [MethodImpl(MethodImplOptions.NoInlining)]
    void UpdateMouseCapture()
    {
        bool free = InventoryGui.IsVisible() || Menu.IsActive() || TextInput.IsVisible() || Console.IsVisible();
        Cursor.lockState = free ? CursorLockMode.None : CursorLockMode.Locked; Cursor.visible = free;
    }
}
public class Minimap : MonoBehaviour
{
    public static Minimap instance;
    public enum MapMode { None, Small, Large }
    public enum PinType { Icon0, Icon1, Icon2, Icon3, Death, Bed, Icon4, Shout, None, Boss, Player, RandomEvent, Ping, EventArea }
    public class PinData { public string m_name; public PinType m_type; public Vector3 m_pos; public bool m_save, m_checked; }
    public MapMode m_mode = MapMode.Small;
    public readonly List<PinData> m_pins = new List<PinData>();
    void Awake() => instance = this;
    void Update() { if (ZInput.GetButtonDown("Map")) SetMapMode(m_mode == MapMode.Large ? MapMode.Small : MapMode.Large); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetMapMode(MapMode mode) => m_mode = mode;
    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked)
    { var pin = new PinData { m_pos = pos, m_type = type, m_name = name, m_save = save, m_checked = isChecked }; m_pins.Add(pin); return pin; }
    public void RemovePin(PinData pin) => m_pins.Remove(pin);
}
public class UITooltip : MonoBehaviour { public string m_text = "", m_topic = ""; }
/// <summary>A clickable grid cell: a player's left or right click is passed to its grid.</summary>
public class UIInputHandler : MonoBehaviour
{
    public Action<UIInputHandler> m_onLeftDown, m_onRightDown;
    public void OnPointerDown(bool right = false) { if (right) m_onRightDown?.Invoke(this); else m_onLeftDown?.Invoke(this); }
}
public class InventoryGrid : MonoBehaviour
{
    public enum Modifier { Select, Split, Move, Drop }
    public Action<InventoryGrid, ItemDrop.ItemData, Vector2i, Modifier> m_onSelected;
    public Action<InventoryGrid, ItemDrop.ItemData, Vector2i> m_onRightClick;
    Inventory m_inventory;
    readonly List<UIInputHandler> m_elements = new List<UIInputHandler>();
    int m_width;
    public Inventory GetInventory() => m_inventory;
    public void UpdateInventory(Inventory inventory, Player player, ItemDrop.ItemData dragItem)
    {
        if (m_inventory != inventory) { foreach (var e in m_elements) Destroy(e.gameObject); m_elements.Clear(); }
        m_inventory = inventory;
        UpdateGui(player, dragItem);
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    void UpdateGui(Player player, ItemDrop.ItemData dragItem)
    {
        if (m_inventory == null || m_elements.Count == m_inventory.GetWidth() * m_inventory.GetHeight()) return;
        m_width = m_inventory.GetWidth();
        for (int i = 0; i < m_inventory.GetWidth() * m_inventory.GetHeight(); i++)
        {
            var cell = new GameObject("Element " + i, typeof(RectTransform), typeof(UIInputHandler));
            cell.transform.SetParent(transform, false);
            var handler = cell.GetComponent<UIInputHandler>();
            handler.m_onLeftDown = OnLeftDown; handler.m_onRightDown = OnRightClick;
            m_elements.Add(handler);
        }
    }
    /// <summary>The cell of grid position (x, y).</summary>
    public UIInputHandler GetElement(int x, int y, int width) => x + y * width < m_elements.Count ? m_elements[x + y * width] : null;
    Vector2i GetButtonPos(GameObject go) { int i = m_elements.FindIndex(e => e.gameObject == go); return i < 0 ? new Vector2i(-1, -1) : new Vector2i(i % m_width, i / m_width); }
    Modifier Current() => Input.GetKey(KeyCode.LeftShift) ? Modifier.Move : Input.GetKey(KeyCode.LeftControl) ? Modifier.Split : Input.GetKey(KeyCode.Q) ? Modifier.Drop : Modifier.Select;
    [MethodImpl(MethodImplOptions.NoInlining)]
    void OnLeftDown(UIInputHandler clickHandler)
    {
        Vector2i pos = GetButtonPos(clickHandler.gameObject);
        m_onSelected?.Invoke(this, m_inventory.GetItemAt(pos.x, pos.y), pos, Current());
    }
    void OnRightClick(UIInputHandler clickHandler)
    {
        Vector2i pos = GetButtonPos(clickHandler.gameObject);
        m_onRightClick?.Invoke(this, m_inventory.GetItemAt(pos.x, pos.y), pos);
    }
}
/// <summary>
/// The inventory screen: player grid, an open chest's panel and grid, the dragged stack, and the
/// crafting panel's requirement rows for the selected recipe.
/// </summary>
public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    public RectTransform m_container;
    public TMP_Text m_containerName;
    public InventoryGrid m_playerGrid, m_containerGrid;
    public GameObject[] m_recipeRequirementList;
    public List<Recipe> m_recipes = new List<Recipe>();
    public readonly List<Recipe> m_availableRecipes = new List<Recipe>();
    public int m_multiCraftAmount = 1;
    bool m_visible;
    Container m_currentContainer;
    ItemDrop.ItemData m_dragItem;
    Inventory m_dragInventory;
    int m_dragAmount = 1;
    Recipe m_craftRecipe;
    ItemDrop.ItemData m_craftUpgradeItem;
    bool m_multiCrafting;
    void Awake()
    {
        instance = this;
        m_playerGrid = Child("Player", typeof(InventoryGrid)).GetComponent<InventoryGrid>();
        GameObject panel = Child("Container", typeof(RectTransform));
        m_container = (RectTransform)panel.transform;
        m_containerName = Child("ContainerName", typeof(TextMeshProUGUI), panel).GetComponent<TMP_Text>();
        m_containerGrid = Child("ContainerGrid", typeof(InventoryGrid), panel).GetComponent<InventoryGrid>();
        panel.SetActive(false);
        foreach (var grid in new[] { m_playerGrid, m_containerGrid }) { grid.m_onSelected = OnSelectedItem; grid.m_onRightClick = OnRightClickItem; }
        m_recipeRequirementList = Enumerable.Range(0, 4).Select(i =>
        {
            GameObject row = Child("Requirement" + i, typeof(UITooltip));
            Child("res_amount", typeof(TextMeshProUGUI), row);
            return row;
        }).ToArray();
    }
    GameObject Child(string name, Type type, GameObject parent = null)
    {
        var child = new GameObject(name, typeof(RectTransform), type);
        child.transform.SetParent((parent ?? gameObject).transform, false);
        return child;
    }
    public static bool IsVisible() => instance != null && instance.m_visible;
    public bool IsContainerOpen() => m_currentContainer != null;
    public void Show(Container container, int activeGroup = 1)
    {
        m_visible = true;
        if (container != null) m_currentContainer = container;
        UpdateRecipeList(m_recipes);
    }
    public void Hide() { CloseContainer(); SetupDragItem(null, null, 1); m_visible = false; }
    /// <summary>Selects the recipe the crafting panel shows, as clicking it in the list does.</summary>
    public void SetRecipe(Recipe recipe, ItemDrop.ItemData upgradeItem = null, int multiCraft = 0)
    { m_craftRecipe = recipe; m_craftUpgradeItem = upgradeItem; m_multiCrafting = multiCraft > 0; m_multiCraftAmount = Math.Max(1, multiCraft); }
    void Update()
    {
        Player player = Player.m_localPlayer;
        if (!m_visible || player == null) return;
        m_playerGrid.UpdateInventory(player.GetInventory(), player, m_dragItem);
        UpdateContainer(player);
        UpdateRecipe(player);
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    void UpdateContainer(Player player)
    {
        if (m_currentContainer == null) { m_container.gameObject.SetActive(false); return; }
        if (!m_currentContainer.IsOwner()) { m_container.gameObject.SetActive(false); return; }
        m_currentContainer.SetInUse(true);
        m_container.gameObject.SetActive(true);
        m_containerName.text = Localization.instance == null ? m_currentContainer.m_name : Localization.instance.Localize(m_currentContainer.m_name);
        m_containerGrid.UpdateInventory(m_currentContainer.GetInventory(), null, m_dragItem);
    }
    void UpdateRecipe(Player player)
    {
        if (m_craftRecipe == null) return;
        int quality = m_craftUpgradeItem == null ? 1 : m_craftUpgradeItem.m_quality + 1;
        for (int i = 0; i < m_recipeRequirementList.Length; i++)
        {
            bool shown = i < m_craftRecipe.m_resources.Length && SetupRequirement(m_recipeRequirementList[i].transform, m_craftRecipe.m_resources[i], player, true, quality, m_multiCrafting ? m_multiCraftAmount : 1);
            m_recipeRequirementList[i].SetActive(shown);
        }
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool SetupRequirement(Transform elementRoot, Piece.Requirement req, Player player, bool craft, int quality, int craftMultiplier = 1)
    {
        if (req.m_resItem == null) return false;
        int amount = req.GetAmount(quality) * craftMultiplier;
        if (amount <= 0) return false;
        elementRoot.Find("res_amount").GetComponent<TMP_Text>().text = amount.ToString();
        string name = req.m_resItem.m_itemData.m_shared.m_name;
        elementRoot.GetComponent<UITooltip>().m_text = Localization.instance == null ? name : Localization.instance.Localize(name);
        return true;
    }
    /// <summary>Lists the recipes the player can craft now.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    void UpdateRecipeList(List<Recipe> recipes)
    {
        m_availableRecipes.Clear();
        Player player = Player.m_localPlayer;
        if (player != null) m_availableRecipes.AddRange(recipes.Where(r => player.HaveRequirements(r, false, 1)));
    }
    /// <summary>The craft button: crafts the selected recipe for the local player.</summary>
    public void OnCraftPressed() { if (Player.m_localPlayer != null) DoCrafting(Player.m_localPlayer); }
    /// <summary>Crafts the selected recipe: pays its cost from the player's inventory and adds the item.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    void DoCrafting(Player player)
    {
        if (m_craftRecipe == null) return;
        int quality = m_craftUpgradeItem == null ? 1 : m_craftUpgradeItem.m_quality + 1;
        int amount = m_multiCrafting ? m_multiCraftAmount : 1;
        if (!player.HaveRequirements(m_craftRecipe, false, quality, amount)) return;
        bool free = player.NoCostCheat() || ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoCraftCost);
        // A recipe that needs only one of its ingredients uses the first one carried in full, at one quality.
        var used = m_craftRecipe.m_resources; int itemQuality = -1;
        if (m_craftRecipe.m_requireOnlyOneIngredient && !free)
        {
            var first = (from r in used where r.m_resItem != null && r.GetAmount(quality) > 0
                         from q in Enumerable.Range(1, r.m_resItem.m_itemData.m_shared.m_maxQuality)
                         where player.GetInventory().CountItems(r.m_resItem.m_itemData.m_shared.m_name, q) >= r.GetAmount(quality) * amount
                         select (r, q)).FirstOrDefault();
            if (first.r == null) return;
            used = new[] { first.r }; itemQuality = first.q;
        }
        if (m_craftUpgradeItem != null) { m_craftUpgradeItem.m_quality = quality; if (!free) player.ConsumeResources(used, quality, itemQuality, amount); return; }
        if (!free) player.ConsumeResources(used, quality, itemQuality, amount);
        player.GetInventory().AddItem(m_craftRecipe.m_item.gameObject, m_craftRecipe.m_amount * amount);
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    void SetupDragItem(ItemDrop.ItemData item, Inventory inventory, int amount) { m_dragItem = item; m_dragInventory = inventory; m_dragAmount = amount; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    void CloseContainer()
    {
        if (m_dragInventory != null && m_currentContainer != null && m_dragInventory == m_currentContainer.GetInventory()) SetupDragItem(null, null, 1);
        if (m_currentContainer != null) m_currentContainer.SetInUse(false);
        m_currentContainer = null;
        m_container.gameObject.SetActive(false);
    }
    Inventory Other(Inventory inventory) => m_currentContainer == null ? null : inventory == m_currentContainer.GetInventory() ? Player.m_localPlayer.GetInventory() : m_currentContainer.GetInventory();
    /// <summary>A click on a grid: drops the dragged stack there, or picks up, splits, moves or drops the clicked stack.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    void OnSelectedItem(InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos, InventoryGrid.Modifier mod)
    {
        Player player = Player.m_localPlayer;
        if (m_dragItem != null)
        {
            if (grid.GetInventory().MoveItemToThis(m_dragInventory, m_dragItem, m_dragAmount, pos.x, pos.y)) SetupDragItem(null, null, 1);
            return;
        }
        if (item == null) return;
        switch (mod)
        {
            case InventoryGrid.Modifier.Move:
                Inventory other = Other(grid.GetInventory());
                if (other != null && !item.m_equipped) { var moved = item.Clone(); if (other.AddItem(moved)) grid.GetInventory().RemoveItem(item); else grid.GetInventory().RemoveItem(item, item.m_stack - moved.m_stack); }
                break;
            case InventoryGrid.Modifier.Drop:
                player.DropItem(grid.GetInventory(), item, item.m_stack);
                break;
            case InventoryGrid.Modifier.Split:
                SetupDragItem(item, grid.GetInventory(), Math.Max(1, item.m_stack / 2));
                break;
            default:
                SetupDragItem(item, grid.GetInventory(), item.m_stack);
                break;
        }
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    void OnRightClickItem(InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos) { if (item != null && Player.m_localPlayer != null) Player.m_localPlayer.UseItem(grid.GetInventory(), item, true); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnTakeAll() { if (m_currentContainer != null) m_currentContainer.TakeAll(Player.m_localPlayer); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnStackAll() { if (m_currentContainer != null) m_currentContainer.StackAllFrom(Player.m_localPlayer); }
    /// <summary>Releasing a drag outside the screen drops the dragged stack into the world.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDropOutside()
    {
        if (m_dragItem == null || Player.m_localPlayer == null) return;
        Player.m_localPlayer.DropItem(m_dragInventory, m_dragItem, m_dragAmount);
        SetupDragItem(null, null, 1);
    }
}
