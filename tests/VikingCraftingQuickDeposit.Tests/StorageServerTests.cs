/*
 * Runs the plugin as a dedicated server and plays a connected client whose peer owns a remote
 * player character. The client side records every settings, admission and observation reply.
 * Admissions are rate-limited per peer, and observations compare a SHA-256 of a chest's saved
 * items, waiting until the peer owns that chest.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using UnityEngine;
using Xunit;

namespace VikingCraftingQuickDeposit.Tests
{
    /// <summary>The plugin runs the dedicated server; the test plays a connected client over a paired ZRpc.</summary>
    public class StorageServerTests : HostTest
    {
        const long PeerUid = 77;
        readonly ZRpc client = new ZRpc();
        readonly List<ZPackage> settings = new List<ZPackage>();
        readonly List<(string, bool)> admissions = new List<(string, bool)>(), observed = new List<(string, bool)>();
        readonly Player character;

        public StorageServerTests() : base(batchMode: true)
        {
            Load();
            var end = new ZRpc();
            ZRpc.Pair(end, client);
            // The character's object is owned by PeerUid and linked to the peer, and admission
            // checks both.
            character = HostWorld.SpawnPlayer(2002, new Vector3(1, 0, 0), local: false);
            ZDO actor = character.GetComponent<ZNetView>().GetZDO();
            actor.SetOwner(PeerUid);
            ZNet.instance.m_peers.Add(new ZNetPeer { m_rpc = end, m_uid = PeerUid, m_characterID = actor.m_uid });
            client.Register<ZPackage>("VCQD_SettingsV1", (rpc, package) => settings.Add(package));
            client.Register<string, bool>("VCQD_AdmitReplyV1", (rpc, operation, granted) => admissions.Add((operation, granted)));
            client.Register<string, bool>("VCQD_ObservedV1", (rpc, token, accepted) => observed.Add((token, accepted)));
            Engine.Wait(0.6f);
        }

        /// <summary>
        /// Hashes the same way as the client: base64 of SHA-256 over the chest's saved items.
        /// </summary>
        static string Hash(ZDO zdo) => Convert.ToBase64String(SHA256.HashData(zdo.GetByteArray(ZDOVars.s_items)));
        static string Operation() => Guid.NewGuid().ToString("N");
        string Observe(ZDOID chest, string hash)
        {
            var package = new ZPackage();
            // A fresh operation id also serves as the observation token.
            string token = Operation();
            package.Write(token); package.Write(chest); package.Write(hash);
            client.Invoke("VCQD_ObserveV1", package);
            return token;
        }

        [Fact]
        public void HelloIsAnsweredWithTheSettingsAtMostOnceEvery3Seconds()
        {
            client.Invoke("VCQD_HelloV1", 3);
            // The second hello, sent at once, gets no reply.
            client.Invoke("VCQD_HelloV1", 3);
            ZPackage reply = Assert.Single(settings);
            Assert.Equal(3, reply.ReadInt());
            // The reply reads as version, three floats, then two flags.
            Assert.Equal(new[] { 250f, 100f, 100f }, new[] { reply.ReadSingle(), reply.ReadSingle(), reply.ReadSingle() });
            Assert.True(reply.ReadBool());
            Assert.True(reply.ReadBool());
            Engine.Wait(3.1f);
            // After the 3 s window version 4 is still unanswered, while version 1 gets 16 bytes:
            // an int and three floats, with no flags.
            client.Invoke("VCQD_HelloV1", 4);
            Assert.Single(settings);
            client.Invoke("VCQD_HelloV1", 1);
            Assert.Equal(16, settings[1].Size());
        }

        [Fact]
        public void AdmissionNeedsTheLivingCharacterOfThePeerAndAllowsOneActionEvery3Seconds()
        {
            ZDO actor = character.GetComponent<ZNetView>().GetZDO();
            string first = Operation(), second = Operation();
            actor.Set(ZDOVars.s_dead, true);
            client.Invoke("VCQD_AdmitV1", first);
            actor.Set(ZDOVars.s_dead, false);
            actor.SetOwner(PeerUid + 1);
            client.Invoke("VCQD_AdmitV1", first);
            actor.SetOwner(PeerUid);
            client.Invoke("VCQD_AdmitV1", first);
            client.Invoke("VCQD_AdmitV1", second);
            client.Invoke("VCQD_AdmitV1", "not-an-operation");
            // A dead character, or one owned by another peer, is refused. The second operation is
            // refused inside 3 s, and the malformed id gets no reply at all.
            Assert.Equal(new[] { (first, false), (first, false), (first, true), (second, false) }, admissions);
            Engine.Wait(3.1f);
            client.Invoke("VCQD_AdmitV1", second);
            Assert.Equal((second, true), admissions[4]);
        }

        [Fact]
        public void ObservationIsConfirmedOnceThePeerOwnsTheChestAndRefusedOtherwise()
        {
            Container chest = HostWorld.SpawnChest("Chest", new Vector3(2, 0, 0));
            Put(chest.GetInventory(), Wood, 5, 0, 0);
            ZDO zdo = chest.GetComponent<ZNetView>().GetZDO();
            // An unknown chest is refused at once.
            string unknown = Observe(new ZDOID(999, 999), Hash(zdo));
            Assert.Equal(new[] { (unknown, false) }, observed);
            string token = Observe(zdo.m_uid, Hash(zdo));
            // While the peer does not own the chest, the request waits rather than failing.
            Engine.Frames(3);
            Assert.Single(observed);
            zdo.SetOwner(PeerUid);
            Engine.Frame();
            Assert.Equal((token, true), observed[1]);
            string stale = Observe(zdo.m_uid, Hash(zdo));
            // Changing the chest after hashing makes the wait end in a refusal, somewhere between
            // 3.8 and 4.1 s later.
            Put(chest.GetInventory(), Wood, 1, 1, 0);
            Engine.Wait(3.8f);
            Assert.Equal(2, observed.Count);
            Engine.Wait(0.3f);
            Assert.Equal((stale, false), observed[2]);
        }
    }
}
