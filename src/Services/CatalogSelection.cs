/*
 * Reads an armament catalog embedded as a JSON resource and turns its entries into the app's
 * formation, inscription and equipment models. Every lookup goes through one lazily parsed
 * document that all methods share. Text is the common accessor that tolerates missing keys.
 * Equipment checks the requested slot, iconic level and talent against the entry first, then
 * builds attributes, iconic attributes and set bonuses.
 */
using System.IO;
using System.Text.Json;
using RokAccountNotes.Models;
namespace RokAccountNotes.Services;
/// <summary>
/// The resource is parsed once, on first access, and the same document then serves every later
/// call; a missing resource fails at that first access.
/// </summary>
public static class CatalogSelection{static readonly Lazy<JsonDocument>Armaments=new(()=>JsonDocument.Parse(typeof(CatalogSelection).Assembly.GetManifestResourceStream("RokAccountNotes.ArmamentCatalog")!));
/// <summary>
/// GetProperty throws when the root has no such section.
/// </summary>
public static IEnumerable<JsonElement>Entries(string section)=>Armaments.Value.RootElement.GetProperty(section).EnumerateArray();
/// <summary>
/// Text returns "" for a missing key. FormationDescription fills {s1} to {s3} with Param1 to Param3
/// shown as percentages, so Param1 = 0.125 turns "{s1}" into "12.5".
/// </summary>
public static string Text(JsonElement e,string key)=>e.TryGetProperty(key,out var v)?v.ToString():"";public static string FormationDescription(JsonElement entry){var text=Text(entry,"Description");for(int i=1;i<=3;i++)if(entry.TryGetProperty("Param"+i,out var value))text=text.Replace("{s"+i+"}",(value.GetDecimal()*100).ToString("0.##",System.Globalization.CultureInfo.InvariantCulture));return text;}
/// <summary>
/// Entries whose class and filled-in description match are one choice. From each group the lowest
/// FormationLevel is kept, then the lowest ID.
/// </summary>
public static IEnumerable<JsonElement>SelectableFormations()=>Entries("Formations").Where(e=>Text(e,"ID")!="0"&&Text(e,"Show")=="1"&&!string.IsNullOrWhiteSpace(Text(e,"NameText"))).GroupBy(e=>(Text(e,"FormationClass"),FormationDescription(e))).Select(g=>g.OrderBy(e=>e.GetProperty("FormationLevel").GetInt32()).ThenBy(e=>e.GetProperty("ID").GetInt32()).First());
/// <summary>
/// Only buff types found in the label table and having a BuffValue become bonuses. Values are
/// scaled to percent, and Damage Taken is negated, so 0.03 gives -3.
/// </summary>
public static ArmamentInscription Inscription(JsonElement e){var label=new Dictionary<string,string>{["3000"]="Attack",["4000"]="Defense",["5000"]="Health",["20001"]="Normal Damage",["20009"]="Skill Damage",["10002"]="All Damage",["20062"]="Combo Attack Damage",["20034"]="Damage Taken",["20012"]="Skill Damage Reduction"};var result=new ArmamentInscription{Name=Text(e,"NameText"),Description=Text(e,"Description")};for(int i=1;i<=5;i++){string? stat;var type=Text(e,"BuffType"+i);if(label.TryGetValue(type,out stat)&&e.TryGetProperty("BuffValue"+i,out var v))result.Bonuses.Add(new InscriptionBonus{Stat=stat,Value=v.GetDecimal()*(stat=="Damage Taken"?-100:100),IsUnconditional=true});}return result;}
/// <summary>
/// Any key not listed maps to "Accessories".
/// </summary>
public static string Slot(string key)=>key switch{"helmet"=>"Helms","weapon"=>"Weapons","chest"=>"Chest","gloves"=>"Gloves","legs"=>"Legs","shoes"=>"Boots",_=>"Accessories"};
public static EquipmentEntry Equipment(JsonElement e,string key,int iconic,string talent,int season,bool loadImage=true){if(Text(e,"Slot")!=Slot(key))throw new InvalidOperationException("Equipment does not fit this slot.");
// The iconic level must run from 0 to the highest Level in the Iconic array. With an empty array
// the maximum is 0, so only 0 passes.
if(!(iconic>=0&&iconic<=e.GetProperty("Iconic").EnumerateArray().Select(i=>i.GetProperty("Level").GetInt32()).DefaultIfEmpty(0).Max()))throw new InvalidOperationException("This equipment does not support the selected iconic level.");
if(talent!="None"&&!e.GetProperty("HasSpecialTalent").GetBoolean())throw new InvalidOperationException("This equipment has no special talent.");
// The talent counts only when one is chosen and the entry supports it; it also picks SpecialEffect
// texts and talent deltas below.
bool crit=talent!="None"&&e.GetProperty("HasSpecialTalent").GetBoolean();
var item=new EquipmentEntry{Key=key,Label=key,Name=Text(e,"Name"),
 Code="catalog:"+Text(e,"Id"),Details=Text(e,"Description")+"\n"+Text(e,crit?"SpecialEffect":"Effect"),
 IconicLevel=iconic==0?"":iconic.ToString(),HasSpecialTalent=crit,SpecialTalentType=crit?talent:"",
 LastImportUtc=DateTimeOffset.UtcNow};
// Pass loadImage false where no WPF application is running, because the icon is read through a
// pack URI. The image bytes are stored as base64.
if(loadImage){using var stream=System.Windows.Application.GetResourceStream(new Uri($"pack://application:,,,/ROK Notes;component/Resources/EquipmentCatalog/Images/{Text(e,"Icon")}.png")).Stream;using var ms=new MemoryStream();stream.CopyTo(ms);item.ImagePngBase64=Convert.ToBase64String(ms.ToArray());}
// A stat without a SpecialStats entry of the same Id gets a default element, which gives a talent
// value of 0.
foreach(var stat in e.GetProperty("Stats").EnumerateArray())item.Attributes.Add(Attribute(stat,e.GetProperty("SpecialStats").EnumerateArray().FirstOrDefault(s=>Text(s,"Id")==Text(stat,"Id"))));
// Iconic entries up to the chosen level are grouped per level, so each level adds at most one
// attribute.
foreach(var levelGroup in e.GetProperty("Iconic").EnumerateArray().Where(a=>a.GetProperty("Level").GetInt32()<=iconic).GroupBy(a=>a.GetProperty("Level").GetInt32()))
{var normal=levelGroup.Where(a=>a.GetProperty("Season").GetInt32()<=season).OrderByDescending(a=>a.GetProperty("Season").GetInt32()).FirstOrDefault();
// The entry with the latest Season not after the requested one is used, and a level with no such
// entry is skipped. An object under Normal becomes a stat, and otherwise non-empty effect text
// becomes a label-only attribute.
if(normal.ValueKind!=JsonValueKind.Undefined){if(normal.GetProperty("Normal").ValueKind==JsonValueKind.Object)item.IconicAttributes.Add(Attribute(normal.GetProperty("Normal"),normal.GetProperty("Special"),levelGroup.Key));else if(Text(normal,crit?"SpecialEffect":"Effect") is {Length:>0} plain)item.IconicAttributes.Add(new EquipmentAttribute{Label=plain,Unit="",IconicLevel=levelGroup.Key});}}
// SetName is overwritten by each set, so the last set's name remains.
foreach(var set in e.GetProperty("SetBonuses").EnumerateArray())
{item.SetName=Text(set,"Name");
 foreach(var stat in set.GetProperty("Stats").EnumerateArray())
  {var value=Attribute(stat);
   item.SetBonuses.Add(new EquipmentSetBonus{RequiredPieces=set.GetProperty("Pieces").GetInt32(),Label=value.Label,Value=value.Value,Unit=value.Unit});}}
return item;
// Percent values are scaled by 100 and get unit "%". SpecialTalentValue is the extra amount the
// talent adds: Value 0.1 and special 0.15 give 10 and 5.
EquipmentAttribute Attribute(JsonElement n,JsonElement special=default,int level=0)
{var scale=n.GetProperty("Percent").GetBoolean()?100m:1m;var value=n.GetProperty("Value").GetDecimal()*scale;
 return new EquipmentAttribute{Label=Text(n,"Label"),Value=value,Unit=scale==100?"%":"",IconicLevel=level,
  SpecialTalentValue=crit&&special.ValueKind==JsonValueKind.Object?special.GetProperty("Value").GetDecimal()*scale-value:0m};}}
}
