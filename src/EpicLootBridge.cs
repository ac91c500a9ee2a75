/*
 * Reads optional magic-item data from a loaded EpicLoot assembly through reflection. Discover
 * looks up a static GetMagicItem(ItemData) method and records the outcome in Status as "absent",
 * "unsupported" or "available". Describe and Inspect run Discover when Status is still null and
 * return defaults that depend on the status. An exception while invoking the method turns Status
 * into "unsupported" for all later calls. IsStandardMaterialMetadata returns false unless Status
 * is "available".
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace VikingCraftingQuickDeposit
{
    public sealed class EpicLootBridge
    {
        public string Status{get;private set;}
        /// <summary>
        /// Set only by Discover. It stays null unless the method with the exact ItemData parameter
        /// was found.
        /// </summary>
        MethodInfo getMagic;
        public sealed class Description { public string Rarity="Normal"; public string Effects=""; }
        /// <summary>
        /// Status is reset to "absent" first, so a missing assembly leaves it there. A missing type
        /// or method, or any exception, gives "unsupported".
        /// </summary>
        public void Discover()
        { getMagic=null;Status="absent";
            try { Assembly a=AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(assembly=>assembly.GetName().Name=="EpicLoot"); if(a==null)return;
                Type t=a.GetType("EpicLoot.ItemDataExtensions"); if(t!=null)getMagic=t.GetMethod("GetMagicItem",BindingFlags.Public|BindingFlags.Static,null,new[]{typeof(ItemDrop.ItemData)},null);
                Status=getMagic==null?"unsupported":"available";
            }catch{Status="unsupported";}
        }
        /// <summary>
        /// Checks for a public field first and then a property. Returns null when the object has
        /// neither.
        /// </summary>
        static object Read(object value,string member)
        { FieldInfo f=value.GetType().GetField(member); if(f!=null)return f.GetValue(value);
            PropertyInfo p=value.GetType().GetProperty(member); return p==null?null:p.GetValue(value,null); }
        public Description Describe(ItemDrop.ItemData item)
        { if(Status==null)Discover();Description d=new Description(); if(Status=="absent")return d; if(Status!="available"){d.Rarity="Unknown";return d;}
            // A null magic object means an ordinary item, so the default description is returned.
            try { object magic=getMagic.Invoke(null,new object[]{item}); if(magic==null)return d;
                // A missing Rarity throws, so the catch below marks the bridge unsupported.
                object rarity=Read(magic,"Rarity"); if(rarity==null)throw new InvalidOperationException("Rarity unavailable");d.Rarity=Convert.ToString(rarity);
                object raw=Read(magic,"Effects"); System.Collections.IEnumerable e=raw as System.Collections.IEnumerable; List<string> values=new List<string>();
                // Each effect becomes "EffectType EffectValue", with the value formatted in the
                // invariant culture. Collection stops after 64 entries.
                if(e!=null)foreach(object effect in e){ values.Add(Convert.ToString(Read(effect,"EffectType"))+" "+Convert.ToString(Read(effect,"EffectValue"),CultureInfo.InvariantCulture));if(values.Count>=64)break;}
                d.Effects=string.Join(", ",values.ToArray());return d;
            }catch{Status="unsupported";d.Rarity="Unknown";return d;}
        }
        /// <summary>
        /// Uses the same status mapping as Describe but returns one of three states. A non-null
        /// magic object counts as Enchanted.
        /// </summary>
        public MagicState Inspect(ItemDrop.ItemData item)
        { if(Status==null)Discover(); if(Status=="absent")return MagicState.Normal; if(Status!="available")return MagicState.Unknown;
            try { return getMagic.Invoke(null,new object[]{item})==null?MagicState.Normal:MagicState.Enchanted; }
            catch { Status="unsupported"; return MagicState.Unknown; }
        }
        /// <summary>
        /// Builds 24 names, four prefixes times six rarities, such as "ShardEpic".
        /// </summary>
        static readonly HashSet<string> StandardMaterials=new HashSet<string>(new[]{"Dust","Essence","Reagent","Shard"}.SelectMany(prefix=>new[]{"Magic","Rare","Epic","Legendary","Mythic","Ancient"}.Select(rarity=>prefix+rarity)),StringComparer.Ordinal);
        /// <summary>
        /// Returns true only for a non-magic Material item whose prefab is one of these names and
        /// whose custom data exactly equals that of the catalog prefab. Empty custom data returns
        /// false.
        /// </summary>
        public bool IsStandardMaterialMetadata(ItemDrop.ItemData item)
        { if(Status!="available"||item==null||item.m_dropPrefab==null||item.m_shared==null||item.m_shared.m_itemType!=ItemDrop.ItemData.ItemType.Material||item.m_customData==null||item.m_customData.Count==0)return false;
            string prefix=item.m_dropPrefab.name;if(!StandardMaterials.Contains(prefix))return false;
            // The item's drop prefab must be the very object registered in ObjectDB under that
            // name.
            UnityEngine.GameObject catalog=ObjectDB.instance==null?null:ObjectDB.instance.GetItemPrefab(prefix);if(catalog==null||catalog!=item.m_dropPrefab||Inspect(item)!=MagicState.Normal)return false;
            ItemDrop prefab=catalog.GetComponent<ItemDrop>();var customData=prefab==null?null:prefab.m_itemData.m_customData;
            // Equal counts plus every catalog key present with the same value make the two
            // dictionaries equal.
            return customData!=null&&customData.Count==item.m_customData.Count&&customData.All(p=>item.m_customData.ContainsKey(p.Key)&&item.m_customData[p.Key]==p.Value);
        }
    }
}
