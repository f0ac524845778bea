/*
 * Opens a window for manually booking stock changes on one account: speedups when the flag is set,
 * otherwise bag or city resources. The constructor builds the pickers, four text inputs, a status
 * line, an add button and a history list. Adding validates the inputs, requires a time after that
 * category's imported starting balance, appends to config.StockBookings, then calls changed and
 * redraws the history. Undo only flags a booking as reversed, so it stays listed.
 */
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using RokAccountNotes.Models;
using RokAccountNotes.Services;
namespace RokAccountNotes.Views;
public sealed class StockBookingWindow : Window
{
 public StockBookingWindow(AppConfiguration config,string id,bool speedups,Action changed)
 {
    Title=speedups?"Manual speedup bookings":"Manual resource bookings"; Width=620;Height=580;Background=new SolidColorBrush(Color.FromRgb(29,34,41));Foreground=Brushes.White;WindowStartupLocation=WindowStartupLocation.CenterOwner;
    var root=new StackPanel{Margin=new Thickness(18)};Content=new ScrollViewer{Content=root,VerticalScrollBarVisibility=ScrollBarVisibility.Auto};root.Children.Add(new TextBlock{Text="Add or subtract stock · speedup values are minutes",TextWrapping=TextWrapping.Wrap});
    var category=new ComboBox{Foreground=Brushes.Black,ItemsSource=speedups?new[]{"Speedups"}:new[]{"Bag","City"},SelectedIndex=0,Margin=new Thickness(0,10,0,6)};root.Children.Add(category);
    var kind=new ComboBox{Foreground=Brushes.Black,ItemsSource=speedups?new[]{"Building","Research","Training","Healing","Universal"}:new[]{"Food","Wood","Stone","Gold"},SelectedIndex=0};root.Children.Add(kind);
    var count=Box("Quantity (negative to subtract)","1");var value=Box(speedups?"Minutes per item":"Resources per item",speedups?"60":"150000");var time=Box("Booking time (UTC)",DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss"));var reason=Box("Reason","");TextBox Box(string name,string initial){root.Children.Add(new TextBlock{Text=name,Margin=new Thickness(0,8,0,3)});var b=new TextBox{Foreground=Brushes.Black,Text=initial,Padding=new Thickness(5)};root.Children.Add(b);return b;}
    var status=new TextBlock{Foreground=Brushes.Goldenrod,TextWrapping=TextWrapping.Wrap};root.Children.Add(status);
    var add=new Button{Content="Add booking",Margin=new Thickness(0,10,0,10)};root.Children.Add(add);var history=new StackPanel();root.Children.Add(history);
    void Refresh()
    {
       history.Children.Clear();history.Children.Add(new TextBlock{Text="Booking history",FontWeight=FontWeights.Bold});
       // This parses as (b.Category=="Speedups")==speedups, so the speedup window lists only
       // Speedups bookings and the resource window lists every other category, newest first.
       foreach(var b in config.StockBookings.Where(b=>b.AccountId==id&&b.Category=="Speedups"==speedups).OrderByDescending(b=>b.AtUtc))
       {
         var row=new DockPanel{Margin=new Thickness(0,4,0,4)};var undo=new Button{Content=b.Reversed?"Reversed":"Undo",IsEnabled=!b.Reversed};DockPanel.SetDock(undo,Dock.Right);row.Children.Add(undo);row.Children.Add(new TextBlock{Text=$"{b.AtUtc:dd.MM.yy HH:mm} UTC · {b.Category} / {b.Kind}\n{b.Count} × {b.UnitValue} = {b.Amount:N0} · {b.Reason}",TextWrapping=TextWrapping.Wrap});history.Children.Add(row);
         // The booking object itself is changed, so changed lets the owner react and Refresh
         // redraws the row as a disabled "Reversed" button.
         undo.Click+=(_,_)=>{b.Reversed=true;changed();Refresh();};
       }
    }
    // Quantity allows only a leading sign and no decimal point, so "-3" passes and "1.5" fails.
    // Item value allows no sign at all. The time is read as UTC, and a time in the future is
    // rejected.
    add.Click+=(_,_)=>{if(!decimal.TryParse(count.Text,System.Globalization.NumberStyles.AllowLeadingSign,System.Globalization.CultureInfo.InvariantCulture,out var c)||Math.Abs(c)>1_000_000_000||c==0||!decimal.TryParse(value.Text,System.Globalization.NumberStyles.None,System.Globalization.CultureInfo.InvariantCulture,out var v)||v<=0||v>1_000_000_000||!DateTimeOffset.TryParseExact(time.Text,"yyyy-MM-dd HH:mm:ss",System.Globalization.CultureInfo.InvariantCulture,System.Globalization.DateTimeStyles.AssumeUniversal,out var moment)||moment>DateTimeOffset.UtcNow){status.Text="Enter whole quantities, a positive item value and a valid past UTC time.";return;}
       var celestial=(string)category.SelectedItem;
       // Each category has its own starting balance: Speedups, Bag, and anything else (City) uses
       // the village estimate. A missing balance yields null.
       var baseline=celestial=="Speedups"?SpeedupBalanceEstimate.Baseline(config,id)?.CapturedAtUtc:celestial=="Bag"?ItemResourceBalance.Baseline(config,id)?.CapturedAtUtc:VillageResourceEstimate.Baseline(config,id)?.CapturedAtUtc;
       if(baseline==null||moment<=baseline){status.Text="Import a starting balance first. The booking must be after that balance.";return;}
       // SelectedIndex starts at 0, so kind always has a selection here.
       config.StockBookings.Add(new StockBooking{AccountId=id,Category=celestial,Kind=(string)kind.SelectedItem!,Count=c,UnitValue=v,AtUtc=moment,Reason=reason.Text.Trim()});changed();Refresh();status.Text="Booking saved.";
    };
    Refresh();
 }
}
