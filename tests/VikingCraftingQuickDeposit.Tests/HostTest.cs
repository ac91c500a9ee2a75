using System;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;
using VikingCraftingQuickDeposit;
using Xunit;

// The host is static, so tests never run in parallel.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VikingCraftingQuickDeposit.Tests
{
    /// <summary>Each test starts its own world with its own config folder and tears it all down.</summary>
    public abstract class HostTest : IDisposable
    {
        protected readonly string ConfigDir = Path.Combine(Path.GetTempPath(), "vcqd-tests", Guid.NewGuid().ToString("N"));
        protected ItemDrop Wood, Stone, Resin;
        protected Player Player;
        protected HostTest(bool batchMode = false)
        {
            Paths.ConfigPath = ConfigDir;
            BepInEx.Logging.Logger.Lines.Clear();
            HostWorld.Start(batchMode);
            Wood = HostWorld.Item("Wood", "Wood");
            Stone = HostWorld.Item("Stone", "Stone");
            Resin = HostWorld.Item("Resin", "Resin");
        }
        protected string ConfigFile => Path.Combine(ConfigDir, "RenraRel.VikingCraftingAndQuickDeposit.cfg");
        /// <summary>Writes the plugin's config file, as a player edits it before the game starts.</summary>
        protected void PresetConfig(string text) { Directory.CreateDirectory(ConfigDir); File.WriteAllText(ConfigFile, text); }
        protected Player SpawnPlayer(long id = 1001) => Player = HostWorld.SpawnPlayer(id, Vector3.zero);
        /// <summary>Loads the plugin the way BepInEx does and lets a couple of frames run.</summary>
        protected Plugin Load()
        {
            var plugin = (Plugin)Chainloader.Load(typeof(Plugin).Assembly).Single();
            Engine.Frames(2);
            return plugin;
        }
        protected static void Put(Inventory inventory, ItemDrop prefab, int count, int x, int y) => Assert.True(inventory.AddItem(prefab.m_itemData.Clone(), count, x, y));
        /// <summary>Selects the recipe in the crafting panel and presses Craft, then lets any gathering finish.</summary>
        protected static void Craft(Recipe recipe)
        {
            InventoryGui.instance.Show(null);
            InventoryGui.instance.SetRecipe(recipe);
            Engine.Frame();
            InventoryGui.instance.OnCraftPressed();
            Engine.Wait(2f);
        }
        protected static int Count(Inventory inventory, ItemDrop prefab) => inventory.CountItems(prefab.m_itemData.m_shared.m_name);
        /// <summary>The labels the last frame drew.</summary>
        protected static string[] Labels => GUI.Screen.Where(c => c.Kind == "Label").Select(c => c.Text).ToArray();
        protected static string Log => string.Join("\n", BepInEx.Logging.Logger.Lines);
        public virtual void Dispose()
        {
            HostWorld.Stop();
            ChestScanner.Containers.Clear();
            if (Directory.Exists(ConfigDir)) Directory.Delete(ConfigDir, true);
        }
    }
}
