// Stand-in for the game's start-up (global namespace): the world this player hosts, with its
// network, item catalogue, screens, camera, players and chests, as the game's scene would hold them.
using BepInEx.Bootstrap;
using UnityEngine;

public static class HostWorld
{
    /// <summary>Starts an empty world; a dedicated server runs in batch mode without screens.</summary>
    public static void Start(bool batchMode = false)
    {
        Engine.Reset();
        Application.isBatchMode = batchMode;
        ZNet.instance = new ZNet();
        ZDOMan.instance = new ZDOMan();
        ZoneSystem.instance = new ZoneSystem();
        ObjectDB.instance = new ObjectDB();
        Localization.instance = new Localization();
        WorldGenerator.instance = new WorldGenerator { m_world = new World { m_uid = 4242 } };
        Game.instance = new Game();
        Game.m_worldLevel = 0;
        if (batchMode) return;
        new GameObject("_GameMain", typeof(InventoryGui), typeof(Minimap), typeof(Menu), typeof(GameCamera));
        Camera.main = new GameObject("Main Camera", typeof(Camera)).GetComponent<Camera>();
        Camera.main.transform.position = new Vector3(0f, 2f, -10f);
    }
    /// <summary>Adds an item prefab to the catalogue.</summary>
    public static ItemDrop Item(string prefab, string name, ItemDrop.ItemData.ItemType type = ItemDrop.ItemData.ItemType.Material, int maxStack = 50, int maxQuality = 1)
    {
        var go = new GameObject(prefab);
        go.SetActive(false);
        var drop = go.AddComponent<ItemDrop>();
        drop.m_itemData.m_shared = new ItemDrop.ItemData.SharedData { m_name = name, m_itemType = type, m_maxStackSize = maxStack, m_maxQuality = maxQuality };
        drop.m_itemData.m_dropPrefab = go;
        ObjectDB.instance.m_items.Add(go);
        return drop;
    }
    /// <summary>Spawns a player; the local one is the player this client controls.</summary>
    public static Player SpawnPlayer(long id, Vector3 position, bool local = true)
    {
        var go = new GameObject("Player", typeof(ZNetView), typeof(Player));
        go.transform.position = position;
        var player = go.GetComponent<Player>();
        player.SetPlayerID(id);
        if (local) Player.m_localPlayer = player;
        return player;
    }
    /// <summary>Builds a networked object holding one component of type T, woken once configured.</summary>
    public static T Spawn<T>(string name, Vector3 position, System.Action<T> configure = null) where T : Component
    {
        var go = new GameObject(name);
        go.SetActive(false);
        go.transform.position = position;
        go.AddComponent<ZNetView>();
        var component = go.AddComponent<T>();
        configure?.Invoke(component);
        go.SetActive(true);
        return component;
    }
    public static Container SpawnChest(string name, Vector3 position, int width = 5, int height = 2) =>
        Spawn<Container>(name, position, c => { c.m_name = name; c.m_width = width; c.m_height = height; });
    /// <summary>Unloads the plugins and clears the world.</summary>
    public static void Stop()
    {
        Chainloader.Unload();
        Engine.Reset();
        Player.m_localPlayer = null;
        ZNet.instance = null; ZDOMan.instance = null; ZoneSystem.instance = null; ObjectDB.instance = null;
        Localization.instance = null; WorldGenerator.instance = null; Game.instance = null;
        InventoryGui.instance = null; Minimap.instance = null; Menu.instance = null; Chat.instance = null;
        Console.m_visible = TextInput.m_visible = false;
    }
}
