// The host's part, and no more: a small world, the plugin loaded the way BepInEx loads it, a few
// frames, then the quick-deposit key.
using System;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;

// Set before any plugin exists, because BaseUnityPlugin's constructor builds its .cfg path from
// Paths.ConfigPath, so the plugin's settings land under the temp folder.
Paths.ConfigPath = Path.Combine(Path.GetTempPath(), "vcqd-example", "config");
HostWorld.Start();
ItemDrop wood = HostWorld.Item("Wood", "Wood"), stone = HostWorld.Item("Stone", "Stone"), resin = HostWorld.Item("Resin", "Resin");
Player player = HostWorld.SpawnPlayer(1001, Vector3.zero);
Container woodChest = HostWorld.SpawnChest("Wood chest", new Vector3(3, 0, 2));
Container stoneChest = HostWorld.SpawnChest("Stone chest", new Vector3(-3, 0, 2));
woodChest.GetInventory().AddItem(wood.gameObject, 10);
stoneChest.GetInventory().AddItem(stone.gameObject, 5);
var bag = player.GetInventory();
bag.AddItem(wood.m_itemData.Clone(), 30, 0, 1);
bag.AddItem(stone.m_itemData.Clone(), 20, 1, 1);
bag.AddItem(resin.m_itemData.Clone(), 7, 2, 1);
// The last two numbers are the grid slot (x, y): 30 wood go to (0, 1), stone to (1, 1), resin to
// (2, 1) and these 12 wood to (0, 0), so the bag holds two separate wood stacks.
bag.AddItem(wood.m_itemData.Clone(), 12, 0, 0);

// This must come after the world, chests and player are set up, since loading adds the plugin to
// the manager object and so starts it.
Chainloader.Load(typeof(VikingCraftingQuickDeposit.Plugin).Assembly);
Engine.Frames(5);

void Show(string title)
{
    System.Console.WriteLine("== " + title);
    // Items are sorted by row (y) and then by column (x), so each inventory prints in grid order.
    foreach (var (name, inventory) in new[] { ("Player", bag), (woodChest.m_name, woodChest.GetInventory()), (stoneChest.m_name, stoneChest.GetInventory()) })
        System.Console.WriteLine($"  {name}: " + string.Join(", ", inventory.GetAllItems().OrderBy(i => i.m_gridPos.y).ThenBy(i => i.m_gridPos.x)
            .Select(i => $"{i.m_shared.m_name} x{i.m_stack} @{i.m_gridPos}")));
}
Show("Before quick deposit");
Engine.Press(KeyCode.Period);
Engine.Wait(1f);
System.Console.WriteLine("Notice: " + string.Join(" | ", GUI.Screen.Where(c => c.Kind == "Label").Select(c => c.Text)));
Show("After quick deposit");
HostWorld.Stop();
