/*
 * Plots one speedup category's stock, in days, across the last seven UTC calendar days taken from
 * History. A change of History, a legend hover and a legend click each call Render, which builds a
 * new fixed 520×180 canvas scaled by a Viewbox. Only the latest balance per day is used, and days
 * without one break the line. Hovering a legend button previews its category until the mouse
 * leaves; clicking sets the category shown afterwards.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using RokAccountNotes.Models;

namespace RokAccountNotes.Views;

public sealed class SpeedupHistoryChart:UserControl{
    /// <summary>
    /// The callback re-renders when the property value changes; adding items to the same collection
    /// does not raise it.
    /// </summary>
    public static readonly DependencyProperty HistoryProperty=DependencyProperty.Register(nameof(History),typeof(IEnumerable<SpeedupBalance>),typeof(SpeedupHistoryChart),new PropertyMetadata(null,(d,_)=>((SpeedupHistoryChart)d).Render()));
    public IEnumerable<SpeedupBalance>? History{get=>(IEnumerable<SpeedupBalance>?)GetValue(HistoryProperty);set=>SetValue(HistoryProperty,value);}
    private readonly Viewbox _plot=new(){Stretch=Stretch.Uniform};
    private static readonly Brush[] Colors={Brushes.DeepSkyBlue,Brushes.MediumPurple,Brushes.HotPink,Brushes.MediumSeaGreen,Brushes.Gold};
    private static readonly string[] Names={"Building","Research","Training","Healing","Universal"};
    /// <summary>
    /// _preview, when set, overrides _selected; both index Names and Colors.
    /// </summary>
    private int _selected;private int? _preview;
    private readonly List<Button> _categories=new();
    public SpeedupHistoryChart(){ MinHeight=180; var root=new DockPanel(); Content=root;
        var legend=new UniformGrid{Columns=5,Margin=new Thickness(0,4,0,0)};DockPanel.SetDock(legend,Dock.Bottom);root.Children.Add(legend);
        // index is copied per iteration so each button's handlers keep their own category.
        for(int i=0;i<Names.Length;i++){int index=i;var item=new Button{Content=Names[i],Foreground=Colors[i],Background=Brushes.Transparent,BorderBrush=Colors[i],BorderThickness=new Thickness(0),Padding=new Thickness(2,4,2,4),FontSize=11,Cursor=Cursors.Hand,ToolTip="Hover to preview; click to select "+Names[i]};
            item.MouseEnter+=(_,_)=>{_preview=index;Render();};item.MouseLeave+=(_,_)=>{_preview=null;Render();};item.Click+=(_,_)=>{_selected=index;Render();};
            legend.Children.Add(item);_categories.Add(item);} root.Children.Add(_plot); Render(); }
    /// <summary>
    /// Order matches Names and Colors, so the same index selects name, color and value.
    /// </summary>
    private static decimal[] Values(SpeedupBalance s)=>new[]{s.Building,s.Research,s.Training,s.Healing,s.Universal};
    private void Render(){var series=_preview??_selected;
        // Bold and full opacity mark the series drawn now; the bottom border marks only the
        // clicked selection.
        for(int i=0;i<_categories.Count;i++){_categories[i].FontWeight=i==series?FontWeights.Bold:FontWeights.Normal;_categories[i].BorderThickness=new Thickness(0,0,0,i==_selected?2:0);_categories[i].Opacity=i==series?1:.7;}
        var canvas=new Canvas{Width=520,Height=180};_plot.Child=canvas;var today=DateTimeOffset.UtcNow.UtcDateTime.Date;
        // Keeps dates from today minus six to today inclusive, and for each date only the scan
        // with the latest capture time.
        var scans=(History??Enumerable.Empty<SpeedupBalance>())
        .Where(s=>s.CapturedAtUtc.UtcDateTime.Date>=today.AddDays(-6)&&s.CapturedAtUtc.UtcDateTime.Date<=today)
        .GroupBy(s=>s.CapturedAtUtc.UtcDateTime.Date)
        .ToDictionary(g=>g.Key,g=>g.OrderBy(s=>s.CapturedAtUtc).Last());
        // Minutes become days by dividing by 1440; with no scans, min and max both fall back to 0.
        var col=scans.Values.Select(s=>Values(s)[series]/1440m).ToArray();var min=col.DefaultIfEmpty(0).Min();var max=col.DefaultIfEmpty(0).Max();
        // Padding is 10% of the spread but at least one minute, so a flat series still gets a
        // non-zero range; low stays at or above zero unless the data is negative.
        var pad=Math.Max((max-min)*.1m,1m/1440m);var low=min<0?min-pad:Math.Max(0,min-pad);var high=max+pad;
        // Aims for about four intervals, then rounds the step to 1, 2, 5 or 10 times a power of
        // ten.
        var raw=(high-low)/4;var mag=(decimal)Math.Pow(10,Math.Floor(Math.Log10((double)raw)));var norm=raw/mag;
        // Example: low 0, high 3.3 gives raw 0.825, mag 0.1, norm 8.25, step 1, and an axis from 0
        // to 4.
        var step=(norm<=1?1:norm<=2?2:norm<=5?5:10)*mag;low=Math.Floor(low/step)*step;high=Math.Ceiling(high/step)*step;
        Label(Names[series]+" - stock (days)",68,0,Colors[series]);
        // Values map linearly onto y 144 (low) to 24 (high), a 120-pixel band, with a labelled
        // gridline at each step.
        for(decimal v=low;v<=high;v+=step){double y=144-(double)((v-low)/(high-low))*120;canvas.Children.Add(new Line{X1=68,X2=508,Y1=y,Y2=y,Stroke=Brushes.DimGray,StrokeThickness=.5});Label($"{v:0.####}d",0,y-6,Brushes.LightSteelBlue);}
        Point? previous=null;
        for(int i=0;i<7;i++)
        {
            // Days run oldest to newest left to right, 72 pixels apart from x 68.
            var day=today.AddDays(i-6); int x=68+i*72;Label(day.ToString("dd MMM"),x-18,155,Brushes.LightSteelBlue);
            // Clearing previous leaves a gap instead of joining across a missing day.
            if(!scans.TryGetValue(day,out var balance)){previous=null;continue;}
            decimal minutes=Values(balance)[series];double days=(double)(minutes/1440);double y=144-((days-(double)low)/(double)(high-low))*120;
            var point=new Point(x,y);
            if(previous.HasValue)canvas.Children.Add(new Line{X1=previous.Value.X,Y1=previous.Value.Y,X2=point.X,Y2=point.Y,Stroke=Colors[series],StrokeThickness=2});
            // Example: 3000 minutes reads "2.083 days (2d 2h 0m)".
            string tooltip=$"{balance.CapturedAtUtc.UtcDateTime:dd.MM.yy HH:mm} UTC - {Names[series]}\nStock: {minutes/1440:0.###} days ({decimal.Floor(minutes/1440)}d {decimal.Floor((minutes%1440)/60)}h {minutes%60:0.##}m)";
            var dot=new Ellipse{Width=7,Height=7,Fill=Colors[series],ToolTip=tooltip};Canvas.SetLeft(dot,point.X-3.5);Canvas.SetTop(dot,point.Y-3.5);canvas.Children.Add(dot);
            previous=point;
        }
        // Axes and date labels are still drawn when empty; this text marks the blank plot.
        if(scans.Count==0) Label("No recorded reset values yet",165,78,Brushes.WhiteSmoke);
        // Adds text to the canvas created in this Render call.
        void Label(string value,double x,double y,Brush color){var text=new TextBlock{Text=value,Foreground=color,FontSize=11};Canvas.SetLeft(text,x);Canvas.SetTop(text,y);canvas.Children.Add(text);}
    }
}
