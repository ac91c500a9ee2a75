/*
 * Converts game items to ItemRecords and back. Capture checks range limits, clones the item and
 * saves the clone as the payload. It also hashes a normalized copy with SHA-256, so stacks that
 * differ only in count or grid position share a fingerprint. Restore clones the catalog prefab's
 * item data and loads the payload into it. CommitEvidence checks that before and after counts
 * agree with a committed quantity.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;

namespace VikingCraftingQuickDeposit
{
    public static class NativeSnapshot
    {
        /// <summary>
        /// Item format version passed to Load when Restore reads a payload.
        /// </summary>
        const Version.Item SnapshotItemVersion=(Version.Item)109;
        public static ItemRecord Capture(ItemDrop.ItemData item,EpicLootBridge bridge)
        {
            if(item==null||item.m_shared==null||item.m_dropPrefab==null||bridge==null)throw new ArgumentException("Item is not initialized");
            // Stack and quality must each lie in 1..65535.
            if(item.m_stack<1||item.m_stack>65535||item.m_quality<1||item.m_quality>65535||item.m_customData==null)throw new ArgumentException("Item exceeds native serialization limits");
            // Durability must be finite and between 0 and
            // StorageDefaults.MaxSerializableDurability. World level and both grid coordinates
            // must lie in 0..255.
            if(float.IsNaN(item.m_durability)||float.IsInfinity(item.m_durability)||item.m_durability<0f||item.m_durability>StorageDefaults.MaxSerializableDurability||item.m_worldLevel<0||item.m_worldLevel>255||item.m_gridPos.x<0||item.m_gridPos.x>255||item.m_gridPos.y<0||item.m_gridPos.y>255)throw new ArgumentException("Item has invalid native state");
            // Every later step reads and saves this clone rather than the passed item.
            ItemDrop.ItemData snapshot=item.Clone();
            ZPackage carrier=new ZPackage();snapshot.Save(carrier);
            // The identity copy drops stack size, position and custom data from the hashed bytes.
            // Custom data is hashed separately below in sorted order.
            ItemDrop.ItemData identity=snapshot.Clone();identity.m_stack=1;identity.m_gridPos=new Vector2i(0,0);identity.m_customData=new System.Collections.Generic.Dictionary<string,string>();
            ZPackage identityPackage=new ZPackage();identity.Save(identityPackage);byte[] bytes,body;
            using(MemoryStream stream=new MemoryStream())using(BinaryWriter writer=new BinaryWriter(stream)){
                // Hashed layout: the number 1, prefab name, max stack, length-prefixed identity
                // bytes, durability, then the custom data count followed by its pairs.
                writer.Write(1);writer.Write(snapshot.m_dropPrefab.name);writer.Write(snapshot.m_shared.m_maxStackSize);
                body=identityPackage.GetArray();
                writer.Write(body.Length);writer.Write(body);writer.Write(snapshot.m_durability);writer.Write(snapshot.m_customData.Count);
                // Ordinal key order keeps the hash independent of dictionary enumeration order.
                foreach(var pair in snapshot.m_customData.OrderBy(p=>p.Key,StringComparer.Ordinal)){writer.Write(pair.Key);writer.Write(pair.Value);}
                // The writer is flushed before the stream is read so that no buffered bytes are
                // left out of the hash.
                writer.Flush();using(SHA256 sha=SHA256.Create())bytes=sha.ComputeHash(stream.ToArray());
            }
            string itemType=snapshot.m_shared.m_itemType.ToString();
            // Any item type outside these seven names counts as equipment.
            bool equipment=itemType!="Material"&&itemType!="Consumable"&&itemType!="Ammo"&&itemType!="AmmoNonEquipable"
                &&itemType!="Trophy"&&itemType!="Fish"&&itemType!="Misc";
            // The fingerprint is a 64-character uppercase hex string with no dashes.
            return new ItemRecord(snapshot.m_dropPrefab.name,BitConverter.ToString(bytes).Replace("-",""),
                snapshot.m_shared.m_maxStackSize,carrier.GetArray(),equipment,snapshot.m_customData.Count>0,bridge.Inspect(snapshot),
                snapshot.m_shared.m_questItem,snapshot.m_durability,snapshot.m_quality,bridge.IsStandardMaterialMetadata(snapshot));
        }
        public static ItemDrop.ItemData Restore(ItemRecord snapshot)
        {
            if(snapshot==null||ObjectDB.instance==null)throw new ArgumentException("Item database unavailable");
            UnityEngine.GameObject prefab=ObjectDB.instance.GetItemPrefab(snapshot.Prefab);ItemDrop drop=prefab==null?null:prefab.GetComponent<ItemDrop>();
            if(drop==null)throw new InvalidOperationException("Item prefab unavailable: "+snapshot.Prefab);
            // Load returns the stable hash of the prefab name stored in the payload. The check
            // below rejects payloads from a different prefab.
            ItemDrop.ItemData item=drop.m_itemData.Clone();int hash=ItemDrop.ItemData.Load(new ZPackage(snapshot.Payload()),item,SnapshotItemVersion);
            if(hash!=snapshot.Prefab.GetStableHashCode())throw new InvalidOperationException("Snapshot prefab mismatch");
            // Points the restored item at the catalog prefab object.
            item.m_dropPrefab=prefab;
            // When set, ExactDurability overrides the durability read from the payload.
            if(snapshot.ExactDurability.HasValue)item.m_durability=snapshot.ExactDurability.Value;
            return item;
        }
    }
    public static class CommitEvidence
    {
        /// <summary>
        /// Source must drop by exactly quantity. Craft and Build require a destination count of 0
        /// before and after, while other actions require the destination to grow by quantity. For
        /// example, depositing 5 with source 12→7 and destination 3→8 is valid.
        /// </summary>
        public static bool Valid(StorageAction action,bool terminalCommit,int quantity,int sourceBefore,int sourceAfter,int destinationBefore,int destinationAfter)
        { return Enum.IsDefined(typeof(StorageAction),action)&&terminalCommit&&quantity>0&&sourceBefore>=0&&sourceAfter>=0&&destinationBefore>=0
                &&destinationAfter>=0&&sourceBefore-sourceAfter==quantity&&(action==StorageAction.Craft||action==StorageAction.Build?destinationBefore==0&&destinationAfter==0:destinationAfter-destinationBefore==quantity); }
    }
}
