// Stand-in for the optional Epic Loot add-on (EpicLoot, EpicLoot.CraftingV2 and the enchanting table
// window of EpicLoot_UnityLib): magic data kept with an item in its custom data, and the table's four
// panels, whose main action spends the listed costs from the player's inventory as the add-on would.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using EpicLoot;
using EpicLoot.CraftingV2;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace EpicLoot
{
    public enum ItemRarity { Magic, Rare, Epic, Legendary, Mythic }
    public class MagicItemEffect { public string EffectType { get; set; } = ""; public float EffectValue { get; set; } }
    public class MagicItem
    {
        public ItemRarity Rarity { get; set; }
        public List<MagicItemEffect> Effects { get; set; } = new List<MagicItemEffect>();
    }
    public static class ItemDataExtensions
    {
        const string Key = "EpicLoot.MagicItemComponent";
        /// <summary>The magic data kept with the item, or null for an ordinary item.</summary>
        public static MagicItem GetMagicItem(this ItemDrop.ItemData item) =>
            item.m_customData.TryGetValue(Key, out string data) ? JsonSerializer.Deserialize<MagicItem>(data) : null;
        /// <summary>Keeps magic data with the item, so every copy and save carries it; null makes it ordinary.</summary>
        public static void SaveMagicItem(this ItemDrop.ItemData item, MagicItem magic)
        {
            if (magic == null) item.m_customData.Remove(Key);
            else item.m_customData[Key] = JsonSerializer.Serialize(magic);
        }
    }
}

namespace EpicLoot.CraftingV2
{
    public static class EnchantingUIController
    {
        /// <summary>The conversions the table offers in each mode, as the add-on's configuration lists them.</summary>
        public static readonly Dictionary<int, List<Recipe>> Conversions = new Dictionary<int, List<Recipe>>();
        /// <summary>The conversions of a mode whose materials the local player has.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static List<Recipe> GetConversionRecipes(int mode)
        {
            Inventory bag = Player.m_localPlayer == null ? null : Player.m_localPlayer.GetInventory();
            if (bag == null || !Conversions.TryGetValue(mode, out List<Recipe> recipes)) return new List<Recipe>();
            return recipes.Where(r => r.m_resources.All(q => bag.CountItems(q.m_resItem.m_itemData.m_shared.m_name) >= q.m_amount)).ToList();
        }
    }
}

namespace EpicLoot_UnityLib
{
    /// <summary>The enchanting table's window: one panel per service, for the table the player uses.</summary>
    public class EnchantingTableUI : MonoBehaviour
    {
        public static EnchantingTableUI instance { get; private set; }
        public MonoBehaviour SourceTable { get; private set; }
        public EnchantUI EnchantUI; public ConvertUI ConvertUI; public AugmentUI AugmentUI; public DisenchantUI DisenchantUI;
        void Awake()
        {
            instance = this;
            EnchantUI = Child(typeof(EnchantUI).Name, transform, typeof(EnchantUI)).GetComponent<EnchantUI>();
            ConvertUI = Child(typeof(ConvertUI).Name, transform, typeof(ConvertUI)).GetComponent<ConvertUI>();
            AugmentUI = Child(typeof(AugmentUI).Name, transform, typeof(AugmentUI)).GetComponent<AugmentUI>();
            DisenchantUI = Child(typeof(DisenchantUI).Name, transform, typeof(DisenchantUI)).GetComponent<DisenchantUI>();
        }
        void OnDestroy() { if (instance == this) instance = null; }
        internal static GameObject Child(string name, Transform parent, params Type[] types)
        {
            var child = new GameObject(name, new[] { typeof(RectTransform) }.Concat(types).ToArray());
            child.transform.SetParent(parent, false);
            return child;
        }
        /// <summary>Opens the window at a table, as using the table does, every panel listing afresh.</summary>
        public static EnchantingTableUI Show(MonoBehaviour table)
        {
            if (instance == null) new GameObject("EnchantingTableUI", typeof(RectTransform), typeof(EnchantingTableUI));
            instance.SourceTable = table;
            instance.gameObject.SetActive(true);
            foreach (var panel in instance.GetComponentsInChildren<EnchantingTableUIPanelBase>()) panel.Cancel();
            return instance;
        }
        public void Hide() => gameObject.SetActive(false);
    }

    /// <summary>What the panels share: the items to pick, the cost of the pick and the button that does it.</summary>
    public abstract class EnchantingTableUIPanelBase : MonoBehaviour
    {
        public MultiSelectItemList AvailableItems, CostList;
        public Button MainButton;
        /// <summary>What one picked item costs, as the add-on's configuration gives it.</summary>
        public Piece.Requirement[] Cost = new Piece.Requirement[0];
        void Awake()
        {
            AvailableItems = EnchantingTableUI.Child("AvailableItems", transform, typeof(MultiSelectItemList)).GetComponent<MultiSelectItemList>();
            CostList = EnchantingTableUI.Child("CostList", transform, typeof(MultiSelectItemList)).GetComponent<MultiSelectItemList>();
            MainButton = EnchantingTableUI.Child("MainButton", transform, typeof(Button)).GetComponent<Button>();
            MainButton.onClick.AddListener(DoMainAction);
        }
        protected static Inventory Bag() => Player.m_localPlayer == null ? null : Player.m_localPlayer.GetInventory();
        /// <summary>The items this panel offers from the player's inventory.</summary>
        protected abstract IEnumerable<ItemDrop.ItemData> Offered(Inventory bag);
        protected virtual IEnumerable<Piece.Requirement> CostOf(ItemDrop.ItemData picked) => Cost;
        protected abstract void OnSelectedItemsChanged();
        public abstract void DoMainAction();
        internal void SelectionChanged() => OnSelectedItemsChanged();
        /// <summary>Drops the pick and lists the offered items afresh.</summary>
        public void Cancel()
        {
            Inventory bag = Bag();
            AvailableItems.SetItems(bag == null ? new ItemDrop.ItemData[0] : Offered(bag).ToArray());
            OnSelectedItemsChanged();
        }
        static bool Affordable(Inventory bag, List<ItemDrop.ItemData> costs) =>
            bag != null && costs.GroupBy(c => c.m_shared.m_name).All(g => bag.CountItems(g.Key) >= g.Sum(c => c.m_stack));
        /// <summary>Lists what the pick costs; the button acts only on a pick the player has the cost of.</summary>
        protected void ShowCosts()
        {
            var picked = AvailableItems.GetCurrentSelectionAmounts();
            var costs = picked.SelectMany(p => CostOf(p.Key).Select(r =>
            {
                var cost = r.m_resItem.m_itemData.Clone();
                cost.m_stack = r.m_amount * p.Value;
                return cost;
            })).ToList();
            CostList.SetItems(costs);
            MainButton.interactable = picked.Count > 0 && Affordable(Bag(), costs);
        }
        /// <summary>Pays every listed cost from the player's inventory, then applies the panel's service to each pick; nothing happens when a cost is missing.</summary>
        protected void Act(Action<ItemDrop.ItemData, int> apply)
        {
            var picked = AvailableItems.GetCurrentSelectionAmounts();
            Inventory bag = Bag();
            var costs = CostList.Items.ToList();
            if (picked.Count == 0 || !Affordable(bag, costs)) return;
            foreach (var cost in costs) bag.RemoveItem(cost.m_shared.m_name, cost.m_stack);
            foreach (var pick in picked) apply(pick.Key, pick.Value);
            Cancel();
        }
    }
    public class EnchantUI : EnchantingTableUIPanelBase
    {
        ItemRarity _rarity;
        protected override IEnumerable<ItemDrop.ItemData> Offered(Inventory bag) => bag.GetAllItems().Where(i => i.IsEquipable() && i.GetMagicItem() == null);
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override void OnSelectedItemsChanged() => ShowCosts();
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnRarityChanged(ItemRarity rarity) { _rarity = rarity; ShowCosts(); }
        /// <summary>Enchants every picked item at the chosen rarity.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void DoMainAction() => Act((item, amount) => item.SaveMagicItem(new MagicItem { Rarity = _rarity }));
    }
    public class ConvertUI : EnchantingTableUIPanelBase
    {
        int _mode;
        readonly Dictionary<ItemDrop.ItemData, Recipe> offers = new Dictionary<ItemDrop.ItemData, Recipe>();
        /// <summary>The products of the mode's conversions the player has the materials for.</summary>
        protected override IEnumerable<ItemDrop.ItemData> Offered(Inventory bag)
        {
            offers.Clear();
            foreach (Recipe recipe in EnchantingUIController.GetConversionRecipes(_mode)) offers[recipe.m_item.m_itemData.Clone()] = recipe;
            return offers.Keys;
        }
        protected override IEnumerable<Piece.Requirement> CostOf(ItemDrop.ItemData picked) => offers[picked].m_resources;
        public void SelectMode(int mode) { _mode = mode; Cancel(); }
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override void OnSelectedItemsChanged() => ShowCosts();
        /// <summary>Adds the picked products.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void DoMainAction() => Act((item, amount) => Bag().AddItem(offers[item].m_item.gameObject, offers[item].m_amount * amount));
    }
    public class AugmentUI : EnchantingTableUIPanelBase
    {
        int _augmentIndex;
        protected override IEnumerable<ItemDrop.ItemData> Offered(Inventory bag) => bag.GetAllItems().Where(i => i.GetMagicItem() != null);
        public void SelectEffect(int index) { _augmentIndex = index; ShowCosts(); }
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override void OnSelectedItemsChanged() => ShowCosts();
        /// <summary>Takes the chosen effect off every picked item, making room for the one the add-on rolls in its place.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void DoMainAction() => Act((item, amount) =>
        {
            MagicItem magic = item.GetMagicItem();
            if (_augmentIndex < magic.Effects.Count) magic.Effects.RemoveAt(_augmentIndex);
            item.SaveMagicItem(magic);
        });
    }
    public class DisenchantUI : EnchantingTableUIPanelBase
    {
        protected override IEnumerable<ItemDrop.ItemData> Offered(Inventory bag) => bag.GetAllItems().Where(i => i.GetMagicItem() != null);
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override void OnSelectedItemsChanged() => ShowCosts();
        /// <summary>Makes every picked item ordinary again.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void DoMainAction() => Act((item, amount) => item.SaveMagicItem(null));
    }

    /// <summary>A list of item rows, each of which can be picked with an amount.</summary>
    public class MultiSelectItemList : MonoBehaviour
    {
        public Transform ListContainer;
        void Awake() => ListContainer = EnchantingTableUI.Child("ListContainer", transform).transform;
        IEnumerable<MultiSelectItemListElement> Elements => ListContainer.Cast<Transform>().Select(t => t.GetComponent<MultiSelectItemListElement>()).Where(e => e != null);
        internal IEnumerable<ItemDrop.ItemData> Items => Elements.Select(e => e.GetItem());
        /// <summary>Lists these items afresh, none picked.</summary>
        public void SetItems(IEnumerable<ItemDrop.ItemData> items)
        {
            foreach (Transform row in ListContainer) UnityEngine.Object.DestroyImmediate(row.gameObject);
            foreach (var item in items)
                EnchantingTableUI.Child(item.m_shared.m_name, ListContainer, typeof(MultiSelectItemListElement), typeof(TextMeshProUGUI)).GetComponent<MultiSelectItemListElement>().SetItem(item);
        }
        public Dictionary<ItemDrop.ItemData, int> GetCurrentSelectionAmounts() => Elements.Where(e => e.Selected > 0).ToDictionary(e => e.GetItem(), e => e.Selected);
    }
    /// <summary>One row: an item with its amount, and what the player has of it.</summary>
    public class MultiSelectItemListElement : MonoBehaviour
    {
        ItemDrop.ItemData item;
        public int Selected { get; private set; }
        public ItemDrop.ItemData GetItem() => item;
        internal void SetItem(ItemDrop.ItemData value) { item = value; Refresh(); }
        /// <summary>Picks this row with an amount, as the player's click does; 0 drops it.</summary>
        public void Select(int amount)
        {
            Selected = Math.Max(0, amount);
            GetComponentInParent<EnchantingTableUIPanelBase>()?.SelectionChanged();
        }
        /// <summary>Shows the item's name and the player's count of it against the row's amount.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Refresh()
        {
            Inventory bag = Player.m_localPlayer == null ? null : Player.m_localPlayer.GetInventory();
            string name = item.m_shared.m_name;
            GetComponent<TMP_Text>().text = (Localization.instance == null ? name : Localization.instance.Localize(name)) + " " + (bag == null ? 0 : bag.CountItems(name)) + "/" + item.m_stack;
        }
    }
}
