/*
 * Keeps per-prefab supply rules, each a keep target no larger than its max stack plus a blacklist
 * flag, and copies them into a DepositPolicy. Set drops rules whose target is 0 and that are not
 * blacklisted, so Get then answers with a default rule. Encode writes one semicolon-separated row
 * per rule in prefab order, and Decode rebuilds the rules from that text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
namespace VikingCraftingQuickDeposit{
public sealed class SupplyRule{public readonly string Prefab;public readonly int Target;public readonly int MaxStack;public readonly bool Blacklisted;
public SupplyRule(string prefab,int target,int maxStack,bool blacklisted){if(string.IsNullOrEmpty(prefab)||maxStack<1||target<0||target>maxStack)throw new ArgumentException("Invalid supply rule");Prefab=prefab;Target=target;MaxStack=maxStack;Blacklisted=blacklisted;}}
public sealed class SupplyPreferences{readonly Dictionary<string,SupplyRule> rules=new Dictionary<string,SupplyRule>(StringComparer.Ordinal);
public IEnumerable<SupplyRule> Rules{get{return rules.Values.OrderBy(r=>r.Prefab,StringComparer.Ordinal);}}
/// <summary>
/// Clamps the stored target to the current max stack, so a saved target of 50 with currentMax 20
/// yields target 20 and max 20. An unknown prefab gets target 0 and is not blacklisted.
/// </summary>
public SupplyRule Get(string prefab,int currentMax){SupplyRule r;return rules.TryGetValue(prefab,out r)?new SupplyRule(prefab,Math.Min(r.Target,currentMax),currentMax,r.Blacklisted):new SupplyRule(prefab,0,currentMax,false);}
public void Set(SupplyRule rule){if(rule==null)throw new ArgumentNullException();if(rule.Target==0&&!rule.Blacklisted)rules.Remove(rule.Prefab);else rules[rule.Prefab]=rule;}
/// <summary>
/// Only adds to the policy, so entries already there stay. A blacklisted rule with a target above 0
/// sets both the blacklist entry and the keep count.
/// </summary>
public void Apply(DepositPolicy policy){foreach(var r in Rules){if(r.Blacklisted)policy.Blacklist.Add(r.Prefab);if(r.Target>0)policy.KeepCounts[r.Prefab]=r.Target;}}
public string Encode(){return string.Join(";",Rules.Select(r=>Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(r.Prefab))+","+r.Target.ToString(CultureInfo.InvariantCulture)+","+r.MaxStack.ToString(CultureInfo.InvariantCulture)+","+(r.Blacklisted?"1":"0")).ToArray());}
/// <summary>
/// The strict UTF-8 decoder throws on invalid bytes, and bad numbers surface as exceptions from
/// int.Parse or the SupplyRule constructor.
/// </summary>
public static SupplyPreferences Decode(string value){var p=new SupplyPreferences();if(string.IsNullOrEmpty(value))return p;foreach(string row in value.Split(';')){string[] f=row.Split(',');if(f.Length!=4||(f[3]!="0"&&f[3]!="1"))throw new FormatException("Invalid saved supply preferences");string prefab=new System.Text.UTF8Encoding(false,true).GetString(Convert.FromBase64String(f[0]));if(p.rules.ContainsKey(prefab))throw new FormatException("Duplicate supply rule");p.Set(new SupplyRule(prefab,int.Parse(f[1],CultureInfo.InvariantCulture),int.Parse(f[2],CultureInfo.InvariantCulture),f[3]=="1"));}return p;}}
}
