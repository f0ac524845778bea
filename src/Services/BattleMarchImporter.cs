/*
 * Turns a battle report into a preview of a march's commanders and gear, and then applies or
 * undoes it. Prepare has BattleSetImporter prepare the linked equipment set, then fills a clone of
 * the pairing from the report's character JSON. Apply rechecks the link, stores a snapshot of the
 * current pairing on the set's import record and copies the preview in. Undo restores that
 * snapshot.
 */
using System.Collections.Generic; using System.Globalization; using System.IO; using System.Linq; using System.Text.Json;
using RokAccountNotes.Models;
using RokAccountNotes.Persistence;
namespace RokAccountNotes.Services;
public static class BattleMarchImporter{
 static T Clone<T>(T value)=> JsonSerializer.Deserialize<T>(JsonSerializer.Serialize(value))!;
 /// <summary>
 /// Accepts numbers or numeric strings in invariant culture but rejects fractions and values
 /// outside int range, so 3.0 gives 3 while 3.5 throws.
 /// </summary>
 static int Number(JsonElement node,string key){if(!node.TryGetProperty(key,out var p)||!decimal.TryParse(p.ToString(),NumberStyles.Float,CultureInfo.InvariantCulture,out var n)||n!=decimal.Truncate(n)||n<int.MinValue||n>int.MaxValue)throw new InvalidDataException("Missing or invalid report field: "+key+".");return(int)n;}
 /// <summary>
 /// The march is matched by reference, so an equal but separate pairing object is not found.
 /// </summary>
 public static EquipmentSet Target(AccountSettings account,CommanderPairing pairing){var entry=MarchVisibilityService.Entries(account).SingleOrDefault(e=>ReferenceEquals(e.Pairing,pairing))??throw new InvalidDataException("The selected march no longer exists.");return account.Equipment.Sets.SingleOrDefault(s=>s.Key==entry.SetKey)??throw new InvalidDataException("No equipment set is linked to this march.");}
 public static BattleMarchPreview Prepare(AccountSettings account,CommanderPairing target,AppConfiguration config,BattleArchiveSummary summary,string json){
  var set=Target(account,target);
  var armament=BattleSetImporter.Prepare(set,account.RokId.Trim(),summary,json,true,true,true);
  var doc=JsonDocument.Parse(armament.Set.BattleImport!.CharacterJson);
  JsonElement self;CommanderPairing pair;
  // Reads one commander side. Secondary fields carry a "2" suffix, such as HId2 and HSS2.
  void Side(bool primary){var db=primary?"":"2";
  var id=Number(self,"HId"+db);
  // A secondary id of 0 means there is no second commander, so its fields are reset and nothing
  // more is read.
  if(!primary&&id==0){pair.SecondaryCatalogId=null;pair.SecondaryCommander="";pair.SecondarySkills="";pair.SecondarySkillDetails=CommanderSkill.CreateSlots();pair.SecondaryMuseum=new();pair.SecondaryTalentOverview=new();return;}
  var entry=CommanderCatalog.Entries.SingleOrDefault(ex=>ex.SkillCommanderId==id)??throw new InvalidDataException($"Commander {id} is not in the local catalog. Nothing was imported.");
  var game=CommanderGameCatalog.Get(id);
  if(!self.TryGetProperty("HSS"+db,out var skills)||skills.ValueKind!=JsonValueKind.Object)throw new InvalidDataException("The report has no skill levels for "+entry.Name+".");
  var levels=new Dictionary<int,int>();var expert=false;
  // A slot-5 skill marks expertise, and its awake target slot counts as level 5. Repeated entries
  // for one slot must agree.
  foreach(var item in skills.EnumerateObject()){int skillId=Number(item.Value,"SkillId"),lv=Number(item.Value,"SkillLevel");var matches=game.Skills.Where(s=>s.Class==skillId).ToArray();if(matches.Length==0||lv<1||lv>5)throw new InvalidDataException($"Unrecognized skill {skillId} / level {lv} for {entry.Name}.");int slot=matches[0].Slot;if(slot==5){expert=true;int awake=matches[0].AwakeTarget;if(awake>=1&&awake<=4)levels[awake]=5;}else{if(levels.TryGetValue(slot,out var existing)&&existing!=lv)throw new InvalidDataException("Conflicting skill levels in report.");levels[slot]=lv;}}
  if(self.TryGetProperty("HAw"+db,out var ex))
  {
   // An HAw flag overrides the inferred value, but it may not deny expertise that a slot-5 skill
   // implies.
   bool isExpert = ex.ValueKind == JsonValueKind.True || ex.ToString() == "1";
   if (expert && !isExpert) throw new InvalidDataException("Expertise information in the report is inconsistent.");
   expert = isExpert;
  }
  if(expert){if(levels.Values.Any(v=>v!=5))throw new InvalidDataException("Expertise requires four level-5 skills.");for(int slot=1;slot<=4;slot++)levels[slot]=5;}
  // Missing slots become 0, so the levels {1:5, 2:3} give "5300".
  string skillText=string.Concat(Enumerable.Range(1,4).Select(slot=>levels.GetValueOrDefault(slot).ToString(CultureInfo.InvariantCulture)));
  CommanderProgression.Select(pair,primary,entry,config);
  // The museum level is read after Select has run, and an HTJ value of 0 then forces it to zero.
  var current=primary?pair.PrimaryMuseum:pair.SecondaryMuseum;int museum=current.Level;
  if(self.TryGetProperty("HTJ"+db,out var mj)&&mj.TryGetDecimal(out var mv)&&mv==0)museum=0;
  CommanderProgression.Apply(pair,primary,skillText,expert,museum,config);}
  // The primary side runs first. All edits go to the clone, so target is untouched if a side
  // throws, and the document is disposed either way.
  try{self=doc.RootElement;pair=Clone(target);Side(true);Side(false);return new BattleMarchPreview(pair,armament,set.Key);}
  finally{doc.Dispose();}}
 /// <summary>
 /// The preview pairing is cloned because Copy assigns references. The snapshot is added only after
 /// the set import has been applied.
 /// </summary>
 public static void Apply(AccountSettings account,CommanderPairing target,BattleMarchPreview preview){var set=Target(account,target);if(set.Key!=preview.SetKey)throw new InvalidDataException("The target march changed.");var armament=Clone(preview.Pairing);var before=JsonSerializer.Serialize(target);BattleSetImporter.Apply(set,preview.Loadout);set.BattleImport=set.BattleImport with{BeforePairingJson=before}; Copy(armament,target);}
 /// <summary>
 /// The snapshot is parsed before any undo, so a bad snapshot throws while nothing has changed yet.
 /// </summary>
 public static void Undo(AccountSettings account,CommanderPairing target){var set=Target(account,target);var before=set.BattleImport?.BeforePairingJson;if(before is null){BattleSetImporter.Undo(set);return;}var pair=JsonSerializer.Deserialize<CommanderPairing>(before)??throw new InvalidDataException("March undo snapshot is missing.");BattleSetImporter.Undo(set);Copy(pair,target);}
 /// <summary>
 /// Copies properties by assignment, so lists and nested objects end up shared with source.
 /// </summary>
 static void Copy(CommanderPairing source,CommanderPairing target){target.AuxiliarySkill1=source.AuxiliarySkill1;target.AuxiliarySkill2=source.AuxiliarySkill2;target.PrimaryCatalogId=source.PrimaryCatalogId;target.SecondaryCatalogId=source.SecondaryCatalogId;target.PrimaryCommander=source.PrimaryCommander;target.SecondaryCommander=source.SecondaryCommander;target.PrimarySkills=source.PrimarySkills;target.SecondarySkills=source.SecondarySkills;target.PrimarySkillDetails=source.PrimarySkillDetails;target.SecondarySkillDetails=source.SecondarySkillDetails;target.PrimaryMuseum=source.PrimaryMuseum;target.SecondaryMuseum=source.SecondaryMuseum;target.PrimaryTalentOverview=source.PrimaryTalentOverview;target.SecondaryTalentOverview=source.SecondaryTalentOverview;target.LastUpdatedUtc=source.LastUpdatedUtc;}
}
