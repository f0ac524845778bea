/*
 * Defines a fixed catalog of resource chests and turns scanned chest quantities into stored
 * per-account baselines. Scan results pass through Validate, which checks each key against the
 * catalog and merges repeated readings. Apply runs the same checks again before writing each
 * count, with its capture time, under the trimmed account ID. Chests missing from an import keep
 * their earlier baseline.
 */
using System.IO;
namespace RokAccountNotes.Services;

public sealed record ResourceChestDefinition(int Key, string Name, int? ReportItemId, string Contents)
{
 /// <summary>
 /// Returns the largest single amount in the chest's contents (the Food or Wood figure), so -13
 /// gives 150000; any key outside these cases gives 0.
 /// </summary>
 public decimal MaximumResourceValue=>Key switch{-1 or -2 or 7005=>1000m,7006 or -11=>10000m,-12=>50000m,-13=>150000m,-14=>500000m,-15=>1500000m,_=>0m}; }
public static class ResourceChestCatalog{ public static readonly ResourceChestDefinition[] All = [
 new(-1,"Lvl 1 Resource Pack A",null,"1,000 Food or 1,000 Wood"),
 new(-2,"Lvl 1 Resource Pack B",null,"Random: 1,000 Food / 1,000 Wood / 750 Stone"),
 new(7005,"Lvl 1 Resource Pack C",7005,"Random: 1,000 Food / 1,000 Wood / 750 Stone / 500 Gold"),
 new(7006,"Lvl 2 Resource Pack",7006,"Random: 10,000 Food / 10,000 Wood / 7,500 Stone / 5,000 Gold"),
 new(-11,"Level 1 Pick One Resource Chest",8001,"Choose: 10,000 Food / 10,000 Wood / 7,500 Stone / 3,000 Gold"),
 new(-12,"Level 2 Pick One Resource Chest",null,"Choose: 50,000 Food / 50,000 Wood / 37,500 Stone / 15,000 Gold"),
 new(-13,"Level 3 Pick One Resource Chest",8003,"Choose: 150,000 Food / 150,000 Wood / 112,500 Stone / 50,000 Gold"),
 new(-14,"Level 4 Pick One Resource Chest",8004,"Choose: 500,000 Food / 500,000 Wood / 375,000 Stone / 200,000 Gold"),
 new(-15,"Level 5 Pick One Resource Chest",null,"Choose: 1,500,000 Food / 1,500,000 Wood / 1,125,000 Stone / 600,000 Gold")]; }
public static class ResourceChestImport{
 /// <summary>
 /// A repeated key passes only when its count matches, so two screenshots reading 40 and 40 merge,
 /// while 40 and 41 throw; empty input throws instead of returning an empty map.
 /// </summary>
 public static Dictionary<int,long> Validate(IEnumerable<ResourceChestScreenshotScanner.ScanResult> results){ var counts=new Dictionary<int,long>(); foreach(var result in results){ if(result.Count<0||!ResourceChestCatalog.All.Any(d=>d.Key==result.Key))throw new InvalidDataException("Invalid resource chest or quantity."); if(counts.TryGetValue(result.Key,out var existing)&&existing!=result.Count)throw new InvalidDataException("Conflicting quantities for the same chest. Select its latest screenshot only."); counts[result.Key]=result.Count; } if(counts.Count==0)throw new InvalidDataException("No resource chest quantities were recognized."); return counts;}
 public static void Apply(RokAccountNotes.Models.AppConfiguration config,string id,IReadOnlyDictionary<int,long> counts,DateTimeOffset captured){ if(string.IsNullOrWhiteSpace(id))throw new InvalidDataException("Set the account's ROK ID before importing chests."); var validated=Validate(counts.Select(pair=>new ResourceChestScreenshotScanner.ScanResult(pair.Key,pair.Value,"")));
  // Lookup and insert both use the trimmed ID, so " 123 " and "123" share one baseline map.
  if(!config.ResourceChestBaselines.TryGetValue(id.Trim(), out var current))config.ResourceChestBaselines[id.Trim()]=current=new Dictionary<int,RokAccountNotes.Models.ResourceChestBaseline>(); foreach(var(key,count)in validated)current[key]=new(){Count=count,CapturedAtUtc=captured}; }
}
