/*
 * Keeps a crash-recovery journal for inventory transfers. Prepare writes the before and after
 * inventory states to pending.bin through a temporary file and a move, so the record exists before
 * the transfer is applied. After a restart, TryResolve reads that record back under strict bounds
 * checks and compares it with the live inventories to decide whether the transfer landed. Finish
 * then writes a JSON state note, archives the pending record as a .local.bin file and prunes old
 * archives. The operation field links Prepare or MatchPending to Finish, which refuses to run
 * while it is empty.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace VikingCraftingQuickDeposit {
public sealed class TransferJournal {
    private readonly string directory, pending;
    private string operation;
    public bool HasPending { get { return File.Exists(pending); } }
    public string PendingPath { get { return pending; } }
    /// <summary>
    /// Any read or match exception is rethrown as InvalidDataException. A false return leaves
    /// pending.bin in place and nothing is finished.
    /// </summary>
    public bool TryResolve(IEnumerable<InventoryRecord> current,out bool committed){ try { if(!MatchPending(current,out committed)) return false; Finish(committed); return true; } catch(Exception ex) { throw new InvalidDataException("Corrupt or untrusted storage recovery record", ex); } }
    public bool MatchPending(IEnumerable<InventoryRecord> current,out bool committed) {
        committed=false;
        var p=InspectPending();
        var actual=current.ToList();
        // Nulls, a count different from Before, or repeated ids make the live set unusable for
        // matching, so the outcome stays undecided.
        if (actual.Any(i=>i==null) || actual.Count!=p.Before.Count || actual.Select(i=>i.Id).Distinct().Count()!=actual.Count) return false;
        // Each expected inventory must have a live inventory with the same id and equal contents.
        // A missing id hands null to SameContents. Ids beginning with "player:" pass true as the
        // third argument.
        Func<List<InventoryRecord>,bool> same=expected=>expected.All(e=>NativeTransfer.SameContents(e,actual.FirstOrDefault(a=>a.Id==e.Id),e.Id.StartsWith("player:",StringComparison.Ordinal)));
        bool old=same(p.Before);
        bool next=same(p.After);
        // If both sides match, or neither does, the live state cannot tell whether the transfer
        // happened, so nothing is decided.
        if (old==next) return false;
        operation=p.Operation;
        committed=next;
        return true;
    }
    /// <summary>
    /// The directory is resolved to a full path once, so the pending, temporary and archive paths
    /// all sit under the same absolute directory.
    /// </summary>
    public TransferJournal(string directory){ this.directory=Path.GetFullPath(directory); pending=Path.Combine(this.directory,"pending.bin"); }
    public PendingRecord InspectPending(){ return ReadRecord(pending); }
    public static PendingRecord ReadRecord(string path){
        using(var input=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read)) using(var reader=new BinaryReader(input,Encoding.UTF8)) {
            // The 32 MiB size cap is checked before anything else is read, then the leading marker
            // string must equal the one Prepare writes.
            if(input.Length>32*1024*1024 || reader.ReadString()!="VCQD1") throw new InvalidDataException("Invalid recovery record");
            var r=new PendingRecord{Operation=reader.ReadString(),Utc=new DateTime(reader.ReadInt64(),DateTimeKind.Utc),Items=reader.ReadInt32()};
            Guid id;
            if(!Guid.TryParseExact(r.Operation,"N",out id) || r.Items<0) throw new InvalidDataException("Invalid recovery header");
            r.Before=ReadInventories(reader); r.After=ReadInventories(reader);
            // Every byte must be consumed, and both endpoint lists must name the same set of
            // inventory ids.
            if(input.Position!=input.Length || !r.Before.Select(i=>i.Id).OrderBy(s=>s).SequenceEqual(r.After.Select(i=>i.Id).OrderBy(s=>s))) throw new InvalidDataException("Invalid recovery endpoints");
            return r;
        }
    }
    /// <summary>
    /// Reads one Int32 and throws unless it lies within the inclusive range min..max.
    /// </summary>
    private static int Bounded(BinaryReader reader,int min,int max){ int v=reader.ReadInt32(); if(v<min||v>max) throw new InvalidDataException("Recovery field outside bounds"); return v; }
    private static List<InventoryRecord> ReadInventories(BinaryReader reader){
        int count=Bounded(reader,1,512); var result=new List<InventoryRecord>();
        for(int n=0;n<count;n++){
            // The stack count may not exceed capacity. Each slot must lie in 0..cap-1, so a
            // capacity of 4 allows slots 0 to 3.
            string id=reader.ReadString(); long rev=reader.ReadInt64(); int cap=Bounded(reader,1,65536); int stackCount=Bounded(reader,0,cap); var stacks=new List<StackRecord>();
            // A payload shorter than its declared length throws. Only the serialized fields are
            // restored; every other constructor argument is a fixed value.
            for(int i=0;i<stackCount;i++){ int slot=Bounded(reader,0,cap-1),qty=Bounded(reader,1,65535); string prefab=reader.ReadString(),identity=reader.ReadString(); int max=Bounded(reader,1,65535); float? dur=reader.ReadBoolean()?reader.ReadSingle():(float?)null; int pl=Bounded(reader,1,2097152); byte[] p=reader.ReadBytes(pl); if(p.Length!=pl) throw new EndOfStreamException(); stacks.Add(new StackRecord(new ItemRecord(prefab,identity,max,p,false,true,MagicState.Unknown,false,dur,1,false),slot,qty,0,false,false,false)); }
            result.Add(new InventoryRecord(id,rev,cap,stacks,true,true,true,0,null));
        }
        // Duplicate inventory ids within one side are rejected.
        if(result.Select(i=>i.Id).Distinct().Count()!=result.Count) throw new InvalidDataException("Duplicate recovery endpoints");
        return result;
    }
    public void Prepare(TransferBatch batch) {
        if(batch==null) throw new ArgumentNullException();
        Directory.CreateDirectory(directory);
        // A new record cannot be prepared until the existing pending record is finished.
        if(HasPending) throw new InvalidOperationException("An earlier storage operation requires reconciliation");
        operation=Guid.NewGuid().ToString("N");
        var temp=Path.Combine(directory,operation+".tmp");
        try {
            // CreateNew, WriteThrough and Flush(true) put the full record on disk before the move
            // publishes it as pending.bin.
            using(var output=new FileStream(temp,FileMode.CreateNew,FileAccess.Write,FileShare.None,4096,FileOptions.WriteThrough))
            using(var writer=new BinaryWriter(output,Encoding.UTF8)) { writer.Write("VCQD1");writer.Write(operation);writer.Write(DateTime.UtcNow.Ticks);writer.Write(batch.ItemCount);WriteInventories(writer,batch.Before);WriteInventories(writer,batch.After);writer.Flush(); output.Flush(true);}
            // Once the move succeeds the temporary file is gone. If writing or moving fails, the
            // finally block deletes it.
            File.Move(temp,pending);
        }
        finally { if(File.Exists(temp)) File.Delete(temp); }
    }
    private static void WriteInventories(BinaryWriter writer,IEnumerable<InventoryRecord> inventories){
        // The field order here must mirror ReadInventories exactly.
        var list=inventories.ToList(); writer.Write(list.Count);
        foreach(var i in list) {
            writer.Write(i.Id);writer.Write(i.Revision);writer.Write(i.Capacity);writer.Write(i.Stacks.Count);
            foreach(var s in i.Stacks) {
                writer.Write(s.Slot);writer.Write(s.Count);writer.Write(s.Item.Prefab);writer.Write(s.Item.Identity);writer.Write(s.Item.MaxStack);
                writer.Write(s.Item.ExactDurability.HasValue); if(s.Item.ExactDurability.HasValue) writer.Write(s.Item.ExactDurability.Value);
                var payload=s.Item.Payload(); writer.Write(payload.Length); writer.Write(payload);
            }
        }
    }
    public void Finish(bool committed){
        if(!HasPending || string.IsNullOrEmpty(operation)) throw new InvalidOperationException("Missing prepared storage record");
        // The timestamp comes first and is fixed-width, so an ordinal descending sort of names
        // lists the newest archives first.
        var local=Path.Combine(directory,DateTime.UtcNow.ToString("yyyyMMddTHHmmssfffffff")+"-"+operation+".json");
        using(var file=new FileStream(local,FileMode.CreateNew,FileAccess.Write,FileShare.Read,4096,FileOptions.WriteThrough)){ var bytes=Encoding.UTF8.GetBytes("{\"schema\":2,\"operation\":\""+operation+"\",\"utc\":\""+DateTime.UtcNow.ToString("o")+"\",\"state\":\""+(committed?"locally_applied":"cancelled")+"\",\"remotePersistenceConfirmed\":false}\n"); file.Write(bytes,0,bytes.Length);file.Flush(true);}
        // ChangeExtension replaces ".json", so the archived record becomes
        // "<stamp>-<operation>.local.bin" next to its note.
        File.Move(pending,Path.ChangeExtension(local,"local.bin"));
        operation=null;
        // Keeps only the 128 newest JSON notes. IO and access errors are swallowed, so Finish
        // still completes after the record has moved.
        try { foreach(var old in new DirectoryInfo(directory).GetFiles("*.json").OrderByDescending(f=>f.Name,StringComparer.Ordinal).Skip(128)) old.Delete(); } catch(IOException){} catch(UnauthorizedAccessException){}
        try {
            long total=0; int kept=0;
            foreach(var old in new DirectoryInfo(directory).GetFiles("*.local.bin").OrderByDescending(f=>f.Name,StringComparer.Ordinal)) {
                // Walking from newest to oldest, a file is deleted once 128 are kept or once
                // adding it would push the kept total over 32 MiB.
                if(kept>=128 || total+old.Length>32*1024*1024) old.Delete(); else { kept++; total+=old.Length; }
            }
        } catch(IOException){} catch(UnauthorizedAccessException){}
    }
    /// <summary>
    /// Holds the decoded header and both endpoint inventory lists of one journal record.
    /// </summary>
    public sealed class PendingRecord {
        public string Operation;
        public DateTime Utc;
        public int Items;
        public List<InventoryRecord> Before,After;
    }
}
}
