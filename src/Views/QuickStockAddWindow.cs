/*
 * Shows a dialog that lets the user pick one stock token for a given kind, enter a quantity and,
 * for non-speedup stock, choose Bag or City, then builds a StockBooking from those choices. The
 * selected token lives in a local variable shared by the closures: each tile's click handler
 * writes it, and UpdatePreview and the Add handler read it. UpdatePreview runs on every quantity
 * edit and every tile click to refresh the selection line and the computed total. Add checks the
 * token, the quantity and the existence of an earlier imported starting balance, then stores the
 * booking in Result and closes the dialog with a true result.
 */
using RokAccountNotes.Models;
using RokAccountNotes.Services;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Globalization;
using Brushes = System.Windows.Media.Brushes;

namespace RokAccountNotes.Views;

public sealed class QuickStockAddWindow : Window
{
    /// <summary>
    /// Stays null unless Add passes all its checks, so a cancelled or closed dialog leaves it null.
    /// </summary>
    public StockBooking? Result { get; private set; }
    public QuickStockAddWindow(AppConfiguration config, string id, string kind, bool speedups)
    {
        Title = $"Add {kind}{(speedups ? " speedups" : "")}";
        Width = 590;SizeToContent=SizeToContent.Height;ResizeMode=ResizeMode.NoResize;WindowStartupLocation=WindowStartupLocation.CenterOwner;
        Background=new SolidColorBrush(Color.FromRgb(29,34,41));Foreground=Brushes.WhiteSmoke;
        StackPanel panel=new(){Margin=new Thickness(18),Background=Background};Content=panel;TextElement.SetForeground(panel,Foreground);
        panel.Children.Add(new TextBlock{Text=Title,Foreground=Brushes.LightSkyBlue,FontSize=18,Margin=new Thickness(0,0,0,14)});
        panel.Children.Add(new TextBlock{Text="Select a token, then enter its quantity.",Margin=new Thickness(0,0,0,10)});
        var tokens=StockTokenCatalog.For(kind,speedups);StockToken? selected=null;WrapPanel tiles=new();
        panel.Children.Add(new ScrollViewer{Content=tiles,MaxHeight=330,VerticalScrollBarVisibility=ScrollBarVisibility.Auto});
        var selection=new TextBlock{Margin=new Thickness(0,8,0,8),Foreground=Brushes.LightSkyBlue};panel.Children.Add(selection);
        panel.Children.Add(new TextBlock{Text="Quantity",Margin=new Thickness(0,0,0,5)});var quantity=new TextBox{Text="1",Padding=new Thickness(6),Foreground=Brushes.WhiteSmoke,Background=new SolidColorBrush(Color.FromRgb(40,46,54))};panel.Children.Add(quantity);
        ComboBox? destination=null;
        // When speedups is true this stays null; the Add handler only reads it on the non-speedup
        // path, where it always holds "Bag" or "City".
        if(!speedups){panel.Children.Add(new TextBlock{Text="Add to",Margin=new Thickness(0,12,0,5)});destination=new(){ItemsSource=new[]{"Bag","City"},SelectedIndex=0};panel.Children.Add(destination);}
        var preview=new TextBlock{Margin=new Thickness(0,12,0,8),Foreground=Brushes.LightSkyBlue,TextWrapping=TextWrapping.Wrap};panel.Children.Add(preview);
        var status=new TextBlock{Foreground=Brushes.Goldenrod,TextWrapping=TextWrapping.Wrap};panel.Children.Add(status);
        // NumberStyles.None accepts digits only, with no sign, decimal point, thousands separator
        // or whitespace, so "12" passes while "1.5", "-2", " 3" and "1,000" fail; the value must
        // also fall between 1 and 1,000,000,000.
        bool Quantity(out decimal n)=>decimal.TryParse(quantity.Text,NumberStyles.None,CultureInfo.InvariantCulture,out n)&&n>0&&n<=1_000_000_000m;
        void UpdatePreview(object? _, TextChangedEventArgs? __)
        {
            status.Text="";
            selection.Text=selected==null?"Select a token.":$"Selected: {selected.Label} {kind}{(speedups?" speedup":"")}";
            // For example, a speedup token with Value 60 and quantity 48 gives 2,880 minutes, and
            // 2880 / 1440 shows as 2 days.
            preview.Text=selected!=null&&Quantity(out var n)?
                (speedups?$"Add {n*selected.Value:N0} minutes ({n*selected.Value/1440m:0.###} days)":$"Add {n*selected.Value:N0} {kind}"):
                "Select a token and enter a positive whole-number quantity.";
        }
        foreach(var token in tokens)
        {
            var tile=new System.Windows.Controls.Primitives.ToggleButton
            {
                Width=92,Height=98,Margin=new Thickness(0,0,8,8),Padding=new Thickness(3),
                Tag=token,HorizontalContentAlignment=HorizontalAlignment.Stretch,VerticalContentAlignment=VerticalAlignment.Stretch,
                Background=Background,BorderBrush=Brushes.SlateGray,ToolTip=$"{token.Label} {kind}{(speedups?" speedup":"")}",BorderThickness=new Thickness(2)
            };
            // The custom template replaces the default ToggleButton look with a rounded Border
            // whose brush is bound to the tile's own BorderBrush, so the gold frame set in the
            // click handler is what shows the selection.
            var template=new System.Windows.FrameworkElementFactory(typeof(System.Windows.Controls.Border));
            template.SetValue(System.Windows.Controls.Border.CornerRadiusProperty,new CornerRadius(6));
            template.SetValue(System.Windows.Controls.Border.BorderThicknessProperty,new Thickness(2));
            template.SetValue(System.Windows.Controls.Border.PaddingProperty,new Thickness(3));
            template.SetBinding(System.Windows.Controls.Border.BorderBrushProperty,new System.Windows.Data.Binding("BorderBrush") { RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent) });
            var content=new System.Windows.FrameworkElementFactory(typeof(System.Windows.Controls.ContentPresenter));
            template.AppendChild(content);
            tile.Template=new System.Windows.Controls.ControlTemplate(typeof(System.Windows.Controls.Primitives.ToggleButton)) { VisualTree = template };
            // Screen readers get the same text as the tooltip.
            System.Windows.Automation.AutomationProperties.SetName(tile,(string)tile.ToolTip!);
            // Strips the prefix to leave a colour name, so "img_icon_item_BGBlue" becomes "Blue"
            // and maps to "#286E9B"; any unrecognised name falls back to the dark default.
            var background=token.Background.Replace("img_icon_item_BG","")switch{
                "White"=>"#65727E",
                "Green"=>"#397F46",
                "Blue"=>"#286E9B",
                "Purple"=>"#79419B",
                "Orange"=>"#AB751E",
                _=>"#303740"
            };
            var panelGrid=new Grid{
                Background=new SolidColorBrush((Color)ColorConverter.ConvertFromString(background))
            };
            // The image is loaded from the application's packed resources by sprite name; the top
            // margin leaves room for the label, which sits over the top of the tile.
            panelGrid.Children.Add(new Image{Source=new System.Windows.Media.Imaging.BitmapImage(new Uri($"pack://application:,,,/ROK Notes;component/Resources/StockTokens/{token.Sprite}.png")),Width=67,Height=67,Margin=new Thickness(0,17,0,0)});
            panelGrid.Children.Add(new TextBlock{Text=token.Label,FontSize=15,FontWeight=FontWeights.Bold,Foreground=Brushes.White,Background=new SolidColorBrush(Color.FromArgb(160,15,20,26)),TextAlignment=TextAlignment.Center,VerticalAlignment=VerticalAlignment.Top});
            tile.Content=panelGrid;
            tile.Click+=(_,__)=>{
                selected=token;
                // A ToggleButton flips its own state on each click, so this loop enforces single
                // selection: only the clicked tile ends up checked and gold. Clicking the already
                // selected tile keeps it checked.
                foreach(System.Windows.Controls.Primitives.ToggleButton child in tiles.Children){child.IsChecked=child==tile;child.BorderBrush=child.IsChecked==true?Brushes.Gold:Brushes.SlateGray;}
                // Focus moves to the quantity box with its text selected, so typing replaces the
                // default "1".
                UpdatePreview(null,null);quantity.Focus();quantity.SelectAll();
            };tiles.Children.Add(tile);
        }
        // The first call fills the selection and preview lines before the user has done anything.
        quantity.TextChanged+=UpdatePreview;UpdatePreview(null,null);
        StackPanel actions=new(){Orientation=System.Windows.Controls.Orientation.Horizontal,HorizontalAlignment=System.Windows.HorizontalAlignment.Right,Margin=new Thickness(0,10,0,0)};panel.Children.Add(actions);
        actions.Children.Add(new Button{Content="Cancel",IsCancel=true,Padding=new Thickness(15,6,15,6),Margin=new Thickness(0,0,8,0)});
        var add=new Button{Content="Add",IsDefault=true,Padding=new Thickness(22,6,22,6)};actions.Children.Add(add);
        add.Click+=(_,__)=>{
            if(selected==null){status.Text="Select a token first.";return;}
            if(!Quantity(out var count)){status.Text="Enter a whole-number quantity from 1 to 1,000,000,000.";return;}
            var category=speedups?"Speedups":(string)destination!.SelectedItem;
            // The baseline source depends on the category: Speedups uses SpeedupBalanceEstimate,
            // Bag uses ItemResourceBalance and City uses VillageResourceEstimate.
            var baseline=speedups?SpeedupBalanceEstimate.Baseline(config,id)?.CapturedAtUtc:category=="Bag"?ItemResourceBalance.Baseline(config,id)?.CapturedAtUtc:VillageResourceEstimate.Baseline(config,id)?.CapturedAtUtc;
            // A booking is accepted only if a starting balance exists and was captured strictly
            // before this timestamp, which is also used as the booking's time.
            var time=DateTimeOffset.UtcNow;if(baseline==null||baseline.Value>=time){status.Text="Import a starting balance first.";return;}
            // Setting DialogResult closes a dialog that was opened with ShowDialog and makes that
            // call return true.
            Result=new StockBooking{AccountId=id,Category=category,Kind=kind,AtUtc=time,Count=count,UnitValue=selected.Value,Reason="Manual addition"};DialogResult=true;
        };
        // Focusing the first tile on load lets the user choose a token with the keyboard straight
        // away.
        Loaded+=(_,__)=>{if(tiles.Children.Count>0) ((System.Windows.Controls.Primitives.ToggleButton)tiles.Children[0]).Focus();};
    }
}
