/*
 * Builds, in code, a scrollable dashboard with one bordered row per account card from the supplied
 * view model. Each row holds clickable tiles for troops, AP and healing, activity value, resources
 * and materials, bag tokens, speedups, open field and equipment, plus an expandable task or march
 * list. Update stores the snapshot and report lists, recomputes the AP and healing ledgers and
 * rebuilds everything through Render. Tile actions change the configuration in place, raise
 * CombatChanged and then re-render. A five-second timer moves the AP estimates forward, and
 * consecutive farm cards share a panel whose width follows the viewport.
 */
using System.Globalization;
using RokAccountNotes.Models; using RokAccountNotes.Services;
using RokAccountNotes.ViewModels; using System.Windows; using System.Windows.Controls; using System.Windows.Input; using System.Windows.Media; using System.Windows.Media.Imaging; using System.Windows.Threading;

namespace RokAccountNotes.Views;

public sealed class DashboardAccountsControl : UserControl
{ readonly StackPanel _rows = new(){Margin=new Thickness(14)}; readonly List<ResponsiveFarmPanel> _farmGroups=[]; readonly Dictionary<string,string> _open=[];
 /// <summary>
 /// Chosen activity period per card key, kept across re-renders so the combo box reselects it; an
 /// absent key falls back to Daily.
 /// </summary>
 readonly Dictionary<string,ActivityValuePeriod> _activityPeriods=[];
 /// <summary>
 /// _check and _delete are attached unchanged to task checkboxes and remove buttons, whose Tag
 /// carries the task. The timer interval sets how often AP tiles recompute their estimated balance.
 /// </summary>
 readonly Action<DashboardNavigationTarget> _navigate; readonly Action<int> _analysis; readonly RoutedEventHandler _check,_delete; readonly DispatcherTimer _combatTimer=new(){Interval=TimeSpan.FromSeconds(5)}; readonly ScrollViewer _scroll;
 /// <summary>
 /// The ledgers start as empty results, so lookups made before the first Update return defaults
 /// instead of failing. _refreshCombatTiles holds one AP refresh closure per rendered account and
 /// is cleared on each Render. _combatDay is the UTC date the ledgers were computed for.
 /// </summary>
 NotesDataSnapshot? _snapshot; DashboardViewModel? _model; IReadOnlyList<GatheringEntry> _gathering=[]; IReadOnlyList<BarbarianEntry> _battles=[]; IReadOnlyList<OtherRewardReport> _reports=[]; IReadOnlyList<GatheringBonusEntry> _bonuses=[]; IReadOnlyList<FortReport> _forts=[]; IReadOnlyList<TradeReport> _trades=[]; IReadOnlyDictionary<string,FarmResourceSnapshot>? _currentResources; ActionPointLedger.Result _apLedger=new([],new Dictionary<string,ActionPointLedger.Balance>()); HealingPotionLedger.Result _healingLedger=new(new Dictionary<(string,string),HealingPotionLedger.Entry>(),new Dictionary<string,decimal>()); readonly List<Action> _refreshCombatTiles=[]; DateTime _combatDay;
 /// <summary>
 /// Raised after the control has changed the shared configuration in place (hidden tiles, tile
 /// order, bag tokens, bookings, wallet, AP setup); the control re-renders itself afterwards.
 /// </summary>
 public Action? CombatChanged {get;set;}
 public DashboardAccountsControl(Action<DashboardNavigationTarget> navigate,Action<int> analysis,RoutedEventHandler check,RoutedEventHandler delete){_navigate=navigate;_analysis=analysis;_check=check;_delete=delete;_scroll=new ScrollViewer{Content=_rows,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,HorizontalScrollBarVisibility=ScrollBarVisibility.Auto};
  Content=_scroll;
  // Only changes to the viewport width matter, for example when a vertical scroll bar appears and
  // narrows it; plain scrolling leaves the farm widths alone.
  _scroll.ScrollChanged+=(_,e)=>{if(e.ViewportWidthChange!=0)ResizeFarms();};
  SizeChanged+=(_,_)=>ResizeFarms();
  // While a horizontal reset is pending, bring-into-view requests from children, such as focus
  // landing on a tile, are swallowed so they cannot scroll the view sideways again.
  _rows.AddHandler(RequestBringIntoViewEvent,new RequestBringIntoViewEventHandler((_,e)=>{if(_returningToAccounts)e.Handled=true;}));
  IsVisibleChanged+=(_,_)=>{if(IsVisible)ResetHorizontalPosition();};
  // While visible and holding data, a tick rebuilds the ledgers and the whole layout only when the
  // UTC date differs from _combatDay. Otherwise it only runs the AP refreshers, which extrapolate
  // from the existing ledger.
  _combatTimer.Tick+=(_,_)=>{if(IsVisible&&_snapshot is not null){if(_combatDay!=DateTime.UtcNow.Date){RefreshCombatLedger();Render();}foreach(var refresh in _refreshCombatTiles)refresh();}};
  Loaded+=(_,_)=>{_combatTimer.Start();ResetHorizontalPosition();};
  Unloaded+=(_,_)=>_combatTimer.Stop();}
 /// <summary>
 /// Stretches each farm panel to the viewport width minus the rows' left and right margins (14
 /// each), so an 800 px viewport gives 772 px. Before the viewport is measured it uses ActualWidth,
 /// skips the work when no width is known, and never goes below 1.
 /// </summary>
 void ResizeFarms(){var width=_scroll.ViewportWidth>0?_scroll.ViewportWidth:ActualWidth;if(width<=0)return;foreach(var panel in _farmGroups)panel.Width=Math.Max(1,width-_rows.Margin.Left-_rows.Margin.Right);}
 bool _returningToAccounts;
 void ResetHorizontalPosition()
 {
  // The flag blocks re-entry and, through the handler on _rows, also blocks child bring-into-view
  // requests.
  if(_returningToAccounts)return;
  _returningToAccounts=true;
  _scroll.ScrollToHorizontalOffset(0);
  // The offset is set now and again at ContextIdle, after layout and pending input have settled,
  // because the layout pass after becoming visible can shift it back; the flag is cleared only
  // then.
  Dispatcher.BeginInvoke(DispatcherPriority.ContextIdle,()=>{_scroll.ScrollToHorizontalOffset(0);_returningToAccounts=false;});
 }
 /// <summary>
 /// Replaces all inputs at once. The optional currentResources, when present, overrides the tracked
 /// resource rows. The ledgers are recomputed before Render because the tiles read them.
 /// </summary>
 public void Update(NotesDataSnapshot snapshot,DashboardViewModel model,IReadOnlyList<GatheringEntry> gathering,IReadOnlyList<BarbarianEntry> battles,IReadOnlyList<OtherRewardReport> reports,IReadOnlyList<GatheringBonusEntry> bonuses,IReadOnlyList<FortReport> forts,IReadOnlyList<TradeReport> trades,IReadOnlyDictionary<string,FarmResourceSnapshot>? currentResources=null){_snapshot=snapshot;_model=model;_gathering=gathering;_battles=battles;_reports=reports;_bonuses=bonuses;_forts=forts;_trades=trades;_currentResources=currentResources;RefreshCombatLedger();Render();}

 /// <summary>
 /// Computes both ledgers from the same configuration, battles, forts and instant, and remembers
 /// that instant's UTC day; does nothing before the first Update.
 /// </summary>
 void RefreshCombatLedger()
 {
  if(_snapshot is null)return;
  var now=DateTimeOffset.UtcNow;
  _apLedger=ActionPointLedger.Calculate(_snapshot.Configuration,_battles,_forts,now);
  _healingLedger=HealingPotionLedger.Calculate(_snapshot.Configuration,_battles,_forts,now);
  _combatDay=now.UtcDateTime.Date;
 }

 /// <summary>
 /// Extrapolates the ledger balance to now as current plus elapsed seconds since AtUtc divided by
 /// SecondsPerPoint, capped at Maximum. Example: 100 current, maximum 1000, 600 s elapsed, 6 s per
 /// point gives 200. Negative elapsed time counts as zero. An unknown id gives null, and a balance
 /// without Current or already at or above Maximum is returned unchanged.
 /// </summary>
 ActionPointLedger.Balance? CurrentAp(string id)
 {
  var baseline=_apLedger.Balances.GetValueOrDefault(id);
  if(baseline?.Current is not {} current)return baseline;
  var now=DateTimeOffset.UtcNow;
  return baseline with{Current=current<baseline.Maximum?Math.Min(baseline.Maximum,current+Math.Max(0,(now-baseline.AtUtc).TotalSeconds)/baseline.SecondsPerPoint):current,AtUtc=now};
 }

 /// <summary>
 /// Expands a card's task list and overwrites an open march list for that key.
 /// </summary>
 public void ShowTasks(string key){_open[key]="tasks";Render();}
 /// <summary>
 /// Choosing the mode that is already open collapses the card; choosing the other mode switches to
 /// it.
 /// </summary>
 void Toggle(string key,string mode){if(_open.GetValueOrDefault(key)==mode)_open.Remove(key);else _open[key]=mode;Render();}
 /// <summary>
 /// Accepts any string the brush converter can parse; invalid input falls back to light sky blue
 /// instead of throwing.
 /// </summary>
 static Brush ColorBrush(string color){try{return(Brush)new BrushConverter().ConvertFromString(color)!;}catch{return Brushes.LightSkyBlue;}}
 static TextBlock Text(string value,double size=13,Brush? color=null)=>new(){Text=value,FontSize=size,Foreground=color??Brushes.White,TextWrapping=TextWrapping.Wrap};
 /// <summary>
 /// Values of a billion or more show as billions with up to two decimals, and values from a million
 /// show as millions with one decimal, so 2,345,000 becomes "2.3 M" in the current culture; smaller
 /// values go to ResourceCounter.Exact.
 /// </summary>
 static string Compact(decimal value)=>value>=1_000_000_000?(value/1_000_000_000).ToString("0.##",CultureInfo.CurrentCulture)+" B":value>=1_000_000?(value/1_000_000).ToString("0.#",CultureInfo.CurrentCulture)+" M":ResourceCounter.Exact(value);
 /// <summary>
 /// Shows only day and month in local time; a null value reads "Never imported".
 /// </summary>
 static string Date(DateTimeOffset? value)=>value is null?"Never imported":value.Value.ToLocalTime().ToString("dd.MM.");
 /// <summary>
 /// The "updated" tag lets ArrangeTiles move the label into the tile's header row and lets farm
 /// rows find "Never imported" labels.
 /// </summary>
 static TextBlock DateLabel(DateTimeOffset? value)=>new(){Text=Date(value),FontSize=10,Foreground=value is null?Brushes.IndianRed:Brushes.LightSteelBlue,TextWrapping=TextWrapping.Wrap,Tag="updated"};
 /// <summary>
 /// Drops "Updated " and shortens each day.month.year date, with an optional
 /// hours:minutes(:seconds) time, to its "dd.mm." part; other text is kept as it is.
 /// </summary>
 static TextBlock Updated(string value,string color)=>new(){Text=System.Text.RegularExpressions.Regex.Replace(value.Replace("Updated ",""),@"(\d{2}\.\d{2}\.)\d{2,4}(?:\s+\d{2}:\d{2}(?::\d{2})?)?","$1"),FontSize=10,Foreground=ColorBrush(color),TextWrapping=TextWrapping.Wrap,Tag="updated"};
 /// <summary>
 /// The heading is always child 0; ArrangeTiles relies on that index to read the tile name and to
 /// build the header row.
 /// </summary>
 static StackPanel Body(string heading){var stack=new StackPanel();stack.Children.Add(new TextBlock{Text=heading,FontSize=12,Foreground=Brushes.LightSkyBlue,TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,0,6,6)});return stack;}
 /// <summary>
 /// Every dashboard tile is a Button whose content is a StackPanel; ArrangeTiles manages only
 /// buttons of that shape. The template removes the default chrome but keeps Background,
 /// BorderBrush and Padding bound and aligns content to the top.
 /// </summary>
 static Button Card(StackPanel content,Action click,double width=155)
 {
  var button=new Button{Content=content,Width=width,Padding=new Thickness(10),Margin=new Thickness(4,0,4,0),Background=new SolidColorBrush(Color.FromRgb(39,44,52)),BorderBrush=Brushes.DimGray,BorderThickness=new Thickness(1),HorizontalContentAlignment=HorizontalAlignment.Stretch};
  button.Click+=(_,_)=>click();
  button.Template=(ControlTemplate)System.Windows.Markup.XamlReader.Parse(@"<ControlTemplate xmlns=""http://schemas.microsoft.com/winfx/2006/xaml/presentation"" TargetType=""Button""><Border Background=""{TemplateBinding Background}"" BorderBrush=""{TemplateBinding BorderBrush}"" BorderThickness=""1"" Padding=""{TemplateBinding Padding}""><ContentPresenter HorizontalAlignment=""Stretch"" VerticalAlignment=""Top""/></Border></ControlTemplate>");
  return button;
 }
 /// <summary>
 /// Columns share the width equally and rows size to their content. The grid is appended to parent
 /// at once, so it lands after any children already added.
 /// </summary>
 static Grid IconGrid(StackPanel parent,int columns,int rows)
 {
  var grid=new Grid{Margin=new Thickness(0,0,0,6)};
  for(var i=0;i<columns;i++)grid.ColumnDefinitions.Add(new ColumnDefinition());
  for(var i=0;i<rows;i++)grid.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});
  parent.Children.Add(grid);
  return grid;
 }
 static void Icon(Grid parent,int row,int column,string path,string value,string label)
 {
  // The right margin is left off in the last column so values line up with the tile edge.
  var cell=new StackPanel{Orientation=Orientation.Horizontal,Margin=new Thickness(0,0,column<parent.ColumnDefinitions.Count-1?14:0,5),ToolTip=label};
  // Maps the tooltip label to a quick-view booking key: resource and token labels pass through,
  // speedup and material names map to display names, and unlisted labels get no key.
  var key=label switch{"Food"or"Wood"or"Stone"or"Gold"or"Gems"or"VIP points"or"Bottled AP"=>label,"building"=>"Building (min)","research"=>"Research (min)","training"=>"Training (min)","healing"=>"Healing (min)","universal"=>"Universal (min)","leather"=>"Leather (gray)","iron-ore"=>"Iron Ore (gray)","ebony"=>"Ebony (gray)","Available gems"=>"Available gems",_=>""};
  if(key.Length>0)BookingQuickView.SetKey(cell,key);
  cell.Children.Add(new Image{Source=new BitmapImage(new Uri(path)),Width=20,Height=20,Margin=new Thickness(0,0,7,0)});
  var text=Text(value);text.TextWrapping=TextWrapping.NoWrap;text.VerticalAlignment=VerticalAlignment.Center;cell.Children.Add(text);
  Grid.SetRow(cell,row);Grid.SetColumn(cell,column);parent.Children.Add(cell);
 }
 static string Asset(string file)=>"pack://application:,,,/ROK Notes;component/Resources/Dashboard/"+file+".png";
 void Render()
 {
  if(_snapshot is null||_model is null)return;
  // Old farm panels and AP refreshers belong to discarded visuals, so they are cleared together
  // with the rows. farmPanel groups consecutive farm cards.
  _rows.Children.Clear();_farmGroups.Clear();ResponsiveFarmPanel? farmPanel=null;_refreshCombatTiles.Clear();
  var config=_snapshot.Configuration;
  var now=DateTimeOffset.UtcNow;
  foreach(var card in _model.AccountCards)
  {
   // A card is either an account, matched by slot among the visible accounts, or a farm, matched
   // by "farm:" plus its ROK id; the other variable stays null.
   var account=card.IsFarm?null:_snapshot.VisibleAccounts.FirstOrDefault(a=>a.Slot==card.Slot);
   var farm=card.IsFarm?_snapshot.Farms.FirstOrDefault(f=>"farm:"+f.RokId==card.Key):null;
   // id is the trimmed ROK id, or empty when none is known; several tiles below are skipped or
   // show placeholders for an empty id.
   var id=account?.RokId.Trim()??farm?.RokId.Trim()??"";
   var progression=account is null?null:_model.AccountProgressions.FirstOrDefault(a=>a.Slot==account.Slot);
   var accent=ColorBrush(card.AccentColor);
   var outer=new StackPanel();
   var row=new StackPanel{Orientation=Orientation.Horizontal,Margin=new Thickness(10)};BookingQuickView.SetAccount(row,id);
   var toggle=new Button{Content=_open.ContainsKey(card.Key)?"▼":"▶",Width=25,Padding=new Thickness(0),Margin=new Thickness(0,0,8,0),VerticalAlignment=VerticalAlignment.Center};toggle.Click+=(_,_)=>Toggle(card.Key,card.IsFarm?"tasks":"marches");row.Children.Add(toggle);
   var identity=new StackPanel{Width=card.IsFarm?140:170,VerticalAlignment=VerticalAlignment.Center};identity.Children.Add(Text(card.Name,18));identity.Children.Add(Text(card.Identity,12,Brushes.LightSteelBlue));row.Children.Add(identity);
   // Hidden tiles are stored under "rok:"+id when an id exists, so they follow the account, and
   // otherwise under the card key. The name block and the toggle each get a menu whose only item
   // clears this key's hidden list; the item is disabled while nothing is hidden.
   var visibilityKey=string.IsNullOrWhiteSpace(id)?card.Key:"rok:"+id;identity.Background=Brushes.Transparent;identity.ContextMenu=BuildContextMenu();toggle.ContextMenu=BuildContextMenu();ContextMenu BuildContextMenu()
   {
    var menu=new ContextMenu();
    var showAll=new MenuItem{Header="Show all hidden again",IsEnabled=_snapshot.Configuration.DashboardHiddenTiles.GetValueOrDefault(visibilityKey)?.Count>0};
    menu.Items.Add(showAll);showAll.Click+=(_,_)=>{_snapshot.Configuration.DashboardHiddenTiles[visibilityKey]=[];CombatChanged?.Invoke();Render();};return menu;
   }
   // Bag token and wallet balances are keyed by the ROK id, or by "slot:" plus the slot number
   // when the id is blank.
   var tokenKey=string.IsNullOrWhiteSpace(id)?"slot:"+card.Slot:id;
   var tokenSnapshot=BagTokenBalance.Current(config,tokenKey,now,_reports,_battles,_forts,_bonuses);
   void Nav(int section,string? set=null)=>_navigate(new DashboardNavigationTarget(account?.Slot,card.IsFarm,false,section,set,farm?.RokId));
   void NavProgression()=>Nav(1);
   // Opens the AP setup dialog with fresh ledger values and a callback that recomputes the ledger
   // with the extra flag set. Only a confirmed dialog writes into the configuration, followed by
   // notification, a ledger refresh and a re-render.
   void NavTasks()
   {
    RefreshCombatLedger();
    var original=_snapshot.Configuration;
    var currentAp=CurrentAp(id);
    var setup=new ActionPointSetupWindow(original,id,card.Name,currentAp,_healingLedger.Stock.GetValueOrDefault(id),()=>ActionPointLedger.Calculate(original,_battles,_forts,DateTimeOffset.UtcNow,true)){Owner=Window.GetWindow(this)};
    if(setup.ShowDialog()==true){setup.Apply(original,id);CombatChanged?.Invoke();RefreshCombatLedger();Render();}
   }
   void NavResources()=>Nav(4);
   // Kept as a function so the wallet window can query the balance again after edits.
   decimal? CurrentGems()=>GemWalletBalance.Current(config,tokenKey,DateTimeOffset.UtcNow,_gathering,_reports,_battles,_forts,_bonuses);
   void ManageWallet()
   {
    var window=new GemWalletWindow(config,tokenKey,card.Name,CurrentGems,()=>{CombatChanged?.Invoke();Render();}){Owner=Window.GetWindow(this)};
    window.ShowDialog();
   }
   void NavSpeedups()=>Nav(4);
   void NavAnalysis()=>_analysis(progression!.Slot);
   void NavArmy()=>Nav(3,"set1");
   void NavEvents()=>Nav(2);
   if(progression is not null){var ap=new StackPanel{Width=135,Margin=new Thickness(8,0,12,0),VerticalAlignment=VerticalAlignment.Center};ap.Children.Add(Text("TOTAL READY",12,Brushes.LightSkyBlue));ap.Children.Add(Text($"{progression.OverallPercent}%",18));ap.Children.Add(new ProgressBar{Value=progression.OverallPercent,Maximum=100,Height=9,Foreground=accent,Margin=new Thickness(0,5,0,0)});row.Children.Add(ap);}
   if(account is not null){var troops=Body("TROOP POWER");troops.Children.Add(Text(Compact((decimal)account.Troops.TroopPower),16));troops.Children.Add(Text("TROOP COUNT",11,Brushes.LightSkyBlue));troops.Children.Add(Text(Compact((decimal)account.Troops.TotalUnits),16));row.Children.Add(Card(troops,NavProgression,130));}
   // The AP and healing tile needs a ROK id because both ledgers are keyed by it; without one, a
   // plain tasks tile toggles the task list instead.
   if(!string.IsNullOrWhiteSpace(id))
   {
    var combined=Body("AP & HEALING");
    var check=Text("Settings…",10,Brushes.LightSkyBlue);check.Tag="updated";combined.Children.Add(check);
    // The AP cell starts with empty text and is filled by RefreshApBalance; the potion cell shows
    // the ledger stock, which is zero when the id has no entry.
    var combinedIcons=IconGrid(combined,1,2);Icon(combinedIcons,0,0,Asset("ap"),"","Estimated current AP / maximum");Icon(combinedIcons,1,0,Asset("healing-potions"),Compact(_healingLedger.Stock.GetValueOrDefault(id)),"Estimated healing potion stock");
    // The indices follow Icon's insertion order: child 0 is the AP cell, child 1 the potion cell,
    // and each cell's child 1 is its text block.
    var potionsIndicator=combinedIcons.Children[1];
    var apValue=(TextBlock)((StackPanel)combinedIcons.Children[0]).Children[1];
    var fullDate=Text("",12,Brushes.LightSkyBlue);fullDate.ToolTip="Estimated time to full AP from natural recovery.";
    // Runs once now and on every timer tick. It reads CurrentAp so the number keeps growing
    // between ledger rebuilds, and it shows the potion cell only while the account's combat
    // settings at this moment have Kvk set.
    void RefreshApBalance()
    {
     var b=CurrentAp(id);
     apValue.Text=b?.Current is {} c?$"≈ {c:N0} / {b.Maximum:N0}":"Not set";
     potionsIndicator.Visibility=CombatSettings.At(config,id,DateTimeOffset.UtcNow).Kvk?Visibility.Visible:Visibility.Collapsed;
     fullDate.Text=ActionPointLedger.TimeToFullText(b);
    }
    combined.Children.Add(fullDate);
    // The count comes from the progression, or else from the first word of the card's progress
    // text. Marking the click handled stops it from bubbling to the enclosing card button, which
    // would open AP setup.
    var toggleTasks=new Button{Content="TASKS "+(progression?.TaskText??card.ProgressText.Split(' ')[0]),Foreground=Brushes.LightSkyBlue,Background=Brushes.Transparent,BorderThickness=new Thickness(0),Padding=new Thickness(0,6,0,0),HorizontalContentAlignment=HorizontalAlignment.Left};toggleTasks.Click+=(_,e)=>{e.Handled=true;Toggle(card.Key,"tasks");};combined.Children.Add(toggleTasks);
    RefreshApBalance();_refreshCombatTiles.Add(RefreshApBalance);
    // The fixed "TASKS" tag identifies the tile for hiding and ordering even though its visible
    // heading includes a count.
    var combinedCard=Card(combined,NavTasks,210);combinedCard.Tag="TASKS";row.Children.Add(combinedCard);
   }
   else {var tasksCard=Card(Body("TASKS "+(progression?.TaskText??card.ProgressText.Split(' ')[0])),()=>Toggle(card.Key,"tasks"),130);tasksCard.Tag="TASKS";row.Children.Add(tasksCard);}
   row.Children.Add(ActivityValueCard(card.Key,id));
   var resources=Body("RESOURCES");
   // Farm rows size the icon columns to content. Observed resources are looked up by ROK id for
   // farms and by DashboardAccountFilter.Key for accounts and take priority; tracked rows are
   // computed only when none are observed.
   var resourceIcons=IconGrid(resources,2,2);var column=0;if(card.IsFarm)foreach(var col in resourceIcons.ColumnDefinitions)col.Width=GridLength.Auto;var observedResource=_currentResources?.GetValueOrDefault(account==null?id:DashboardAccountFilter.Key(account));var rows=observedResource==null?FarmResourceTracking.Rows(_snapshot.Configuration,id,_gathering,_battles,_reports,_bonuses,_forts,now,_trades):null;
   // Each value comes from the observed snapshot, or else from the tracked row's bag plus city
   // main and remainder when both exist, or else from the card's value at the same position, or
   // else a dash. Cells fill two per row, so index 3 lands in row 1, column 1.
   foreach(var key in RewardDashboardSummary.Resources){var resourceRow=rows is null?null:rows.ElementAt(column);var value=observedResource!=null?Compact(DashboardResourceBalances.Value(observedResource,key)):resourceRow?.Bag is {} bag&&resourceRow.City is {} city?Compact(bag.Main+bag.Remainder+city.Main+city.Remainder):card.ResourceValues.ElementAtOrDefault(column)?.Value??"—";Icon(resourceIcons,column/2,column%2,Asset(key.ToLowerInvariant()),value,key);column++;}
   // Uses the account's last resource import, then the village estimate baseline's capture time,
   // and shows "Never imported" when neither exists.
   resources.Children.Add(DateLabel(account!=null&&account.Resources.LastResourceImportUtc is {} resourceImported?resourceImported:VillageResourceEstimate.Baseline(_snapshot.Configuration,id)?.CapturedAtUtc));
   if(account is not null)
   {
    var materials=account.Materials.Calculator;var materialLine=new DockPanel{Margin=new Thickness(0,3,0,4)};var materialDate=DateLabel(materials.LastScanUtc);DockPanel.SetDock(materialDate,Dock.Right);materialLine.Children.Add(materialDate);materialLine.Children.Add(Text("MATERIALS",11,Brushes.LightSkyBlue));resources.Children.Add(materialLine);var materialIcons=IconGrid(resources,3,1);
    var materialKinds=new[]{(MaterialKind.Leather,"leather"),(MaterialKind.IronOre,"iron-ore"),(MaterialKind.Ebony,"ebony")};
    // For each material, sums the owned amounts of grades 0 to 4, with negatives treated as zero
    // and each grade weighted by MaterialUnits.GrayFactor, then shows that sum integer-divided by
    // 256.
    for(var index=0;index<materialKinds.Length;index++){var(kind,name)=materialKinds[index];long estimate=0;for(var grade=0;grade<5;grade++)estimate+=(long)Math.Max(0,materials.Owned[(int)kind][grade])*MaterialUnits.GrayFactor(grade);Icon(materialIcons,0,index,$"pack://application:,,,/ROK Notes;component/Resources/MaterialStock/{name}-4.png",ResourceCounter.Exact(estimate/256),name);}
   }
   // A NaN width lets farm tiles size to their content.
   row.Children.Add(Card(resources,NavResources,card.IsFarm?double.NaN:210));
   // Token totals come from the latest bag scan and show a dash when there is none; available gems
   // come from the wallet or prompt to set a balance. The scan button's tag lets ArrangeTiles move
   // it into the header beside the date.
   var tokens=Body("VIP, GEMS & AP");var tokenIcons=IconGrid(tokens,1,4);Icon(tokenIcons,0,0,"pack://application:,,,/ROK Notes;component/Resources/BagTokens/vip.png",tokenSnapshot?.VipTotal is {} vip?vip.ToString("N0"):"—","VIP points");Icon(tokenIcons,1,0,"pack://application:,,,/ROK Notes;component/Resources/BagTokens/gems.png",tokenSnapshot?.GemsTotal is {} gems?gems.ToString("N0"):"—","Gems");Icon(tokenIcons,2,0,Asset("ap"),tokenSnapshot?.ApTotal is {} bottled?bottled.ToString("N0"):"—","Bottled AP");((FrameworkElement)tokenIcons.Children[1]).ToolTip="Gem tokens in your bag";Icon(tokenIcons,3,0,Asset("gems"),CurrentGems() is {} available?available.ToString("N0"):"Set balance…","Available gems");tokens.Children.Add(DateLabel(tokenSnapshot?.ScannedUtc));var scan=new Button{Content="\uE722",FontFamily=new FontFamily("Segoe MDL2 Assets"),FontSize=12,Padding=new Thickness(3),Margin=new Thickness(0,0,4,0),Tag="token-scan",ToolTip="Read screenshots of VIP points, gem tokens and AP bottles in your bag",Background=Brushes.Transparent,Foreground=Brushes.LightSkyBlue,BorderThickness=new Thickness(0)};tokens.Children.Add(scan);
// The scan result replaces only the scanned categories in the stored snapshot for this token key;
// a cancel or a null result changes nothing. Marking the click handled keeps the wallet dialog
// from opening.
scan.Click+=(_,e)=>{e.Handled=true;var scanner=new BagTokenWindow(card.Name,tokenSnapshot){Owner=Window.GetWindow(this)};if(scanner.ShowDialog()==true&&scanner.Result is not null){config.BagTokens[tokenKey]=BagTokenSnapshot.ReplaceCategories(config.BagTokens.GetValueOrDefault(tokenKey),scanner.Result);CombatChanged?.Invoke();Render();}};
row.Children.Add(Card(tokens,ManageWallet,card.IsFarm?160:190));
   if(account is not null)
   {
    var speedups=Body("SPEEDUPS");
    // Estimated balances are calculated only when a baseline exists. Otherwise each kind falls
    // back to the manually entered value parsed by TryMinutes, and to a dash when neither gives
    // minutes.
    var speedupBase=SpeedupBalanceEstimate.Baseline(_snapshot.Configuration,id);var balance=speedupBase is null?null:SpeedupBalanceEstimate.Calculate(id,speedupBase,_battles,DailyChestRewards.Claims(_snapshot.Configuration,id),now,_reports,WeeklyVipShopRewards.Claims(_snapshot.Configuration,id),_forts,_snapshot.Configuration);var manual=account.Resources.Speedups;var keys=new[]{"building","research","training","healing","universal"};var values=new decimal?[]{balance?.Building,balance?.Research,balance?.Training,balance?.Healing,balance?.Universal};var baseline=new[]{manual.Building,manual.Research,manual.Training,manual.Healing,manual.Universal};var speedupIcons=IconGrid(speedups,2,3);
    // Minutes show as days, hours and minutes, so 3000 becomes "2d 2h 0m". Placement fills three
    // rows of the first column before moving to the second (row i%3, column i/3).
    for(var i=0;i<5;i++){var due=values[i]??(SpeedupBalanceEstimate.TryMinutes(baseline[i],out var min)?min:null);Icon(speedupIcons,i%3,i/3,Asset("speedup-"+keys[i]),due is null?"—":$"{Math.Floor(due.Value/1440):0}d {Math.Floor(due.Value%1440/60):0}h {due.Value%60:0}m",keys[i]);}
    var dateSpeed=DateLabel(speedupBase?.CapturedAtUtc);speedups.Children.Add(dateSpeed);
    row.Children.Add(Card(speedups,NavSpeedups,300));
   }
   if(progression is not null)
   {
    var now2=Body("OPEN FIELD");now2.Children.Add(Text(progression.OpenFieldText,16));now2.Children.Add(Updated(progression.OpenFieldUpdated,progression.OpenFieldUpdateColor));row.Children.Add(Card(now2,NavAnalysis,155));
    var equipment=Body("EQUIPMENT");equipment.Children.Add(Text(progression.EquipmentText));equipment.Children.Add(Updated(progression.EquipmentUpdated,progression.EquipmentUpdateColor));row.Children.Add(Card(equipment,NavArmy,190));
   }
   // After arranging, every tile has a Tag taken from its heading and a fresh context menu, which
   // the loop below extends for the RESOURCES and SPEEDUPS tiles.
   ArrangeTiles(row,config,visibilityKey);
   foreach(var t in row.Children.OfType<Button>().Where(b=>b.Tag is "RESOURCES" or "SPEEDUPS"))
   {
    var menu=t.ContextMenu!;
    var manage=new MenuItem{Header="Manual bookings…"};
    menu.Items.Add(manage);
    manage.Click+=(_,_)=>
     new StockBookingWindow(config,id,t.Tag is "SPEEDUPS",()=>{CombatChanged?.Invoke();Render();}){Owner=Window.GetWindow(this)}.ShowDialog();
   }
   // Farm rows move every element into a WrapPanel so the tiles wrap inside the narrow farm panel,
   // with the toggle and identity kept together as the first item.
   if(card.IsFarm)
   {
    var identityRow=new WrapPanel{Margin=row.Margin};BookingQuickView.SetAccount(identityRow,id);
    // Shrinks "Never imported" labels that ArrangeTiles placed directly inside a tile's header
    // grid to 7 points.
    foreach(var inner in row.Children.OfType<Button>().ToArray())
      if(inner.Content is StackPanel stack)
        foreach(var grid in stack.Children.OfType<Grid>())
          foreach(var valueCell in grid.Children.OfType<TextBlock>().Where(text=>Equals(text.Tag,"updated")&&text.Text=="Never imported"))
            valueCell.FontSize=7;
    var identityPair=new StackPanel{Orientation=Orientation.Horizontal};
    row.Children.Remove(toggle);row.Children.Remove(identity);identityPair.Children.Add(toggle);identityPair.Children.Add(identity);identityRow.Children.Add(identityPair);
    // The children are copied first because the collection changes while they move, and each
    // element must leave row before it can join identityRow.
    var children=row.Children.Cast<UIElement>().ToArray();
    foreach(var child in children){row.Children.Remove(child);identityRow.Children.Add(child);}
    outer.Children.Add(identityRow);
   }
   else outer.Children.Add(row);
   if(_open.GetValueOrDefault(card.Key)=="tasks")
   {
    // Future tasks are left out. Each checkbox and remove button carries its task in Tag for the
    // host's handlers.
    var tasks=card.OpenTasks.Where(t=>!t.IsFuture).ToList();var list=new StackPanel{Margin=new Thickness(45,0,18,12)};
    if(tasks.Count==0)list.Children.Add(Text("No open tasks."));
    foreach(var task in tasks)
    {
     var line=new DockPanel{Margin=new Thickness(0,3,0,3)};
     if(task.CanDelete){var remove=new Button{Content="×",Tag=task,Width=26,Padding=new Thickness(0),Foreground=Brushes.IndianRed};remove.Click+=_delete;DockPanel.SetDock(remove,Dock.Right);line.Children.Add(remove);}
     var check=new CheckBox{Content=task.Text,IsChecked=task.IsCompleted,Tag=task,Foreground=Brushes.White,Margin=new Thickness(4)};check.Click+=_check;line.Children.Add(check);list.Children.Add(line);
    }
    outer.Children.Add(list);
   }
   else if(_open.GetValueOrDefault(card.Key)=="marches"&&progression is not null)
   {
    var marches=new StackPanel{Margin=new Thickness(45,0,18,12)};
    foreach(var march in progression.Marches)
    {
     var line=new StackPanel{Orientation=Orientation.Horizontal,Margin=new Thickness(0,2,0,2)};
     var name=Text($"March {march.Number}",13);name.Width=80;name.VerticalAlignment=VerticalAlignment.Center;line.Children.Add(name);
     var commander=Body(march.CommanderText);commander.Children.Add(Text(march.MarchUpdated,10,ColorBrush(march.MarchUpdateColor)));line.Children.Add(Card(commander,NavEvents,260));
     var set=Text(march.SetLabel,13,Brushes.LightSkyBlue);set.Width=125;set.Margin=new Thickness(10,0,0,0);set.VerticalAlignment=VerticalAlignment.Center;line.Children.Add(set);
     // The equipment card opens the army section at the set number that matches the march.
     var parts=Body(march.PartsText);parts.Children.Add(Text(march.EquipmentUpdated,10,ColorBrush(march.EquipmentUpdateColor)));line.Children.Add(Card(parts,()=>Nav(3,$"set{march.Number}"),310));
     var slot=new StackPanel{Width=90,Margin=new Thickness(12,0,0,0),VerticalAlignment=VerticalAlignment.Center};slot.Children.Add(Text($"{march.SlotPercent}%",18));slot.Children.Add(new ProgressBar{Value=march.SlotPercent,Maximum=100,Height=9,Foreground=Brushes.MediumSeaGreen,Margin=new Thickness(0,5,0,0)});line.Children.Add(slot);marches.Children.Add(line);
    }
    outer.Children.Add(marches);
   }
   var border=new Border{Tag=card.Key,Child=outer,BorderBrush=accent,BorderThickness=new Thickness(1),Background=new SolidColorBrush(Color.FromRgb(29,32,38)),CornerRadius=new CornerRadius(4)};
   // Consecutive farm cards share one panel, and any account card resets farmPanel so the next
   // farm starts a new group. Farm borders have no margin of their own because the panel supplies
   // it.
   if(card.IsFarm){if(farmPanel is null){farmPanel=new ResponsiveFarmPanel{HorizontalAlignment=HorizontalAlignment.Left,Margin=new Thickness(0,0,0,12)};_farmGroups.Add(farmPanel);_rows.Children.Add(farmPanel);}farmPanel.Children.Add(border);}
   else {farmPanel=null;border.Margin=new Thickness(0,0,0,12);_rows.Children.Add(border);}
  }
  // Runs after the rebuild so the new panels get the current width.
  ResizeFarms();
 }
 /// <summary>
 /// Gives each tile its heading as tag unless one was preset, hides tiles listed for visibilityKey,
 /// replaces the context menu with a Hide item, moves the date label into the header, enables drag
 /// reordering, and re-adds tiles in configured order. Non-tile children such as the toggle and
 /// identity stay in front.
 /// </summary>
 void ArrangeTiles(StackPanel row,AppConfiguration config,string visibilityKey)
 {
  var tiles=row.Children.OfType<Button>().Where(b=>b.Content is StackPanel).ToArray();
  foreach(var tile in tiles)
  {
   var stack=(StackPanel)tile.Content;var label=(TextBlock)stack.Children[0];tile.Tag??=label.Text;
   tile.Visibility=config.DashboardHiddenTiles.GetValueOrDefault(visibilityKey)?.Contains((string)tile.Tag)==true?Visibility.Collapsed:Visibility.Visible;
   tile.ContextMenu=new ContextMenu();var hide=new MenuItem{Header="Hide"};tile.ContextMenu.Items.Add(hide);
   // Adds the tag once, creating the list for this key when it is missing.
   hide.Click+=(_,_)=>{if(!config.DashboardHiddenTiles.TryGetValue(visibilityKey,out var hidden))config.DashboardHiddenTiles[visibilityKey]=hidden=[];if(!hidden.Contains((string)tile.Tag!))hidden.Add((string)tile.Tag!);CombatChanged?.Invoke();Render();};
   var updated=stack.Children.OfType<TextBlock>().FirstOrDefault(t=>Equals(t.Tag,"updated"));
   // The header grid puts the heading, trimmed with an ellipsis, in the star column, then the
   // optional scan button, then the right-aligned date in auto columns, and goes in at index 0.
   // The elements are removed from the stack first because each can have only one parent.
   if(updated is not null){stack.Children.Remove(updated);stack.Children.Remove(label);var grid=new Grid();grid.ColumnDefinitions.Add(new ColumnDefinition());grid.ColumnDefinitions.Add(new ColumnDefinition{Width=GridLength.Auto});label.TextWrapping=TextWrapping.NoWrap;label.TextTrimming=TextTrimming.CharacterEllipsis;updated.TextWrapping=TextWrapping.NoWrap;updated.HorizontalAlignment=System.Windows.HorizontalAlignment.Right;Grid.SetColumn(updated,1);var token=stack.Children.OfType<Button>().FirstOrDefault(b=>Equals(b.Tag,"token-scan"));if(token is not null){stack.Children.Remove(token);grid.ColumnDefinitions.Add(new ColumnDefinition{Width=GridLength.Auto});Grid.SetColumn(token,1);Grid.SetColumn(updated,2);grid.Children.Add(token);}grid.Children.Add(label);grid.Children.Add(updated);stack.Children.Insert(0,grid);}
   tile.ToolTip??="Drag to reorder dashboard tiles";tile.AllowDrop=true;Point? start=null;
   tile.PreviewMouseLeftButtonDown+=(_,e)=>start=e.GetPosition(tile);
   // A drag starts only after the pointer passes the system drag distance with the left button
   // held; clearing start allows one drag per press.
   tile.PreviewMouseMove+=(_,e)=>{if(start is not {} p||e.LeftButton!=MouseButtonState.Pressed)return;var now=e.GetPosition(tile);if(Math.Abs(now.X-p.X)<SystemParameters.MinimumHorizontalDragDistance&&Math.Abs(now.Y-p.Y)<SystemParameters.MinimumVerticalDragDistance)return;start=null;DragDrop.DoDragDrop(tile,new DataObject("rok-dashboard-tile",(string)tile.Tag!),DragDropEffects.Move);e.Handled=true;};
   // Moves the dragged tag in front of the target within this row's current order: with [A,B,C],
   // dropping C on A gives [C,A,B]. Tags from another row are not in this row's list, so the drop
   // is ignored. The stored order becomes this row's order followed by the other saved keys, and
   // it applies to every row.
   tile.Drop+=(_,e)=>{var dragged=e.Data.GetData("rok-dashboard-tile") as string;if(dragged is null||dragged==(string)tile.Tag)return;var order=((Panel)tile.Parent).Children.OfType<Button>().Where(b=>b.Tag is string).Select(b=>(string)b.Tag).ToList();if(!order.Remove(dragged))return;order.Insert(order.IndexOf((string)tile.Tag),dragged);config.DashboardTileOrder=order.Concat(config.DashboardTileOrder.Where(k=>!order.Contains(k))).ToList();e.Handled=true;CombatChanged?.Invoke();Render();};
  }
  // Tiles are re-added in configured order. Tags missing from the order go last in creation order,
  // because OrderBy is stable.
  foreach(var tile in tiles)row.Children.Remove(tile);
  // When an order exists but lacks "Activity value", the key is saved right after TASKS, or at the
  // start if TASKS is absent; an empty order keeps creation order.
  if(config.DashboardTileOrder.Count>0&&!config.DashboardTileOrder.Contains("Activity value")){var tasks=config.DashboardTileOrder.IndexOf("TASKS");config.DashboardTileOrder.Insert(tasks<0?0:tasks+1,"Activity value");}
  foreach(var t in tiles.OrderBy(b=>{var i=config.DashboardTileOrder.IndexOf((string)b.Tag!);return i<0?int.MaxValue:i;}))row.Children.Add(t);
 }
 /// <summary>
 /// Clicking the tile does nothing; the selector and a long-lived tooltip carry its content. It
 /// needs a "DarkComboBox" style in the application resources.
 /// </summary>
 Button ActivityValueCard(string accountKey,string receiver)
 {
  var panel=Body("Activity Value");
  var amount=Text("",19);amount.TextWrapping=TextWrapping.NoWrap;amount.Margin=new Thickness(0,2,0,8);panel.Children.Add(amount);
  var selector=new ComboBox{ItemsSource=Enum.GetValues<ActivityValuePeriod>(),SelectedItem=_activityPeriods.GetValueOrDefault(accountKey,ActivityValuePeriod.Daily),Style=(Style)Application.Current.FindResource("DarkComboBox"),FontSize=11,MinWidth=90,HorizontalAlignment=HorizontalAlignment.Stretch};panel.Children.Add(selector);
  var tile=Card(panel,()=>{},125);tile.Tag="Activity value";ToolTipService.SetInitialShowDelay(tile,250);ToolTipService.SetShowDuration(tile,60000);
  // Recomputes the amount for the stored period at this moment with the current healing ledger. An
  // empty receiver shows a dash and a hint to set a ROK id.
  void Refresh()
  {
   var period=_activityPeriods.GetValueOrDefault(accountKey,ActivityValuePeriod.Daily);
   var result=ActivityValue.Calculate(receiver,period,DateTimeOffset.UtcNow,_gathering,_battles,_forts,_bonuses,_healingLedger);
   amount.Text=string.IsNullOrWhiteSpace(receiver)?"—":"$ "+result.Money.ToString("N2",CultureInfo.CurrentCulture);
   tile.ToolTip=new ToolTip{Background=new SolidColorBrush(Color.FromRgb(39,44,52)),Foreground=Brushes.WhiteSmoke,BorderBrush=Brushes.SlateGray,BorderThickness=new Thickness(1),Padding=new Thickness(12),Content=new TextBlock{Text=string.IsNullOrWhiteSpace(receiver)?"Set an account ROK ID to match imported activity reports.":result.Tooltip,MaxWidth=330,FontSize=12,LineHeight=20,TextWrapping=TextWrapping.Wrap}};
  }
  // The period is stored per card key so it survives Render. Only this tile refreshes, and marking
  // the event handled stops it from bubbling further.
  selector.SelectionChanged+=(_,e)=>{if(selector.SelectedItem is ActivityValuePeriod period){_activityPeriods[accountKey]=period;Refresh();}e.Handled=true;};
  Refresh();
  return tile;
 }
}
