/*
 * Builds a setup guide window in code that shows the entries of SetupGuide.Steps one at a time. A
 * single index, captured by local functions and click handlers, decides what Render shows in the
 * header, the body text and the buttons. The "Open settings page" button hides the window and
 * passes the current step's settings section to the caller's openSettings delegate. On the last
 * step, Next awaits the caller's finish delegate and closes the window only if that succeeds,
 * while Later closes it without calling finish.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using RokAccountNotes.Services;

namespace RokAccountNotes.Views;

public sealed class SetupGuideWindow : Window
{
    public SetupGuideWindow(Action<string> openSettings, Func<Task> finish)
    {
        Title = "Welcome to ROK Notes · Setup guide";
        Width = 660; Height = 560; MinWidth = 520; MinHeight = 440;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = new SolidColorBrush(Color.FromRgb(29, 34, 41));
        Foreground = Brushes.WhiteSmoke;
        DockPanel root = new() { Margin = new Thickness(24) };
        Content = root;

        StackPanel top = new();
        DockPanel.SetDock(top, Dock.Top);
        root.Children.Add(top);
        TextBlock progress = new() { Foreground = Brushes.LightSteelBlue, Margin = new Thickness(0, 0, 0, 10) };
        top.Children.Add(progress);
        TextBlock title = new()
        {
            FontSize = 24, Foreground = Brushes.MediumTurquoise, TextWrapping = TextWrapping.Wrap
        };
        top.Children.Add(title);
        TextBlock location = new()
        {
            Foreground = Brushes.LightSkyBlue, Margin = new Thickness(0, 10, 0, 18), TextWrapping = TextWrapping.Wrap
        };
        top.Children.Add(location);

        StackPanel bottom = new();
        DockPanel.SetDock(bottom, Dock.Bottom);
        root.Children.Add(bottom);

        TextBlock status = new()
        {
            Foreground = Brushes.Goldenrod, TextWrapping = TextWrapping.Wrap
        };
        bottom.Children.Add(status);
        Button open = new()
        {
            Content = "Open settings page",
            Padding = new Thickness(14, 7, 14, 7),
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0, 12, 0, 16)
        };
        bottom.Children.Add(open);
        StackPanel buttons = new()
        {
            Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right
        };
        bottom.Children.Add(buttons);
        // Each call appends to the right-aligned row, so the call order below sets the on-screen
        // order: Later, Back, Next.
        Button Label(string label)
        {
            Button button = new()
            {
                Content = label, Padding = new Thickness(16, 7, 16, 7), Margin = new Thickness(6, 0, 0, 0)
            };
            buttons.Children.Add(button);
            return button;
        }
        Button later = Label("Later");
        Button back = Label("Back");
        Button next = Label("Next");

        TextBlock text = new()
        {
            FontSize = 15, LineHeight = 23, TextWrapping = TextWrapping.Wrap
        };
        ScrollViewer scroll = new()
        {
            Content = text, VerticalScrollBarVisibility = ScrollBarVisibility.Auto
        };
        root.Children.Add(scroll);

        // Render and every handler read this position; the Back and Next guards keep it between 0
        // and Count - 1.
        int index = 0;
        void Render()
        {
            SetupGuideStep step = SetupGuide.Steps[index];
            // With 5 steps, index 4 shows "5 / 5", and Next then reads "Finish guide".
            progress.Text = $"SETUP GUIDE · {index + 1} / {SetupGuide.Steps.Count}";
            title.Text = step.Title;
            location.Text = step.Location;
            text.Text = step.Text;
            open.Visibility = step.SettingsSection == null ? Visibility.Collapsed : Visibility.Visible;
            back.IsEnabled = index > 0;
            next.Content = index == SetupGuide.Steps.Count - 1 ? "Finish guide" : "Next";
            // Each step starts at the top of its text and drops any error left from an earlier
            // save attempt.
            scroll.ScrollToTop();
            status.Text = "";
        }
        open.Click += (_, _) =>
        {
            string? section = SetupGuide.Steps[index].SettingsSection;
            if (section == null) return;
            // Hide, unlike Close, keeps this window instance and its current index.
            Hide();
            openSettings(section);
        };
        later.Click += (_, _) => Close();
        back.Click += (_, _) =>
        {
            if (index > 0) { index--; Render(); }
        };
        next.Click += async (_, _) =>
        {
            // Before the last step, Next only moves forward; finish runs only from the last step.
            if (index < SetupGuide.Steps.Count - 1) { index++; Render(); return; }
            // All three buttons are disabled so that no second finish or close can start while the
            // await is running.
            next.IsEnabled = back.IsEnabled = later.IsEnabled = false;
            try { await finish(); Close(); }
            catch (Exception ex) { status.Text = "Could not save your preference: " + ex.Message; next.IsEnabled = back.IsEnabled = later.IsEnabled = true; }
        };
        // Fills the controls for step 0 before the window is first shown.
        Render();
    }
}
