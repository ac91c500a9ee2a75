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
            Chainloader.Load(typeof(VikingStoryteller.Plugin).Assembly);
            Load();
            Assert.Contains("Storyteller integration: available", Log);

            Chainloader.Unload();
            Chainloader.Load(typeof(VikingStoryteller.Plugin).Assembly, typeof(NewerStoryteller).Assembly);
            Load();
            Assert.Contains("Storyteller integration: observer support detected; see Storyteller adapter status", Log);
        }

        [Fact]
        public void ReportForwardsValidServerCommitsWithTheirSourceAndRefusesTheRest()
        {
            Chainloader.Load(typeof(VikingStoryteller.Plugin).Assembly);
            var received = VikingStoryteller.Plugin.Received;
            received.Clear();
            Container chest = HostWorld.SpawnChest("Woods", Vector3.zero);
            ItemDrop.ItemData wood = Wood.m_itemData;
            var bridge = new StorytellerBridge();
            Guid commit = Guid.NewGuid();
            Assert.True(bridge.Report(7, "player:1", commit, 1, StorageAction.QuickDeposit, chest, wood, 3, true, 10, 7, 2, 5));
            Assert.True(bridge.Report(7, "player:1", commit, 2, StorageAction.Restock, chest, wood, 3, true, 10, 7, 2, 5));
            Assert.True(bridge.Report(7, "player:1", commit, 3, StorageAction.Craft, chest, wood, 3, true, 10, 7, 0, 0));
            Assert.True(bridge.Report(7, "player:1", commit, 4, StorageAction.Build, chest, wood, 3, true, 10, 7, 0, 0));
            Assert.Equal(new[] { "quick_deposit", "restock", "crafting", "building" }, received.Select(c => c.Source));
            VikingStoryteller.Plugin.Commit first = received[0];
            Assert.Equal((7L, "player:1", commit.ToString("D"), 1, 3), (first.Peer, first.Actor, first.Transaction, first.Line, first.Quantity));
            Assert.Same(chest, first.Chest);
            Assert.Same(wood, first.Item);

            // Evidence that does not add up, an unfinished commit and an empty transaction are refused.
            Assert.False(bridge.Report(7, "player:1", commit, 5, StorageAction.QuickDeposit, chest, wood, 3, true, 10, 8, 2, 5));
            Assert.False(bridge.Report(7, "player:1", commit, 5, StorageAction.Craft, chest, wood, 3, true, 10, 7, 0, 3));
            Assert.False(bridge.Report(7, "player:1", commit, 5, StorageAction.QuickDeposit, chest, wood, 3, false, 10, 7, 2, 5));
            Assert.False(bridge.Report(7, "player:1", Guid.Empty, 5, StorageAction.QuickDeposit, chest, wood, 3, true, 10, 7, 2, 5));
            // So is a call off the server.
            ZNet.instance.m_isServer = false;
            Assert.False(bridge.Report(7, "player:1", commit, 5, StorageAction.QuickDeposit, chest, wood, 3, true, 10, 7, 2, 5));
            Assert.Equal(4, received.Count);
        }
    }
}
