/*
 * Reads and writes per-container settings (deposit allowed, craft and build pulling, priority) as
 * flags on the container's networked ZDO, and snapshots container and player inventories into
 * records. Each setting key is a fixed name plus a suffix that locates the Container under its
 * ZNetView, so several containers sharing one network object keep separate settings. Every setter
 * first passes CanSetDeposit, writes the value, and then reads it back to report success. Eligible
 * combines reach with the flag for the requested use, and Capture only snapshots containers that
 * pass it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace VikingCraftingQuickDeposit
{
  public enum StorageKind
  {
    Chest,
    Boat,
    Wagon
  }

  public enum StorageUse
  {
    Search,
    Discovery,
    Craft,
    Build,
    QuickDeposit,
    Restock
  }

  public enum StorageAction
  {
    QuickDeposit,
    Restock,
    Craft,
    Build
  }

  public static class ContainerStorage
  {
    const string RulePrefix = "VCQD_DepositDisabled_v1";
    /// <summary>
    /// Reflection handle to the private m_nview field; View yields null when this lookup failed or
    /// the chest is null.
    /// </summary>
    static readonly FieldInfo ViewField = AccessTools.Field(typeof(Container), "m_nview");
    public static ZNetView View(Container chest)
    {
      return chest == null || ViewField == null ? null : ViewField.GetValue(chest) as ZNetView;
    }
    /// <summary>
    /// Returns an empty suffix when the chest sits on the view's own transform, otherwise ":" plus
    /// the path from just below the view down to the chest, each step as name#siblingIndex; e.g. a
    /// child "Box" at sibling index 2 gives ":Box#2".
    /// </summary>
    static string Suffix(Container chest, ZNetView view)
    {
      if (chest.transform == view.transform) return "";
      var path = new List<string>();
      for (var current = chest.transform; current != null && current != view.transform; current = current.parent) path.Add(current.name + "#" + current.GetSiblingIndex());
      path.Reverse();
      return ":" + string.Join("/", path.ToArray());
    }
    /// <summary>
    /// Where the chest stands in the world; distances and ranges are measured from here.
    /// </summary>
    public static Vector3 EffectivePosition(Container chest) { return chest.transform.position; }
    /// <summary>
    /// Metres from the chest to the player.
    /// </summary>
    public static float Distance(Container chest, Player player) { return Vector3.Distance(EffectivePosition(chest), player.transform.position); }
    /// <summary>
    /// Null without a valid view; otherwise the ZDO uid joined with the hierarchy suffix.
    /// </summary>
    public static string Identity(Container chest) { var view = View(chest); return view == null || !view.IsValid() ? null : view.GetZDO().m_uid + Suffix(chest, view); }
    /// <summary>
    /// Stored as a "disabled" flag, so a chest with no key yet (default false) counts as enabled.
    /// </summary>
    public static bool DepositEnabled(Container chest) { var view = View(chest); return view != null && view.IsValid() && !view.GetZDO().GetBool(RulePrefix + Suffix(chest, view), false); }
    public static bool PullEnabled(Container chest, bool building) { var view = View(chest); return view != null && view.IsValid() && !view.GetZDO().GetBool((building ? "VCQD_BuildDisabled_v1" : "VCQD_CraftDisabled_v1") + Suffix(chest, view), false); }
    /// <summary>
    /// Clamped to -10..10, so a stored 25 reads as 10; 0 without a valid view.
    /// </summary>
    public static int Priority(Container chest) { var view = View(chest); return view == null || !view.IsValid() ? 0 : Math.Max(-10, Math.Min(10, view.GetZDO().GetInt("VCQD_Priority_v1" + Suffix(chest, view), 0))); }
    public static bool SetPull(Container chest, Player player, bool building, bool enabled)
    {
      if (!CanSetDeposit(chest, player)) return false;
      var view = View(chest);
      view.GetZDO().Set((building ? "VCQD_BuildDisabled_v1" : "VCQD_CraftDisabled_v1") + Suffix(chest, view), !enabled);
      // True only if the read-back matches, i.e. the write took effect.
      return PullEnabled(chest, building) == enabled;
    }
    public static bool SetPriority(Container chest, Player player, int priority)
    {
      // Out-of-range values are rejected rather than clamped, unlike the read in Priority.
      if (priority < -10 || priority > 10 || !CanSetDeposit(chest, player)) return false;
      var view = View(chest);
      view.GetZDO().Set("VCQD_Priority_v1" + Suffix(chest, view), priority);
      return Priority(chest) == priority;
    }
    public static StorageKind Kind(Container chest)
    {
      // Wagon is tested before boat, first among parents, then on the view's own object; anything
      // else is a plain chest.
      if (chest.m_wagon != null || chest.GetComponentInParent<Vagon>() != null) return StorageKind.Wagon;
      if (chest.GetComponentInParent<Ship>() != null) return StorageKind.Boat;
      var view = View(chest);
      if (view != null && view.GetComponent<Vagon>() != null) return StorageKind.Wagon;
      if (view != null && view.GetComponent<Ship>() != null) return StorageKind.Boat;
      return StorageKind.Chest;
    }
    public static bool CanSetDeposit(Container chest, Player player)
    {
      var view = View(chest);
      // Requires a valid view owned locally, a player, the chest open or shared per the plugin,
      // and reach within interact distance plus hover offset, with negative values floored at 0.
      return view != null && view.IsValid() && view.IsOwner() && player != null && (chest.IsInUse() || (Plugin.Instance != null && Plugin.Instance.SettingShared(chest))) && ChestScanner.Accessible(chest, player, Math.Max(0f, player.m_maxInteractDistance) + Math.Max(0f, chest.m_hoverOffset));
    }
    public static bool SetDeposit(Container chest, Player player, bool enabled)
    {
      if (!CanSetDeposit(chest, player)) return false;
      var view = View(chest);
      view.GetZDO().Set(RulePrefix + Suffix(chest, view), !enabled);
      return DepositEnabled(chest) == enabled;
    }
    public static bool Eligible(Container chest, Player player, float radius, StorageUse use)
    {
      // Each use checks only its own flag, so Search, Discovery and Restock need nothing beyond
      // reach.
      return ChestScanner.Accessible(chest, player, radius) && (use != StorageUse.QuickDeposit || DepositEnabled(chest))
        && (use != StorageUse.Craft || PullEnabled(chest, false)) && (use != StorageUse.Build || PullEnabled(chest, true));
    }
    public static StorageLocation Capture(Container chest, Player player, float radius, StorageUse use, EpicLootBridge bridge)
    {
      if (!Eligible(chest, player, radius, use)) return null;
      var inventory = chest.GetInventory();
      var view = View(chest);
      var items = new List<StackRecord>();
      int width = inventory.GetWidth();
      // Slot index is row-major: width 8 and grid (3,2) give 2*8+3 = 19.
      foreach (var item in inventory.GetAllItems()) items.Add(new StackRecord(NativeSnapshot.Capture(item, bridge), item.m_gridPos.y * width + item.m_gridPos.x, item.m_stack, 0, false, false, false));
      // Capacity is width times height; the ZDO data revision is recorded with the snapshot.
      var record = new InventoryRecord(Identity(chest), view.GetZDO().DataRevision, width * inventory.GetHeight(), items, DepositEnabled(chest), PullEnabled(chest, false), PullEnabled(chest, true), Priority(chest), null);
      var pos = chest.transform.position;
      return new StorageLocation(record, Kind(chest), pos.x, pos.y, pos.z, true, true);
    }
    public static InventoryRecord CapturePlayer(Player player, EpicLootBridge bridge, FavoriteSlots favorites)
    {
      if (player == null || favorites == null) throw new ArgumentNullException();
      var inventory = player.GetInventory();
      int width = inventory.GetWidth();
      int height = inventory.GetHeight();
      var items = new List<StackRecord>();
      // Player stacks also record equipped state, favorite slots, and whether the stack sits in
      // the top row (y == 0).
      foreach (var item in inventory.GetAllItems()) items.Add(new StackRecord(NativeSnapshot.Capture(item, bridge), item.m_gridPos.y * width + item.m_gridPos.x, item.m_stack, 0, item.m_equipped, favorites.Contains(item.m_gridPos.x, item.m_gridPos.y), item.m_gridPos.y == 0));
      // Players get revision 0, all flags enabled, priority 0, and the favorite slot indices for
      // this grid size.
      return new InventoryRecord("player:" + player.GetPlayerID(), 0L, width * height, items, true, true, true, 0, favorites.Indices(width, height));
    }
  }
}
