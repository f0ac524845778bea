/*
 * Shows a WPF table of resources moved by imported trade reports, per tracked account, for either
 * the outgoing or the incoming direction. Update stores the configuration and the reports,
 * rebuilds the counterparty list and redraws the table. Render deduplicates the reports, filters
 * them by date range, reset time and counterparty, then groups them into account totals through
 * OutgoingTradeStatistics.Build. Any change of filter redraws the table, and the reset button
 * writes a per-direction timestamp into the configuration and hands persistence to the Save
 * callback.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using RokAccountNotes.Models;
using RokAccountNotes.Services;
namespace RokAccountNotes.Views;
public sealed class OutgoingTradesControl:UserControl{
 /// <summary>
 /// Any index other than 1 counts as outgoing, including -1 when nothing is selected.
 /// </summary>
 bool Outgoing=>_direction.SelectedIndex!=1;
 /// <summary>
 /// Each direction keeps its own reset time, so resetting one direction leaves the other's counts
 /// unchanged.
 /// </summary>
 DateTimeOffset? ResetAt=>Outgoing?_configuration?.DeliveriesResetUtc:_configuration?.IncomingDeliveriesResetUtc;
 /// <summary>
 /// _expanded holds the account IDs whose expanders are open, so that open state survives Render
 /// rebuilding every row.
 /// </summary>
 readonly StackPanel _rows=new();readonly ComboBox _direction=new(){Width=135,Foreground=Brushes.Black,ItemsSource=new[]{"Outgoing","Incoming"},SelectedIndex=0};readonly TextBlock _title=new(){FontSize=21,FontWeight=FontWeights.SemiBold,Foreground=new SolidColorBrush(Color.FromRgb(101,204,170))},_description=new(){Foreground=Brushes.Silver,TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,5,0,12)},_partyLabel=new(){Foreground=Brushes.White,Margin=new Thickness(6)};readonly HashSet<string>_expanded=[];
 /// <summary>
 /// _updating is set while the recipient list is replaced, so the SelectionChanged events it raises
 /// do not trigger a Render.
 /// </summary>
 AppConfiguration? _configuration;IReadOnlyList<TradeReport> _reports=[];readonly DatePicker _from=new(){Width=135},_to=new(){Width=135};readonly ComboBox _recipient=new(){Width=220,Foreground=Brushes.Black,DisplayMemberPath="Name",SelectedValuePath="Id"};bool _updating;
 /// <summary>
 /// Changing direction passes false to UpdateChoices, so the counterparty filter goes back to "all"
 /// because the old ID may not exist in the other direction.
 /// </summary>
 public OutgoingTradesControl(){var panel=new StackPanel{Margin=new Thickness(0,8,8,16)};panel.Children.Add(_title);panel.Children.Add(_description);var filters=new WrapPanel{Margin=new Thickness(0,4,0,10)};foreach(var item in new UIElement[]{new TextBlock{Text="Direction",Foreground=Brushes.White,Margin=new Thickness(6)},_direction,new TextBlock{Text="From (UTC)",Foreground=Brushes.White,Margin=new Thickness(6)},_from,new TextBlock{Text="To",Foreground=Brushes.White,Margin=new Thickness(6)},_to,_partyLabel,_recipient})filters.Children.Add(item);var reset=new Button{Content="Reset counters",Margin=new Thickness(10,0,0,0),ToolTip="Start counting from now for the selected direction only. All archived reports are retained."};reset.Click+=(_,_)=>{if(_configuration==null)return; if(Outgoing)_configuration.DeliveriesResetUtc=DateTimeOffset.UtcNow;else _configuration.IncomingDeliveriesResetUtc=DateTimeOffset.UtcNow;Save?.Invoke();Render();};filters.Children.Add(reset);panel.Children.Add(filters);_from.SelectedDateChanged+=(_,_)=>Render();_to.SelectedDateChanged+=(_,_)=>Render();_recipient.SelectionChanged+=(_,_)=>Render();_direction.SelectionChanged+=(_,_)=>{UpdateChoices(false);Render();};UpdateChoices(false);panel.Children.Add(_rows);Content=panel;}
 /// <summary>
 /// A null SelectedAccountIds keeps every report; otherwise only reports whose Receiver is in the
 /// set are kept.
 /// </summary>
 public void Update(AppConfiguration configuration,IReadOnlyList<TradeReport> reports){_configuration=configuration;_reports=reports.Where(r=>SelectedAccountIds==null||SelectedAccountIds.Contains(r.Receiver)).ToList();UpdateChoices(true);Render();}
 /// <summary>
 /// Reports sharing (Receiver, ReportId) are collapsed to the last one, so a re-imported report is
 /// counted once. Each counterparty takes its display name from its newest report. When the
 /// previously chosen ID is not in the new list, the selection falls back to index 0, the empty
 /// "all" entry.
 /// </summary>
 void UpdateChoices(bool preserve){_title.Text=Outgoing?"Resources delivered (after 8% tax)":"Resources received";_description.Text=Outgoing?"All imported outgoing reports · Expand an account to see recipients. Amounts received after a fixed 8% tax; tax is rounded down per resource and transfer.":"All imported incoming reports · Expand an account to see senders. Received amounts from the reports; no additional tax is deducted.";_partyLabel.Text=Outgoing?"Recipient":"Sender";var selected=preserve?_recipient.SelectedValue as string??"":"";_updating=true;_recipient.ItemsSource=new[]{new RecipientChoice("",Outgoing?"All recipients":"All senders")}.Concat(_reports.GroupBy(r=>(r.Receiver,r.ReportId)).Select(g=>g.Last()).Where(r=>r.Outgoing==Outgoing).GroupBy(r=>r.CounterpartyId).Select(g=>new RecipientChoice(g.Key,g.OrderByDescending(r=>r.ReportAtUtc).First().CounterpartyName+" · "+g.Key)).OrderBy(r=>r.Name)).ToArray();_recipient.SelectedValue=selected;if(_recipient.SelectedIndex<0)_recipient.SelectedIndex=0;_updating=false;}
 /// <summary>
 /// The To date is inclusive: picking the 5th gives an exclusive bound of the 6th at 00:00 UTC, so
 /// a report at 23:59 on the 5th still counts. A report stamped exactly at the reset time is
 /// excluded, because the comparison is strictly greater.
 /// </summary>
 void Render(){if(_configuration==null||_updating)return;DateTimeOffset? from=_from.SelectedDate is {} f?new DateTimeOffset(DateTime.SpecifyKind(f,DateTimeKind.Utc)):null;DateTimeOffset? until=_to.SelectedDate is {} t?new DateTimeOffset(DateTime.SpecifyKind(t.AddDays(1),DateTimeKind.Utc)):null;var selectedRecipient=_recipient.SelectedValue as string??"";var filtered=_reports.GroupBy(r=>(r.Receiver,r.ReportId)).Select(g=>g.Last()).Where(r=>(from==null||r.ReportAtUtc>=from)&&(until==null||r.ReportAtUtc<until)&&(ResetAt==null||r.ReportAtUtc>ResetAt)&&(selectedRecipient.Length==0||r.CounterpartyId==selectedRecipient));var accounts=OutgoingTradeStatistics.Build(_configuration,filtered,Outgoing).Where(a=>SelectedAccountIds==null||SelectedAccountIds.Contains(a.Id)).ToList();_rows.Children.Clear();
 _rows.Children.Add(Row(new[]{Outgoing?"Account / recipient":"Account / sender","Food","Wood","Stone","Gold",Outgoing?"Total delivered":"Total received","Transfers"},true));
 // The totals row adds up the accounts that passed the SelectedAccountIds filter, so hidden
 // accounts do not contribute.
 var total=new OutgoingTradeStatistics.Totals(accounts.Sum(a=>a.Amounts.Food),accounts.Sum(a=>a.Amounts.Wood),accounts.Sum(a=>a.Amounts.Stone),accounts.Sum(a=>a.Amounts.Gold),accounts.Sum(a=>a.Amounts.Reports));_rows.Children.Add(Row(new[]{"Total",Format(total.Food),Format(total.Wood),Format(total.Stone),Format(total.Gold),Format(total.Total),Format(total.Reports)},true));if(ResetAt is {} r0)_rows.Children.Add(new TextBlock{Text=$"Counting since {r0:dd.MM.yy HH:mm:ss} UTC · archived reports retained",Foreground=Brushes.LightSkyBlue,Margin=new Thickness(20,4,0,4)});
 if(accounts.Count==0)_rows.Children.Add(new TextBlock{Text="Add an account with a governor ID to see transfers.",Margin=new Thickness(10)});
 // The header grid's width is bound to the expander's ActualWidth through WidthMinusConverter with
 // parameter 24, so the header columns line up with the rows below it.
 foreach(var account in accounts){var detail=new StackPanel{Margin=new Thickness(20,0,0,8)};if(account.Recipients.Count==0)detail.Children.Add(new TextBlock{Text="No "+(Outgoing?"outgoing":"incoming")+" reports match the current filters for this account.",Foreground=Brushes.Silver,Margin=new Thickness(10)});foreach(var recipient in account.Recipients){detail.Children.Add(AmountRow(recipient.Name,recipient.Id,recipient.Amounts));}var expander=new Expander{Header=AmountRow(account.Name,account.Id,account.Amounts),Content=detail,IsExpanded=_expanded.Contains(account.Id),HorizontalContentAlignment=HorizontalAlignment.Stretch,Foreground=Brushes.White,Margin=new Thickness(0,0,0,2)};expander.Expanded+=(_,_)=>_expanded.Add(account.Id);expander.Collapsed+=(_,_)=>_expanded.Remove(account.Id);((Grid)expander.Header).SetBinding(WidthProperty,new Binding("ActualWidth"){Source=expander,Converter=new WidthMinusConverter(),ConverterParameter="24"});_rows.Children.Add(expander);}
}
 static Grid AmountRow(string name,string id,OutgoingTradeStatistics.Totals amounts)=>Row(new[]{name+"\nID "+id,Format(amounts.Food),Format(amounts.Wood),Format(amounts.Stone),Format(amounts.Gold),Format(amounts.Total),Format(amounts.Reports)},false);
 /// <summary>
 /// Star widths make the name column 2.2 parts and the seventh column 0.7 parts, with every other
 /// column 1 part. Header rows are indented by 20 to line up with the expander content.
 /// </summary>
 static Grid Row(string[]values,bool header){var grid=new Grid{Background=new SolidColorBrush(header?Color.FromRgb(40,47,57):Color.FromRgb(34,38,44)),Margin=new Thickness(header?20:0,0,0,1)};for(int i=0;i<values.Length;i++){grid.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(i==0?2.2:i==6?.7:1,GridUnitType.Star)});var text=new TextBlock{Text=values[i],Margin=new Thickness(8),TextWrapping=TextWrapping.Wrap,Foreground=Brushes.White,FontWeight=header?FontWeights.SemiBold:FontWeights.Normal,TextAlignment=i==0?TextAlignment.Left:TextAlignment.Right,VerticalAlignment=VerticalAlignment.Center};Grid.SetColumn(text,i);grid.Children.Add(text);}return grid;}
 /// <summary>
 /// Uses a fixed en-US culture, so 1234567.6 is shown as "1,234,568" whatever the machine locale
 /// is.
 /// </summary>
 static string Format(decimal value)=>value.ToString("N0",CultureInfo.GetCultureInfo("en-US"));
 /// <summary>
 /// A null value means all accounts. The set is read in both Update and Render, so a change only
 /// affects the report list after the next Update.
 /// </summary>
 public IReadOnlySet<string>? SelectedAccountIds{get;set;}
 /// <summary>
 /// Called only after the reset button has changed the configuration.
 /// </summary>
 public Action? Save{get;set;}
 sealed record RecipientChoice(string Id,string Name);
}
