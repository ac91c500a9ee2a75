/*
 * Plans quick deposits from one inventory into others and limits how often each player may start
 * one. DepositGate allows one pending operation per player and a cooldown counted from each
 * accepted start; callers pair TryBegin with Complete using the same operation string. ItemRecord,
 * StackRecord and InventoryRecord are validated snapshots, and DepositPolicy.Denial decides which
 * source stacks may move. DepositPlanner.Plan turns the snapshots into TransferLine entries
 * without altering them, topping up matching stacks before filling empty slots, and reports
 * skipped or unplaced stacks as text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
namespace VikingCraftingQuickDeposit{
/// <summary>
/// Operation holds the id of the player's pending operation, or null once it completes; NextAllowed
/// is the earliest time a new one may start.
/// </summary>
public sealed class DepositGate{readonly Dictionary<string,Entry> entries=new Dictionary<string,Entry>(StringComparer.Ordinal);sealed class Entry{public string Operation;public double NextAllowed;}
/// <summary>
/// Pending is checked before the cooldown, so an unfinished operation reports Pending even after
/// the cooldown has passed. The cooldown runs from the accepted start, not from completion. With a
/// 2 second cooldown, a start at 10.0 that completes at 11.0 allows the next start at 12.0.
/// </summary>
public DepositAdmission TryBegin(string player,string operation,double monotonicSeconds){if(string.IsNullOrEmpty(player)||string.IsNullOrEmpty(operation)||double.IsNaN(monotonicSeconds)||double.IsInfinity(monotonicSeconds)||monotonicSeconds<0)throw new ArgumentException("Invalid deposit admission");Entry e;if(entries.TryGetValue(player,out e)){if(e.Operation!=null)return DepositAdmission.Pending;if(monotonicSeconds<e.NextAllowed)return DepositAdmission.Cooldown;}else{e=new Entry();entries.Add(player,e);}e.Operation=operation;e.NextAllowed=monotonicSeconds+StorageDefaults.DepositCooldownSeconds;return DepositAdmission.Accepted;}
/// <summary>
/// Only a matching operation id clears the pending state, so a stale or repeated completion returns
/// false and changes nothing; the cooldown time is kept either way.
/// </summary>
public bool Complete(string player,string operation){Entry e;if(player==null||string.IsNullOrEmpty(operation)||!entries.TryGetValue(player,out e)||e.Operation!=operation)return false;e.Operation=null;return true;}
/// <summary>
/// Drops idle players whose cooldown has elapsed; TryBegin admits such a player as new, with the
/// same outcome the kept entry would have given. Keys are copied to a list first because removing
/// entries while enumerating the dictionary would throw.
/// </summary>
public void PruneCompleted(double monotonicSeconds){if(double.IsNaN(monotonicSeconds)||double.IsInfinity(monotonicSeconds)||monotonicSeconds<0)throw new ArgumentException();foreach(var k in entries.Where(p=>p.Value.Operation==null&&p.Value.NextAllowed<=monotonicSeconds).Select(p=>p.Key).ToList())entries.Remove(k);}
}
public sealed class ItemRecord{
 readonly byte[] payload;public readonly string Prefab;public readonly string Identity;public readonly int MaxStack;public readonly int Quality;public readonly bool Equipment;public readonly bool HasCustomData;public readonly bool QuestItem;public readonly bool StandardMaterialMetadata;public readonly float? ExactDurability;public readonly MagicState Magic;
 /// <summary>
 /// The payload is cloned so later changes to the caller's array do not reach the snapshot. Quality
 /// must be 1..65535, and durability, when given, must be finite and within
 /// 0..MaxSerializableDurability.
 /// </summary>
 public ItemRecord(string prefab,string identity,int maxStack,byte[] nativePayload,bool equipment,bool hasCustomData,MagicState magic,bool questItem=false,float? exactDurability=null,int quality=1,bool standardMaterialMetadata=false){if(string.IsNullOrEmpty(prefab)||string.IsNullOrEmpty(identity)||maxStack<1||nativePayload==null||nativePayload.Length==0)throw new ArgumentException("Invalid item snapshot");if(quality<1||quality>65535)throw new ArgumentException("Invalid quality");Prefab=prefab;Identity=identity;MaxStack=maxStack;Quality=quality;payload=(byte[])nativePayload.Clone();if(exactDurability.HasValue&&(float.IsNaN(exactDurability.Value)||float.IsInfinity(exactDurability.Value)||exactDurability.Value<0||exactDurability.Value>StorageDefaults.MaxSerializableDurability))throw new ArgumentException("Invalid durability");ExactDurability=exactDurability;Equipment=equipment;HasCustomData=hasCustomData;Magic=magic;QuestItem=questItem;StandardMaterialMetadata=standardMaterialMetadata;}
 /// <summary>
 /// Returns a fresh copy each call so callers cannot modify the stored bytes.
 /// </summary>
 public byte[] Payload(){return (byte[])payload.Clone();}
 /// <summary>
 /// Items that allow only one per stack never stack. Quality, durability and magic state are not
 /// compared here, only MaxStack, prefab and identity.
 /// </summary>
 public bool StacksWith(ItemRecord other){return other!=null&&MaxStack>1&&MaxStack==other.MaxStack&&Prefab==other.Prefab&&Identity==other.Identity;}
}
public sealed class StackRecord{public readonly ItemRecord Item;public readonly int Slot;public readonly int Count;public readonly int Reserve;public readonly bool Equipped;public readonly bool Locked;public readonly bool Hotbar;
 /// <summary>
 /// Count must be 1..MaxStack. A reserve above Count is accepted and leaves nothing available.
 /// </summary>
 public StackRecord(ItemRecord item,int slot,int count,int reserve=0,bool equipped=false,bool locked=false,bool hotbar=false){if(item==null||slot<0||count<1||count>item.MaxStack||reserve<0)throw new ArgumentException("Invalid stack");Item=item;Slot=slot;Count=count;Reserve=reserve;Equipped=equipped;Locked=locked;Hotbar=hotbar;}
 /// <summary>
 /// Example: Count 12 with Reserve 4 gives 8; Count 5 with Reserve 8 gives 0 rather than -3.
 /// </summary>
 public int Available{get{return Math.Max(0,Count-Reserve);}}
}
public sealed class InventoryRecord{public readonly string Id;public readonly long Revision;public readonly int Capacity;public readonly bool QuickDepositEnabled;public readonly bool CraftEnabled;public readonly bool BuildEnabled;public readonly int Priority;public readonly System.Collections.ObjectModel.ReadOnlyCollection<int> ReservedSlots;public readonly System.Collections.ObjectModel.ReadOnlyCollection<StackRecord> Stacks;
 /// <summary>
 /// Stacks must occupy distinct slots below capacity; StackRecord already rejects negative slots.
 /// Reserved slots are deduplicated, sorted and must lie inside capacity, and priority is limited
 /// to -10..10.
 /// </summary>
 public InventoryRecord(string id,long revision,int capacity,IEnumerable<StackRecord> stacks,bool quickDepositEnabled=true,bool craftEnabled=true,bool buildEnabled=true,int priority=0,IEnumerable<int> reservedSlots=null){if(string.IsNullOrEmpty(id)||revision<0||capacity<1||stacks==null)throw new ArgumentException("Invalid inventory");var l=stacks.ToList();if(l.Any(x=>x==null||x.Slot>=capacity)||l.Select(x=>x.Slot).Distinct().Count()!=l.Count)throw new ArgumentException("Invalid inventory slots");var r=(reservedSlots??Enumerable.Empty<int>()).Distinct().OrderBy(s=>s).ToList();if(priority<-10||priority>10||r.Any(s=>s<0||s>=capacity))throw new ArgumentException("Invalid inventory rules");Id=id;Revision=revision;Capacity=capacity;Stacks=l.AsReadOnly();QuickDepositEnabled=quickDepositEnabled;CraftEnabled=craftEnabled;BuildEnabled=buildEnabled;Priority=priority;ReservedSlots=r.AsReadOnly();}
}
public sealed class DepositPolicy{public bool ProtectHotbar=true;public readonly HashSet<string> Blacklist=new HashSet<string>(StringComparer.Ordinal);public readonly Dictionary<string,int> KeepCounts=new Dictionary<string,int>(StringComparer.Ordinal);public bool AllowEquipment=false;public bool AllowEnchanted=false;public bool MatchExistingPrefab=true;
 public string Denial(StackRecord stack){
  // Checks run in a fixed order and the first match becomes the reported reason; null means the
  // stack may be deposited.
  if(stack.Item.QuestItem)return "quest item";if(stack.Equipped)return "equipped";if(stack.Locked)return "locked";if(ProtectHotbar&&stack.Hotbar)return "hotbar";if(Blacklist.Contains(stack.Item.Prefab))return "blacklisted";
  // An unknown enchantment state is refused even when AllowEnchanted is set.
  if(stack.Item.Magic==MagicState.Unknown)return "unrecognized enchantment state";if(stack.Item.Magic==MagicState.Enchanted&&!AllowEnchanted)return "enchanted item protected";if(stack.Item.Equipment&&!AllowEquipment)return "equipment protected";if(stack.Available==0)return "carried reserve";return null;}
}
/// <summary>
/// Stores the source and destination revisions the plan was computed against, and the item rather
/// than the stack.
/// </summary>
public sealed class TransferLine{public readonly string Source,Destination;public readonly long SourceRevision,DestinationRevision;public readonly int SourceSlot,DestinationSlot,Count;public readonly ItemRecord Item;public TransferLine(InventoryRecord source,InventoryRecord destination,StackRecord item,int targetSlot,int count){Source=source.Id;Destination=destination.Id;SourceRevision=source.Revision;DestinationRevision=destination.Revision;SourceSlot=item.Slot;DestinationSlot=targetSlot;Count=count;Item=item.Item;}}
public sealed class DepositResult{public readonly System.Collections.ObjectModel.ReadOnlyCollection<TransferLine> Lines;public readonly System.Collections.ObjectModel.ReadOnlyCollection<string> Skips;internal DepositResult(List<TransferLine> lines,List<string> skips){Lines=lines.AsReadOnly();Skips=skips.AsReadOnly();}}
public static class DepositPlanner{
 /// <summary>
 /// Mutable copy of slot-to-item and slot-to-count maps, so space taken by earlier planned
 /// transfers is visible to later source stacks.
 /// </summary>
 sealed class Working{public InventoryRecord Inventory;public Dictionary<int,ItemRecord> Items=new Dictionary<int,ItemRecord>();public Dictionary<int,int> Counts=new Dictionary<int,int>();}
 public static DepositResult Plan(InventoryRecord source,IEnumerable<InventoryRecord> destinations,DepositPolicy policy){
  // Destinations must be non-null and distinct, and must not include the source.
  if(source==null||destinations==null||policy==null)throw new ArgumentNullException();var ds=destinations.ToList();if(ds.Any(b=>b==null||b.Id==source.Id)||ds.Select(b=>b.Id).Distinct().Count()!=ds.Count)throw new ArgumentException("Duplicate/source inventory in destinations");
  // Higher priority is tried first; OrderByDescending is stable, so ties keep the caller's order.
  ds=ds.OrderByDescending(b=>b.Priority).ToList();var working=ds.Select(b=>new Working{Inventory=b,Items=b.Stacks.ToDictionary(s=>s.Slot,s=>s.Item),Counts=b.Stacks.ToDictionary(s=>s.Slot,s=>s.Count)}).ToList();
  var lines=new List<TransferLine>();var skips=new List<string>();var toKeep=new Dictionary<string,int>(StringComparer.Ordinal);
  // Counts what already stays in the source toward each keep target: the reserved part of allowed
  // stacks plus all of denied ones. Example: target 20, an allowed stack of 15 with reserve 5 and
  // a denied hotbar stack of 10 give 15 carried, so 5 more must be held back.
  foreach(var target in policy.KeepCounts){if(target.Value<0)throw new ArgumentException("Negative carried target");var carried=source.Stacks.Where(s=>s.Item.Prefab==target.Key).Sum(s=>(long)(policy.Denial(s)==null?Math.Min(s.Count,s.Reserve):s.Count));toKeep[target.Key]=(int)Math.Max(0,target.Value-carried);}
  // The remaining keep amount is taken from allowed stacks in slot order, so lower slots are held
  // back first.
  foreach(var stack in source.Stacks.OrderBy(s=>s.Slot)){var denial=policy.Denial(stack);if(denial!=null){skips.Add(stack.Slot+": "+denial);continue;}var remain=stack.Available;int keep;if(toKeep.TryGetValue(stack.Item.Prefab,out keep)){int cover=Math.Min(remain,keep);remain-=cover;toKeep[stack.Item.Prefab]-=cover;}
   // MatchExistingPrefab looks at the destination's original stacks, not slots filled earlier in
   // this plan. This first pass tops up compatible stacks in slot order.
   foreach(var b in working){if(!b.Inventory.QuickDepositEnabled)continue;if(policy.MatchExistingPrefab&&!b.Inventory.Stacks.Any(s=>s.Item.Prefab==stack.Item.Prefab))continue;for(int slot=0;slot<b.Inventory.Capacity&&remain>0;slot++){ItemRecord it;if(!b.Items.TryGetValue(slot,out it)||!stack.Item.StacksWith(it))continue;int free=Math.Min(remain,it.MaxStack-b.Counts[slot]);if(free==0)continue;lines.Add(new TransferLine(source,b.Inventory,stack,slot,free));b.Counts[slot]+=free;remain-=free;}
    for(int slot=0;slot<b.Inventory.Capacity&&remain>0;slot++){
     // Empty, unreserved slots receive new stacks of up to MaxStack, recorded in the working view
     // so later source stacks can top them up.
     if(b.Items.ContainsKey(slot)||b.Inventory.ReservedSlots.Contains(slot))continue;int n=Math.Min(remain,stack.Item.MaxStack);lines.Add(new TransferLine(source,b.Inventory,stack,slot,n));b.Items.Add(slot,stack.Item);b.Counts.Add(slot,n);remain-=n;}
    // Lower-priority destinations are only tried while something remains.
    if(remain==0)break;}
  // Whatever no destination could take stays in the source and is reported with its slot and
  // amount.
  if(remain>0)skips.Add(stack.Slot+": "+remain+" not placed (no matching capacity)");}
 return new DepositResult(lines,skips);}
}
}
