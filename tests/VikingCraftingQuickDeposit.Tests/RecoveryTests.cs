/*
 * Tests recovery after a quick deposit whose outcome the server never confirmed, which leaves
 * pending.bin in the character's journal. The constructor produces that state, then turns
 * confirmation back on so the next key press can check the recorded outcome. Recovery must
 * complete or cancel the record, clear pending.bin and refuse a record copied to another
 * character.
 */
using System.IO;
using UnityEngine;
using Xunit;

namespace VikingCraftingQuickDeposit.Tests
{
    /// <summary>A quick deposit the server never confirmed leaves pending.bin; the next key press checks it.</summary>
    public class RecoveryTests : StorageClientTest
    {
        public RecoveryTests()
        {
            // Without auto-confirm the deposit stays unconfirmed, so pending.bin remains.
            AutoConfirm = false;
            Ready();
            Deposit(5.5f);
            Assert.True(Pending);
            AutoConfirm = true;
        }

        [Fact]
        public void UnconfirmedDepositStaysPendingAndTheNextActionVerifiesIt()
        {
            Assert.Contains("Storage outcome needs recovery. Further transfers are blocked; see the plugin log.", Notice);
            Deposit();
            Assert.Contains("Previous transfer verified complete. Press again for a new action.", Notice);
            // The check made no second admission; it only observed the earlier transfer.
            Assert.Single(Admissions);
            Assert.Equal(2, Observations.Count);
            Assert.False(Pending);
            Assert.Single(Directory.GetFiles(Journal(), "*.local.bin"));
        }

        [Fact]
        public void AnotherCharactersRecordIsRefusedAndNothingMovedIsVerifiedUnchanged()
        {
            Directory.CreateDirectory(Journal(1002));
            // Copies this character's record into the journal of character 1002.
            File.Copy(Path.Combine(Journal(), "pending.bin"), Path.Combine(Journal(1002), "pending.bin"));
            Player owner = Player;
            SpawnPlayer(1002);
            Engine.Frame();
            Deposit();
            Assert.Contains("Recovery belongs to another character.", Notice);
            Player.m_localPlayer = owner;
            // Moves the 20 wood back from the chest to the owner, so storage matches the state
            // before the deposit.
            Near.GetInventory().RemoveItem("Wood", 20);
            Put(owner.GetInventory(), Wood, 20, 0, 1);
            // Waits out the deposit cooldown before pressing again.
            Engine.Wait(3f);
            Deposit();
            Assert.Contains("Previous transfer verified unchanged. Press again to try again.", Notice);
            Assert.False(Pending);
            // The single journal entry is marked cancelled.
            Assert.Contains("\"state\":\"cancelled\"", File.ReadAllText(Assert.Single(Directory.GetFiles(Journal(), "*.json"))));
        }
    }
}
