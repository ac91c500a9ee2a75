/*
 * Checks a planned set of item moves against inventory snapshots and builds the snapshots they
 * would produce, leaving the caller's records unchanged. Prepare validates in two passes: the
 * first checks each line's endpoints, revisions, source stack and unreserved quantity, and the
 * second replays the lines onto working copies to check each destination. The batch exposes the
 * original and resulting inventories, the lines and their total item count.
 */
using System;
using System.Collections.Generic;
using System.Linq;
namespace VikingCraftingQuickDeposit{
public sealed class TransferBatch{
public readonly System.Collections.ObjectModel.ReadOnlyCollection<InventoryRecord> Before;public readonly System.Collections.ObjectModel.ReadOnlyCollection<InventoryRecord> After;
public readonly System.Collections.ObjectModel.ReadOnlyCollection<TransferLine> Lines;public readonly int ItemCount;public string Purpose;
TransferBatch(List<InventoryRecord> before,List<InventoryRecord> after,List<TransferLine> lines){Before=before.AsReadOnly();After=after.AsReadOnly();Lines=lines.AsReadOnly();ItemCount=lines.Sum(l=>l.Count);}
/// <summary>
/// Items match only when prefab, identity and max stack all agree.
/// </summary>
static bool Same(ItemRecord a,ItemRecord b){return a.Prefab==b.Prefab&&a.Identity==b.Identity&&a.MaxStack==b.MaxStack;}
/// <summary>
/// Inventory ids must be unique and non-null. remaining maps inventory id to slot to count, so
/// lines drawing from one slot share its quantity: a slot of 10 with reserve 3 allows a first line
/// of 4 (4 ≤ 7, leaving 6), then rejects a second line of 4 (4 &gt; 6 − 3).
/// </summary>
public static TransferBatch Prepare(IEnumerable<InventoryRecord> inventories,IEnumerable<TransferLine> transfers){if(inventories==null||transfers==null)throw new ArgumentNullException();var source=inventories.ToList();var lines=transfers.ToList();if(source.Any(i=>i==null)||source.Select(i=>i.Id).Distinct().Count()!=source.Count||lines.Any(l=>l==null))throw new ArgumentException("Invalid batch");var byId=source.ToDictionary(i=>i.Id,StringComparer.Ordinal);var remaining=source.ToDictionary(i=>i.Id,i=>i.Stacks.ToDictionary(s=>s.Slot,s=>s.Count),StringComparer.Ordinal);
// Validate every non-destructive precondition before copying/mutating.
foreach(TransferLine line in lines){if((line.Source==line.Destination&&line.SourceSlot==line.DestinationSlot)||line.Count<=0||line.Item==null||!byId.ContainsKey(line.Source)||!byId.ContainsKey(line.Destination))throw new ArgumentException("Invalid transfer endpoints");InventoryRecord src=byId[line.Source],dst=byId[line.Destination];if(src.Revision!=line.SourceRevision||dst.Revision!=line.DestinationRevision)throw new InvalidOperationException("Inventory changed; rebuild the plan");if(line.DestinationSlot<0||line.DestinationSlot>=dst.Capacity)throw new ArgumentException("Invalid destination slot");StackRecord st=src.Stacks.FirstOrDefault(s=>s.Slot==line.SourceSlot);if(st==null||!Same(st.Item,line.Item)||st.Equipped||st.Locked||st.Item.QuestItem)throw new InvalidOperationException("Source item changed or protected");int left=remaining[src.Id][st.Slot];if(line.Count>left-st.Reserve)throw new InvalidOperationException("Insufficient unreserved source items");remaining[src.Id][st.Slot]=left-line.Count;}
// Re-simulate destination compatibility without writing the caller's records.
var working=source.ToDictionary(i=>i.Id,i=>i.Stacks.Where(s=>remaining[i.Id][s.Slot]>0).ToDictionary(s=>s.Slot,s=>new StackRecord(s.Item,s.Slot,remaining[i.Id][s.Slot],s.Reserve,s.Equipped,s.Locked,s.Hotbar)),StringComparer.Ordinal);
// Runs after every source has been drained, so a destination slot emptied by an earlier line
// counts as empty. Adding to a stack needs a stacking item and an unequipped stack, and the
// checked sum throws on overflow. For example, 15 plus 5 fits a max of 20, but a further 1 fails.
// A new stack gets reserve 0 and no flags.
foreach(TransferLine line in lines){InventoryRecord dst=byId[line.Destination];var map=working[dst.Id];var old=map.TryGetValue(line.DestinationSlot,out var current)?current:null;if(old!=null){if(!line.Item.StacksWith(old.Item)||old.Equipped||checked(old.Count+line.Count)>old.Item.MaxStack)throw new InvalidOperationException("Destination stack changed or full");map[line.DestinationSlot]=new StackRecord(old.Item,old.Slot,old.Count+line.Count,old.Reserve,old.Equipped,old.Locked,old.Hotbar);}else{if(dst.ReservedSlots.Contains(line.DestinationSlot)||line.Count>line.Item.MaxStack)throw new InvalidOperationException("Destination slot protected or full");map.Add(line.DestinationSlot,new StackRecord(line.Item,line.DestinationSlot,line.Count,0,false,false,false));}}
// Each resulting inventory keeps its original revision and settings, with its stacks sorted by
// slot.
var newInventories=source.Select(i=>new InventoryRecord(i.Id,i.Revision,i.Capacity,working[i.Id].Values.OrderBy(s=>s.Slot),i.QuickDepositEnabled,i.CraftEnabled,i.BuildEnabled,i.Priority,i.ReservedSlots)).ToList();return new TransferBatch(source,newInventories,lines);}
}
}
