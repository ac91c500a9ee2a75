/*
 * Unit tests of the rules under the chest search window. They cover how ChestSearch.Find filters
 * and orders rows, how SearchSlice bounds the drawn range, ModalInputState's blocking frames, the
 * StorageInput.Allowed gate, and ChestScanner's cache and chest exclusions. Most tests call the
 * rules directly on plain values. The scanner tests spawn chests and drain the Scan enumerator at
 * once.
 */
using System;
using System.Collections;
using System.Linq;
using UnityEngine;
using Xunit;

namespace VikingCraftingQuickDeposit.Tests
{
    /// <summary>The rules the chest search window rests on: filtering, slicing, input blocking and the chest scan.</summary>
    public class ChestSearchRuleTests : HostTest
    {
        /// <summary>
        /// The prefab is the name with spaces removed, which is why a query of "ironsword" can
        /// match "Iron sword".
        /// </summary>
        static SearchRow Row(string name, double x, string chest = "a", string rarity = "Normal", string effects = "", int count = 1) =>
            new SearchRow { Name = name, Prefab = name.Replace(" ", ""), ChestId = chest, Rarity = rarity, Effects = effects, Count = count, X = x };
        /// <summary>
        /// Searches around the origin with radius 10 and returns each hit as name@X followed by the
        /// chest id, for example "Iron@10a".
        /// </summary>
        static string[] Names(string query, string rarity, params SearchRow[] rows) => ChestSearch.Find(rows, query, rarity, 0, 0, 0, 10).Select(r => r.Name + "@" + r.X + r.ChestId).ToArray();

        [Fact]
        public void FindKeepsCountedRowsInRadiusMatchingRarityAndEveryToken()
        {
            // The row at 10.5 lies outside radius 10, the row with count 0 counts as empty, and
            // the null entry must be skipped without error.
            SearchRow[] rows = { Row("Iron sword", 3, rarity: "Magic", effects: "ModifyDamage 5"), Row("Bronze sword", 4), Row("Iron", 10), Row("Iron", 10.5), Row("Iron", 1, count: 0), null };
            // Matching ignores case, so "IRON" finds both iron rows within range.
            Assert.Equal(new[] { "Iron@10a", "Iron sword@3a" }, Names("IRON", "", rows));
            // Every token must match: "sword" matches the name and "damage" matches the effects
            // text "ModifyDamage 5".
            Assert.Equal(new[] { "Iron sword@3a" }, Names("sword damage", "", rows));
            Assert.Equal(new[] { "Iron sword@3a" }, Names("ironsword", "", rows));
            // A blank query matches everything, and the rarity filter ignores case.
            Assert.Equal(new[] { "Iron sword@3a" }, Names(" ", "magic", rows));
            // Null query and rarity apply no filter, leaving the three counted rows within range.
            Assert.Equal(3, Names(null, null, rows).Length);
        }

        [Fact]
        public void FindOrdersByNameThenDistanceThenChest()
        {
            Assert.Equal(new[] { "axe@9b", "Iron@2b", "Iron@5a", "Iron@5b" },
                Names("", "", Row("Iron", 5, "b"), Row("Iron", 5, "a"), Row("Iron", 2, "b"), Row("axe", 9, "b")));
        }

        [Fact]
        public void FindRefusesMissingRowsAndABadRadius()
        {
            Assert.Throws<ArgumentException>(() => ChestSearch.Find(null, "", "", 0, 0, 0, 10));
            // A zero, NaN or infinite radius is refused, just as a null row array is.
            foreach (double radius in new[] { 0d, double.NaN, double.PositiveInfinity })
                Assert.Throws<ArgumentException>(() => ChestSearch.Find(new SearchRow[0], "", "", 0, 0, 0, radius));
        }

        [Fact]
        public void SliceStartsTwoRowsAboveTheScrollAndStaysInRange()
        {
            // 500 / 25 = 20 rows scrolled past, minus two gives 18; the start is clamped to 9
            // (count − 1) for 10 rows and to 0 for none.
            Assert.Equal((18, 0, 9, 0), (SearchSlice.First(100, 500f, 25f), SearchSlice.First(100, 0f, 25f), SearchSlice.First(10, 500f, 25f), SearchSlice.First(0, 500f, 25f)));
            // The end is 27 for 100 rows and is capped at the row count when fewer remain.
            Assert.Equal((27, 20), (SearchSlice.End(100, 18, 100f, 25f), SearchSlice.End(20, 18, 100f, 25f)));
        }

        [Fact]
        public void ModalBlocksWhileOpenAndOnTheFrameItClosed()
        {
            var modal = new ModalInputState();
            Assert.False(modal.Blocks(1));
            modal.Open();
            Assert.True(modal.Blocks(1));
            modal.Close(5);
            // Input stays blocked on the frame the window closed (5) and is released on the next
            // frame (6).
            Assert.Equal((false, true, false), (modal.IsOpen, modal.Blocks(5), modal.Blocks(6)));
            modal.Close(7);
            // Closing again when already closed does not block that frame.
            Assert.False(modal.Blocks(7));
        }

        [Fact]
        public void StorageKeysNeedALivingPlayerAndNoOtherScreen()
        {
            // The first flag is a living player; each of the other seven, set alone, must refuse
            // storage keys.
            Assert.True(StorageInput.Allowed(true, false, false, false, false, false, false, false));
            Assert.False(StorageInput.Allowed(false, false, false, false, false, false, false, false));
            for (int i = 0; i < 7; i++)
            {
                bool[] f = Enumerable.Range(0, 7).Select(j => j == i).ToArray();
                Assert.False(StorageInput.Allowed(true, f[0], f[1], f[2], f[3], f[4], f[5], f[6]), "blocker " + i);
            }
        }

        static ChestScanner Scan(ChestScanner scanner, Player player)
        {
            // Radius 50, with an error callback that throws so any reported scan error fails the
            // test.
            IEnumerator run = scanner.Scan(player, 50f, false, new EpicLootBridge(), e => throw new Exception(e));
            while (run.MoveNext()) { }
            return scanner;
        }
        /// <summary>
        /// Sorted so the check does not depend on the order rows come back in.
        /// </summary>
        static string[] Stacks(ChestScanner scanner) => scanner.Rows.Select(r => r.Name + "×" + r.Count).OrderBy(n => n).ToArray();

        [Fact]
        public void ScannerDropsCachedRowsOfAnInvalidatedChest()
        {
            SpawnPlayer();
            Container chest = HostWorld.SpawnChest("Chest", new Vector3(3, 0, 4));
            Put(chest.GetInventory(), Wood, 10, 0, 0);
            var scanner = new ChestScanner(); scanner.Seed();
            Assert.Equal(new[] { "Wood×10" }, Stacks(Scan(scanner, Player)));
            Put(chest.GetInventory(), Stone, 3, 1, 0);
            // Without an invalidation the cached rows are reused, so the newly added stone does
            // not show.
            Assert.Equal(new[] { "Wood×10" }, Stacks(Scan(scanner, Player)));
            scanner.Invalidate(chest);
            Assert.Equal(new[] { "Stone×3", "Wood×10" }, Stacks(Scan(scanner, Player)));
            // A change while a scan is under way keeps that scan's rows out of the cache.
            IEnumerator run = scanner.Scan(Player, 50f, false, new EpicLootBridge(), e => { });
            scanner.Invalidate(chest);
            Assert.True(run.MoveNext());
            // Changing the chest and invalidating again while the scan is still running must not
            // be hidden by rows that scan collected.
            Put(chest.GetInventory(), Resin, 1, 2, 0); scanner.Invalidate(chest);
            while (run.MoveNext()) { }
            Assert.Equal(new[] { "Resin×1", "Stone×3", "Wood×10" }, Stacks(Scan(scanner, Player)));
        }

        [Fact]
        public void ScannerLeavesOutChestsThePlayerCannotUse()
        {
            SpawnPlayer();
            void Chest(string name, Vector3 at, Action<Container> configure = null) =>
                Put(HostWorld.Spawn<Container>(name, at, c => { c.m_name = name; configure?.Invoke(c); }).GetInventory(), Wood, 1, 0, 0);
            Chest("Open", new Vector3(3, 0, 4));
            // Distance from the origin is 51, just past the 50 m scan radius.
            Chest("Beyond radius", new Vector3(0, 0, 51));
            Chest("Private", new Vector3(0, 0, 5), c => c.m_privacy = Privacy.Private);
            Chest("Grave", new Vector3(0, 0, 6), c => c.gameObject.AddComponent<TombStone>());
            // A ward placed at the same spot as the next chest excludes that chest.
            HostWorld.Spawn<PrivateArea>("Ward", new Vector3(0, 0, -20));
            Chest("Warded", new Vector3(0, 0, -20));
            Chest("Carried", new Vector3(0, 0, 1), c => c.transform.SetParent(Player.transform));
            var scanner = new ChestScanner(); scanner.Seed();
            Scan(scanner, Player);
            // Only the plain chest within range counts; the private, grave, warded and
            // player-carried chests are dropped along with the far one.
            Assert.Equal(1, scanner.Chests);
            Assert.Equal(new[] { "Open" }, scanner.Rows.Select(r => r.ChestName).ToArray());
        }
    }
}
