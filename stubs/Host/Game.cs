// Stand-in for the game's own classes (global namespace): network objects kept in memory in one
// process where this player hosts the world, items, inventories, chests, players and the world
// state, each doing the plain game thing its callers expect.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public static class StringExtensionMethods
{
    public static int GetStableHashCode(this string text)
    {
        unchecked
        {
            int a = 5381, b = a;
            // Same arithmetic as the game's hash, except that the game stops at the first '\0'
            // character; strings without one hash alike.
            for (int i = 0; i < text.Length; i += 2)
            {
                a = ((a << 5) + a) ^ text[i];
                if (i + 1 < text.Length) b = ((b << 5) + b) ^ text[i + 1];
            }
            return a + b * 1566083941;
        }
    }
}
public static class Version { public enum Item { } }
public static class ZDOVars
{
    public static readonly string s_items = "items", s_fuel = "fuel", s_dead = "dead", s_playerID = "playerID", s_inUse = "InUse", s_creator = "creator", s_enabled = "enabled";
}
public struct Vector2i
{
    public int x, y;
    public Vector2i(int x, int y) { this.x = x; this.y = y; }
    public static bool operator ==(Vector2i a, Vector2i b) => a.x == b.x && a.y == b.y;
    public static bool operator !=(Vector2i a, Vector2i b) => !(a == b);
    public override bool Equals(object o) => o is Vector2i v && v == this;
    public override int GetHashCode() => (x, y).GetHashCode();
    public override string ToString() => "(" + x + ", " + y + ")";
}

// ---------------------------------------------------------------- network ----
public struct ZDOID
{
    public long UserID; public uint ID;
    public ZDOID(long user, uint id) { UserID = user; ID = id; }
    public static readonly ZDOID None = new ZDOID(0, 0);
    public static bool operator ==(ZDOID a, ZDOID b) => a.UserID == b.UserID && a.ID == b.ID;
    public static bool operator !=(ZDOID a, ZDOID b) => !(a == b);
    public override bool Equals(object o) => o is ZDOID z && z == this;
    public override int GetHashCode() => (UserID, ID).GetHashCode();
    public override string ToString() => UserID + ":" + ID;
}
public class ZPackage
{
    readonly MemoryStream stream;
    readonly BinaryWriter writer;
    readonly BinaryReader reader;
    public ZPackage() : this(new byte[0]) { }
    public ZPackage(byte[] data)
    {
        stream = new MemoryStream();
        stream.Write(data, 0, data.Length);
        stream.Position = 0;
        writer = new BinaryWriter(stream);
        reader = new BinaryReader(stream);
    }
    public int Size() => (int)stream.Length;
    public byte[] GetArray() => stream.ToArray();
    public void SetPos(int position) => stream.Position = position;
    public void Write(int v) => writer.Write(v);
    public void Write(uint v) => writer.Write(v);
    public void Write(long v) => writer.Write(v);
    public void Write(float v) => writer.Write(v);
    public void Write(bool v) => writer.Write(v);
    public void Write(string v) => writer.Write(v ?? "");
    public void Write(byte[] v) { writer.Write(v.Length); writer.Write(v); }
    public void Write(ZDOID v) { writer.Write(v.UserID); writer.Write(v.ID); }
    public void Write(ZPackage v) => Write(v.GetArray());
    public int ReadInt() => reader.ReadInt32();
    public uint ReadUInt() => reader.ReadUInt32();
    public long ReadLong() => reader.ReadInt64();
    public float ReadSingle() => reader.ReadSingle();
    public bool ReadBool() => reader.ReadBoolean();
    public string ReadString() => reader.ReadString();
    public byte[] ReadByteArray() { int n = reader.ReadInt32(); byte[] data = reader.ReadBytes(n); if (data.Length != n) throw new EndOfStreamException(); return data; }
    public ZDOID ReadZDOID() => new ZDOID(reader.ReadInt64(), reader.ReadUInt32());
    public ZPackage ReadPackage() => new ZPackage(ReadByteArray());
}
/// <summary>
/// One end of a connection. Two ends are joined with Pair; Invoke delivers to the other end's
/// handler for that name, with the other end as the rpc argument and packages copied.
/// </summary>
public class ZRpc
{
    ZRpc other;
    readonly Dictionary<string, Delegate> handlers = new Dictionary<string, Delegate>();
    public static void Pair(ZRpc a, ZRpc b) { a.other = b; b.other = a; }
    public void Disconnect() { if (other != null) other.other = null; other = null; }
    public bool IsConnected() => other != null;
    public void Register(string name, Action<ZRpc> f) => handlers[name] = f;
    public void Register<T>(string name, Action<ZRpc, T> f) => handlers[name] = f;
    public void Register<T1, T2>(string name, Action<ZRpc, T1, T2> f) => handlers[name] = f;
    public void Register<T1, T2, T3>(string name, Action<ZRpc, T1, T2, T3> f) => handlers[name] = f;
    public void Invoke(string method, params object[] parameters)
    {
        if (other == null || !other.handlers.TryGetValue(method, out Delegate handler)) return;
        object[] args = new object[] { other }.Concat(parameters.Select(p => p is ZPackage z ? new ZPackage(z.GetArray()) : p)).ToArray();
        // The handler runs synchronously, before Invoke returns, whereas the game's ZRpc sends the
        // call over its socket and the other end handles it later.
        try { handler.DynamicInvoke(args); }
        catch (System.Reflection.TargetInvocationException e) { UnityEngine.Debug.LogException(e.InnerException); }
    }
}
public class ZNetPeer
{
    public ZRpc m_rpc; public long m_uid; public ZDOID m_characterID; public string m_playerName = ""; public bool m_ready = true;
    public bool IsReady() => m_ready;
}
public class ZNet
{
    public static ZNet instance;
    public bool m_isServer = true;
    public readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    public ZNetPeer m_serverPeer;
    public bool IsServer() => m_isServer;
    public List<ZNetPeer> GetPeers() => m_peers;
    public ZNetPeer GetServerPeer() => m_isServer ? null : m_serverPeer;
    public long GetUID() => ZDOMan.GetSessionID();
    /// <summary>Network time follows the simulated game clock.</summary>
    public DateTime GetTime() => new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(Time.time);
}
public class ZDO
{
    public ZDOID m_uid;
    long owner;
    readonly Dictionary<string, object> values = new Dictionary<string, object>();
    public uint DataRevision { get; private set; }
    public Vector3 m_position;
    public long GetOwner() => owner;
    public void SetOwner(long uid) { if (owner != uid) { owner = uid; DataRevision++; } }
    public bool IsOwner() => owner == ZDOMan.GetSessionID();
    void Put(string key, object value) { values[key] = value; DataRevision++; }
    public void Set(string key, bool value) => Put(key, value);
    public void Set(string key, int value) => Put(key, value);
    public void Set(string key, long value) => Put(key, value);
    public void Set(string key, float value) => Put(key, value);
    public void Set(string key, string value) => Put(key, value);
    public void Set(string key, byte[] value) => Put(key, value);
    T Get<T>(string key, T fallback) => values.TryGetValue(key, out object v) && v is T t ? t : fallback;
    public bool GetBool(string key, bool fallback = false) => Get(key, fallback);
    public int GetInt(string key, int fallback = 0) => Get(key, fallback);
    public long GetLong(string key, long fallback = 0) => Get(key, fallback);
    public float GetFloat(string key, float fallback = 0f) => Get(key, fallback);
    public string GetString(string key, string fallback = "") => Get(key, fallback);
    public byte[] GetByteArray(string key, byte[] fallback = null) => Get(key, fallback);
    internal ZDO(ZDOID id, long owner) { m_uid = id; this.owner = owner; }
}
public class ZDOMan
{
    public static ZDOMan instance;
    public long m_sessionID = 1;
    uint nextId;
    readonly Dictionary<ZDOID, ZDO> zdos = new Dictionary<ZDOID, ZDO>();
    /// <summary>ZDOIDs pushed with ForceSendZDO, and to whom.</summary>
    public readonly List<(long peer, ZDOID id)> m_forced = new List<(long, ZDOID)>();
    public static long GetSessionID() => instance == null ? 0 : instance.m_sessionID;
    public ZDO CreateNewZDO(Vector3 position) { var zdo = new ZDO(new ZDOID(m_sessionID, ++nextId), m_sessionID) { m_position = position }; zdos.Add(zdo.m_uid, zdo); return zdo; }
    public ZDO GetZDO(ZDOID id) => zdos.TryGetValue(id, out ZDO zdo) ? zdo : null;
    public void DestroyZDO(ZDO zdo) => zdos.Remove(zdo.m_uid);
    /// <summary>Everything lives in this process, so the data is already where it is sent.</summary>
    public void ForceSendZDO(long peer, ZDOID id) => m_forced.Add((peer, id));
}
/// <summary>Routed calls: every handler lives in this process and receives the local session id.</summary>
public class ZNetView : MonoBehaviour
{
    ZDO m_zdo;
    readonly Dictionary<string, Delegate> handlers = new Dictionary<string, Delegate>();
    void Awake() { if (ZDOMan.instance != null) m_zdo = ZDOMan.instance.CreateNewZDO(transform.position); }
    void OnDestroy() { if (m_zdo != null) ZDOMan.instance?.DestroyZDO(m_zdo); m_zdo = null; }
    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null && this;
    public bool IsOwner() => IsValid() && m_zdo.IsOwner();
    public void ClaimOwnership() { if (IsValid()) m_zdo.SetOwner(ZDOMan.GetSessionID()); }
    public void Register(string name, Action<long> f) => handlers[name] = f;
    public void Register<T>(string name, Action<long, T> f) => handlers[name] = f;
    public void Register<T1, T2>(string name, Action<long, T1, T2> f) => handlers[name] = f;
    public void Register<T1, T2, T3>(string name, Action<long, T1, T2, T3> f) => handlers[name] = f;
    public void InvokeRPC(string method, params object[] parameters) => InvokeRPC(m_zdo == null ? 0 : m_zdo.GetOwner(), method, parameters);
    public void InvokeRPC(long target, string method, params object[] parameters)
    {
        // The target is ignored and the handler runs before InvokeRPC returns; in the game the
        // call travels through ZRoutedRpc to the target peer and runs there later.
        if (!handlers.TryGetValue(method, out Delegate handler)) return;
        try { handler.DynamicInvoke(new object[] { ZDOMan.GetSessionID() }.Concat(parameters).ToArray()); }
        catch (System.Reflection.TargetInvocationException e) { UnityEngine.Debug.LogException(e.InnerException); }
    }
}

// ---------------------------------------------------------------- world ----
public enum GlobalKeys { NoCraftCost, NoBuildCost }
public class ZoneSystem
{
    public static ZoneSystem instance;
    public readonly HashSet<GlobalKeys> m_globalKeys = new HashSet<GlobalKeys>();
    public bool GetGlobalKey(GlobalKeys key) => m_globalKeys.Contains(key);
    public void SetGlobalKey(GlobalKeys key) => m_globalKeys.Add(key);
}
public class World { public string m_name = "World"; public long m_uid; }
public class WorldGenerator { public static WorldGenerator instance; public World m_world; }
public class Game { public static Game instance; public static int m_worldLevel; }
public class Localization
{
    public static Localization instance;
    public readonly Dictionary<string, string> m_translations = new Dictionary<string, string>();
    /// <summary>
    /// The whole text is looked up as one key and returned unchanged when it is absent; the game's
    /// Localize instead replaces each $ token inside the text and shows an unknown token in square
    /// brackets.
    /// </summary>
    public string Localize(string text) => text != null && m_translations.TryGetValue(text, out string value) ? value : text;
}
public class ObjectDB
{
    public static ObjectDB instance;
    public readonly List<GameObject> m_items = new List<GameObject>();
    public GameObject GetItemPrefab(string name) => m_items.FirstOrDefault(p => p.name == name);
}

// ---------------------------------------------------------------- items ----
public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();
    public class ItemData
    {
        public enum ItemType { None, Material, Consumable, OneHandedWeapon, Bow, Shield, Helmet, Chest, Ammo = 9, Legs = 11, Hands, Trophy, TwoHandedWeapon, Torch, Misc, Shoulder, Utility, Tool, Fish = 21, AmmoNonEquipable = 23 }
        public class SharedData
        {
            public string m_name = ""; public int m_maxStackSize = 1, m_maxQuality = 1; public ItemType m_itemType = ItemType.Material;
            public bool m_questItem; public Sprite[] m_icons = { new Sprite() }; public float m_food;
        }
        public SharedData m_shared = new SharedData();
        public int m_stack = 1, m_quality = 1, m_variant, m_worldLevel;
        public float m_durability = 100f;
        public long m_crafterID; public string m_crafterName = "";
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();
        public Vector2i m_gridPos;
        public bool m_equipped, m_pickedUp;
        public GameObject m_dropPrefab;
        public ItemData Clone() { var copy = (ItemData)MemberwiseClone(); copy.m_customData = new Dictionary<string, string>(m_customData); return copy; }
        public bool IsEquipable() => m_shared.m_itemType >= ItemType.OneHandedWeapon && m_shared.m_itemType != ItemType.Trophy && m_shared.m_itemType != ItemType.Fish && m_shared.m_itemType != ItemType.Misc && m_shared.m_itemType != ItemType.AmmoNonEquipable;
        public void Save(ZPackage pkg)
        {
            pkg.Write(m_dropPrefab == null ? 0 : m_dropPrefab.name.GetStableHashCode());
            pkg.Write(m_stack); pkg.Write(m_durability); pkg.Write(m_gridPos.x); pkg.Write(m_gridPos.y); pkg.Write(m_equipped);
            pkg.Write(m_quality); pkg.Write(m_variant); pkg.Write(m_crafterID); pkg.Write(m_crafterName);
            pkg.Write(m_customData.Count);
            foreach (var pair in m_customData) { pkg.Write(pair.Key); pkg.Write(pair.Value); }
            pkg.Write(m_worldLevel); pkg.Write(m_pickedUp);
        }
        /// <summary>Reads what Save wrote into item and returns the saved prefab hash.</summary>
        public static int Load(ZPackage pkg, ItemData item, Version.Item version)
        {
            int hash = pkg.ReadInt();
            item.m_stack = pkg.ReadInt(); item.m_durability = pkg.ReadSingle(); item.m_gridPos = new Vector2i(pkg.ReadInt(), pkg.ReadInt()); item.m_equipped = pkg.ReadBool();
            item.m_quality = pkg.ReadInt(); item.m_variant = pkg.ReadInt(); item.m_crafterID = pkg.ReadLong(); item.m_crafterName = pkg.ReadString();
            int count = pkg.ReadInt();
            item.m_customData = new Dictionary<string, string>();
            for (int i = 0; i < count; i++) item.m_customData[pkg.ReadString()] = pkg.ReadString();
            item.m_worldLevel = pkg.ReadInt(); item.m_pickedUp = pkg.ReadBool();
            return hash;
        }
    }
}

public class Inventory
{
    readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    readonly string m_name;
    readonly int m_width, m_height;
    public Action m_onChanged;
    public Inventory(string name, Sprite bkg, int w, int h) { m_name = name; m_width = w; m_height = h; }
    public string GetName() => m_name;
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public int GetWidth() => m_width;
    public int GetHeight() => m_height;
    public ItemDrop.ItemData GetItemAt(int x, int y) => m_inventory.FirstOrDefault(i => i.m_gridPos.x == x && i.m_gridPos.y == y);
    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);
    public ItemDrop.ItemData GetItem(string name) => m_inventory.FirstOrDefault(i => i.m_shared.m_name == name);
    public bool HaveItem(string name) => GetItem(name) != null;
    public int NrOfItems() => m_inventory.Count;
    public bool HaveEmptySlot() => m_inventory.Count < m_width * m_height;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public int CountItems(string name, int quality = -1, bool matchWorldLevel = true) =>
        m_inventory.Where(i => i.m_shared.m_name == name && (quality < 0 || i.m_quality == quality) && (!matchWorldLevel || i.m_worldLevel >= Game.m_worldLevel)).Sum(i => i.m_stack);
    Vector2i? EmptySlot()
    {
        for (int y = 0; y < m_height; y++) for (int x = 0; x < m_width; x++) if (GetItemAt(x, y) == null) return new Vector2i(x, y);
        return null;
    }
    static bool Stacks(ItemDrop.ItemData a, ItemDrop.ItemData b) => a.m_dropPrefab == b.m_dropPrefab && a.m_quality == b.m_quality && a.m_worldLevel == b.m_worldLevel && a.m_shared.m_maxStackSize > 1;
    /// <summary>Tops up matching stacks, then fills empty slots; false when not all of it fits.</summary>
    public bool AddItem(ItemDrop.ItemData item)
    {
        int left = item.m_stack;
        foreach (var stack in m_inventory.Where(i => Stacks(i, item) && i.m_stack < i.m_shared.m_maxStackSize).ToList())
        {
            int n = Math.Min(left, stack.m_shared.m_maxStackSize - stack.m_stack);
            stack.m_stack += n; left -= n;
            if (left == 0) break;
        }
        while (left > 0 && EmptySlot() is Vector2i slot)
        {
            var copy = item.Clone();
            copy.m_stack = Math.Min(left, item.m_shared.m_maxStackSize); copy.m_gridPos = slot; copy.m_equipped = false;
            m_inventory.Add(copy); left -= copy.m_stack;
        }
        if (left > 0) item.m_stack = left;
        Changed(true, true);
        return left == 0;
    }
    /// <summary>Places amount of item at (x, y), merging with a matching stack there.</summary>
    public bool AddItem(ItemDrop.ItemData item, int amount, int x, int y)
    {
        // There is no bounds check, so a slot outside the grid is accepted, and amount is not
        // capped to item.m_stack; the game's Inventory returns false for a slot outside the grid.
        var there = GetItemAt(x, y);
        if (there != null && (!Stacks(there, item) || there.m_stack + amount > there.m_shared.m_maxStackSize)) return false;
        if (there != null) there.m_stack += amount;
        else { var copy = item.Clone(); copy.m_stack = amount; copy.m_gridPos = new Vector2i(x, y); m_inventory.Add(copy); }
        Changed(true, true);
        return true;
    }
    public ItemDrop.ItemData AddItem(GameObject prefab, int amount)
    {
        var item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_dropPrefab = prefab; item.m_stack = amount; item.m_worldLevel = Game.m_worldLevel;
        return AddItem(item) ? GetAllItems().LastOrDefault(i => i.m_dropPrefab == prefab) : null;
    }
    public bool RemoveItem(ItemDrop.ItemData item) { bool removed = m_inventory.Remove(item); if (removed) Changed(true, true); return removed; }
    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item)) return false;
        item.m_stack -= amount;
        if (item.m_stack <= 0) m_inventory.Remove(item);
        Changed(true, true);
        return true;
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RemoveItem(string name, int amount, int itemQuality = -1, bool worldLevelBased = true)
    {
        foreach (var item in m_inventory.Where(i => i.m_shared.m_name == name && (itemQuality < 0 || i.m_quality == itemQuality) && (!worldLevelBased || i.m_worldLevel >= Game.m_worldLevel)).ToList())
        {
            int n = Math.Min(item.m_stack, amount);
            item.m_stack -= n; amount -= n;
            if (item.m_stack == 0) m_inventory.Remove(item);
            if (amount == 0) break;
        }
        Changed(true, true);
    }
    /// <summary>Moves amount of item from another inventory to (x, y) here.</summary>
    public bool MoveItemToThis(Inventory from, ItemDrop.ItemData item, int amount, int x, int y)
    {
        if (!from.ContainsItem(item) || amount <= 0 || amount > item.m_stack) return false;
        if (from == this && amount == item.m_stack && GetItemAt(x, y) == null) { item.m_gridPos = new Vector2i(x, y); Changed(true, true); return true; }
        if (!AddItem(item, amount, x, y)) return false;
        from.RemoveItem(item, amount);
        return true;
    }
    /// <summary>Moves every stack of another inventory here, as far as there is room.</summary>
    public void MoveAll(Inventory from)
    {
        foreach (var item in from.GetAllItems().ToList())
        {
            var moved = item.Clone();
            if (AddItem(moved)) from.RemoveItem(item);
            else { from.RemoveItem(item, item.m_stack - moved.m_stack); }
        }
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    void Changed(bool weight, bool notify) => m_onChanged?.Invoke();
    public void Save(ZPackage pkg)
    {
        // No version number is written ahead of the count, unlike the game's Inventory.Save, which
        // starts with one.
        pkg.Write(m_inventory.Count);
        foreach (var item in m_inventory) { pkg.Write(item.m_dropPrefab.name); item.Save(pkg); }
    }
    public void Load(ZPackage pkg)
    {
        m_inventory.Clear();
        int count = pkg.ReadInt();
        for (int i = 0; i < count; i++)
        {
            GameObject prefab = ObjectDB.instance.GetItemPrefab(pkg.ReadString());
            var item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
            ItemDrop.ItemData.Load(pkg, item, (Version.Item)0);
            item.m_dropPrefab = prefab;
            m_inventory.Add(item);
        }
        Changed(false, true);
    }
}

// ---------------------------------------------------------------- pieces ----
public class Piece : MonoBehaviour
{
    public string m_name = "";
    public Requirement[] m_resources = new Requirement[0];
    public long m_creator;
    public long GetCreator() => m_creator;
    public class Requirement
    {
        public ItemDrop m_resItem; public int m_amount = 1, m_amountPerLevel = 1; public bool m_upgraderResource;
        public int GetAmount(int qualityLevel) => qualityLevel <= 1 ? m_amount : (qualityLevel - 1) * m_amountPerLevel;
    }
}
public class CraftingStation : MonoBehaviour { public string m_name = ""; public bool m_upgrader; }
public class Recipe : UnityEngine.Object
{
    public ItemDrop m_item; public int m_amount = 1; public Piece.Requirement[] m_resources = new Piece.Requirement[0];
    public bool m_requireOnlyOneIngredient; public CraftingStation m_craftingStation;
}
public enum Privacy { Private, Public }
public class Container : MonoBehaviour
{
    public string m_name = "Chest";
    public int m_width = 5, m_height = 2;
    public bool m_checkGuardStone = true;
    public float m_hoverOffset = 0.5f;
    public Privacy m_privacy = Privacy.Public;
    public Vagon m_wagon;
    /// <summary>True while the local player has this chest open.</summary>
    public bool m_openedByPlayer;
    ZNetView m_nview;
    Inventory m_inventory;
    bool m_loading;
    void Awake()
    {
        m_nview = GetComponent<ZNetView>() ?? GetComponentInParent<ZNetView>();
        m_inventory = new Inventory(m_name, null, m_width, m_height);
        m_inventory.m_onChanged += OnContainerChanged;
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.Register<long>("RequestOpen", RPC_RequestOpen);
        m_nview.Register<bool>("OpenRespons", RPC_OpenRespons);
        m_nview.Register<long>("RequestStack", RPC_RequestStack);
        m_nview.Register<bool>("StackResponse", RPC_StackResponse);
        m_nview.Register<long>("RequestTakeAll", RPC_RequestTakeAll);
        m_nview.Register<bool>("TakeAllRespons", RPC_TakeAllRespons);
        Load();
    }
    void OnDestroy() => OnDestroyed();
    [MethodImpl(MethodImplOptions.NoInlining)]
    void OnDestroyed() { }
    public Inventory GetInventory() => m_inventory;
    public bool IsInUse() => m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetBool(ZDOVars.s_inUse);
    public bool IsOpen() => IsInUse();
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetInUse(bool inUse)
    {
        if (!m_nview.IsValid() || IsInUse() == inUse) { m_openedByPlayer = inUse; return; }
        m_nview.GetZDO().Set(ZDOVars.s_inUse, inUse);
        m_openedByPlayer = inUse;
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsOwner() => m_nview.IsOwner();
    [MethodImpl(MethodImplOptions.NoInlining)]
    bool CheckAccess(long playerID) { Piece piece = GetComponent<Piece>(); return m_privacy == Privacy.Public || piece != null && piece.GetCreator() == playerID; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || !(character is Player player)) return false;
        if (m_checkGuardStone && !PrivateArea.CheckAccess(transform.position, 0f, true, false)) return true;
        if (!CheckAccess(player.GetPlayerID())) return true;
        m_nview.InvokeRPC("RequestOpen", player.GetPlayerID());
        return true;
    }
    bool Grant(long uid, long playerID) => !IsInUse() && (m_wagon == null || !m_wagon.InUse()) && CheckAccess(playerID);
    [MethodImpl(MethodImplOptions.NoInlining)]
    void RPC_RequestOpen(long uid, long playerID)
    {
        // When this end is not the owner it still answers false, and an open chest is refused even
        // to the peer that holds it. The game's handler returns without answering when it is not
        // the owner, and it lets the requesting peer reopen a chest that is in use.
        bool granted = m_nview.IsOwner() && Grant(uid, playerID);
        if (granted) m_nview.GetZDO().SetOwner(uid);
        m_nview.InvokeRPC(uid, "OpenRespons", granted);
    }
    void RPC_OpenRespons(long uid, bool granted) { if (granted && Player.m_localPlayer != null) InventoryGui.instance?.Show(this, 1); }
    public void StackAllFrom(Player player) => m_nview.InvokeRPC("RequestStack", player.GetPlayerID());
    [MethodImpl(MethodImplOptions.NoInlining)]
    void RPC_RequestStack(long uid, long playerID)
    {
        bool granted = m_nview.IsOwner() && (!IsInUse() || m_openedByPlayer) && CheckAccess(playerID);
        if (granted) m_nview.GetZDO().SetOwner(uid);
        m_nview.InvokeRPC(uid, "StackResponse", granted);
    }
    void RPC_StackResponse(long uid, bool granted) { if (granted && Player.m_localPlayer != null) StackAll(); }
    /// <summary>Moves every carried stack of an item the chest already holds into the chest.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StackAll()
    {
        Inventory bag = Player.m_localPlayer.GetInventory();
        foreach (var item in bag.GetAllItems().Where(i => !i.m_equipped && m_inventory.GetAllItems().Any(c => c.m_dropPrefab == i.m_dropPrefab)).ToList())
        {
            var moved = item.Clone();
            if (m_inventory.AddItem(moved)) bag.RemoveItem(item); else bag.RemoveItem(item, item.m_stack - moved.m_stack);
        }
    }
    public void TakeAll(Humanoid character) => m_nview.InvokeRPC("RequestTakeAll", ((Player)character).GetPlayerID());
    [MethodImpl(MethodImplOptions.NoInlining)]
    void RPC_RequestTakeAll(long uid, long playerID)
    {
        bool granted = m_nview.IsOwner() && (!IsInUse() || m_openedByPlayer) && CheckAccess(playerID);
        if (granted) m_nview.GetZDO().SetOwner(uid);
        m_nview.InvokeRPC(uid, "TakeAllRespons", granted);
    }
    void RPC_TakeAllRespons(long uid, bool granted) { if (granted && Player.m_localPlayer != null) Player.m_localPlayer.GetInventory().MoveAll(m_inventory); }
    void OnContainerChanged() { if (!m_loading && m_nview != null && m_nview.IsValid()) Save(); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    void Save() { var pkg = new ZPackage(); m_inventory.Save(pkg); m_nview.GetZDO().Set(ZDOVars.s_items, pkg.GetArray()); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    void Load()
    {
        byte[] data = m_nview.GetZDO().GetByteArray(ZDOVars.s_items);
        if (data == null) return;
        m_loading = true;
        try { m_inventory.Load(new ZPackage(data)); } finally { m_loading = false; }
    }
}
public class TombStone : MonoBehaviour { }
public class Vagon : MonoBehaviour { public bool m_inUse; public bool InUse() => m_inUse; }
public class Ship : MonoBehaviour { }
public class PrivateArea : MonoBehaviour
{
    static List<PrivateArea> m_allAreas = new List<PrivateArea>();
    public float m_radius = 10f;
    public bool m_enabled = true;
    public readonly List<long> m_permitted = new List<long>();
    void Awake() => m_allAreas.Add(this);
    void OnDestroy() => m_allAreas.Remove(this);
    bool IsEnabled() => m_enabled;
    bool IsInside(Vector3 point, float radius) => Vector3.Distance(transform.position, point) < m_radius + radius;
    bool IsPermitted(long playerID) => m_permitted.Contains(playerID);
    /// <summary>False when an enabled ward covers the point and the local player is neither its creator nor permitted.</summary>
    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false)
    {
        // The flash and wardCheck arguments are unused here, so a denied check makes no ward flash
        // as it does in the game.
        long id = Player.m_localPlayer == null ? 0 : Player.m_localPlayer.GetPlayerID();
        return m_allAreas.Where(a => a != null && a.IsEnabled() && a.IsInside(point, radius))
            .All(a => a.IsPermitted(id) || (a.GetComponent<Piece>() != null && a.GetComponent<Piece>().GetCreator() == id));
    }
}

// ---------------------------------------------------------------- characters ----
public class Character : MonoBehaviour
{
    protected ZNetView m_nview;
    protected virtual void Awake() { m_nview = GetComponent<ZNetView>(); }
    public bool IsDead() => m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetBool(ZDOVars.s_dead);
    public void SetDead(bool dead) => m_nview.GetZDO().Set(ZDOVars.s_dead, dead);
    public bool m_teleporting;
    public bool IsTeleporting() => m_teleporting;
}
public class Humanoid : Character
{
    protected Inventory m_inventory = new Inventory("Inventory", null, 8, 4);
    public Inventory GetInventory() => m_inventory;
    public bool EquipItem(ItemDrop.ItemData item) { if (!item.IsEquipable()) return false; item.m_equipped = true; return true; }
    public void UnequipItem(ItemDrop.ItemData item) { if (item != null) item.m_equipped = false; }
    /// <summary>Uses an item as the game does: equipment toggles, food is eaten.</summary>
    public bool UseItem(Inventory inventory, ItemDrop.ItemData item, bool fromInventoryGui)
    {
        inventory = inventory ?? m_inventory;
        if (!inventory.ContainsItem(item)) return false;
        if (item.IsEquipable()) { if (item.m_equipped) UnequipItem(item); else EquipItem(item); return true; }
        if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable) return inventory.RemoveItem(item, 1);
        return false;
    }
    /// <summary>Drops amount of item into the world in front of the character.</summary>
    public bool DropItem(Inventory inventory, ItemDrop.ItemData item, int amount)
    {
        // An equipped item is refused and a quest item is accepted, whereas the game unequips the
        // item before dropping it and refuses quest items.
        if (amount <= 0 || !inventory.ContainsItem(item) || item.m_equipped) return false;
        var dropped = new GameObject(item.m_dropPrefab.name, typeof(ItemDrop));
        dropped.transform.position = transform.position + Vector3.up;
        var data = item.Clone(); data.m_stack = amount;
        dropped.GetComponent<ItemDrop>().m_itemData = data;
        return inventory.RemoveItem(item, amount);
    }
}
public class Player : Humanoid
{
    public static Player m_localPlayer;
    static readonly List<Player> s_players = new List<Player>();
    public float m_maxInteractDistance = 5f;
    public bool m_noPlacementCost;
    public CraftingStation m_currentStation;
    readonly HashSet<string> m_knownMaterial = new HashSet<string>();
    public readonly List<GameObject> m_placed = new List<GameObject>();
    protected override void Awake() { base.Awake(); s_players.Add(this); }
    void OnDestroy() { s_players.Remove(this); if (m_localPlayer == this) m_localPlayer = null; }
    public void SetPlayerID(long id) => m_nview.GetZDO().Set(ZDOVars.s_playerID, id);
    public long GetPlayerID() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetLong(ZDOVars.s_playerID) : 0L;
    public static Player GetPlayer(long playerID) => s_players.FirstOrDefault(p => p != null && p.GetPlayerID() == playerID);
    public static List<Player> GetAllPlayers() => s_players;
    public bool NoCostCheat() => m_noPlacementCost;
    public CraftingStation GetCurrentCraftingStation() => m_currentStation;
    public bool IsKnownMaterial(string name) => m_knownMaterial.Contains(name);
    public void AddKnownItem(ItemDrop.ItemData item) => m_knownMaterial.Add(item.m_shared.m_name);
    public enum RequirementMode { CanBuild, IsKnown, CanAlmostBuild }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveRequirements(Piece piece, RequirementMode mode)
    {
        // mode is ignored: every mode counts resources as CanBuild does, and no crafting station
        // is checked. In the game, IsKnown checks known materials and CanAlmostBuild only checks
        // that some of each resource is held.
        if (m_noPlacementCost || ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoBuildCost)) return true;
        return piece.m_resources.All(r => r.m_resItem == null || m_inventory.CountItems(r.m_resItem.m_itemData.m_shared.m_name) >= r.m_amount);
    }
    public bool HaveRequirements(Recipe recipe, bool discover, int qualityLevel, int amount = 1) => HaveRequirementItems(recipe, discover, qualityLevel, amount);
    [MethodImpl(MethodImplOptions.NoInlining)]
    bool HaveRequirementItems(Recipe piece, bool discover, int qualityLevel, int amount)
    {
        if (m_noPlacementCost || ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoCraftCost)) return true;
        Func<Piece.Requirement, bool> have = r => r.m_resItem == null || m_inventory.CountItems(r.m_resItem.m_itemData.m_shared.m_name) >= r.GetAmount(qualityLevel) * amount;
        var used = piece.m_resources.Where(r => r.m_resItem != null && r.GetAmount(qualityLevel) > 0);
        return piece.m_requireOnlyOneIngredient ? used.Any(have) : used.All(have);
    }
    public void ConsumeResources(Piece.Requirement[] requirements, int qualityLevel, int itemQuality = -1, int multiplier = 1)
    {
        foreach (var r in requirements.Where(r => r.m_resItem != null))
        {
            int amount = r.GetAmount(qualityLevel) * multiplier;
            if (amount > 0) m_inventory.RemoveItem(r.m_resItem.m_itemData.m_shared.m_name, amount, itemQuality, true);
        }
    }
    /// <summary>Places a copy of the piece at the player's feet when its cost can be paid.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TryPlacePiece(Piece piece)
    {
        if (!HaveRequirements(piece, RequirementMode.CanBuild)) return false;
        if (!m_noPlacementCost && (ZoneSystem.instance == null || !ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoBuildCost))) ConsumeResources(piece.m_resources, 0);
        var placed = new GameObject(piece.name + "(Clone)", typeof(Piece));
        placed.transform.position = transform.position;
        placed.GetComponent<Piece>().m_creator = GetPlayerID();
        m_placed.Add(placed);
        return true;
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TakeInput() => !IsDead() && !InventoryGui.IsVisible() && !Menu.IsActive() && !Console.IsVisible() && !TextInput.IsVisible() && (Chat.instance == null || !Chat.instance.HasFocus());
}
public class PlayerController : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TakeInput() => Player.m_localPlayer != null && Player.m_localPlayer.TakeInput();
}
