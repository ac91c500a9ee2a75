/*
 * Filters search rows down to non-empty stacks within a radius that match an optional rarity and
 * every word of the query, and sorts them. SearchSlice turns a scroll offset into the range of
 * rows worth drawing. ModalInputState tracks whether a modal is open and remembers the frame in
 * which it closed.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace VikingCraftingQuickDeposit
{
    public static class ChestSearch
    {
        public static List<SearchRow> Find(IEnumerable<SearchRow> rows, string query, string rarity, double x, double y, double z, double radius)
        { if (rows == null || double.IsNaN(radius) || double.IsInfinity(radius) || radius <= 0d) throw new ArgumentException();
            // A null or blank query yields no tokens, so the All check below passes for every row.
            string[] tokens=(query??"").Trim().Split(new[]{' ','\t','\r','\n'},StringSplitOptions.RemoveEmptyEntries);
            // Each token must occur, ignoring case, in the space-joined name, prefab, rarity and
            // effects. For example, "frost sword" matches a row named "Iron Sword" whose effects
            // contain "Frost". Ties on name fall to nearer distance and then to ordinal chest id.
            return rows.Where(r=>r!=null&&r.Count>0&&r.Distance(x,y,z)<=radius
                && (string.IsNullOrEmpty(rarity)||string.Equals(r.Rarity,rarity,StringComparison.OrdinalIgnoreCase))
                && tokens.All(t=>(string.Join(" ",r.Name,r.Prefab,r.Rarity,r.Effects)).IndexOf(t,StringComparison.OrdinalIgnoreCase)>=0))
                .OrderBy(r=>r.Name,StringComparer.OrdinalIgnoreCase).ThenBy(r=>r.Distance(x,y,z)).ThenBy(r=>r.ChestId,StringComparer.Ordinal).ToList(); }
    }
    public static class SearchSlice
    {
        /// <summary>
        /// Starts two rows above the first visible row and is clamped to 0..total-1. For example,
        /// scroll 100 and row height 20 give 5-2=3.
        /// </summary>
        public static int First(int total, float scroll, float rowHeight) { return Math.Max(0,Math.Min(Math.Max(0,total-1),(int)(scroll/rowHeight)-2)); }
        /// <summary>
        /// Adds the rows the viewport holds plus five spare, capped at total. For example, first 3,
        /// viewport 200 and height 20 give 3+10+5=18.
        /// </summary>
        public static int End(int total, int first, float viewport, float rowHeight) { return Math.Min(total,first+(int)Math.Ceiling(viewport/rowHeight)+5); }
    }
    public sealed class ModalInputState
    { public bool IsOpen{get;private set;} int closedFrame=-1; public void Open(){IsOpen=true;}
      public void Close(int frame){ if(IsOpen){IsOpen=false;closedFrame=frame;}}
      /// <summary>
      /// Input is still blocked on the frame recorded by Close, not only while the modal is open.
      /// </summary>
      public bool Blocks(int frame){ return IsOpen||frame==closedFrame;} }
}
