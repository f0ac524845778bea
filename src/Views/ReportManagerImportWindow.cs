/*
 * Shows progress for a long-running import of battle reports without owning the import itself. The
 * pause button only calls the callback it was given, and the window's state changes only when its
 * owner calls Update. Closing the window calls Close and never touches the import.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace RokAccountNotes.Views;

public sealed class ReportManagerImportWindow : Window
{
    private readonly TextBlock _status = new()
    {
        TextWrapping = TextWrapping.Wrap,
        Margin = new Thickness(0,12,0,16)
    };
    /// <summary>
    /// Its label and enabled state stay unset until the first Update call.
    /// </summary>
    private readonly Button _pause = new() { Padding = new Thickness(16,7,16,7) };
    public ReportManagerImportWindow(Action togglePause)
    {
        Title = "Report Manager import";
        Width = 520;SizeToContent=SizeToContent.Height;ResizeMode=ResizeMode.NoResize;
        Background=new SolidColorBrush(Color.FromRgb(24,32,47));Foreground=Brushes.White;
        StackPanel panel=new(){Margin=new Thickness(24)};Content=panel;
        panel.Children.Add(new TextBlock{Text="Importing your battle reports",FontSize=21,FontWeight=FontWeights.SemiBold});
        panel.Children.Add(new TextBlock{Text="You can keep using Notes and your game. Originals are stored locally; eligible pseudonymous data are shared automatically. Pausing this historical import does not stop collection of new game reports.",TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,12,0,0)});
        panel.Children.Add(_status);
        StackPanel buttons=new(){Orientation=Orientation.Horizontal};panel.Children.Add(buttons);
        // Clicking only invokes the callback; the Pause/Resume label changes only when the owner
        // next calls Update.
        _pause.Click+=(_,_)=>togglePause();buttons.Children.Add(_pause);
        var close=new Button{Content="Close window",Padding=new Thickness(16,7,16,7),Margin=new Thickness(10,0,0,0)};
        close.Click+=(_,_)=>Close();buttons.Children.Add(close);
        panel.Children.Add(new TextBlock{Text="Closing this window keeps the import running. Find it again in Settings → Community battle observations.",TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,16,0,0)});
    }
    /// <summary>
    /// The owner calls this to push the current status text. The button reads "Resume" while paused
    /// and is disabled once the import has completed.
    /// </summary>
    public void Update(string status,bool paused,bool completed)
    {
        _status.Text=status;
        _pause.Content=paused?"Resume":"Pause";
        _pause.IsEnabled=!completed;
    }
}
