/*
 * Tests the journal that records a pending item transfer on disk, and the gate that admits deposit
 * requests. A journal prepared with before and after images of the inventories survives being
 * reopened. It resolves only when the live inventories match an image exactly, rejects damaged
 * files and prunes old summaries. Each test works in its own temporary folder, which Dispose
 * removes.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace VikingCraftingQuickDeposit.Tests
{
    public class TransferJournalTests : IDisposable
    {
        readonly string dir = Path.Combine(Path.GetTempPath(), "vcqd-journal", Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Builds an inventory record holding one Wood stack of the given count at the given slot,
        /// or no stack when count is 0. The payload byte 7 lets the round-trip check below see that
        /// the bytes survive.
        /// </summary>
        static InventoryRecord Inv(string id, int count, int slot = 0) => new InventoryRecord(id, 0, 4,
            Enumerable.Range(0, count > 0 ? 1 : 0).Select(_ => new StackRecord(new ItemRecord("Wood", "Wood", 50, new byte[] { 7 }, false, false, MagicState.Normal), slot, count)));
        TransferJournal Prepared()
        {
            InventoryRecord bag = Inv("player:1", 5), chest = Inv("chest", 0);
            var journal = new TransferJournal(dir);
            // Journals a move of all 5 Wood from bag slot 0 into chest slot 1.
            journal.Prepare(TransferBatch.Prepare(new[] { bag, chest }, new[] { new TransferLine(bag, chest, bag.Stacks[0], 1, 5) }));
            return journal;
        }
        public void Dispose() { if (Directory.Exists(dir)) Directory.Delete(dir, true); }

        [Fact]
        public void RecordRoundTripsAndResolvesOnlyAnUnambiguousMatch()
        {
            TransferJournal journal = Prepared();
            // A fresh journal on the same folder finds the record, so the record is read from
            // disk.
            TransferJournal.PendingRecord record = new TransferJournal(dir).InspectPending();
            Assert.Equal(5, record.Items);
            StackRecord moved = record.After.Single(i => i.Id == "chest").Stacks.Single();
            Assert.Equal((1, 5, "Wood", (byte)7), (moved.Slot, moved.Count, moved.Item.Prefab, moved.Item.Payload()[0]));
            // A 3/2 split matches neither image, and a list without the chest is incomplete, so
            // both calls leave the record pending.
            Assert.False(journal.TryResolve(new[] { Inv("player:1", 3), Inv("chest", 2, 1) }, out _));
            Assert.False(journal.TryResolve(new[] { Inv("player:1", 5) }, out _));
            Assert.True(journal.HasPending);
            // An empty bag with 5 Wood in chest slot 1 is the after image, so the move resolves as
            // committed and the record is cleared.
            Assert.True(journal.TryResolve(new[] { Inv("player:1", 0), Inv("chest", 5, 1) }, out bool committed));
            Assert.True(committed);
            Assert.False(journal.HasPending);
        }

        [Fact]
        public void CorruptOrTrailingBytesRejectTheRecord()
        {
            TransferJournal journal = Prepared();
            byte[] data = File.ReadAllBytes(journal.PendingPath);
            // Three damaged copies are tried: one extra trailing zero byte, the last three bytes
            // cut off, and the second byte overwritten with 'X'.
            foreach (byte[] bad in new[] { data.Concat(new byte[] { 0 }).ToArray(), data.Take(data.Length - 3).ToArray(), data.Select((b, i) => i == 1 ? (byte)'X' : b).ToArray() })
            {
                File.WriteAllBytes(journal.PendingPath, bad);
                Assert.Throws<InvalidDataException>(() => journal.TryResolve(new[] { Inv("player:1", 0), Inv("chest", 5, 1) }, out _));
                Assert.True(journal.HasPending);
            }
        }

        [Fact]
        public void FinishKeepsThe128NewestSummaries()
        {
            TransferJournal journal = Prepared();
            // The names share one early timestamp and end 000 to 129, so they sort oldest first.
            for (int i = 0; i < 130; i++) File.WriteAllText(Path.Combine(dir, "20000101T0000000000000-" + i.ToString("D3") + ".json"), "{}");
            // Finish writes one more summary, making 131 in all. Dropping the three oldest, 000 to
            // 002, leaves 127 old files plus the new one, 128.
            journal.Finish(true);
            string[] kept = Directory.GetFiles(dir, "*.json").Select(Path.GetFileName).ToArray();
            Assert.Equal(128, kept.Length);
            Assert.DoesNotContain("20000101T0000000000000-002.json", kept);
            Assert.Contains("20000101T0000000000000-003.json", kept);
        }

        [Fact]
        public void DepositGateReportsPendingBeforeCooldownAndIgnoresAStaleId()
        {
            var gate = new DepositGate();
            Assert.Equal(DepositAdmission.Accepted, gate.TryBegin("p", "a", 100));
            // While "a" runs, a second request from "p" is Pending, even later at 104, and
            // completing the wrong id "b" changes nothing.
            Assert.Equal(DepositAdmission.Pending, gate.TryBegin("p", "b", 101));
            Assert.False(gate.Complete("p", "b"));
            Assert.Equal(DepositAdmission.Pending, gate.TryBegin("p", "b", 104));
            Assert.True(gate.Complete("p", "a"));
            // Once "a" completes, a start at 102 still falls in the cooldown after the accepted
            // start at 100, while a start at 103 is clear.
            Assert.Equal(DepositAdmission.Cooldown, gate.TryBegin("p", "c", 102));
            Assert.Equal(DepositAdmission.Accepted, gate.TryBegin("p", "c", 103));
        }
    }
}
