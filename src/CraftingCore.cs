/*
 * Chooses which stacks in craft- or build-enabled inventories would pay for a recipe's
 * ingredients. Plan merges identical requirements and fills exact-quality groups before
 * any-quality ones. It walks the inventories in the given order and each inventory's stacks by
 * slot. It returns either every chosen ConsumptionLine or, if anything falls short, no lines and
 * the missing amounts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
namespace VikingCraftingQuickDeposit{
/// <summary>
/// A quality of -1 means any quality; every other value must lie in 1..65535, so 0 and other
/// negatives are rejected.
/// </summary>
public sealed class Ingredient{public readonly string Prefab;public readonly int Count;public readonly int Quality;public Ingredient(string prefab,int count,int quality=-1){if(string.IsNullOrEmpty(prefab)||count<=0||quality==0||quality<-1||quality>65535)throw new ArgumentException();Prefab=prefab;Count=count;Quality=quality;}}
public sealed class ConsumptionLine{public readonly InventoryRecord Inventory;public readonly StackRecord Stack;public readonly int Count;public ConsumptionLine(InventoryRecord inventory,StackRecord stack,int count){Inventory=inventory;Stack=stack;Count=count;}}
/// <summary>
/// When any ingredient is missing the partial selection is discarded, so Lines is empty unless
/// Satisfied is true.
/// </summary>
public sealed class CraftResult{public readonly bool Satisfied;public readonly System.Collections.ObjectModel.ReadOnlyCollection<ConsumptionLine> Lines;public readonly System.Collections.ObjectModel.ReadOnlyCollection<Ingredient> Missing;internal CraftResult(List<ConsumptionLine> lines,List<Ingredient> missing){Satisfied=missing.Count==0;Lines=(Satisfied?lines:new List<ConsumptionLine>()).AsReadOnly();Missing=missing.AsReadOnly();}}
public static class CraftPlanner{
 /// <summary>
 /// Custom data is only acceptable when it is flagged as standard material metadata, and only
 /// Normal magic state is consumable.
 /// </summary>
 public static bool CanConsume(StackRecord s){return !s.Equipped&&!s.Locked&&!s.Item.QuestItem&&!s.Item.Equipment&&s.Item.Magic==MagicState.Normal&&(!s.Item.HasCustomData||s.Item.StandardMaterialMetadata);}
 /// <summary>
 /// Inventory ids must be unique even among inventories the craft/build filter drops. A slot may
 /// serve several groups, so the amount earlier groups took from it is subtracted. Example: a slot
 /// with 10 available at quality 2, and requirements of 4 at quality 2 and 8 at any quality, gives
 /// 4 to the exact group, then 6 to the any group, and 2 are reported missing.
 /// </summary>
 public static CraftResult Plan(IEnumerable<InventoryRecord> inventories,IEnumerable<Ingredient> requirements,bool building=false){if(inventories==null||requirements==null)throw new ArgumentNullException();var inv=inventories.ToList();var reqs=requirements.ToList();if(inv.Any(s=>s==null)||inv.Select(s=>s.Id).Distinct().Count()!=inv.Count||reqs.Any(s=>s==null))throw new ArgumentException();inv=inv.Where(s=>building?s.BuildEnabled:s.CraftEnabled).ToList();var selected=new List<ConsumptionLine>();var missing=new List<Ingredient>();foreach(var group in reqs.GroupBy(r=>new{r.Prefab,r.Quality}).OrderBy(g=>g.Key.Quality<0?1:0)){int need=group.Sum(r=>r.Count);foreach(var inventory in inv){foreach(var stack in inventory.Stacks.OrderBy(s=>s.Slot)){if(need==0||stack.Item.Prefab!=group.Key.Prefab||(group.Key.Quality>0&&stack.Item.Quality!=group.Key.Quality)||!CanConsume(stack))continue;int chosen=selected.Where(x=>x.Inventory.Id==inventory.Id&&x.Stack.Slot==stack.Slot).Sum(x=>x.Count);int q=Math.Min(need,stack.Available-chosen);if(q<=0)continue;selected.Add(new ConsumptionLine(inventory,stack,q));need-=q;}}if(need>0)missing.Add(new Ingredient(group.Key.Prefab,need,group.Key.Quality));}
  return new CraftResult(selected,missing);}
}
}
