// Stand-in for the optional Storyteller add-on: a plugin that keeps every storage commit it is told of.
using System.Collections.Generic;
using BepInEx;

namespace VikingStoryteller
{
    [BepInPlugin("RenraRel.VikingStoryteller", "Viking Storyteller", "0.4.7")]
    public class Plugin : BaseUnityPlugin
    {
        public sealed class Commit
        {
            public long Peer; public string Actor, Transaction, Source; public int Line, Quantity;
            public Container Chest; public ItemDrop.ItemData Item;
        }
        public static readonly List<Commit> Received = new List<Commit>();
        public static bool RecordStorageCommitV1(long peer, string actor, string transaction, int line, string source, Container chest, ItemDrop.ItemData item, int quantity)
        {
            Received.Add(new Commit { Peer = peer, Actor = actor, Transaction = transaction, Line = line, Source = source, Chest = chest, Item = item, Quantity = quantity });
            return true;
        }
    }
}
