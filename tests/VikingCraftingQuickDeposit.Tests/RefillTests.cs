/*
 * Host tests of refilling stations from storage. Using a station with nothing carried pulls one
 * item from a nearby chest into it, and an Alt-use toggles automatic fire fuel that tops a fire up
 * over time. World spawns the player and a chest stocked with 5 each of wood, ore, raw meat and
 * resin. Pulls checks one manual use, and Fuel reads the fuel value each station keeps in its
 * network data. The later tests cover items refused for custom data, stations already full, and
 * fires whose fuel lease another operation holds.
 */
using System;
using UnityEngine;
using Xunit;

namespace VikingCraftingQuickDeposit.Tests
{
    /// <summary>Manual refill and automatic fire fuel from storage (jobs 13 and 14).</summary>
    public class RefillTests : HostTest
    {
        Container chest;
        ItemDrop Ore, Meat;
        void World()
        {
            Ore = HostWorld.Item("Ore", "Ore"); Meat = HostWorld.Item("RawMeat", "Raw meat", ItemDrop.ItemData.ItemType.Consumable);
            SpawnPlayer();
            chest = HostWorld.SpawnChest("Chest", new Vector3(2f, 0f, 0f));
            Put(chest.GetInventory(), Wood, 5, 0, 0); Put(chest.GetInventory(), Ore, 5, 1, 0);
            Put(chest.GetInventory(), Meat, 5, 2, 0); Put(chest.GetInventory(), Resin, 5, 3, 0);
            Load();
        }
        static Switch Switch() => new GameObject("Switch", typeof(Switch)).GetComponent<Switch>();
        static float Fuel(Component station) => station.GetComponent<ZNetView>().GetZDO().GetFloat(ZDOVars.s_fuel);
        /// <summary>
        /// A fire fed with wood whose fuel tops out at max; the tests show it begins with 1 fuel.
        /// </summary>
        Fireplace Fire(float max = 10f) => HostWorld.Spawn<Fireplace>("Fire", new Vector3(1f, 0f, 0f), f => { f.m_fuelItem = Wood; f.m_maxFuel = max; });
        /// <summary>Uses a station with nothing carried: the use returns at once, then one item comes from the chest and goes in.</summary>
        void Pulls(Func<bool> use, ItemDrop item)
        {
            // After the use the chest must hold exactly one fewer, and none may remain carried.
            int stored = Count(chest.GetInventory(), item);
            // The use returns false at once because nothing is carried; the pull completes over
            // the next frames.
            Assert.False(use());
            Engine.Frames(10);
            Assert.Equal(stored - 1, Count(chest.GetInventory(), item));
            Assert.Equal(0, Count(Player.GetInventory(), item));
        }

        [Fact]
        public void EveryStationPullsOneItemFromStorageAndAddsIt()
        {
            World();
            var at = new Vector3(1f, 0f, 1f);
            var smelter = HostWorld.Spawn<Smelter>("Smelter", at, s => { s.m_addWoodSwitch = Switch(); s.m_addOreSwitch = Switch(); s.m_fuelItem = Wood; s.m_conversion.Add(new Smelter.ItemConversion { m_from = Ore, m_to = Stone }); });
            var fire = Fire();
            var cook = HostWorld.Spawn<CookingStation>("Cooking", at, c => { c.m_addFuelSwitch = Switch(); c.m_addFoodSwitch = Switch(); c.m_fuelItem = Wood; c.m_conversion.Add(new CookingStation.ItemConversion { m_from = Meat, m_to = Stone }); });
            var shield = HostWorld.Spawn<ShieldGenerator>("Shield", at, g => { g.m_addFuelSwitch = Switch(); g.m_fuelItems.Add(Resin); });

            Pulls(() => smelter.m_addWoodSwitch.Interact(Player, false, false), Wood);
            Assert.Equal(1f, Fuel(smelter));
            Pulls(() => smelter.m_addOreSwitch.Interact(Player, false, false), Ore);
            Assert.Equal("Ore", smelter.GetQueuedOre(0));
            Pulls(() => fire.Interact(Player, false, false), Wood);
            // The fire starts at 1 fuel, so one pulled wood brings it to 2.
            Assert.Equal(2f, Fuel(fire));
            Pulls(() => cook.m_addFuelSwitch.Interact(Player, false, false), Wood);
            Assert.Equal(1f, Fuel(cook));
            Pulls(() => cook.m_addFoodSwitch.Interact(Player, false, false), Meat);
            Assert.Equal("RawMeat", cook.GetSlot(0));
            Pulls(() => shield.m_addFuelSwitch.Interact(Player, false, false), Resin);
            Assert.Equal(1f, Fuel(shield));
        }

        [Fact]
        public void AltUseTogglesAutomaticFuelAndToggledFiresAreRefuelledEveryThreeSecondsUpToMax()
        {
            World();
            var fire = Fire(3f);
            Assert.Contains("Automatic fuel: <color=grey>Off", fire.GetHoverText());
            Engine.Wait(4f);
            // With automatic fuel off, four seconds pass without any refuel.
            Assert.Equal(1f, Fuel(fire));
            Engine.Hold(KeyCode.LeftAlt);
            // The Alt-use only toggles automatic fuel; it adds nothing by itself.
            Assert.False(fire.Interact(Player, false, true));
            Engine.Release(KeyCode.LeftAlt);
            Assert.Equal(1f, Fuel(fire));
            Assert.Contains("Automatic fuel: <color=green>On", fire.GetHoverText());
            Engine.Wait(3f);
            // One refuel arrives after 3 seconds.
            Assert.Equal(2f, Fuel(fire));
            Engine.Wait(12f);
            // Twelve more seconds bring only one more wood, because a max of 3 caps it; the chest
            // gives 2 of its 5.
            Assert.Equal(3f, Fuel(fire));
            Assert.Equal(3, Count(chest.GetInventory(), Wood));
            Assert.Equal(0, Count(Player.GetInventory(), Wood));
        }

        [Fact]
        public void NonOrdinaryItemIsRefusedAndAFullStationIsNotRefilled()
        {
            World();
            var smelter = HostWorld.Spawn<Smelter>("Smelter", new Vector3(1f, 0f, 1f), s => { s.m_addWoodSwitch = Switch(); s.m_fuelItem = Wood; });
            var marked = Wood.m_itemData.Clone();
            // Custom data makes this wood a non-ordinary item.
            marked.m_customData["crafterName"] = "Someone";
            Assert.True(Player.GetInventory().AddItem(marked, 1, 0, 0));
            // The marked wood is refused, and the chest's plain wood is not pulled in its place.
            Assert.False(smelter.m_addWoodSwitch.UseItem(Player, Player.GetInventory().GetItemAt(0, 0)));
            Engine.Frames(10);
            Assert.Equal(0f, Fuel(smelter));
            Assert.Equal(1, Count(Player.GetInventory(), Wood));
            Assert.Equal(5, Count(chest.GetInventory(), Wood));

            Player.GetInventory().RemoveItem(Player.GetInventory().GetItemAt(0, 0));
            // A fire with a max of 1 is already full at its starting fuel, so nothing is pulled.
            var full = Fire(1f);
            Assert.False(full.Interact(Player, false, false));
            Engine.Frames(10);
            Assert.Equal(1f, Fuel(full));
            Assert.Equal(0, Count(Player.GetInventory(), Wood));
            Assert.Equal(5, Count(chest.GetInventory(), Wood));
        }

        [Fact]
        public void AFireLeasedToAnotherOperationIsNotRefuelledUntilTheLeaseEnds()
        {
            World();
            var fire = Fire();
            Engine.Hold(KeyCode.LeftAlt);
            fire.Interact(Player, false, true);
            Engine.Release(KeyCode.LeftAlt);
            var view = fire.GetComponent<ZNetView>();
            string other = Guid.NewGuid().ToString("N");
            // Another operation's id takes the fire's fuel lease.
            view.InvokeRPC("VCQD_FuelOwner_v1", other, Player.GetPlayerID());
            Assert.Equal(other, view.GetZDO().GetString("VCQD_FuelLease_v1"));
            Engine.Wait(10f);
            // Ten seconds pass with automatic fuel on, yet the leased fire gets no fuel.
            Assert.Equal(1f, Fuel(fire));
            Assert.Equal(other, view.GetZDO().GetString("VCQD_FuelLease_v1"));
            Engine.Wait(4f);
            // Four seconds after that, the lease has ended and one refuel arrives.
            Assert.Equal(2f, Fuel(fire));
        }
    }
}
