/*
 * Exercises a restock bound to Comma with quick deposit switched off on the chest: the player
 * carries 5 wood, the chest holds 10, and the first rule row gets a target of 30.
 */
using UnityEngine;
using Xunit;

namespace VikingCraftingQuickDeposit.Tests
{
    public class RestockTests : SupplyTest
    {
        [Fact]
        public void CommaTopsUpFromAChestWithQuickDepositOffAndNamesTheShortage()
        {
            SpawnPlayer();
            var chest = HostWorld.SpawnChest("Store", new Vector3(3, 0, 2));
            Put(chest.GetInventory(), Wood, 10, 0, 0);
            Put(Player.GetInventory(), Wood, 5, 0, 1);
            Load();
            OpenRules();
            SaveTarget(0, "30");
            Engine.Press(KeyCode.Escape); Engine.Frames(2);
            ClickChestRule(chest, "Deposit");
            Engine.Press(KeyCode.Comma); Engine.Wait(1f);
            // Target 30 less the 5 carried asks for 25; the chest gives all 10, so 15 is named as
            // unavailable.
            Assert.Contains("Restocked 10 items from 1 chest. Unavailable: 15 Wood.", Labels);
            Assert.Equal(15, Count(Player.GetInventory(), Wood));
            Assert.Equal(0, Count(chest.GetInventory(), Wood));

            // Storage has no more wood: nothing to move is no failure, and the shortage is named.
            Engine.Wait(3f);
            Engine.Press(KeyCode.Comma); Engine.Wait(1f);
            Assert.Contains("Already stocked, or no supplies available. Unavailable: 15 Wood.", Labels);
        }
    }
}
