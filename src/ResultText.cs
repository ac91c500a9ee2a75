/*
 * Builds the one-line status message shown after a storage action, including up to two named
 * shortages.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace VikingCraftingQuickDeposit
{
    public static class ResultText
    {
        /// <summary>
        /// Undefined enum values or negative counts throw.
        /// </summary>
        public static string Format(StorageAction action,ResultState state,int itemCount,int chestCount,IEnumerable<string> shortages=null)
        { if(!Enum.IsDefined(typeof(StorageAction),action)||!Enum.IsDefined(typeof(ResultState),state)||itemCount<0||chestCount<0)throw new ArgumentException();
            if(state==ResultState.Pending)return "Storage request pending…";
            if(state==ResultState.Failed)return "Storage request failed. Check storage before retrying.";
            // Craft and Build both read "Used".
            string verb=action==StorageAction.QuickDeposit?"Deposited":action==StorageAction.Restock?"Restocked":"Used";
            // For example, QuickDeposit with 1 item and 2 chests gives "Deposited 1 item into 2
            // chests."
            string text=state==ResultState.NoChange?(action==StorageAction.Restock?"Already stocked, or no supplies available.":"No eligible items to move."):
                string.Concat(verb," ",itemCount," item",itemCount==1?"":"s",action==StorageAction.QuickDeposit?" into ":" from ",chestCount," chest",chestCount==1?"":"s",".");
            var missing=(shortages??Enumerable.Empty<string>()).Where(s=>!string.IsNullOrWhiteSpace(s)).ToList();
            // Blank entries are dropped and at most two names are shown, so four shortages give
            // "Unavailable: A, B +2 more." A shortage list replaces the Partial notice.
            if(missing.Count>0)text+=" Unavailable: "+string.Join(", ",missing.Take(2).Select(s=>Clean(s)).ToArray())+(missing.Count>2?" +"+(missing.Count-2)+" more":"")+".";
            else if(state==ResultState.Partial)text+=" Some items could not be moved.";return text; }
        /// <summary>
        /// Angle brackets become parentheses and line breaks become spaces. Text longer than 60
        /// characters keeps its first 57 and ends with an ellipsis.
        /// </summary>
        static string Clean(string text){text=text.Replace('<','(').Replace('>',')').Replace('\n',' ').Replace('\r',' ');return text.Length<=60?text:text.Substring(0,57)+"…";}
    }
}
