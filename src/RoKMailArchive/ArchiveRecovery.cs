/*
 * Rebuilds per-source index files from archived originals and their provenance JSON, and writes or
 * checks zip backups of the archive's account and state folders. The rebuild walks each
 * original.mail under acc and checks its hash and receiver against every provenance report. It
 * groups the entries by the index path of each report's source directory and merges in old index
 * entries. Only then does it write, keeping a hashed copy of each index it replaces. Both the
 * rebuild and the backup hold the ArchivePaths lock for their whole run.
 */
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using RokAccountNotes.Services;
namespace RoKMailArchive;
/// <summary>Creates recoverable index and account-filesystem snapshots.</summary>
public static class ArchiveRecovery
{
    /// <summary>
    /// Lowercase hex SHA-256 is always 64 characters, which RebuildIndices relies on when it slices
    /// the hash off the end of an index key.
    /// </summary>
    private static string Hash(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
    private static IEnumerable<string> Files(string root)
    {
        if (!Directory.Exists(root)) yield break;
        // Links are rejected at every level rather than followed. Because this is an iterator, the
        // exception surfaces while the caller is looping, not at the call.
        if ((File.GetAttributes(root) & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException("Archive contains a directory link: "+root);
        foreach(var path in Directory.EnumerateFileSystemEntries(root)) {
            if((File.GetAttributes(path)&FileAttributes.ReparsePoint)!=0) throw new InvalidDataException("Archive contains a link: "+path);
            if(Directory.Exists(path)) foreach(var child in Files(path)) yield return child; else yield return path;
        }
    }
    /// <summary>Rebuild the source indices from the archived originals and their provenance records.</summary>
    /// <param name="root">Archive root.</param>
    /// <returns>Number of originals indexed.</returns>
    public static int RebuildIndices(string root)
    {
        if(!Directory.Exists(root)) throw new DirectoryNotFoundException("Archive does not exist.");
        using var _=ArchivePaths.Lock(root);
        // Maps each index file path to its entries, keyed by account/report/hash. Paths that
        // differ only in case share one index.
        var next=new Dictionary<string,Dictionary<string,Entry>>(StringComparer.OrdinalIgnoreCase);
        int count=0;
        // count counts originals, not reports, so an original with three provenance reports adds
        // one.
        foreach(var original in Files(Path.Combine(root,"acc")).Where(p=>Path.GetFileName(p)=="original.mail")){
            var revision=Path.GetDirectoryName(original)!;
            var bytes=File.ReadAllBytes(original); var hash=Hash(bytes);
            // The revision folder must be named by the content hash, so any change to the mail
            // after capture makes this throw.
            if(Path.GetFileName(revision)!=hash) throw new InvalidDataException("Original hash mismatch: "+original);
            var headers=MailCacheReader.Read(bytes);
            var receiver=headers.GetValueOrDefault("receiver") as string??"";
            // The pattern guarantees the seven-character player_ prefix that receiver[7..] strips
            // below, so player_123 gives account 123.
            if(!Regex.IsMatch(receiver,"^player_[0-9]{1,20}$")) throw new InvalidDataException("Invalid original receiver.");
            var reports=Files(Path.Combine(revision,"sources")).Where(p=>p.EndsWith(".json",StringComparison.OrdinalIgnoreCase)).ToList();
            var herkunft=Path.Combine(revision,"herkunft.json");
            if(File.Exists(herkunft)) {
                // A legacy herkunft.json counts as a report only when no sources file exists for
                // its source key, so one source is not indexed twice.
                string old; using var document=JsonDocument.Parse(File.ReadAllBytes(herkunft)); old=Path.GetDirectoryName(document.RootElement.GetProperty("source").GetString())??throw new InvalidDataException("Missing legacy source.");
                if(!File.Exists(Path.Combine(revision,"sources",ArchivePaths.SourceKey(old)+".json"))) reports.Add(herkunft);
            }
            if(reports.Count==0) throw new InvalidDataException("Original has no provenance; replay its capture journal first: "+original);
            foreach(var report in reports){
                using var document=JsonDocument.Parse(File.ReadAllBytes(report));var root_=document.RootElement;
                var rid=root_.GetProperty("report_id").GetString()??throw new InvalidDataException("Missing report ID.");
                // The report must match the original's hash and receiver, and also the mail's id
                // header when that header is a string.
                if(root_.GetProperty("sha256").GetString()!=hash||root_.GetProperty("receiver").GetString()!=receiver||
                    ((headers as IReadOnlyDictionary<string,object>)?.GetValueOrDefault("id") as string is {} mid && mid!=rid)) throw new InvalidDataException("Provenance identity mismatch.");
                var source=Path.GetDirectoryName(root_.GetProperty("source").GetString())??throw new InvalidDataException("Missing source.");
                // Normalizing to UTC ticks makes the same instant compare equal in the conflict
                // check even if it was written with different offsets.
                long modified=root_.GetProperty("source_modified_utc").GetDateTime().ToUniversalTime().Ticks;
                string key=ArchivePaths.Index(root,source);
                if(!next.TryGetValue(key,out var d))next[key]=d=new();
                var id=receiver[7..]+"/"+rid+"/"+hash;
                var entry=new Entry(receiver[7..],rid,Path.GetRelativePath(root,original),modified);
                // The same original may be reported twice for one index only with identical
                // timestamps; otherwise the rebuild stops before anything is written.
                if(d.TryGetValue(id,out var old)&&old.Modified!=modified)throw new InvalidDataException("Conflicting source timestamps; manual reconciliation required.");
                d[id]=entry;
            }
            count++;
        }
        // Every existing index must be covered by the rebuilt data. This pass runs before any
        // write, so a failure leaves all current indices untouched.
        foreach(var file in Files(Path.Combine(root,"state","indices")).Where(p=>p.EndsWith(".json"))) {
            // An unparsable index is skipped rather than blocking recovery; it is still
            // overwritten below if a rebuilt index has the same path.
            Dictionary<string,Entry>? old; try{old=JsonSerializer.Deserialize<Dictionary<string,Entry>>(File.ReadAllBytes(file));}catch(JsonException){old=null;}
            if(old is null) continue;
            foreach(var e in old) {
                if(e.Value is null || !next.TryGetValue(file,out var current) || !current.ContainsKey(e.Key)) throw new InvalidDataException("Unreconciled old index entry; no indices replaced: "+file);
                var n=current[e.Key];
                if(n.Account!=e.Value.Account||n.ReportId!=e.Value.ReportId) throw new InvalidDataException("Conflicting old index identity.");
                // The key's last 64 characters are the hash. The old entry then replaces the
                // rebuilt one, keeping its stored file path and timestamp.
                ArchivePaths.ReadOriginal(root,new(e.Value.Account,e.Value.ReportId,e.Key[^64..],e.Value.File)); current[e.Key]=e.Value;
            }
        }
        foreach(var copy in next){
            // Before each overwrite, the current bytes are saved to state/recovery under the index
            // name plus their hash, so identical content maps to one copy.
            if(File.Exists(copy.Key)){var previous=File.ReadAllBytes(copy.Key);ArchivePaths.Write(Path.Combine(root,"state","recovery",Path.GetFileName(copy.Key)+"-"+Hash(previous)+".previous"),previous);} ArchivePaths.Json(copy.Key,copy.Value);}
        return count;
    }
    /// <summary>Create a restorable zip of indices and account-filesystem sources.</summary>
    /// <param name="root">Archive root.</param><param name="destination">Zip destination.</param>
    public static void Backup(string root,string destination,Action whileLocked=null)
    {
        root=Path.GetFullPath(root);destination=Path.GetFullPath(destination);
        if(!Directory.Exists(root))throw new DirectoryNotFoundException("Archive does not exist.");
        // Appending the separator stops a sibling such as /data/archive2 from counting as inside
        // /data/archive.
        if(destination.StartsWith(root.TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase))throw new ArgumentException("Backup must be outside the working archive.");
        using var _=ArchivePaths.Lock(root);
        if(File.Exists(destination))throw new IOException("Backup destination already exists.");
        // The callback runs once the lock is held and the destination is checked, before any
        // archive file is read.
        whileLocked?.Invoke();
        Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
        // A uniquely named partial file means a failure never leaves a half-written zip at the
        // destination.
        var temporary=destination+"."+Guid.NewGuid().ToString("N")+".partial"; var records=new List<FileRecord>();
        using(var stream=new FileStream(temporary,FileMode.CreateNew,FileAccess.ReadWrite,FileShare.None)){
            // leaveOpen keeps the stream usable after the zip writes its central directory on
            // dispose, so Flush(true) can push everything to disk.
            using(var z=new ZipArchive(stream,ZipArchiveMode.Create,true)){
                foreach(var area in new[]{"acc","state/indices","state/quarantine","state/captures","state/recovery","state/retention","state/watermarks","state/processing"})foreach(var path in Files(Path.Combine(root,area))){
                    // A corrupt original aborts the backup instead of being archived. Forward
                    // slashes make entry names independent of platform.
                    var bytes=File.ReadAllBytes(path); var rel=Path.GetRelativePath(root,path).Replace('\\','/'); if(Path.GetFileName(path)=="original.mail"&&Hash(bytes)!=Path.GetFileName(Path.GetDirectoryName(path)))throw new InvalidDataException("Refusing backup of corrupt original.");
                    using(var output=z.CreateEntry("data/"+rel,CompressionLevel.Optimal).Open())output.Write(bytes);
                    records.Add(new FileRecord(rel,bytes.Length,Hash(bytes),File.GetLastWriteTimeUtc(path).Ticks));
                }
                // The manifest is the only entry outside data/, which the entry-count check in
                // ReadBackup depends on.
                using var m=z.CreateEntry("manifest.json").Open(); JsonSerializer.Serialize(m,new Manifest(1,records.ToArray()));
            }
            stream.Flush(true);
        }
        // The zip is read back completely before it is moved into place.
        Verify(temporary); File.Move(temporary,destination);
    }
    /// <summary>Verify a complete restorable backup without replacing the live archive.</summary>
    /// <param name="backup">Backup zip path.</param>
    public static void Verify(string backup)=>ReadBackup(backup,null);
    /// <summary>
    /// With a null target this only checks the backup; with a target, each verified file is also
    /// written there with its recorded modification time.
    /// </summary>
    private static void ReadBackup(string backup,string? target)
    {
        using var zip=ZipFile.OpenRead(backup);
        if(zip.Entries.Select(e=>e.FullName).Distinct(StringComparer.OrdinalIgnoreCase).Count()!=zip.Entries.Count)throw new InvalidDataException("Duplicate backup entries.");
        using var manifest=(zip.GetEntry("manifest.json")??throw new InvalidDataException("Missing backup manifest.")).Open();
        var m=JsonSerializer.Deserialize<Manifest>(manifest)??throw new InvalidDataException("Empty backup manifest.");
        // With unique record paths and a lookup per record, equal counts mean the zip holds
        // exactly the manifest plus one data entry per record.
        if(m.Version!=1 || m.Files is null || zip.Entries.Count!=m.Files.Length+1)throw new InvalidDataException("Unsupported or incomplete backup.");
        var paths=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach(var record in m.Files){
            // Paths must be relative and slash-separated, have no empty, dot or dot-dot segments,
            // be unique, and sit under an area that Backup writes.
            if(record is null||string.IsNullOrWhiteSpace(record.Path)||record.Path.Contains('\\')||record.Path.Contains(':')||record.Path.Split('/').Any(p=>p is ""or"."or"..")||!paths.Add(record.Path)||!new[]{"acc/","state/indices/","state/quarantine/","state/captures/","state/recovery/","state/retention/","state/watermarks/","state/processing/"}.Any(p=>record.Path.StartsWith(p,StringComparison.Ordinal)))throw new InvalidDataException("Invalid backup path.");
            var entry=zip.GetEntry("data/"+record.Path) ?? throw new InvalidDataException("Backup file missing."); if(entry.Length!=record.Length)throw new InvalidDataException("Backup length mismatch.");
            using var stream=entry.Open();using var memory=new MemoryStream();stream.CopyTo(memory);var bytes=memory.ToArray();
            if(Hash(bytes)!=record.Hash)throw new InvalidDataException("Backup hash mismatch.");
            if(target is not null){var path=ArchivePaths.ContainedPath(target,record.Path);ArchivePaths.Write(path,bytes);File.SetLastWriteTimeUtc(path,new DateTime(record.Modified,DateTimeKind.Utc));}
        }
    }
    /// <summary>
    /// Length and Hash describe the stored bytes; Modified is the file's last write time in UTC
    /// ticks.
    /// </summary>
    private sealed record FileRecord(string Path,long Length,string Hash,long Modified);
    private sealed record Manifest(int Version,FileRecord[] Files);
}
