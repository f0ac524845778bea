/*
 * Renders a progress ring: a grey track circle, then a blue clockwise arc from twelve o'clock
 * sweeping Value percent of a turn; nothing is drawn for null, zero or less, and a full circle
 * from 100.
 */
using System;
using System.Windows;
using System.Windows.Media;

namespace RokAccountNotes.Views;
internal sealed class DevelopmentRing : FrameworkElement
{
    public decimal? Value { get; init; }
    protected override void OnRender(DrawingContext dc)
    {
        base.OnRender(dc);
        var c=new Point(ActualWidth/2,ActualHeight/2);
        double r=Math.Max(0,Math.Min(ActualWidth,ActualHeight)/2-10);
        dc.DrawEllipse(null,new Pen(new SolidColorBrush(Color.FromRgb(57,68,81)),12),c,r,r);
        if(Value is not {} v||v<=0) return;
        Pen pen=new(new SolidColorBrush(Color.FromRgb(49,182,237)),12){StartLineCap=PenLineCap.Round,EndLineCap=PenLineCap.Round};
        if(v>=100){dc.DrawEllipse(null,pen,c,r,r);return;}
        // Value 25 gives angle π/2, ending the arc at the right edge; isLargeArc is true only past
        // 50 percent.
        double angle=(double)v/100*Math.PI*2; var geometry=new StreamGeometry();
        using(var ctx=geometry.Open()){ctx.BeginFigure(new(c.X,c.Y-r),false,false);ctx.ArcTo(new(c.X+r*Math.Sin(angle),c.Y-r*Math.Cos(angle)),new(r,r),0,v>50,SweepDirection.Clockwise,true,false);}
        dc.DrawGeometry(null,pen,geometry);
    }
}
