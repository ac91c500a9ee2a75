/*
 * Stores favorite inventory grid cells as "x:y" strings. Indices maps them to row-major slot
 * numbers, and Encode and Decode convert the set to and from ";"-separated text.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace VikingCraftingQuickDeposit
{
    public sealed class FavoriteSlots
    {
        readonly HashSet<string> slots=new HashSet<string>(System.StringComparer.Ordinal);
        /// <summary>
        /// Coordinates outside 0..255 throw. For example, (3,12) becomes "3:12".
        /// </summary>
        static string Key(int x,int y)
        { if(x<0||y<0||x>255||y>255)throw new System.ArgumentOutOfRangeException();return x.ToString(CultureInfo.InvariantCulture)+":"+y.ToString(CultureInfo.InvariantCulture);}
        public bool Contains(int x,int y){return slots.Contains(Key(x,y));}
        public void Set(int x,int y,bool value){ string k=Key(x,y);if(value)slots.Add(k);else slots.Remove(k);}
        /// <summary>
        /// Favorites outside width by height are skipped. With width 8, cell (3,2) yields 2*8+3=19.
        /// </summary>
        public IEnumerable<int> Indices(int width,int height){ for(int y=0;y<height;y++)for(int x=0;x<width;x++)if(Contains(x,y))yield return y*width+x;}
        /// <summary>
        /// Ordinal sorting makes the output deterministic, and it puts "10:0" before "2:0".
        /// </summary>
        public string Encode(){return string.Join(";",slots.OrderBy(s=>s,System.StringComparer.Ordinal).ToArray());}
        /// <summary>
        /// Null or empty text gives an empty set. A part that lacks exactly one colon throws
        /// FormatException, and so does an empty part from a trailing ";". Non-numeric parts fail
        /// in int.Parse, and values over 255 fail in Key.
        /// </summary>
        public static FavoriteSlots Decode(string text)
        {var f=new FavoriteSlots();if(string.IsNullOrEmpty(text))return f;foreach(string part in text.Split(';')){string[] p=part.Split(':');if(p.Length!=2)throw new System.FormatException("Invalid favorite slot");f.Set(int.Parse(p[0],CultureInfo.InvariantCulture),int.Parse(p[1],CultureInfo.InvariantCulture),true);}return f;}
    }
}
