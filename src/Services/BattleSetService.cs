/*
 * Turns a battle report's JSON into a preview copy of an equipment set, then commits or reverts
 * that copy. Prepare checks that the report belongs to the account, then fills a deep copy of the
 * target. It replaces the eight equipment slots from the equipment catalog and the four armament
 * slots and formation from two embedded JSON catalogs. Anything it cannot resolve goes into
 * warnings. Apply copies the preview into the live set and stores a JSON snapshot of the prior
 * state. Undo restores that snapshot, so Prepare must come before Apply, and Undo only has effect
 * after an Apply.
 */
using System.IO;
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using RokAccountNotes.Models;
using RokAccountNotes.Persistence;

namespace RokAccountNotes.Services;

/// <summary>
/// Counts are the equipment and armament slots actually replaced; Warnings lists every skipped or
/// partially understood item.
/// </summary>
public sealed record BattleSetPreview(EquipmentSet Set,int EquipmentCount,int ArmamentCount,IReadOnlyList<string> Warnings);
public static class BattleSetImporter
{
 /// <summary>
 /// Both embedded catalogs are parsed once, on first access, and shared by every later call.
 /// </summary>
 static readonly Lazy<JsonDocument> Catalog=new(()=>JsonDocument.Parse(typeof(BattleSetImporter).Assembly.GetManifestResourceStream("RokAccountNotes.ArmamentCatalog")!));
 static readonly Lazy<JsonDocument> Books=new(()=>JsonDocument.Parse(typeof(BattleSetImporter).Assembly.GetManifestResourceStream("RokAccountNotes.ArmamentWarbooks")!));
 /// <summary>
 /// Returns null when the element is not an object or lacks the key; otherwise it returns the
 /// value's text, so numbers come back as strings and are compared as text.
 /// </summary>
 static string? S(JsonElement e,string key)=>e.ValueKind==JsonValueKind.Object&&e.TryGetProperty(key,out JsonElement v)? v.ToString():null;
 /// <summary>
 /// Deep copy through a JSON round trip, so edits to the copy never reach the original; only
 /// serializable members survive.
 /// </summary>
 static T Clone<T>(T value)=>JsonSerializer.Deserialize<T>(JsonSerializer.Serialize(value))!;
 /// <summary>
 /// Returns an empty string instead of failing when the image resource does not exist.
 /// </summary>
 static string Image(string directory,string name){var r=Application.GetResourceStream(new Uri($"pack://application:,,,/ROK Notes;component/Resources/{directory}/{name}.png"));if(r==null)return "";using var s=r.Stream;using var m=new MemoryStream();s.CopyTo(m);return Convert.ToBase64String(m.ToArray());}
 /// <summary>
 /// Percent stats are scaled to percentages. For example, Value 0.05 with Percent true gives 5 and
 /// "%". With crit set and a special value of 0.08, SpecialTalentValue is 8 − 5 = 3, the extra over
 /// the normal value.
 /// </summary>
 static EquipmentAttribute Attribute(JsonElement normal,JsonElement special,bool crit,int level=0){decimal m=normal.GetProperty("Percent").GetBoolean()?100M:1M;decimal value=normal.GetProperty("Value").GetDecimal()*m;return new EquipmentAttribute{Label=normal.GetProperty("Label").GetString()!,Value=value,Unit=m==100?"%":"",IconicLevel=level,SpecialTalentValue=crit&&special.ValueKind==JsonValueKind.Object?special.GetProperty("Value").GetDecimal()*m-value:0M};}
 public static BattleSetPreview Prepare(EquipmentSet target,string accountId,BattleArchiveSummary summary,string json,bool equipment=true,bool armaments=true,bool allowEmpty=false)
 {
  using var document=JsonDocument.Parse(json,new JsonDocumentOptions{MaxDepth=128});var root=document.RootElement;
  if(!root.TryGetProperty("body",out var body)||!body.TryGetProperty("content",out var content)||!content.TryGetProperty("SelfChar",out var self))throw new InvalidDataException("This report has no march loadout.");
  if(summary.Receiver!=accountId||S(self,"PId")!=accountId)throw new InvalidDataException("This report belongs to a different march owner. Select a report for this account.");
  if(!equipment&&!armaments)throw new InvalidDataException("Select equipment or formation and armaments.");
  // Work happens on a clone, so the target stays untouched until Apply. The before snapshot drops
  // BattleImport so undo data does not nest earlier imports.
  var result=Clone(target);var warnings=new List<string>();int equipped=0,weapons=0;var now=DateTimeOffset.UtcNow;var before=Clone(target);before.BattleImport=null;
  // This before-snapshot is provisional; Apply replaces BeforeSetJson with one taken at apply
  // time.
  result.BattleImport=new BattleSetImport(accountId,summary.ReportId,summary.Revision,summary.ReportTime,now,self.GetRawText(),JsonSerializer.Serialize(before),null);
  if(equipment)
  {
   // Index 0 is a placeholder, so the report's slot numbers 1–8 index this array directly.
   string[] keys={"","weapon","helmet","chest","gloves","legs","shoes","accessory1","accessory2"};
   // Each match is slot:id_instance:talent. For example, "3:1234_56:13" gives the chest slot, item
   // 1234, instance 56 and talent 13. That talent means special (13/10 = 1) and iconic level 3
   // (13%10).
   foreach(Match match in Regex.Matches(S(self,"HEq")??"","(\\d+):(\\d+)_(\\d+):(\\d+)"))
   {int slot=int.Parse(match.Groups[1].Value),id=int.Parse(match.Groups[2].Value),talent=int.Parse(match.Groups[4].Value);
    if(slot<1||slot>8){warnings.Add($"Unknown equipment slot {slot}; left unchanged.");continue;}
    var entryIndex=result.Entries.FindIndex(e=>e.Key==keys[slot]);var catalog=EquipmentGameCatalog.Entries.FirstOrDefault(e=>e.GetProperty("Id").GetInt32()==id);
    if(entryIndex<0||catalog.ValueKind==JsonValueKind.Undefined){warnings.Add($"Equipment {id} could not be resolved; {keys[slot]} left unchanged.");continue;}
    // Iconic levels above 5 skip the slot rather than guess a bonus.
    bool special=talent/10>0;int iconic=talent%10;if(iconic>5){warnings.Add($"Unsupported iconic level for equipment {id}; slot left unchanged.");continue;}
    var entry=new EquipmentEntry{Key=keys[slot],Label=result.Entries[entryIndex].Label,Name=S(catalog,"Name"),Code=match.Value,Details=string.Join("\n",new[]{S(catalog,"Description"),S(catalog,special?"SpecialEffect":"Effect"),$"Report {summary.ReportId}; equipment instance {match.Groups[3].Value}; talent code {talent/10}"}.Where(s=>!string.IsNullOrWhiteSpace(s))),HasSpecialTalent=special,IconicLevel=iconic==0?"":iconic.ToString(),ImagePngBase64=Image("EquipmentCatalog/Images",S(catalog,"Icon")!),LastImportUtc=now};
    foreach(var stat in catalog.GetProperty("Stats").EnumerateArray()){var specialStat=catalog.GetProperty("SpecialStats").EnumerateArray().FirstOrDefault(s=>S(s,"Id")==S(stat,"Id"));entry.Attributes.Add(Attribute(stat,specialStat,special));}
    // Maps SerSeason to the catalog's Season value; "4" and "100" both select 4, and anything else
    // gives 0.
    int season=S(self,"SerSeason")switch{"2"=>2,"3"=>3,"4"or"100"=>4,_=>0};
    // Every iconic tier up to the item's level is included, one group per level. When a level has
    // several rows, the row for the current season is chosen.
    foreach(var group in catalog.GetProperty("Iconic").EnumerateArray().Where(i=>i.GetProperty("Level").GetInt32()<=iconic).GroupBy(i=>i.GetProperty("Level").GetInt32()))
    {var rows=group.ToArray();var selected=rows.Length==1?rows[0]:rows.FirstOrDefault(r=>r.GetProperty("Season").GetInt32()==season);
      if(selected.ValueKind==JsonValueKind.Undefined){warnings.Add($"{entry.Name}: iconic {group.Key} depends on an unknown KvK stage; bonus not assumed.");continue;}
      // Numeric tiers become attributes; tiers without a Normal object fall back to the text
      // effect, and are dropped if that text is empty.
      if(selected.GetProperty("Normal") is {ValueKind:JsonValueKind.Object})entry.IconicAttributes.Add(Attribute(selected.GetProperty("Normal"),selected.GetProperty("Special"),special,group.Key));
      else if(S(selected,special?"SpecialEffect":"Effect") is {Length:>0} text)entry.IconicAttributes.Add(new EquipmentAttribute{Label=text,Unit="",IconicLevel=group.Key});
    }
    // Set bonus stats are parsed with no special value, so their special talent part is always 0.
    foreach(var set in catalog.GetProperty("SetBonuses").EnumerateArray()){entry.SetName=S(set,"Name")??"";foreach(var stat in set.GetProperty("Stats").EnumerateArray()){var parsed=Attribute(stat,default,false);entry.SetBonuses.Add(new EquipmentSetBonus{RequiredPieces=set.GetProperty("Pieces").GetInt32(),Label=parsed.Label,Value=parsed.Value,Unit=parsed.Unit});}}
    result.Entries[entryIndex]=entry;equipped++;
   }
   // The warning counts against all eight slots, including slots skipped for errors above.
   if(equipped>0)result.LastEquipmentImportUtc=now;if(equipped<8)warnings.Add($"{8-equipped} equipment slots remain unchanged because no supported item was supplied.");
  }
  if(armaments)
  {
   // A formation ID of "0" or one not in the catalog keeps the existing formation.
   var catalog=Catalog.Value.RootElement;var formationId=S(self,"HFMs");if(formationId!=null){var formation=catalog.GetProperty("Formations").EnumerateArray().FirstOrDefault(f=>S(f,"ID")==formationId);if(formation.ValueKind!=JsonValueKind.Undefined&&formationId!="0")result.Armaments.Formation=S(formation,"NameText");else warnings.Add("Formation unavailable; existing formation retained.");}
   if(self.TryGetProperty("HWBs",out var bag)&&bag.ValueKind==JsonValueKind.Object)foreach(var dto in bag.EnumerateObject())
   {string key=dto.Name switch{"1"=>"scroll","2"=>"instrument","3"=>"emblem","4"=>"flag",_=>""};int index=result.Armaments.Slots.FindIndex(a=>a.Key==key);
    // The ID before the first underscore finds a war book; its Class then selects the catalog
    // armament.
    if(index>=0){var raw=S(dto.Value,"Id")??"";string id=raw.Split('_',StringSplitOptions.None)[0];var book=Books.Value.RootElement.EnumerateArray().FirstOrDefault(b=>S(b,"ID")==id);var item=catalog.GetProperty("Armaments").EnumerateArray().FirstOrDefault(a=>S(a,"Class")==S(book,"Class"));if(item.ValueKind==JsonValueKind.Undefined){warnings.Add($"Armament {id} unknown; {key} retained.");continue;}
     var slot=Clone(result.Armaments.Slots[index]);slot.Name=S(item,"NameText");slot.LastImportUtc=now;
     // A malformed roll throws, discarding the whole preview. For example, "6002_0.1" becomes
     // "Cavalry March Speed: 10%". Unnamed stats keep their unscaled raw value.
     if(S(dto.Value,"Buffs") is {} buffs){slot.Attributes=new();foreach(var half in buffs.Split(';',StringSplitOptions.RemoveEmptyEntries)){var part=half.Split('_',StringSplitOptions.None);if(part.Length!=2||!int.TryParse(part[0],out int stat)||!decimal.TryParse(part[1],NumberStyles.Float,CultureInfo.InvariantCulture,out decimal value))throw new InvalidDataException("Unreadable armament roll; nothing has been applied.");string? label=CombatStatNames.BuffName(stat)??(stat is>=6001 and<=6004?new[]{"Infantry","Cavalry","Archer","Siege"}[stat-6001]+" March Speed":null);if(label==null){label="Stat "+stat;warnings.Add($"Unknown armament stat {stat}; raw value preserved in the report snapshot.");}slot.Attributes.Add(label.StartsWith("Stat ",StringComparison.Ordinal)?label+" (raw): "+value.ToString(CultureInfo.InvariantCulture):label+": "+(value*100M).ToString("0.###",CultureInfo.InvariantCulture)+"%");}}
     // Affix "-1" entries are skipped; unknown IDs still produce a placeholder inscription.
     if(S(dto.Value,"Affix") is {} affixes){slot.Inscriptions=new();foreach(var affix in affixes.Split(';',StringSplitOptions.RemoveEmptyEntries).Where(a=>a!="-1")){var source=catalog.GetProperty("Inscriptions").EnumerateArray().FirstOrDefault(a=>S(a,"Id")==affix);var inscription=new ArmamentInscription{Name=S(source,"NameText")??"Inscription "+affix,Description=(string?)S(source,"Description")??"Unknown inscription; ID retained in report snapshot."};
       // Only the listed buff types are kept; Damage Taken is negated, so 0.03 becomes −3.
       if(source.ValueKind==JsonValueKind.Object)for(int i=1;i<=5;i++){string? kind=S(source,"BuffType"+i)switch{"3000"=>"Attack","4000"=>"Defense","5000"=>"Health","20001"=>"Normal Damage","20009"=>"Skill Damage","10002"=>"All Damage","20062"=>"Combo Attack Damage","20034"=>"Damage Taken","20012"=>"Skill Damage Reduction",_=>null};if(kind!=null&&source.TryGetProperty("BuffValue"+i,out var v))inscription.Bonuses.Add(new InscriptionBonus{Stat=kind,Value=v.GetDecimal()*(kind=="Damage Taken"?-100M:100M),IsUnconditional=true});}
       slot.Inscriptions.Add(inscription);}}
     // The slot was cloned and edited off to the side, so a `continue` above leaves the original
     // slot in place.
     result.Armaments.Slots[index]=slot;weapons++;}
   }
   if(weapons>0)result.Armaments.LastImportUtc=now;if(weapons<4)warnings.Add($"{4-weapons} armament slots remain unchanged.");
  }
  // With allowEmpty set, a report that replaces nothing still returns a preview carrying the
  // import metadata.
  if(equipped+weapons==0&&!allowEmpty)throw new InvalidDataException("No supported equipment or armaments found. The set remains unchanged.");
  return new BattleSetPreview(result,equipped,weapons,warnings);
 }
 /// <summary>
 /// Rejects a preview built for another set. The snapshot is retaken here, so Undo returns to the
 /// state just before Apply, not to the state at Prepare.
 /// </summary>
 public static void Apply(EquipmentSet target,BattleSetPreview preview)
 {if(target.Key!=preview.Set.Key)throw new InvalidOperationException("Target set changed.");var before=Clone(target);before.BattleImport=null;Copy(preview.Set,target);target.BattleImport=preview.Set.BattleImport! with{BeforeSetJson=JsonSerializer.Serialize(before)};}
 /// <summary>
 /// Without import metadata this does nothing. Clearing BattleImport afterwards allows only one
 /// level of undo.
 /// </summary>
 public static void Undo(EquipmentSet target){var meta=target.BattleImport;if(meta==null)return;var restored=JsonSerializer.Deserialize<EquipmentSet>(meta.BeforeSetJson)??throw new InvalidDataException("Import undo data unavailable.");Copy(restored,target);target.BattleImport=null;}
 /// <summary>
 /// Only entries, armaments (including their import time) and the equipment import time are copied;
 /// other set fields are left as they are.
 /// </summary>
 static void Copy(EquipmentSet source,EquipmentSet target){target.Entries=Clone(source.Entries);target.Armaments=Clone(source.Armaments);target.LastEquipmentImportUtc=source.LastEquipmentImportUtc;}
}
