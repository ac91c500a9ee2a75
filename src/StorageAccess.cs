/*
 * Decides whether a storage container may serve a given use from a position, and orders the
 * allowed containers. A container must be accessible, loaded, within range, and enabled for
 * deposit, craft or build where that use applies.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace VikingCraftingQuickDeposit
{
    public sealed class StorageLocation
    {
        public readonly InventoryRecord Inventory;
        public readonly StorageKind Kind;
        public readonly double X;
        public readonly double Y;
        public readonly double Z;
        public readonly bool Accessible;
        public readonly bool Loaded;
        public StorageLocation(InventoryRecord inventory,StorageKind kind,double x,double y,double z,bool accessible,bool loaded)
        { if(inventory==null)throw new ArgumentNullException(); Inventory=inventory;Kind=kind;X=x;Y=y;Z=z;Accessible=accessible;Loaded=loaded; }
    }
    public static class StorageAccess
    {
        /// <summary>
        /// Non-finite coordinates, non-positive radius, or inaccessible or unloaded storage return
        /// false.
        /// </summary>
        public static bool Allows(StorageLocation storage,StorageUse use,double x,double y,double z,double radius)
        { if(storage==null||!storage.Accessible||!storage.Loaded||!Finite(radius)||radius<=0d||!Finite(x)||!Finite(y)||!Finite(z)||!Finite(storage.X)||!Finite(storage.Y)||!Finite(storage.Z))return false;
            // Squared distance is compared with squared radius, and the boundary counts as inside.
            // For example, an offset of (6,8,0) with radius 10 gives 100 and is allowed.
            double dx=storage.X-x,dy=storage.Y-y,dz=storage.Z-z;if(dx*dx+dy*dy+dz*dz>radius*radius)return false;
            // Uses other than these three need only range and access.
            switch(use){ case StorageUse.QuickDeposit:return storage.Inventory.QuickDepositEnabled;case StorageUse.Craft:return storage.Inventory.CraftEnabled;case StorageUse.Build:return storage.Inventory.BuildEnabled;default:return true;}
        }
        static bool Finite(double v){return !double.IsNaN(v)&&!double.IsInfinity(v);}
        /// <summary>
        /// A null sequence throws. Higher Priority comes first, then smaller squared distance, then
        /// ordinal Id.
        /// </summary>
        public static List<InventoryRecord> Select(IEnumerable<StorageLocation> locations,StorageUse use,double x,double y,double z,double radius)
        { if(locations==null)throw new ArgumentNullException(); return locations.Where(s=>Allows(s,use,x,y,z,radius)).OrderByDescending(s=>s.Inventory.Priority)
                .ThenBy(s=>(s.X-x)*(s.X-x)+(s.Y-y)*(s.Y-y)+(s.Z-z)*(s.Z-z)).ThenBy(s=>s.Inventory.Id,StringComparer.Ordinal).Select(s=>s.Inventory).ToList(); }
    }
}
