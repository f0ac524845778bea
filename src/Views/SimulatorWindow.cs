/*
 * Two test marches, yours and an opponent's, are edited here and compared in a middle column. The
 * constructor clones the stored simulator settings into _state, and every handler changes the
 * Draft march of one side in that copy. Update then writes a fresh clone back to the
 * configuration, calls the change callback and redraws only the comparison. Rebuild redraws both
 * side panels as well, which any handler must do after it swaps objects, because every button
 * closure holds the exact entry, slot or inscription it was built for. Import and Export move the
 * whole settings object as indented JSON.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using RokAccountNotes.Models;
using RokAccountNotes.Services;
using RokAccountNotes.ViewModels;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace RokAccountNotes.Views;

/// <summary>Test marches and comparisons. Original saved marches are never changed by simulation.</summary>
public sealed class SimulatorWindow : Window {
  /// <summary>
  /// Shared application configuration: it supplies accounts and catalog data, and Save replaces its
  /// Simulator property on every change.
  /// </summary>
  readonly AppConfiguration _configuration;
  /// <summary>
  /// Callback invoked after each Save so the owner can react to the new simulator settings.
  /// </summary>
  readonly Action _changed;
  /// <summary>
  /// Working copy of the simulator settings. It is never the same object as
  /// _configuration.Simulator, because both the constructor and Save clone, and Import replaces it
  /// wholesale.
  /// </summary>
  SimulatorSettings _state;
  /// <summary>
  /// Panels for the left, right and middle grid columns; the comparison sits between the two sides.
  /// </summary>
  readonly StackPanel _own = new(), _opponent = new(), _comparison = new();
  /// <summary>
  /// Single status line shared by all handlers; any later message overwrites the previous one.
  /// </summary>
  readonly TextBlock _status = Text("Changes are saved automatically. Original marches stay untouched.", 12);
  static readonly Brush Blue = new SolidColorBrush(Color.FromRgb(128, 181, 255));
  static readonly Brush Gold = new SolidColorBrush(Color.FromRgb(235, 182, 106));
  /// <summary>
  /// One entry in the "Copy march" list: the display label, the account it came from (used again
  /// for the kingdom stage), and the pairing with its matching equipment set, which may be null.
  /// </summary>
  sealed record SourceMarch(string Label, AccountSettings Account, MarchChoice March);
  /// <summary>
  /// Comparison mode: false shows your march against the opponent, true shows each march's change
  /// from its own original. The field lives on the window, not in _state, so it is neither saved
  /// nor exported.
  /// </summary>
  bool _compareOriginal;

  /// <summary>
  /// Builds one 38-pixel button per auxiliary slot from a temporary CommanderPairingRow over the
  /// draft pairing; choosing a skill opens the selection dialog and stores the result directly on
  /// the pairing.
  /// </summary>
  void AuxiliarySkillRow(StackPanel panel, SimulatorMarch march) {
    panel.Children.Add(Text("Auxiliary skills", 12));
    StackPanel row = new() { Orientation=Orientation.Horizontal, Margin = new Thickness(36,0,0,8) };
    foreach (AuxiliarySkillSlotRow slot in new CommanderPairingRow("Simulator", march.Pairing).AuxiliarySkills) {
      Button button = ActionButton(slot.Placeholder, () => {
        AuxiliarySkillWindow dialog = new(_configuration, slot.Selection, slot.Index){Owner=this};
        if (dialog.ShowDialog() != true) return;
        // A slot with Index 1 writes AuxiliarySkill1; every other index writes AuxiliarySkill2.
        if (slot.Index == 1) march.Pairing.AuxiliarySkill1 = dialog.Selection; else march.Pairing.AuxiliarySkill2 = dialog.Selection;
        // Rebuild is needed as well as Update so the button swaps its placeholder text for the new
        // icon.
        Update(); Rebuild();
      });
      button.Width=38; button.Height=38; button.Padding=new Thickness(1); button.ToolTip=slot.ToolTipText;
      // Without a selection, the button keeps its placeholder text from ActionButton.
      if (slot.Selection != null) {
        Grid g = new();
        g.Children.Add(Picture(slot.Image,34));
        g.Children.Add(new TextBlock { Text=slot.BadgeText, Foreground=Brushes.Gold, Background=Brushes.Black, FontSize=11, HorizontalAlignment=HorizontalAlignment.Right, VerticalAlignment=VerticalAlignment.Bottom });
        button.Content=g;
      }
      row.Children.Add(button);
    }
    panel.Children.Add(row);
  }

  /// <summary>
  /// Builds the name box and skill strip for one commander of the draft pairing; primary selects
  /// which of the two commanders every lookup and write uses.
  /// </summary>
  void CommanderRow(StackPanel panel, SimulatorMarch march, bool primary) {
    CommanderPairing pair = march.Pairing;
    // Runs on the pairing before CommanderPairingRow reads it, so the row's skill and museum slots
    // are built after this call.
    CommanderSkillCatalog.Attach(pair, _configuration);
    CommanderPairingRow row = new("Simulator",pair);
    DockPanel dock = new(); Image image=Picture("",34); DockPanel.SetDock(image,Dock.Left); dock.Children.Add(image);
    TextBox box = new() { Tag = primary ? "Primary" : "Secondary", DataContext=row, MinHeight=30, Margin=new Thickness(3), ToolTip=primary ? "Primary commander" : "Secondary commander" };
    // The binding is OneWay, so typing never writes the pairing through the binding; commander
    // changes arrive only through the CommanderNameSuggestions callbacks below.
    box.SetBinding(TextBox.TextProperty,new System.Windows.Data.Binding(primary ? "Pairing.PrimaryCommander" : "Pairing.SecondaryCommander") { Mode=System.Windows.Data.BindingMode.OneWay});
    // The second callback drops this commander's talents when their CommanderId no longer equals
    // the new commander's SkillCommanderId, or 0 when the catalog has no entry; for example
    // talents for id 12 are cleared when the new commander has 7. The third callback rejects an
    // entry whose catalog Id equals the other commander's, sets a status message and returns
    // false.
    CommanderNameSuggestions.Attach(box,image,_configuration,()=>Save(), () => { SimulatorTalents current = primary ? march.PrimaryTalents : march.SecondaryTalents; int required = CommanderCatalog.ById(primary ? pair.PrimaryCatalogId : pair.SecondaryCatalogId)?.SkillCommanderId ?? 0; if (current.CommanderId != required) { if (primary) march.PrimaryTalents = new SimulatorTalents(); else march.SecondaryTalents = new SimulatorTalents(); } Update(); Rebuild(); }, entry => { if (entry.Id == (primary ? pair.SecondaryCatalogId : pair.PrimaryCatalogId)) { _status.Text = "Choose two different commanders for a march."; return false; } return true; });
    dock.Children.Add(box); panel.Children.Add(dock);
    WrapPanel skills = new() { Margin=new Thickness(36,0,0,8) };
    // Local builder for one skill or museum button. Inactive items are drawn at 40% opacity, and
    // every button opens the progression dialog, enabled only when CommanderProgression finds a
    // commander for this slot.
    void skill(string image, string badge, string tooltip, bool active) {
      Grid g = new();
      Image icon = Picture(image,34); icon.Margin = new Thickness(0); icon.Opacity = active ? 1 : .40;
      g.Children.Add(icon); g.Children.Add(new TextBlock { Text=badge, Foreground=Brushes.Gold, Background=Brushes.Black, FontSize=11, HorizontalAlignment=HorizontalAlignment.Right, VerticalAlignment=VerticalAlignment.Bottom });
      Button b = ActionButton("",()=>{
        CommanderProgressionWindow dialog = new(pair,primary, _configuration){Owner=this};
        if (dialog.ShowDialog()!=true) return; Update(); Rebuild();
      }); b.Content=g; b.Padding=new Thickness(1); b.Margin=new Thickness(2); b.Width=38; b.Height=38; b.ToolTip=tooltip; b.IsEnabled=CommanderProgression.Commander(pair,primary)!=null; skills.Children.Add(b);
    }
    // Tooltip is the skill's effective name and description on two lines.
    foreach (CommanderSkillSlotRow skill_row in primary ? row.PrimarySkills : row.SecondarySkills) skill(skill_row.Skill.EffectiveImagePngBase64,skill_row.BadgeText,skill_row.Skill.EffectiveName+"\n"+skill_row.Skill.EffectiveDescription,skill_row.Skill.IsAssigned);
    CommanderMuseumSlotRow museum = primary ? row.PrimaryMuseum : row.SecondaryMuseum;
    // The museum button is added only when the slot has a museum and is dimmed until it is
    // unlocked.
    if (museum.HasMuseum) skill(museum.Image,museum.BadgeText,museum.ToolTipText,museum.IsUnlocked);
    Button talents=ActionButton("Talents…",()=>{
      CommanderCatalogEntry? selected=CommanderCatalog.ById(primary?pair.PrimaryCatalogId:pair.SecondaryCatalogId);
      // Returns without a dialog when no catalog entry or no SkillCommanderId exists for this
      // commander.
      if (selected?.SkillCommanderId is not {} commanderId) return;
      SimulatorTalentWindow dialog=new(primary?march.PrimaryTalents:march.SecondaryTalents,commanderId,selected.Name,CommanderCatalog.GetPortrait(_configuration,selected.Id),primary){Owner=this};
      // Talents are replaced by the dialog's Result only on OK; cancelling leaves the draft as it
      // was.
      if (dialog.ShowDialog()!=true) return; if (primary) march.PrimaryTalents=dialog.Result; else march.SecondaryTalents=dialog.Result; Update(); Rebuild();
    });
    // Enabled only when the commander has a SkillCommanderId and the talent catalog holds at least
    // one tree for it, matching the guard inside the click handler.
    talents.IsEnabled=CommanderCatalog.ById(primary?pair.PrimaryCatalogId:pair.SecondaryCatalogId)?.SkillCommanderId is {} talentCommander && TalentCatalog.CommanderTrees(talentCommander).Length>0;
    skills.Children.Add(talents); panel.Children.Add(skills);
  }

  /// <summary>
  /// Draws equipment on the left and armaments on the right of a fixed 385×356 grid, then adds one
  /// inscription row per armament slot below it. The outer Viewbox uses DownOnly, so the grid
  /// shrinks in a narrow column but is never enlarged.
  /// </summary>
  UIElement Loadout(SimulatorMarch march) {
    StackPanel column = new();
    column.Children.Add(Text("EQUIPMENT · FORMATION · ARMAMENTS", 12, Blue));

    Grid layout = new() { Width = 385, Height = 356 };
    layout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(185) });
    layout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(200) });
    Canvas equipmentCanvas = new() { Width = 176, Height = 352 };
    layout.Children.Add(equipmentCanvas);

    // Each equipment button is placed absolutely at the X and Y supplied by its EquipmentSlotRow.
    foreach (EquipmentEntry entry in march.Equipment.Entries) {
      EquipmentSlotRow row = new(entry);
      Grid visual = new() { Width = 80, Height = 80 };
      // A 52-pixel square rotated 45 degrees about its centre forms the diamond frame, coloured by
      // rarity.
      Border outline = new() { Width = 52, Height = 52, Background = row.RarityBackground, BorderBrush = row.RarityBorder, BorderThickness = new Thickness(2), CornerRadius = new CornerRadius(5), RenderTransformOrigin = new Point(.5, .5), RenderTransform = new RotateTransform(45), Effect = row.IconicGlow }; visual.Children.Add(outline);
      // Only rarity 5 gets the extra frame image, rotated the same way and sharing the glow
      // effect.
      if (row.Rarity == 5) {
        Image iconicFrame = Asset("pack://application:,,,/ROK Notes;component/Resources/EquipmentUi/frame.png",54); iconicFrame.RenderTransformOrigin=new Point(.5,.5); iconicFrame.RenderTransform=new RotateTransform(45); iconicFrame.Effect=row.IconicGlow; visual.Children.Add(iconicFrame);
      }
      Image icon = Picture(entry.ImagePngBase64, 46); icon.Margin = new Thickness(0); visual.Children.Add(icon);
      // The iconic tag is drawn only when the badge text is not empty.
      if (row.IconicBadge.Length>0){ Grid tag=new(){Width=36,Height=17,VerticalAlignment=VerticalAlignment.Bottom}; tag.Children.Add(Asset("pack://application:,,,/ROK Notes;component/Resources/EquipmentUi/iconic.png",36)); tag.Children.Add(new TextBlock{Text=row.IconicBadge,Foreground=Brushes.SaddleBrown,FontWeight=FontWeights.Bold,TextAlignment=TextAlignment.Center}); visual.Children.Add(tag); }
      if (entry.HasSpecialTalent) {
        // Falls back to a gold star character when no badge image is given.
        UIElement mark = row.TalentBadgeImage is { } image ? Asset(image, 17) : new TextBlock { Text="★", Foreground=Brushes.Gold };
        Border badge = new() { Child=mark, Width=17, Height=17, HorizontalAlignment=HorizontalAlignment.Right, VerticalAlignment=VerticalAlignment.Bottom, Margin=new Thickness(0,0,12,18) }; visual.Children.Add(badge);
      }
      // On OK, the chosen item replaces the entry at the old entry's index and keeps the slot's
      // Label. After this the captured entry is no longer in the list, so the Rebuild is what
      // gives the new button a current reference.
      Button button = ActionButton("" , () => { EquipmentCatalogWindow dialog = new(entry.Key,march.KingdomStage){Owner=this}; if (dialog.ShowDialog() != true || dialog.Result == null) return; dialog.Result.Label=entry.Label; march.Equipment.Entries[march.Equipment.Entries.IndexOf(entry)]=dialog.Result; Update(); Rebuild(); });
      button.Content = visual; button.Padding = new Thickness(0); button.Margin = new Thickness(0); button.Background=Brushes.Transparent; button.BorderBrush=Brushes.Transparent;
      button.ToolTip = $"{entry.Label}: {entry.Name}\n{string.Join("\n", row.EquipmentAttributeRows.Select(r => r.Text + r.TalentValue))}\n{string.Join("\n", row.IconicAttributeRows.Select(r => r.Text))}";
      ContextMenu menu = new(); MenuItem remove = new() { Header="Remove from test march" };
      // Removing swaps in a blank entry with the same Key and Label, so the slot stays in the list
      // and on the canvas.
      remove.Click += (_,_) => { march.Equipment.Entries[march.Equipment.Entries.IndexOf(entry)]=new EquipmentEntry{Key=entry.Key,Label=entry.Label}; Update(); Rebuild(); };
      menu.Items.Add(remove); button.ContextMenu=menu;
      Canvas.SetLeft(button,row.X); Canvas.SetTop(button,row.Y); equipmentCanvas.Children.Add(button);
    }

    // The armament canvas is 300 wide but is scaled into a 190-wide Viewbox below.
    Canvas armamentsGrid = new() { Width = 300, Height = 358 };
    foreach (ArmamentSlot slot in march.Equipment.Armaments.Slots) {
      ArmamentSlotRow row = new(slot);
      StackPanel content = new();
      content.Children.Add(new Border { Width=96, Height=96, CornerRadius=new CornerRadius(48), BorderBrush=Brushes.Gold, BorderThickness=new Thickness(1), Child=Asset(row.RingImage,70) });
      content.Children.Add(new TextBlock { Text=slot.DisplayLabel, Foreground=Brushes.WhiteSmoke, TextAlignment=TextAlignment.Center });
      Button button = ActionButton("",()=>EditArmament(march,slot,false));
      button.Content=content; button.Padding=new Thickness(0); button.Margin=new Thickness(0); button.Background=Brushes.Transparent; button.BorderBrush=Brushes.Transparent;
      button.ToolTip = $"{slot.Name}\n{row.ToolTipText}\n{row.InscriptionDescriptions}";
      ContextMenu menu = new(); MenuItem remove = new() { Header="Remove from test march" };
      // The slot is reset to a fresh default slot with the same Key from ArmamentSet.CreateSlots;
      // First throws if no default slot has that key.
      remove.Click += (_,_) => { march.Equipment.Armaments.Slots[march.Equipment.Armaments.Slots.IndexOf(slot)]=ArmamentSet.CreateSlots().First(s=>s.Key==slot.Key); Update(); Rebuild(); };
      menu.Items.Add(remove); button.ContextMenu=menu;
      Canvas.SetLeft(button,row.RingX); Canvas.SetTop(button,row.RingY); armamentsGrid.Children.Add(button);
    }

    // The centre formation button passes a null slot, which sends EditArmament down its
    // formation-change branch.
    Button armamentsHeader = ActionButton("",()=>EditArmament(march,null,false));
    armamentsHeader.Content = Asset(ArmamentArtwork.Formation(march.Equipment.Armaments.Formation),115);
    armamentsHeader.Width=138; armamentsHeader.Height=138; armamentsHeader.Padding=new Thickness(0);
    armamentsHeader.Background=Brushes.Transparent; armamentsHeader.BorderBrush=Brushes.DeepSkyBlue;
    armamentsHeader.ToolTip="Change formation · " + march.Equipment.Armaments.Formation;
    Canvas.SetLeft(armamentsHeader,81); Canvas.SetTop(armamentsHeader,108); armamentsGrid.Children.Add(armamentsHeader);

    Viewbox armamentsViewbox = new() { Child = armamentsGrid, Width = 190, VerticalAlignment=VerticalAlignment.Top, Margin = new Thickness(4, 30, 0, 0) };
    Grid.SetColumn(armamentsViewbox, 1);
    layout.Children.Add(armamentsViewbox);
    column.Children.Add(new Viewbox { Child = layout, Stretch = Stretch.Uniform, StretchDirection = StretchDirection.DownOnly });
    // Each inscription button passes itself as previous, so a new choice replaces it in place; the
    // "+" button passes none and appends.
    foreach (ArmamentSlot slot in march.Equipment.Armaments.Slots){
      WrapPanel line=new(); line.Children.Add(Text(slot.DisplayLabel + ": ",11));
      // The remove handler edits the slot's inscription list directly, then saves and redraws.
      foreach(ArmamentInscription inscription in slot.Inscriptions){Button b=ActionButton(inscription.Name,()=>EditArmament(march,slot,true,inscription)); b.ToolTip=inscription.Description; if(!string.IsNullOrEmpty(inscription.ImagePngBase64)){Image image=Picture(inscription.ImagePngBase64,26); image.Width=78; b.Content=image;} ContextMenu menu=new(); MenuItem remove=new() { Header="Remove inscription"}; remove.Click+=(_,_)=>{slot.Inscriptions.Remove(inscription); Update();Rebuild();}; menu.Items.Add(remove); b.ContextMenu=menu; line.Children.Add(b);}
      line.Children.Add(ActionButton("+",()=>EditArmament(march,slot,true))); column.Children.Add(line);
    }
    return Card(column);
  }
  /// <summary>
  /// Loads a bitmap from a URI, here pack URIs of bundled resources, into a square image of the
  /// given size.
  /// </summary>
  static Image Asset(string uri,double size)=>new(){Source=new BitmapImage(new Uri(uri)),Width=size,Height=size,Stretch=Stretch.Uniform};

  /// <summary>
  /// The dialog works on a clone of the armament set, and target is the clone's slot with the same
  /// Key, so changes made inside a cancelled dialog never reach the march. The writes below use
  /// slot, which is the march's own object, not target.
  /// </summary>
  void EditArmament(SimulatorMarch march, ArmamentSlot? slot, bool inscription, ArmamentInscription? previous = null){
    ArmamentSet set=SimulatorService.Clone(march.Equipment.Armaments); ArmamentSlot? target=slot==null?null:set.Slots.First(s=>s.Key==slot.Key);
    ArmamentCatalogSelectionWindow dialog=new(set,target,inscription){Owner=this}; if(dialog.ShowDialog()!=true) return;
    // Inscription mode: append when no previous inscription is given, otherwise replace it at its
    // current index.
    if(inscription&&slot!=null&&dialog.Inscription!=null){if(previous==null)slot.Inscriptions.Add(dialog.Inscription);else slot.Inscriptions[slot.Inscriptions.IndexOf(previous)]=dialog.Inscription;}
    else if(slot!=null&&dialog.Armament!=null){if(dialog.Armament.Name==slot.Name)for(int i=0;i<dialog.Armament.Inscriptions.Count;i++){ArmamentInscription? old=slot.Inscriptions.FirstOrDefault(old=>old.Name==dialog.Armament.Inscriptions[i].Name); if(old!=null)dialog.Armament.Inscriptions[i]=SimulatorService.Clone(old);} march.Equipment.Armaments.Slots[march.Equipment.Armaments.Slots.IndexOf(slot)]=dialog.Armament;}
    else if(slot==null&&dialog.Formation!=null){if(!march.Equipment.Armaments.Formation.Replace(" Formation","",StringComparison.OrdinalIgnoreCase).Trim().Equals(dialog.Formation.Replace(" Formation","",StringComparison.OrdinalIgnoreCase).Trim(),StringComparison.OrdinalIgnoreCase)){march.Equipment.Armaments.Slots=ArmamentSet.CreateSlots(); _status.Text="Formation changed. Armament slots were cleared in this test march; choose armaments for the new formation.";}march.Equipment.Armaments.Formation=dialog.Formation;}
    Update(); Rebuild();
  }

  public SimulatorWindow(AppConfiguration configuration, Action changed) {
    // Cloning here keeps the configuration untouched until the first Save.
    _configuration=configuration; _changed=changed; _state=SimulatorService.Clone(configuration.Simulator);
    Title="ROK Notes · Simulator"; Width=1420;Height=900;MinWidth=1180;MinHeight=680;WindowStartupLocation=WindowStartupLocation.CenterScreen;Background=new SolidColorBrush(Color.FromRgb(19,24,33));Foreground=Brushes.WhiteSmoke;
    DockPanel root=new() { Margin=new Thickness(20) }; Content=root;
    DockPanel header=new() { Margin=new Thickness(0,0,0,18) }; DockPanel.SetDock(header,Dock.Top); root.Children.Add(header);
    StackPanel commands=new() { Orientation=Orientation.Horizontal, VerticalAlignment=VerticalAlignment.Center}; commands.Children.Add(ActionButton("Import pairing",Import)); commands.Children.Add(ActionButton("Export pairing",Export)); DockPanel.SetDock(commands,Dock.Right); header.Children.Add(commands);
    StackPanel title=new(); title.Children.Add(Text("SIMULATOR",25,Brushes.White)); title.Children.Add(Text("Build a pairing · Try equipment · Compare your changes",13)); header.Children.Add(title);
    DockPanel.SetDock(_status,Dock.Bottom); _status.Margin=new Thickness(0,14,0,0); root.Children.Add(_status);
    // Left and right columns share the remaining width; the middle comparison column is fixed at
    // 330.
    Grid columns=new(); columns.ColumnDefinitions.Add(new ColumnDefinition()); columns.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(330)}); columns.ColumnDefinitions.Add(new ColumnDefinition());
    // Wraps a panel in a vertical scroller; only the middle column (index 1) gets 14-pixel side
    // margins.
    void column(StackPanel panel,int index){ ScrollViewer scroll=new(){ Content=panel,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,HorizontalScrollBarVisibility=ScrollBarVisibility.Disabled, Margin=new Thickness(index==1?14:0,0,index==1?14:0,0)}; Grid.SetColumn(scroll,index); columns.Children.Add(scroll); }
    column(_own,0); column(_comparison,1); column(_opponent,2); root.Children.Add(columns);
    // Window placement is restored from the saved settings before the first build.
    WorkspacePlacementService.Apply(this, _state.Placement);
    // ClearFocus runs first so a Number box still being edited loses focus and commits its value
    // before placement is remembered and everything is saved.
    Closing += (_, _) => { Keyboard.ClearFocus(); WorkspacePlacementService.Remember(_state.Placement, RestoreBounds, WindowState); Save(); };
    Rebuild();
  }
  /// <summary>
  /// Shared text factory: wrapped text with a 7-pixel bottom gap, LightSlateGray unless a brush is
  /// given.
  /// </summary>
  static TextBlock Text(string value,double size=13,Brush? brush=null)=>new(){Text=value,FontSize=size,Foreground=brush??Brushes.LightSlateGray,TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,0,0,7)};
  /// <summary>
  /// Each call parses its own control template: rounded border, 45% opacity when disabled,
  /// light-blue border on hover.
  /// </summary>
  static Button ActionButton(string label,Action action){Button b=new(){Content=label,Padding=new Thickness(10,7,10,7),Margin=new Thickness(0,0,6,5),Background=new SolidColorBrush(Color.FromRgb(44,57,78)),Foreground=Brushes.WhiteSmoke,BorderBrush=new SolidColorBrush(Color.FromRgb(69,87,111))};
  var tpl=System.Windows.Markup.XamlReader.Parse("<ControlTemplate xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\" xmlns:x=\"http://schemas.microsoft.com/winfx/2006/xaml\" TargetType=\"Button\">\n  <Border x:Name=\"Surface\" Background=\"{TemplateBinding Background}\" BorderBrush=\"{TemplateBinding BorderBrush}\" BorderThickness=\"1\" CornerRadius=\"4\" Padding=\"{TemplateBinding Padding}\">\n    <ContentPresenter HorizontalAlignment=\"{TemplateBinding HorizontalContentAlignment}\" VerticalAlignment=\"Center\"/>\n  </Border>\n  <ControlTemplate.Triggers>\n    <Trigger Property=\"IsEnabled\" Value=\"False\"><Setter TargetName=\"Surface\" Property=\"Opacity\" Value=\"0.45\"/></Trigger>\n    <Trigger Property=\"IsMouseOver\" Value=\"True\"><Setter TargetName=\"Surface\" Property=\"BorderBrush\" Value=\"#80B5FF\"/></Trigger>\n  </ControlTemplate.Triggers>\n</ControlTemplate>");
  b.Template=(ControlTemplate)tpl;b.Click+=(_,_)=>action();return b;}
  static Border Card(UIElement content)=>new(){Child=content,Padding=new Thickness(14),Margin=new Thickness(0,0,0,12),Background=new SolidColorBrush(Color.FromRgb(28,35,47)),CornerRadius=new CornerRadius(9),BorderBrush=new SolidColorBrush(Color.FromRgb(48,63,82)),BorderThickness=new Thickness(1)};
  /// <summary>
  /// SelectedItem is set before the handler is attached, so building the box never triggers the
  /// callback; only string selections are passed on.
  /// </summary>
  static ComboBox Choice(IEnumerable<string> values,string value,Action<string> changed){ComboBox c=new(){ItemsSource=values,SelectedItem=value,Margin=new Thickness(0,0,6,8),MinHeight=28,Foreground=Brushes.Black,Background=Brushes.White}; c.SelectionChanged+=(_,_)=>{if(c.SelectedItem is string s)changed(s);};return c;}
  /// <summary>
  /// Stores a clone, so later edits to _state do not reach the configuration until the next Save.
  /// </summary>
  void Save(){_configuration.Simulator=SimulatorService.Clone(_state);_changed();}
  /// <summary>
  /// Update saves and refreshes only the comparison, for edits whose control already shows the new
  /// value. Rebuild redraws but does not save, so handlers that change structure call both.
  /// </summary>
  void Update(){Save();BuildComparison();}
  void Rebuild(){BuildSide(_own,true);BuildSide(_opponent,false);BuildComparison();}

  /// <summary>
  /// Clears and redraws one side from its Draft march; the Original snapshot is shown only through
  /// the comparison.
  /// </summary>
  void BuildSide(StackPanel panel,bool own){panel.Children.Clear();SimulatorSide side=own?_state.Own:_state.Opponent;SimulatorMarch march=side.Draft;Brush accent=own?Blue:Gold;
    panel.Children.Add(Text(own?"YOUR TEST MARCH":"OPPONENT",18,accent));
    StackPanel controls=new();
    // Offers every visible, configured march of every account whose mode is not Farm; the
    // equipment set is looked up by SetKey and may be null.
    List<SourceMarch> sources=[]; foreach(AccountSettings account in _configuration.Accounts.Where(a=>a.Mode!=AccountMode.Farm)) foreach(MarchEntry entry in MarchVisibilityService.Entries(account).Where(e=>e.Pairing.IsVisible && PairingTooltipFormatter.IsConfigured(e.Pairing))){string label=$"{entry.Label}: {entry.Pairing.PrimaryCommander} / {entry.Pairing.SecondaryCommander}";sources.Add(new($"{account.AccountName} · {label}",account,new(label,entry.Pairing,account.Equipment.Sets.FirstOrDefault(s=>s.Key==entry.SetKey))));}
    ComboBox source=new(){ItemsSource=sources,DisplayMemberPath="Label",MinHeight=28,Margin=new Thickness(0,0,0,8),Foreground=Brushes.Black,Background=Brushes.White,ToolTip="Select an existing march, then Copy march"}; if(sources.Count>0)source.SelectedIndex=0;controls.Children.Add(source);
    // Copy sets the same kingdom stage on the original and the draft, from the selected account,
    // before Replace asks for confirmation.
    WrapPanel actions=new(); Button copy=ActionButton("Copy march",()=>{if(source.SelectedItem is not SourceMarch selected)return;var replacement=SimulatorService.Copy(selected.Account,selected.March);replacement.Original.KingdomStage=replacement.Draft.KingdomStage=KingdomEquipment.Stage(_configuration,selected.Account);Replace(replacement,own);});copy.IsEnabled=sources.Count>0;actions.Children.Add(copy);
    // Reset asks first, then lets SimulatorService restore the side from its snapshot.
    actions.Children.Add(ActionButton("New",()=>Replace(new(),own)));actions.Children.Add(ActionButton("Reset",()=>{if(!Confirm("Reset this test march to its original snapshot?"))return;SimulatorService.Reset(side);Update();Rebuild();}));controls.Children.Add(actions);
    controls.Children.Add(Text(march.Source,11));panel.Children.Add(Card(controls));
    StackPanel pairing=new(); pairing.Children.Add(Text("COMMANDERS",12,accent)); UniformGrid grid=new(){Columns=1}; StackPanel primary=new() { Margin=new Thickness(0,0,6,0)}, secondary=new(); CommanderRow(primary,march,true); CommanderRow(secondary,march,false); AuxiliarySkillRow(secondary,march); grid.Children.Add(primary); grid.Children.Add(secondary); pairing.Children.Add(grid); panel.Children.Add(Card(pairing));
    // Troop count accepts only whole numbers from 0 to int.MaxValue, which makes the cast to int
    // safe. 0 means not specified and is shown as a dash in the comparison.
    StackPanel troops=new(); troops.Children.Add(Text("TROOPS · TYPE / TIER / COUNT",12,accent));Grid row=new() { Margin=new Thickness(0,0,0,8)}; row.ColumnDefinitions.Add(new ColumnDefinition()); row.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(75)}); row.ColumnDefinitions.Add(new ColumnDefinition()); ComboBox type=Choice(TroopBaseStatsService.Types,march.Pairing.BaseStats.TroopType,value=>{march.Pairing.BaseStats.TroopType=value;Update();});row.Children.Add(type); ComboBox tier=Choice(new[]{"Not set","T1","T2","T3","T4","T5"},march.Tier,value=>{march.Tier=value;Update();}); Grid.SetColumn(tier,1);row.Children.Add(tier); TextBox count=Number(march.TroopCount,value=>{march.TroopCount=(int)value;Update();},true); count.ToolTip="Troop count (0 = not specified)"; Grid.SetColumn(count,2);row.Children.Add(count);troops.Children.Add(row);panel.Children.Add(Card(troops));
    StackPanel civPanel=new(); civPanel.Children.Add(Text("CIVILIZATION",12,accent));
    ComboBox civChoice=new(){ItemsSource=CivilizationCatalog.Entries,DisplayMemberPath="Name",SelectedValuePath="Id",SelectedValue=march.CivilizationId,MinHeight=28};
    // The first civilization change keeps the previous civilization as the buff source when none
    // was set. For example civilization 3 with no buff id, changed to 5, leaves the buff at 3 and
    // the civilization at 5.
    civChoice.SelectionChanged+=(_,_)=>{if(civChoice.SelectedItem is CivilizationEntry selected){march.CivilizationBuffId??=march.CivilizationId;march.CivilizationId=selected.Id;Update();Rebuild();}};
    civPanel.Children.Add(civChoice);
    CivilizationEntry selectedCivilization=CivilizationCatalog.Get(march.CivilizationId);
    // Flag and army icons are shown only for a real civilization (Id other than 0).
    if(selectedCivilization.Id!=0){StackPanel preview=new(){Orientation=Orientation.Horizontal};preview.Children.Add(Asset(CivilizationCatalog.Image(selectedCivilization.FlagIcon),40));preview.Children.Add(Asset(CivilizationCatalog.Image(selectedCivilization.ArmyIcon),60));civPanel.Children.Add(preview);}
    // The special-unit option stays disabled until a civilization other than Id 0 is chosen.
    CheckBox useSpecial=new(){Content=selectedCivilization.Id==0 ? "Special unit (select civilization)" : selectedCivilization.SpecialUnitName + " · " + selectedCivilization.SpecialUnitType,IsChecked=march.UseSpecialUnit,IsEnabled=selectedCivilization.Id!=0,Foreground=Brushes.WhiteSmoke,Margin=new Thickness(0,6,0,6)};useSpecial.Click+=(_,_)=>{march.UseSpecialUnit=useSpecial.IsChecked==true;Update();};civPanel.Children.Add(useSpecial);
    civPanel.Children.Add(Text("Civilization Buff",12,accent));
    // Shows the explicit buff civilization, or the march's civilization when none is set.
    ComboBox buffChoice=new(){ItemsSource=CivilizationCatalog.Entries,DisplayMemberPath="Name",SelectedValuePath="Id",SelectedValue=march.CivilizationBuffId??march.CivilizationId,MinHeight=28};
    buffChoice.SelectionChanged+=(_,_)=>{if(buffChoice.SelectedItem is CivilizationEntry selected){march.CivilizationBuffId=selected.Id;Update();Rebuild();}};civPanel.Children.Add(buffChoice);
    // Ticking records IncludedCivilizationId once, only when it is null and the effective buff
    // civilization is above 0. Unticking clears only the flag and keeps the recorded id, which the
    // label then names.
    CheckBox included=new(){Content=march.IncludedCivilizationId is > 0 and var preset ? "Account buffs include " + CivilizationCatalog.Get(preset).Name + " bonuses" : "Civilization bonuses already in account buffs",IsChecked=march.CivilizationIncludedInBuffs,Foreground=Brushes.WhiteSmoke,Margin=new Thickness(0,4,0,4)};included.Click+=(_,_)=>{march.CivilizationIncludedInBuffs=included.IsChecked==true;if(march.CivilizationIncludedInBuffs&&march.IncludedCivilizationId==null&&(march.CivilizationBuffId??march.CivilizationId)>0)march.IncludedCivilizationId=march.CivilizationBuffId??march.CivilizationId;Update();};civPanel.Children.Add(included);civPanel.Children.Add(Text(CivilizationCatalog.Get(march.CivilizationBuffId??march.CivilizationId).DisplayDescription,11));
    panel.Children.Add(Card(civPanel));
    panel.Children.Add(Loadout(march));
    StackPanel bonus=new(); bonus.Children.Add(Text("Additional bonuses in percentage points; added to copied buffs.",11));
    // A stat missing from ExtraBonuses starts at 0; values go through Number with its ±100000
    // range.
    foreach(string stat in new[]{"Attack","Defense","Health","March Speed","Skill Damage","All Damage","Troop Capacity"}){bonus.Children.Add(Text(stat+" (%)",11));bonus.Children.Add(Number(march.ExtraBonuses.GetValueOrDefault(stat),value=>{march.ExtraBonuses[stat]=value;Update();}));}
    panel.Children.Add(Card(new Expander{Header="Additional buffs",Content=bonus,Foreground=Brushes.WhiteSmoke}));
    // Read-only summary of what was copied with the march; it is rebuilt only by Rebuild.
    StackPanel inherited=new(); inherited.Children.Add(Text("Copied account buffs",12,accent));inherited.Children.Add(Text(march.Buffs.Military.Count==0?"None imported":string.Join("\n",march.Buffs.Military.Select(b=>$"{b.Name}: {b.Total}")),11));inherited.Children.Add(Text("Copied armaments",12,accent));inherited.Children.Add(Text(string.Join("\n",march.Equipment.Armaments.Slots.Select(s=>s.DisplayLabel+": "+string.Join(", ",s.Attributes))),11));inherited.Children.Add(Text("Inherited armaments and talents remain part of the comparison. Changing a commander clears that commander's old talents and museum.",11));panel.Children.Add(Card(new Expander{Header="Inherited details",Content=inherited,Foreground=Brushes.WhiteSmoke}));
  }
  /// <summary>
  /// Decodes base64 image bytes into a frozen bitmap. OnLoad caching reads the stream completely
  /// during EndInit, so disposing it afterwards is fine. Empty text or undecodable data gives an
  /// image with no source.
  /// </summary>
  static Image Picture(string base64,double size){Image image=new(){Width=size,Height=size,Margin=new Thickness(0,0,9,0),Stretch=Stretch.Uniform}; if(string.IsNullOrWhiteSpace(base64))return image;try{using var stream=new MemoryStream(Convert.FromBase64String(base64));BitmapImage value=new();value.BeginInit();value.CacheOption=BitmapCacheOption.OnLoad;value.StreamSource=stream;value.EndInit();value.Freeze();image.Source=value;}catch(Exception ex) when (ex is FormatException or NotSupportedException or IOException){}return image;}
  /// <summary>
  /// Commits on focus loss or Enter. Invalid input restores the last committed value and sets the
  /// status line. apply runs only when the parsed value differs from that value.
  /// </summary>
  TextBox Number(decimal initial, Action<decimal> apply, bool whole=false){
    TextBox editor=new(){Text=initial.ToString(CultureInfo.CurrentCulture),Padding=new Thickness(6),Margin=new Thickness(0,0,0,8),Background=Brushes.White,Foreground=Brushes.Black};
    // Parsing allows only a sign and a decimal point, so "1,000" is rejected where the comma is a
    // thousands separator. Whole mode rejects fractions such as "12.5" and negatives; otherwise
    // the range is -100000 to 100000.
    decimal saved=initial; void commit() { if (!decimal.TryParse(editor.Text, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.CurrentCulture, out decimal value) || whole && (value < 0 || value > int.MaxValue || value != decimal.Truncate(value)) || !whole && (value < -100_000 || value > 100_000)) { editor.Text = saved.ToString(CultureInfo.CurrentCulture); _status.Text = "Invalid number. The previous value was kept."; return; } if (value != saved) { saved = value; apply(value); } }
    editor.LostKeyboardFocus += (_, _) => commit(); editor.KeyDown += (_, e) => { if (e.Key == System.Windows.Input.Key.Enter) { commit(); e.Handled = true; } };
    return editor;
  }
  /// <summary>
  /// Totals every bonus in the result that has this stat and the given percent flag; with none it
  /// returns 0.
  /// </summary>
  internal static decimal Sum(MarchStatsResult result, string stat, bool percent) => result.Bonuses.Where(b => b.Stat == stat && b.Percent == percent).Sum(b => b.Value);
  /// <summary>
  /// Computes stats for all four marches, both drafts and both originals, on each redraw. The mode
  /// selector redraws only this column.
  /// </summary>
  void BuildComparison(){_comparison.Children.Clear();_comparison.Children.Add(Text("COMPARISON",18,Brushes.White));_comparison.Children.Add(Choice(["Your march vs opponent","Changes vs original"],_compareOriginal?"Changes vs original":"Your march vs opponent",value=>{_compareOriginal=value=="Changes vs original";BuildComparison();}));_comparison.Children.Add(Text(_compareOriginal?"Each column shows its change from the copied original.":"Current bonuses · difference = your march minus opponent",11));MarchStatsResult own=SimulatorService.Calculate(_state.Own.Draft,_configuration),opponent=SimulatorService.Calculate(_state.Opponent.Draft,_configuration),ownOriginal=SimulatorService.Calculate(_state.Own.Original,_configuration),opponentOriginal=SimulatorService.Calculate(_state.Opponent.Original,_configuration);
    StackPanel summary=new(); summary.Children.Add(Text("YOUR MARCH                 OPPONENT",11,Blue));int ownTroops=_state.Own.Draft.TroopCount,opponentTroops=_state.Opponent.Draft.TroopCount;summary.Children.Add(Text($"Troops: {(ownTroops==0 ? "—" : ownTroops.ToString("N0"))} / {(opponentTroops==0 ? "—" : opponentTroops.ToString("N0"))}",12));summary.Children.Add(Text($"{_state.Own.Draft.Pairing.BaseStats.TroopType} {_state.Own.Draft.Tier} / {_state.Opponent.Draft.Pairing.BaseStats.TroopType} {_state.Opponent.Draft.Tier}",11));
    TroopUnit? ownUnit=CivilizationCatalog.Unit(_state.Own.Draft),opponentUnit=CivilizationCatalog.Unit(_state.Opponent.Draft),ownOriginalUnit=CivilizationCatalog.Unit(_state.Own.Original),opponentOriginalUnit=CivilizationCatalog.Unit(_state.Opponent.Original);summary.Children.Add(Text($"Units: {ownUnit?.Name ?? "Select a tier"} / {opponentUnit?.Name ?? "Select a tier"}",11));
    // Effective value = (unit base + flat bonus) × (1 + percent bonus / 100). For example base
    // 100, flat 20 and 50% give 120 × 1.5 = 180. In change mode the original's effective value is
    // subtracted, and a missing unit on either side makes the result null, shown as a dash.
    foreach(string stat in new[]{"Attack","Defense","Health"}){decimal? value(TroopUnit? unit,MarchStatsResult bonuses)=>unit==null ? null : ((stat=="Attack" ? unit.Attack : stat=="Defense" ? unit.Defense : unit.Health)+Sum(bonuses,stat,false))*(1+Sum(bonuses,stat,true)/100);decimal? a=value(ownUnit,own),b=value(opponentUnit,opponent);if(_compareOriginal){a=a-value(ownOriginalUnit,ownOriginal);b=b-value(opponentOriginalUnit,opponentOriginal);}summary.Children.Add(Text($"{stat} · effective: {a?.ToString("0.##") ?? "—"} / {b?.ToString("0.##") ?? "—"}",12,Brushes.WhiteSmoke));}
    // Nine percent stats always appear, followed by any other stat and percent pair found in the
    // four results, each pair once. Change mode shows signed values with " pp"; the other mode
    // shows "%" and a signed difference line. The tooltip lists only the draft marches'
    // contributions.
    foreach(var item in new[]{("Attack",true),("Defense",true),("Health",true),("March Speed",true),("Skill Damage",true),("Normal Damage",true),("All Damage",true),("Damage Taken",true),("Troop Capacity",true)}.Concat(new[]{own,opponent,ownOriginal,opponentOriginal}.SelectMany(r=>r.Bonuses).Select(b=>(b.Stat,b.Percent))).Distinct()){string stat=item.Item1;bool percent=item.Item2;decimal first=Sum(own,stat,percent),second=Sum(opponent,stat,percent);if(_compareOriginal){first-=Sum(ownOriginal,stat,percent);second-=Sum(opponentOriginal,stat,percent);}string suffix=percent && _compareOriginal ? " pp" : percent ? "%" : "";StackPanel line=new(){Margin=new Thickness(0,2,0,2)};line.Children.Add(Text(stat+(percent ? "" : " · flat"),12,Brushes.WhiteSmoke));Grid compare=new();compare.ColumnDefinitions.Add(new ColumnDefinition());compare.ColumnDefinitions.Add(new ColumnDefinition());compare.Children.Add(Text(first.ToString(_compareOriginal ? "+0.##;-0.##;0" : "0.##")+suffix,18,Blue));TextBlock rightValue=Text(second.ToString(_compareOriginal ? "+0.##;-0.##;0" : "0.##")+suffix,18,Gold);rightValue.TextAlignment=TextAlignment.Right;Grid.SetColumn(rightValue,1);compare.Children.Add(rightValue);line.Children.Add(compare);if(!_compareOriginal)line.Children.Add(Text($"Difference {(first-second).ToString("+0.##;-0.##;0")}{(percent ? " pp" : "")}",10));line.ToolTip=string.Join("\n",own.Bonuses.Where(x=>x.Stat==stat&&x.Percent==percent).Select(x=>$"Your march · {x.Source}: {x.Value}"))+"\n"+string.Join("\n",opponent.Bonuses.Where(x=>x.Stat==stat&&x.Percent==percent).Select(x=>$"Opponent · {x.Source}: {x.Value}"));summary.Children.Add(line);}_comparison.Children.Add(Card(summary));
    // Lists what each draft's calculation left out, in a collapsed section.
    _comparison.Children.Add(Text("Effective stats use unit base values and the listed unconditional bonuses. Active skills and conditional combat effects are not simulated. Imported account totals may already contain civilization bonuses.",11));StackPanel warnings=new();warnings.Children.Add(Text("YOUR MARCH\n"+string.Join("\n\n",own.Excluded)+"\n\nOPPONENT\n"+string.Join("\n\n",opponent.Excluded),11));_comparison.Children.Add(new Expander{Header="Not included / missing data",Content=warnings,Foreground=Brushes.LightSlateGray});}
  /// <summary>
  /// True only when the user answers Yes.
  /// </summary>
  bool Confirm(string text)=>ToolDialog.Show(this, text, "Simulator", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;
  /// <summary>
  /// Writes the entire working settings, both sides with their originals and the window placement;
  /// file errors appear on the status line.
  /// </summary>
  void Export(){Microsoft.Win32.SaveFileDialog dialog=new(){Filter="Simulator pairing (*.json)|*.json",FileName="simulator-pairing.json"};if(dialog.ShowDialog(this)!=true)return;try{File.WriteAllText(dialog.FileName,JsonSerializer.Serialize(_state,new JsonSerializerOptions{WriteIndented=true}));_status.Text="Pairing exported, including both original snapshots.";}catch(Exception ex) when (ex is IOException or UnauthorizedAccessException){_status.Text=ex.Message;}}
  /// <summary>
  /// Every imported march is calculated before confirmation, so data that makes the calculation
  /// throw is reported as a failed import and the current state stays. The current window placement
  /// replaces the imported one.
  /// </summary>
  void Import(){Microsoft.Win32.OpenFileDialog dialog=new(){Filter="Simulator pairing (*.json)|*.json"};if(dialog.ShowDialog(this)!=true)return;try{SimulatorSettings imported=SimulatorService.Read(File.ReadAllText(dialog.FileName));foreach(SimulatorSide side in new[]{imported.Own,imported.Opponent}){SimulatorService.Calculate(side.Draft,_configuration);SimulatorService.Calculate(side.Original,_configuration);}if(!Confirm("Replace both simulator marches with this pairing?"))return;imported.Placement=_state.Placement;_state=imported;Update();Rebuild();_status.Text="Pairing imported. Your account marches were not changed.";}catch(Exception ex){_status.Text="Import failed: "+ex.Message;}}
  /// <summary>
  /// After confirmation the whole side, draft and original together, is swapped for the
  /// replacement.
  /// </summary>
  void Replace(SimulatorSide replacement,bool own){if(!Confirm("Replace this test march? Its current simulator changes will be discarded."))return;
    if(own)_state.Own=replacement;else _state.Opponent=replacement;
    Update();Rebuild();
  }
}
