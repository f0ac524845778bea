/*
 * A WPF dialog that lets the user spend talent points for one commander on a scaled map of that
 * commander's talent trees, and exposes the edited set through Result. The constructor picks the
 * working set, builds the toolbar and computes one canvas point per node. Draw then rebuilds the
 * whole canvas from _points and Result.Ranks after each accepted change. Clicks go through Edit to
 * TalentCatalog.Change, which decides whether a change is allowed. The caller reads DialogResult
 * and Result.Enabled to tell "Apply talents" from "Use copied overview".
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using RokAccountNotes.Models;
using RokAccountNotes.Services;
namespace RokAccountNotes.Views;
public sealed class SimulatorTalentWindow:Window
{
    /// <summary>
    /// Fixed logical coordinate space. The Viewbox scales it uniformly, so the hard-coded node,
    /// portrait and title positions stay aligned at any window size.
    /// </summary>
    private readonly Canvas _canvas=new Canvas{Width=1400,Height=1250};
    private readonly TextBlock _status=new TextBlock{Foreground=Brushes.WhiteSmoke,Margin=new Thickness(10),TextWrapping=TextWrapping.Wrap};
    /// <summary>
    /// Keyed by node MapId and filled once in the constructor. Draw only walks this map, so only
    /// nodes from this commander's trees are shown.
    /// </summary>
    private readonly Dictionary<int,Point> _points=[];
    private readonly string _name;private readonly byte[]? _portrait;
    public SimulatorTalents Result{get;}
    public SimulatorTalentWindow(SimulatorTalents original,int commanderId,string name,byte[]? portrait,bool primary)
    {
        // Talents saved for a different commander are discarded and an empty set for commanderId
        // is used instead. Edits go to the object returned by SimulatorService.Clone, not to
        // original.
        Result=original.CommanderId==commanderId?SimulatorService.Clone(original):new SimulatorTalents{CommanderId=commanderId};
        _name=name;_portrait=portrait;
        Title="Simulator · Talents · "+name;Width=1100;Height=900;MinWidth=850;MinHeight=650;Background=new SolidColorBrush(Color.FromRgb(17,29,43));Foreground=Brushes.WhiteSmoke;WindowStartupLocation=WindowStartupLocation.CenterOwner;
        var root=new DockPanel{Margin=new Thickness(12)};Content=root;
        var bar=new StackPanel();DockPanel.SetDock(bar,Dock.Top);root.Children.Add(bar);
        bar.Children.Add(new TextBlock{Text=name+" · "+(primary?"Primary talents affect the comparison":"Secondary talents do not affect the march"),FontSize=18,Margin=new Thickness(5)});
        var buttons=new StackPanel{Orientation=Orientation.Horizontal};bar.Children.Add(buttons);
        buttons.Children.Add(new TextBlock{Text="Available points",VerticalAlignment=VerticalAlignment.Center,Margin=new Thickness(5)});
        // Range(0,75) offers budgets 0 through 74.
        var budget=new ComboBox{ItemsSource=Enumerable.Range(0,75),SelectedItem=Result.Budget,Width=75,Margin=new Thickness(5)};
        // A budget below the points already spent is rejected by reselecting the current budget.
        // For example, with 20 points spent, choosing 15 snaps back to the old value.
        budget.SelectionChanged+=(_,_)=>{if(budget.SelectedItem is not int value)return;if(value<Result.Ranks.Values.Sum()){budget.SelectedItem=Result.Budget;return;}Result.Budget=value;Draw();};
        buttons.Children.Add(budget);
        buttons.Children.Add(Btn("Reset points",()=>{Result.Ranks.Clear();Draw();}));
        // Also closes with DialogResult true and the edited ranks, but marks the talents as not
        // enabled.
        buttons.Children.Add(Btn("Use copied overview",()=>{Result.Enabled=false;DialogResult=true;}));
        buttons.Children.Add(Btn("Apply talents",()=>{Result.Enabled=true;DialogResult=true;}));
        buttons.Children.Add(Btn("Cancel",()=>DialogResult=false));
        bar.Children.Add(_status);
        root.Children.Add(new Viewbox{Child=_canvas,Stretch=Stretch.Uniform});
        // Each tree gets a centre point by category: 1 at (700,580), 2 at (630,675) and any other
        // at (770,675). Node Position is scaled by 430 and Y is subtracted because canvas Y grows
        // downward. For example, a category 1 node at X 0.5, Y 0.2 lands at (915,494).
        foreach(var tree in TalentCatalog.CommanderTrees(commanderId)){int cat=TalentCatalog.Trees[tree].GetProperty("CategoryIndex").GetInt32();Point center=cat switch{1=>new Point(700,580),2=>new Point(630,675),_=>new Point(770,675)};foreach(var n in TalentCatalog.Nodes.Values.Where(n=>n.GetProperty("TreeId").GetInt32()==tree)){var p=n.GetProperty("Position");_points[n.GetProperty("MapId").GetInt32()]=new Point(center.X+p.GetProperty("X").GetDouble()*430,center.Y-p.GetProperty("Y").GetDouble()*430);}}
        Draw();
    }
    private static Button Btn(string text,Action action){var b=new Button{Content=text,Margin=new Thickness(4),Padding=new Thickness(8,5,8,5)};b.Click+=(_,_)=>action();return b;}
    private void Draw()
    {
        // Connecting lines are drawn in a separate first pass so they sit beneath the node buttons
        // added in the second pass.
        _canvas.Children.Clear();_status.Text=$"{Result.Ranks.Values.Sum()} / {Result.Budget} points · Click: +1 · Right-click: −1 · Hover: current and maximum effects.\nOne completed incoming path unlocks a node. Removing a prerequisite is blocked while it is needed.";
        foreach(var (id,p) in _points)
        {
            var node=TalentCatalog.Nodes[id];int tree=node.GetProperty("TreeId").GetInt32();int cat=TalentCatalog.Trees[tree].GetProperty("CategoryIndex").GetInt32();
            SolidColorBrush color=cat switch{1=>Brushes.OrangeRed,2=>Brushes.Gold,_=>Brushes.DeepSkyBlue};
            int rank=Result.Ranks.GetValueOrDefault(id);
            // An edge is coloured only when both the node and that parent have at least one rank.
            // Parents without a point in _points get no line.
            foreach(var parentId in TalentCatalog.Parents(id))if(_points.TryGetValue(parentId,out var parent))_canvas.Children.Add(new System.Windows.Shapes.Line{X1=parent.X,Y1=parent.Y,X2=p.X,Y2=p.Y,Stroke=rank>0&&Result.Ranks.GetValueOrDefault(parentId)>0?color:Brushes.DarkSlateGray,StrokeThickness=3});
        }
        foreach(var (id,p) in _points)
        {
            var node=TalentCatalog.Nodes[id];int tree=node.GetProperty("TreeId").GetInt32();int cat=TalentCatalog.Trees[tree].GetProperty("CategoryIndex").GetInt32();
            SolidColorBrush color=cat switch{1=>Brushes.OrangeRed,2=>Brushes.Gold,_=>Brushes.DeepSkyBlue};int rank=Result.Ranks.GetValueOrDefault(id);
            var img=node.GetProperty("ImagePath");
            var content=new Grid();
            // Images come from the application's TalentCatalog resource folder and are dimmed to
            // 0.42 opacity while the node has no rank. Nodes without a string ImagePath show a
            // hexagon glyph instead.
            if(img.ValueKind==JsonValueKind.String)content.Children.Add(new Image{Source=new BitmapImage(new Uri("pack://application:,,,/ROK Notes;component/Resources/TalentCatalog/"+img.GetString())),Width=48,Height=48,Opacity=rank>0?1:.42});
            else content.Children.Add(new TextBlock{Text="⬡",FontSize=35,Foreground=color,HorizontalAlignment=HorizontalAlignment.Center});
            content.Children.Add(new TextBlock{Text=$"{rank}/{TalentCatalog.Max(id)}",Foreground=Brushes.White,Background=Brushes.Black,FontSize=13,VerticalAlignment=VerticalAlignment.Bottom,HorizontalAlignment=HorizontalAlignment.Center});
            var b=new Button{Content=content,Width=56,Height=60,Padding=new Thickness(1),Background=Brushes.Transparent,BorderBrush=rank>0?color:Brushes.DarkSlateGray,ToolTip=new TextBlock
            {
                Text=TalentCatalog.Name(node)+$"\nCurrent: {rank}/{TalentCatalog.Max(id)}\n"+(rank>0?TalentCatalog.Description(id,rank):"No points allocated.")+"\nMaximum: "+TalentCatalog.Description(id,TalentCatalog.Max(id)),
                MaxWidth=380,TextWrapping=TextWrapping.Wrap}};
            b.Click+=(_,_)=>Edit(id,1);
            // The right click is marked handled so it does not bubble further. The -28/-30 offsets
            // centre the 56×60 button on its point.
            b.MouseRightButtonUp+=(_,e)=>{Edit(id,-1);e.Handled=true;};Canvas.SetLeft(b,p.X-28);Canvas.SetTop(b,p.Y-30);_canvas.Children.Add(b);
        }
        var o=new StackPanel{Width=140};
        // The OnLoad cache option reads the whole image during EndInit, before the using statement
        // disposes the stream.
        if(_portrait!=null){using var s=new MemoryStream(_portrait);var bitmap=new BitmapImage();bitmap.BeginInit();bitmap.CacheOption=BitmapCacheOption.OnLoad;bitmap.StreamSource=s;bitmap.EndInit();o.Children.Add(new Image{Source=bitmap,Width=65,Height=65});}
        o.Children.Add(new TextBlock{Text=_name,Foreground=Brushes.White,TextAlignment=TextAlignment.Center});Canvas.SetLeft(o,630);Canvas.SetTop(o,610);_canvas.Children.Add(o);
        foreach(var tree in TalentCatalog.CommanderTrees(Result.CommanderId))
        {
            var data=TalentCatalog.Trees[tree];int cat=data.GetProperty("CategoryIndex").GetInt32();
            var t=new TextBlock{Text=TalentCatalog.Name(data),Foreground=cat==2?Brushes.Gold:cat==1?Brushes.OrangeRed:Brushes.DeepSkyBlue,FontSize=18};
            // Tree titles are placed at fixed spots per category, next to their tree centres.
            Canvas.SetLeft(t,cat==2?460:cat==1?660:830);Canvas.SetTop(t,cat==1?535:620);_canvas.Children.Add(t);
        }
    }
    private void Edit(int id,int delta)
    {
        // A rejected change leaves the canvas unchanged and only replaces the status text. The
        // next successful Draw restores the usual status line.
        if(TalentCatalog.Change(Result,id,delta))Draw();
        else _status.Text="Change not possible: check remaining points, maximum rank and prerequisite paths. Remove dependent points first.";
    }
}
