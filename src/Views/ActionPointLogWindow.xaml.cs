/*
 * Shows the action point journal for one receiver id in a code-built window with a status line, a
 * grid and Refresh, Export CSV and Close buttons. The constructor builds the layout, adds the four
 * columns through Column, wires the buttons and calls Load once. Load runs the supplied delegate,
 * keeps only entries for this id, turns them into display strings and stores them in the rows
 * field. Export writes those same stored rows, so it always reflects the last successful Load.
 */
using RokAccountNotes.Services;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace RokAccountNotes.Views
{
    public sealed class ActionPointLogWindow : Window
    {
        /// <summary>
        /// Property names are bound by the grid columns and read by Export, so renaming one means
        /// updating both places.
        /// </summary>
        private sealed record Row(string Time, string Event, string Change, string Details);
        private readonly DataGrid grid;
        /// <summary>
        /// Stays empty if the first Load fails, so Export then writes only the header line.
        /// </summary>
        private Row[] rows = Array.Empty<Row>();
        private readonly TextBlock status;

        public ActionPointLogWindow(string id, string name, Func<ActionPointLedger.Result> load)
        {
            Title = "AP log - " + name;
            Width = 1100; Height = 680; MinWidth = 750; MinHeight = 400;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            Background = new SolidColorBrush(Color.FromRgb(28, 31, 38));
            Foreground = Brushes.WhiteSmoke;
            var root = new DockPanel { Margin = new Thickness(16) }; Content = root;
            var top = new StackPanel(); DockPanel.SetDock(top, Dock.Top); root.Children.Add(top);
            top.Children.Add(new TextBlock { Text = "AP log - " + name, FontSize = 20, Foreground = Brushes.LightSkyBlue });
            top.Children.Add(new TextBlock { Text = "UTC timestamps. Reconstructed from saved reports and observations. Regeneration, bottle usage and automatic 500 AP bonuses are estimates.", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0,8,0,8) });
            status = new TextBlock { Margin = new Thickness(0,0,0,12) }; top.Children.Add(status);
            var buttons = new StackPanel { Orientation=Orientation.Horizontal, Margin=new Thickness(0,12,0,0) };
            // The buttons are docked before the grid is added, so the grid, as the last DockPanel
            // child, fills the remaining space.
            DockPanel.SetDock(buttons, Dock.Bottom); root.Children.Add(buttons);
            var refresh = new Button { Content="Refresh", Padding=new Thickness(15,6,15,6) };
            var csv = new Button { Content="Export CSV", Padding=new Thickness(15,6,15,6), Margin=new Thickness(10,0,0,0) };
            buttons.Children.Add(refresh); buttons.Children.Add(csv); buttons.Children.Add(new Button { Content="Close", IsCancel=true, Padding=new Thickness(15,6,15,6), Margin=new Thickness(10,0,0,0) });
            grid = new DataGrid { AutoGenerateColumns=false, IsReadOnly=true, CanUserAddRows=false, CanUserDeleteRows=false, EnableRowVirtualization=true, Background=new SolidColorBrush(Color.FromRgb(35,38,44)), Foreground=Brushes.WhiteSmoke, RowBackground=new SolidColorBrush(Color.FromRgb(35,38,44)), AlternatingRowBackground=new SolidColorBrush(Color.FromRgb(44,47,53)), HeadersVisibility=DataGridHeadersVisibility.Column };
            var hs = new Style(typeof(System.Windows.Controls.Primitives.DataGridColumnHeader));
            hs.Setters.Add(new Setter(Control.BackgroundProperty, new SolidColorBrush(Color.FromRgb(48,53,61))));
            hs.Setters.Add(new Setter(Control.ForegroundProperty, Brushes.WhiteSmoke)); hs.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(6)));
            grid.ColumnHeaderStyle = hs;
            Column("Date / time (UTC)","Time",160); Column("Event","Event",245); Column("AP change","Change",95); Column("Details","Details",new DataGridLength(1,DataGridLengthUnitType.Star));
            root.Children.Add(grid);
            refresh.Click += (_,_) => Load(id, load); csv.Click += (_,_) => Export(id);
            Load(id, load);
        }
        private void Column(string title,string property,DataGridLength width){
var tb = new Style(typeof(TextBlock)); tb.Setters.Add(new Setter(TextBlock.TextWrappingProperty,TextWrapping.Wrap)); tb.Setters.Add(new Setter(MarginProperty,new Thickness(5)));
// A fixed width also becomes the column's minimum, so users cannot shrink it further; the
// star-sized Details column gets a 400 minimum instead.
grid.Columns.Add(new DataGridTextColumn{Header=title,Binding=new System.Windows.Data.Binding(property),Width=width,MinWidth=width.IsStar?400:width.Value,ElementStyle=tb});}
        private void Load(string id, Func<ActionPointLedger.Result> load)
        {
            try
            {
                var result=load();
                // The amount format forces a sign, e.g. 12.5 becomes "+12.5", -3 becomes "-3" and
                // 0 becomes "0"; a null amount becomes an empty string. InvariantCulture keeps the
                // point as the decimal separator.
                rows = result.Journal.Where(e=>e.Receiver==id).Select(e=>new Row(e.AtUtc.UtcDateTime.ToString("yyyy-MM-dd HH:mm:ss"),e.Event,e.Amount?.ToString("+0.##;-0.##;0", System.Globalization.CultureInfo.InvariantCulture)??"",e.Details)).ToArray();
                grid.ItemsSource=rows;
                // A missing id or a null Current value both lead to the "No current AP
                // observation." text.
                var b=result.Balances.GetValueOrDefault(id);
                status.Text=$"{rows.Length} entries. " + (b?.Current is double c?$"Estimated AP: {c:0.##} / {b.Maximum:0.##}":"No current AP observation.");
            }catch(Exception ex){status.Text="Could not load AP log: "+ex.Message;}
        }
        private void Export(string id)
        {
            // Cancelling the dialog leaves the status unchanged; the suggested name embeds the id
            // and the current UTC time.
            var d=new SaveFileDialog{Filter="CSV files (*.csv)|*.csv",FileName=$"ap-log-{id}-{DateTime.UtcNow:yyyyMMdd-HHmmss}.csv"}; if(d.ShowDialog(this)!=true)return;
            // The true argument makes the encoding write a UTF-8 byte order mark ahead of the
            // header line. Every field goes through Csv, so commas inside Details do not split
            // columns.
            try{System.IO.File.WriteAllLines(d.FileName,new[]{"Date / time (UTC),Event,AP change,Details"}.Concat(rows.Select(r=>string.Join(",",new[]{r.Time,r.Event,r.Change,r.Details}.Select(Csv)))),new System.Text.UTF8Encoding(true));status.Text="AP log exported.";}catch(Exception ex){status.Text="Could not export AP log: "+ex.Message;}
        }
        /// <summary>
        /// Wraps the value in quotes and doubles any inner quote, e.g. say "hi" becomes "say
        /// ""hi""".
        /// </summary>
        internal static string Csv(string value)=>"\""+value.Replace("\"","\"\"")+"\"";
    }
}
