/*
 * Loads the plugin on a client host and on a batch-mode dedicated host. It checks the start log,
 * the written config and which methods this Harmony id patches; the server gets only chest and
 * fireplace hooks.
 */
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Xunit;

namespace VikingCraftingQuickDeposit.Tests
{
    public class StartTests : HostTest
    {
        const string Id = "RenraRel.VikingCraftingAndQuickDeposit";
        /// <summary>
        /// Names are Type.Method, de-duplicated and sorted, so the server list can be compared in
        /// order.
        /// </summary>
        static string[] Patched() => Harmony.GetAllPatchedMethods().Where(m => Harmony.GetPatchInfo(m).Owners.Contains(Id))
            .Select(m => m.DeclaringType.Name + "." + m.Name).Distinct().OrderBy(n => n).ToArray();

        [Fact]
        public void ClientStartBindsConfigAndInstallsEveryHook()
        {
            SpawnPlayer();
            Load();
            Assert.Contains("Storage search, deposit, restock and material pulls loaded. Epic Loot: absent.", Log);
            Assert.Contains("Storyteller integration: absent", Log);
            Assert.DoesNotContain("Storage initialization failed", Log);
            string cfg = System.IO.File.ReadAllText(ConfigFile);
            Assert.Contains("QuickDeposit = Period", cfg);
            Assert.Contains("ChestSearch = F + LeftControl", cfg);
            // The config holds the default key bindings and a supplies section for 1001.
            Assert.Contains("[Supplies 1001]", cfg);
            string[] patched = Patched();
            foreach (string hook in new[] { "Container.Awake", "InventoryGui.UpdateContainer", "InventoryGui.DoCrafting", "Inventory.CountItems", "Smelter.OnAddFuel",
                "CookingStation.FindCookableItem", "InventoryGrid.OnLeftDown", "ZInput.GetButtonDown", "TextInput.IsVisible", "Minimap.SetMapMode" })
                Assert.Contains(hook, patched);
            // Beyond the named hooks at least 40 patched methods are expected; on failure the
            // message lists them.
            Assert.True(patched.Length >= 40, string.Join(", ", patched));
        }

        [Fact]
        public void DedicatedServerInstallsOnlyChestAndFireHooks()
        {
            // Batch mode starts the host as a dedicated server with no local player.
            HostWorld.Start(batchMode: true);
            Load();
            Assert.Contains("Storage search, deposit, restock and material pulls loaded.", Log);
            Assert.Equal(new[] { "Container.Awake", "Container.Interact", "Container.OnDestroyed", "Container.RPC_RequestOpen", "Container.RPC_RequestStack",
                "Container.RPC_RequestTakeAll", "Fireplace.Awake" }, Patched());
        }
    }
}
