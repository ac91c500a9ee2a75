/*
 * Runs the plugin as a client against a scripted server on the other end of a paired ZRpc. The
 * base constructor registers the server side: hellos are counted, admission requests are recorded
 * and optionally granted, and observation requests are checked against a SHA-256 of the chest's
 * saved items. A deposit proceeds only after valid settings arrive. It then waits for admission,
 * applies locally and finishes once the observation is confirmed, leaving a pending journal file
 * until then.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using UnityEngine;
using Xunit;

namespace VikingCraftingQuickDeposit.Tests
{
    /// <summary>The plugin runs on a client; the test plays the server over a paired ZRpc.</summary>
    public abstract class StorageClientTest : HostTest
    {
        protected readonly ZRpc Server = new ZRpc();
        protected readonly List<string> Admissions = new List<string>(), Observations = new List<string>();
        protected int Hellos;
        protected bool AutoAdmit = true, AutoConfirm = true;
        protected readonly Container Near, Far;

        protected StorageClientTest()
        {
            // Clearing m_isServer and setting m_serverPeer makes the game see this host as a
            // client whose server is the paired ZRpc.
            ZNet.instance.m_isServer = false;
            var end = new ZRpc();
            ZRpc.Pair(end, Server);
            ZNet.instance.m_serverPeer = new ZNetPeer { m_rpc = end, m_uid = 9 };
            ZNet.instance.m_peers.Add(ZNet.instance.m_serverPeer);
            Server.Register<int>("VCQD_HelloV1", (rpc, version) => Hellos++);
            Server.Register<string>("VCQD_AdmitV1", (rpc, operation) => { Admissions.Add(operation); if (AutoAdmit) Admit(operation, true); });
            Server.Register<ZPackage>("VCQD_ObserveV1", (rpc, package) =>
            {
                string token = package.ReadString();
                ZDO chest = ZDOMan.instance.GetZDO(package.ReadZDOID());
                // The hash covers the chest's current saved items, so any change after the client
                // hashed makes the observation disagree; an unknown chest never matches.
                bool same = chest != null && package.ReadString() == Convert.ToBase64String(SHA256.HashData(chest.GetByteArray(ZDOVars.s_items)));
                Observations.Add(token);
                if (AutoConfirm) Confirm(token, same);
            });
            SpawnPlayer();
            Near = HostWorld.SpawnChest("Near", new Vector3(1, 0, 0));
            Far = HostWorld.SpawnChest("Far", new Vector3(5, 0, 0));
            Put(Near.GetInventory(), Wood, 10, 0, 0);
            Put(Far.GetInventory(), Stone, 10, 0, 0);
            Put(Player.GetInventory(), Wood, 20, 0, 1);
            Put(Player.GetInventory(), Stone, 10, 1, 1);
        }

        protected void Admit(string operation, bool granted) => Server.Invoke("VCQD_AdmitReplyV1", operation, granted);
        protected void Confirm(string token, bool accepted) => Server.Invoke("VCQD_ObservedV1", token, accepted);
        protected void Settings(int version, float radius, params bool[] flags)
        {
            // Written as version, radius, two values fixed at 100, then the flags, in the order
            // the server sends them.
            var package = new ZPackage();
            package.Write(version); package.Write(radius); package.Write(100f); package.Write(100f);
            foreach (bool flag in flags) package.Write(flag);
            Server.Invoke("VCQD_SettingsV1", package);
        }
        /// <summary>Loads the plugin and sends it the settings of a server with a 2 m deposit range.</summary>
        protected void Ready() { Load(); Settings(3, 2f, true, true); }
        protected void Deposit(float seconds = 1f) { Engine.Press(KeyCode.Period); Engine.Wait(seconds); }
        protected string Journal(long player = 1001) => Path.Combine(ConfigDir, "VikingCraftingAndQuickDeposit", "4242", player.ToString());
        /// <summary>
        /// pending.bin exists while an applied transfer awaits the server's confirmation.
        /// </summary>
        protected bool Pending => File.Exists(Path.Combine(Journal(), "pending.bin"));
        protected string Notice => string.Join(" | ", Labels);
    }

    public class StorageClientTests : StorageClientTest
    {
        [Fact]
        public void HelloEvery15sAndReadyOnlyOnValidSettingsWithTheServerRanges()
        {
            Load();
            Assert.Equal(1, Hellos);
            // Each is rejected in turn: version 4, a negative radius, and only one flag.
            Settings(4, 2f, true, true);
            Settings(3, -2f, true, true);
            Settings(3, 2f, true);
            Deposit();
            Assert.Contains("Waiting for the server's storage support. This mod is required on both client and server.", Notice);
            Assert.Empty(Admissions);
            Settings(3, 2f, true, true);
            Deposit();
            // Near is 1 m away and inside the 2 m range, while Far at 5 m is not, so only the wood
            // moves and the stone stays.
            Assert.Contains("Deposited 20 items into 1 chest.", Notice);
            Assert.Equal(30, Count(Near.GetInventory(), Wood));
            Assert.Equal(10, Count(Player.GetInventory(), Stone));
            // With the two one-second deposits this brings the time since load to 16 s, past the
            // next 15 s hello.
            Engine.Wait(14f);
            Assert.Equal(2, Hellos);
        }

        [Fact]
        public void DepositWaitsForAdmissionAndFinishesOnlyOnceTheServerConfirms()
        {
            AutoAdmit = AutoConfirm = false;
            Ready();
            Deposit();
            Admit(Admissions[0], false);
            Engine.Frame();
            Assert.Contains("Server cooldown or storage connection unavailable. No items moved.", Notice);
            Engine.Wait(3f);
            Deposit();
            Assert.Equal(2, Admissions.Count);
            // Nothing moves before admission is granted.
            Assert.Equal(20, Count(Player.GetInventory(), Wood));
            Admit(Admissions[1], true);
            Engine.Frames(3);
            string token = Assert.Single(Observations);
            Assert.Equal(30, Count(Near.GetInventory(), Wood));
            // The chest already shows the deposit, yet the journal stays pending until the token
            // is confirmed.
            Assert.True(Pending);
            Confirm(token, true);
            Engine.Frames(2);
            Assert.Contains("Deposited 20 items into 1 chest.", Notice);
            Assert.False(Pending);
            Assert.Single(Directory.GetFiles(Journal(), "*.json"));
        }
    }
}
