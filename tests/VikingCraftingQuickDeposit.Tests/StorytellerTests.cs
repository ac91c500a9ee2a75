/*
 * Loads the Storyteller add-on through the chainloader and checks the integration status logged at
 * start, then the commits it receives. A quick deposit reports one line per chest stack touched,
 * all sharing one transaction, and a crafting pull reports the chest it drew from.
 */
using System;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;
using Xunit;

namespace VikingCraftingQuickDeposit.Tests
{
    /// <summary>The host loads the Storyteller add-on in each of these tests.</summary>
    [Collection(AddOnsLast.Collection)]
    public class StorytellerTests : HostTest
    {
        /// <summary>A newer Storyteller build, as the chainloader lists it.</summary>
        [BepInPlugin("RenraRel.VikingStoryteller", "Viking Storyteller", "0.4.8")]
        public class NewerStoryteller : BaseUnityPlugin { }

        [Fact]
        public void StartShowsTheStorytellerStatusForTheListedVersion()
        {
            // The add-on's own assembly on its own gives the plain available status.
            Chainloader.Load(typeof(VikingStoryteller.Plugin).Assembly);
            Load();
            Assert.Contains("Storyteller integration: available", Log);

            Chainloader.Unload();
            // Also loading an assembly that lists Storyteller at 0.4.8 switches the status to
            // observer support.
            Chainloader.Load(typeof(VikingStoryteller.Plugin).Assembly, typeof(NewerStoryteller).Assembly);
            Load();
            Assert.Contains("Storyteller integration: observer support detected; see Storyteller adapter status", Log);
        }

        [Fact]
        public void CommittedDepositsAndCraftingPullsReachTheStoryteller()
        {
            Chainloader.Load(typeof(VikingStoryteller.Plugin).Assembly);
            // Received collects every commit the add-on gets; it is cleared so only this test's
            // commits count.
            var received = VikingStoryteller.Plugin.Received;
            received.Clear();
            ItemDrop club = HostWorld.Item("Club", "Club", ItemDrop.ItemData.ItemType.OneHandedWeapon, 1);
            SpawnPlayer();
            Container chest = HostWorld.SpawnChest("Store", new Vector3(2, 0, 0));
            Put(chest.GetInventory(), Wood, 5, 0, 0);
            Put(chest.GetInventory(), Stone, 20, 1, 0);
            Put(Player.GetInventory(), Wood, 10, 0, 1);
            Put(Player.GetInventory(), Stone, 3, 1, 1);
            Load();

            Engine.Press(KeyCode.Period);
            Engine.Wait(1f);
            Assert.Contains("Deposited 13 items into 1 chest.", Labels);
            // Each line carries the chest's merged stack, 5 + 10 = 15 wood and 20 + 3 = 23 stone,
            // while Quantity below is the amount moved.
            Assert.Equal(new[] { "quick_deposit 0 Wood x15", "quick_deposit 1 Stone x23" }, received.Select(c => c.Source + " " + c.Line + " " + c.Item.m_shared.m_name + " x" + c.Item.m_stack));
            Assert.Equal(new[] { 10, 3 }, received.Select(c => c.Quantity));
            Assert.All(received, c => Assert.Same(chest, c.Chest));
            // The reported item is the chest's own item object, not a copy.
            Assert.Same(chest.GetInventory().GetItemAt(0, 0), received[0].Item);
            Assert.Equal((ZNet.instance.GetUID(), "1001"), (received[1].Peer, received[1].Actor));
            // Both lines belong to one deposit transaction.
            Assert.Equal(received[0].Transaction, received[1].Transaction);

            received.Clear();
            Craft(new Recipe { m_item = club, m_resources = new[] { new Piece.Requirement { m_resItem = Wood, m_amount = 5 } } });
            Assert.Equal(1, Count(Player.GetInventory(), club));
            VikingStoryteller.Plugin.Commit pull = Assert.Single(received);
            // Crafting the club takes the 5 wood from the chest, which is reported as one pull.
            Assert.Equal(("crafting", 5), (pull.Source, pull.Quantity));
            Assert.Same(chest, pull.Chest);

            // Evidence that does not add up is refused.
            Assert.False(new StorytellerBridge().Report(7, "1001", Guid.NewGuid(), 0, StorageAction.QuickDeposit, chest, Wood.m_itemData, 3, true, 10, 8, 2, 5));
        }
    }
}
