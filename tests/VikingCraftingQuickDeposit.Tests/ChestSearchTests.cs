/*
 * End-to-end tests of the chest search window. Ctrl+F opens it, and GUI texts and labels are read
 * to check listing, sorting, typed filters, rarity buttons and the refresh button. They also check
 * that game input is held back while the window is open and released when it closes. Locate must
 * leave a map pin and an outline that expire or end out of reach. Background and scan-time
 * discovery must add stored materials to the player's known list. Start spawns the chests before
 * Load so the plugin finds them on its first scan.
 */
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace VikingCraftingQuickDeposit.Tests
{
    /// <summary>The chest search window, locate and recipe discovery, driven by keys, frames and clicks.</summary>
    public class ChestSearchTests : HostTest
    {
        /// <summary>
        /// The chest at (3, 0, 4), 5 m from the origin; the locate and discovery tests use it.
        /// </summary>
        Container near;
        /// <summary>Two chests within the 250 m radius, one beyond it, then the plugin loaded.</summary>
        void Start()
        {
            SpawnPlayer();
            near = HostWorld.SpawnChest("Near chest", new Vector3(3, 0, 4));
            Put(near.GetInventory(), Wood, 10, 0, 0);
            var far = HostWorld.SpawnChest("Far chest", new Vector3(0, 0, 20));
            Put(far.GetInventory(), Stone, 30, 0, 0);
            Put(far.GetInventory(), Resin, 2, 1, 0);
            Put(HostWorld.SpawnChest("Distant chest", new Vector3(300, 0, 0)).GetInventory(), Wood, 7, 0, 0);
            Load();
        }
        /// <summary>
        /// Ctrl+F, then three frames for the scan to finish and the window to draw.
        /// </summary>
        static void Open() { Engine.Press(KeyCode.F, KeyCode.LeftControl); Engine.Frames(3); }
        /// <summary>
        /// The window counts as open while its "Refresh storage" button text is on screen.
        /// </summary>
        static bool IsOpen => GUI.Texts.Contains("Refresh storage");
        /// <summary>
        /// Result rows are the labels holding a name, two spaces and "×" with a count.
        /// </summary>
        static string[] Rows => Labels.Where(t => t.Contains("  ×")).ToArray();
        static void Act(Action act) { act(); Engine.Frames(2); }
        static LineRenderer[] Outlines => UnityEngine.Object.FindObjectsByType<LineRenderer>(FindObjectsSortMode.None);
        /// <summary>
        /// True when a coordinate lies on one face of the box along that axis, that is when
        /// |offset| equals half within 1e-3.
        /// </summary>
        static bool Edge(float offset, float half) => Math.Abs(Math.Abs(offset) - half) < 1e-3;

        [Fact]
        public void CtrlFListsStoredStacksThenQueryRarityAndOrderFilterThem()
        {
            Start();
            Open();
            // The chest at x = 300 is beyond the 250 m radius, so only two chests are counted.
            Assert.Contains("2 accessible chests · 250 m · Loaded storage", Labels);
            Assert.Equal(new[] { "Resin  ×2", "Stone  ×30", "Wood  ×10" }, Rows);
            Assert.Contains("Normal  ·  Quality 1", Labels);
            Assert.Contains("Far chest · 20 m", Labels);
            Act(() => GUI.Click("Nearest"));
            // Nearest puts the 5 m chest's wood first; the two 20 m stacks then fall back to name
            // order.
            Assert.Equal(new[] { "Wood  ×10", "Resin  ×2", "Stone  ×30" }, Rows);
            Act(() => GUI.Click("Most items"));
            Assert.Equal(new[] { "Stone  ×30", "Wood  ×10", "Resin  ×2" }, Rows);
            Act(() => GUI.Click("Name"));
            // Both tokens must match, and case is ignored: "STO" matches Stone and "normal"
            // matches its rarity.
            Act(() => GUI.Type(0, "STO normal"));
            Assert.Equal(new[] { "Stone  ×30" }, Rows);
            Act(() => GUI.Type(0, "sto wood"));
            // No row matches both "sto" and "wood", so the list is empty.
            Assert.Empty(Rows);
            Act(() => GUI.Type(0, ""));
            Act(() => GUI.Click("Magic"));
            Assert.Contains("No matching items in loaded, accessible storage.", Labels);
            Act(() => GUI.Click("Normal"));
            Assert.Equal(3, Rows.Length);
        }

        [Fact]
        public void RefreshStorageIndexesChestsBuiltSinceOpeningAndSaysSo()
        {
            Start();
            Open();
            Put(HostWorld.SpawnChest("New chest", new Vector3(5, 0, 0)).GetInventory(), Resin, 4, 0, 0);
            Engine.Frames(2);
            // A chest built after opening stays out of the list until a refresh.
            Assert.DoesNotContain("Resin  ×4", Rows);
            Act(() => GUI.Click("Refresh storage"));
            Assert.Contains("3 accessible chests · 250 m · Loaded storage", Labels);
            Assert.Contains("Resin  ×4", Rows);
            // Four loaded containers are indexed, counting the one beyond the radius, while only
            // three fall within 250 m.
            Assert.Contains("Storage index refreshed: 4 loaded containers. Search refresh queued.", Labels);
        }

        [Fact]
        public void GameInputIsBlockedWhileOpenAndEscapeShortcutOrCloseClosesIt()
        {
            Start();
            Put(Player.GetInventory(), Wood, 5, 0, 1);
            // Jump is held and scroll set before opening, so the test can see both masked while
            // open and passed through once closed.
            Engine.Hold(KeyCode.Space); ZInput.m_scroll = 1f;
            // The window is closed in turn by its Close button, by Ctrl+F again and by Escape.
            foreach (Action close in new Action[] { () => { GUI.Click("Close"); Engine.Frame(); }, () => Engine.Press(KeyCode.F, KeyCode.LeftControl), () => Engine.Press(KeyCode.Escape) })
            {
                Open();
                Assert.True(IsOpen && Cursor.visible && Cursor.lockState == CursorLockMode.None);
                Assert.Equal((false, 0f, false, true), (ZInput.GetButton("Jump"), ZInput.GetMouseScrollWheel(), Player.TakeInput(), TextInput.IsVisible()));
                Engine.Press(KeyCode.M);
                Minimap.instance.SetMapMode(Minimap.MapMode.Large);
                // Forcing the large map while the window is open is turned back to the small map.
                Assert.Equal(Minimap.MapMode.Small, Minimap.instance.m_mode);
                Engine.Press(KeyCode.Period); Engine.Wait(1f);
                // The deposit key does nothing while open, so the player keeps 5 wood.
                Assert.Equal(5, Count(Player.GetInventory(), Wood));
                // The cursor is given back on the closing frame itself.
                close();
                Assert.True(!Cursor.visible && Cursor.lockState == CursorLockMode.Locked);
                Engine.Frames(2);
                // Escape closes only the search window and opens no menu.
                Assert.False(IsOpen || Menu.IsActive());
                Assert.Equal((true, 1f, true, false), (ZInput.GetButton("Jump"), ZInput.GetMouseScrollWheel(), Player.TakeInput(), TextInput.IsVisible()));
            }
            Engine.Press(KeyCode.M);
            // With the window closed, M opens the large map and the deposit key moves all 5 wood.
            Assert.Equal(Minimap.MapMode.Large, Minimap.instance.m_mode);
            Engine.Press(KeyCode.Period); Engine.Wait(1f);
            Assert.Equal(0, Count(Player.GetInventory(), Wood));
        }

        [Fact]
        public void ShortcutDoesNothingWhileAnotherScreenHasInput()
        {
            Start();
            // Pairs of actions that put another screen in front, then take it away: menu,
            // inventory, focused chat, console and text input.
            var screens = new (Action on, Action off)[]
            {
                (() => Engine.Press(KeyCode.Escape), () => Engine.Press(KeyCode.Escape)),
                (() => InventoryGui.instance.Show(null), () => InventoryGui.instance.Hide()),
                (() => Chat.instance = new Chat { m_focused = true }, () => Chat.instance = null),
                (() => Console.m_visible = true, () => Console.m_visible = false),
                (() => TextInput.m_visible = true, () => TextInput.m_visible = false),
            };
            foreach (var (on, off) in screens)
            {
                on(); Open();
                Assert.False(IsOpen);
                off();
            }
            // F without Ctrl does not open the window.
            Engine.Press(KeyCode.F); Engine.Frame();
            Assert.False(IsOpen);
            Open();
            Assert.True(IsOpen);
        }

        [Fact]
        public void LocatePinsAndOutlinesTheChestWithItsDistanceFor20Seconds()
        {
            Start();
            Open();
            // Locate closes the window and pins the chest as a ping at its exact position.
            Act(() => GUI.Click("Locate", 2));
            Assert.False(IsOpen);
            Minimap.PinData pin = Assert.Single(Minimap.instance.m_pins);
            Assert.Equal((near.transform.position, Minimap.PinType.Ping), (pin.m_pos, pin.m_type));
            LineRenderer outline = Assert.Single(Outlines);
            Vector3[] path = Enumerable.Range(0, outline.positionCount).Select(outline.GetPosition).ToArray();
            // The path walks the 8 corners of the chest's box (1.2 × 1 × 1.2), widened by 0.06 a side.
            Assert.Equal((16, 8), (path.Length, path.Distinct().Count()));
            // The half-widths are 0.6 + 0.06 and 0.5 + 0.06, around a centre at y = 0.5.
            Assert.All(path, p => Assert.True(Edge(p.x - 3f, 0.66f) && Edge(p.z - 4f, 0.66f) && Edge(p.y - 0.5f, 0.56f), p.ToString()));
            // The label gives the distance from the origin to (3, 0, 4): √(9 + 16) = 5 m.
            Assert.Contains("Chest · 5 m", Labels);
            Engine.Wait(19f);
            Assert.Contains("Chest · 5 m", Labels);
            // At 20.5 s the pin, outline and label are all gone, while at 19 s they were still
            // shown.
            Engine.Wait(1.5f);
            Assert.Empty(Minimap.instance.m_pins);
            Assert.Empty(Outlines);
            Assert.DoesNotContain("Chest · 5 m", Labels);
        }

        [Fact]
        public void LocateEndsOnceTheChestIsOutOfReach()
        {
            Start();
            Open();
            Act(() => GUI.Click("Locate", 2));
            Assert.Single(Minimap.instance.m_pins);
            // Moving the player 300 m away puts the chest out of reach, and within two frames the
            // pin, outline and label are all removed.
            Player.transform.position = new Vector3(0, 0, -300);
            Engine.Frames(2);
            Assert.Empty(Minimap.instance.m_pins);
            Assert.Empty(Outlines);
            Assert.DoesNotContain(Labels, t => t.StartsWith("Chest"));
        }

        [Fact]
        public void BackgroundDiscoveryLearnsStoredMaterialsEvery5Seconds()
        {
            Start();
            Engine.Frames(3);
            ItemDrop flint = HostWorld.Item("Flint", "Flint"), coal = HostWorld.Item("Coal", "Coal");
            Put(near.GetInventory(), flint, 1, 1, 0);
            // Coal goes into a chest 300 m away, outside the radius, so it must never be learned.
            Put(HostWorld.SpawnChest("Distant chest", new Vector3(0, 0, 300)).GetInventory(), coal, 1, 0, 0);
            Engine.Wait(1f);
            // One second in, discovery has not run yet; by six seconds the 5-second cycle has
            // learned the flint.
            Assert.False(Player.IsKnownMaterial("Flint"));
            Engine.Wait(5f);
            Assert.True(Player.IsKnownMaterial("Flint"));
            Assert.False(Player.IsKnownMaterial("Coal"));
        }

        [Fact]
        public void SearchScanLearnsMaterialsBeforeTheNextDiscovery()
        {
            Start();
            Engine.Frames(3);
            Put(near.GetInventory(), HostWorld.Item("Flint", "Flint"), 1, 1, 0);
            Engine.Frame();
            // One frame after the flint is stored it is still unknown, so the learning seen next
            // comes from the search scan.
            Assert.False(Player.IsKnownMaterial("Flint"));
            Open();
            Assert.Contains("Flint  ×1", Rows);
            Assert.True(Player.IsKnownMaterial("Flint"));
        }

        [Fact]
        public void NothingIsLearnedWithLearnRecipesFromChestsOff()
        {
            PresetConfig("[Discovery]\nLearnRecipesFromChests = false\n");
            Start();
            // Six seconds cover a discovery cycle, and the search scan still lists three stacks,
            // yet nothing is learned.
            Engine.Wait(6f);
            Open();
            Assert.Equal(3, Rows.Length);
            Assert.False(Player.IsKnownMaterial("Wood") || Player.IsKnownMaterial("Stone"));
        }
    }
}
