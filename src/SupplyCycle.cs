/*
 * Cycles a supply rule through three states on each call: blacklisted becomes targeted, targeted
 * becomes cleared, and cleared becomes blacklisted again.
 */
using System;

namespace VikingCraftingQuickDeposit
{
    public static class SupplyCycle
    {
        public static SupplyRule Next(SupplyRule rule,int stackCount)
        { if(rule==null||stackCount<1)throw new ArgumentException();
            // A rule with no target takes the smaller of stackCount and MaxStack. For example, 30
            // and 20 give a target of 20.
            if(rule.Blacklisted)return new SupplyRule(rule.Prefab,rule.Target>0?rule.Target:Math.Min(stackCount,rule.MaxStack),rule.MaxStack,false);
            if(rule.Target>0)return new SupplyRule(rule.Prefab,0,rule.MaxStack,false);
            return new SupplyRule(rule.Prefab,0,rule.MaxStack,true);
        }
    }
}
