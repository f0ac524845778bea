using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using RokAccountNotes.Services;

namespace RokAccountNotes.Views;

public static class ToolDialog
{
    /// <summary>
    /// Ownerless overload; the dialog centres on screen and shows in the taskbar.
    /// </summary>
    public static MessageBoxResult Show(
        string message,
        string caption = "ROK Notes",
        MessageBoxButton buttons = MessageBoxButton.OK,
        MessageBoxImage image = MessageBoxImage.None)
    {
        return Show(null, message, caption, buttons, image);
    }

    // `buttonLabels` overrides the displayed label per result, so context-changing prompts can use
    // specific verbs alongside the normal OK/Cancel/No/Yes results. Any button without an entry
    // falls back to its explicit label argument.
    // `image` only supplies the semantic colour/icon of a small leading badge — the buttons and
    // button-result contract stay the same.
    public static MessageBoxResult Show(
        Window? owner,
        string message,
        string caption = "ROK Notes",
        MessageBoxButton buttons = MessageBoxButton.OK,
        MessageBoxImage image = MessageBoxImage.None,
        IReadOnlyDictionary<MessageBoxResult, string>? buttonLabels = null)
    {
        // Swaps a hidden or unloaded owner for null before any property below reads it, so
        // placement, taskbar and topmost all follow the same ownerless path.
        owner = VisibleOwner(owner);
        var result = MessageBoxResult.None;
        var window = new Window
        {
            Title = caption,
            Width = buttonLabels == null ? 470 : 660,
            // The dialog grows as its message wraps over more lines so the action row
            // never runs off the bottom; MaxHeight keeps it on screen.
            SizeToContent = SizeToContent.Height,
            MinHeight = 170,
            MaxHeight = 650,
            Background = Brush("#FF1C1F26"),
            Foreground = Brushes.WhiteSmoke,
            WindowStartupLocation = owner is null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner,
            ResizeMode = ResizeMode.NoResize,
            ShowInTaskbar = owner is null,
            Topmost = owner is null
        };

        // Guards against a window becoming its own owner, which WPF rejects with an exception.
        if (owner is not null && owner != window)
        {
            window.Owner = owner;
        }

        // An ownerless dialog opens topmost so it surfaces, then drops topmost once activated.
        if (owner is null)
        {
            window.Activated += (_, _) => window.Topmost = false;
        }

        var grid = new Grid { Margin = new Thickness(20) };
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        var bodyRow = new Grid();
        bodyRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        bodyRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        if (image != MessageBoxImage.None)
        {
            // Question and any other image (Information, Asterisk and so on) share the same teal
            // "i" badge; only Warning and Error get their own colour and glyph.
            var (backgroundColor, glyph, badgeSize, glyphSize) = image switch
            {
                MessageBoxImage.Warning => ("#FF9A6A12", "!", 34d, 22d),
                MessageBoxImage.Error => ("#FF9D2638", "×", 34d, 22d),
                MessageBoxImage.Question => ("#FF007E98", "i", 34d, 22d),
                _ => ("#FF007E98", "i", 34d, 22d)
            };
            var badge = new Border
            {
                Width = badgeSize,
                Height = badgeSize,
                CornerRadius = new CornerRadius(badgeSize / 2),
                Margin = new Thickness(0, 0, 14, 0),
                Background = Brush(backgroundColor),
                Child = new TextBlock
                {
                    Text = glyph,
                    FontSize = glyphSize,
                    FontWeight = FontWeights.Bold,
                    Foreground = Brushes.White,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                }
            };
            Grid.SetColumn(badge, 0);
            bodyRow.Children.Add(badge);
        }

        var messageText = new TextBlock
        {
            Text = message,
            TextWrapping = TextWrapping.Wrap,
            FontSize = 14,
            // Generous vertical spacing around wrapped message lines.
            LineHeight = 21,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(messageText, 1);
        bodyRow.Children.Add(messageText);
        grid.Children.Add(bodyRow);

        var actions = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            Margin = new Thickness(0, 24, 0, 0)
        };
        Grid.SetRow(actions, 1);
        grid.Children.Add(actions);

        switch (buttons)
        {
            case MessageBoxButton.OKCancel:
                // Buttons are laid out right-aligned in call order, so the default action always
                // ends up rightmost and the cancel action leftmost.
                AddButton("Cancel", MessageBoxResult.Cancel, isCancel: true);
                AddButton("OK", MessageBoxResult.OK, isDefault: true);
                break;
            case MessageBoxButton.YesNo:
                AddButton("No", MessageBoxResult.No, isCancel: true);
                AddButton("Yes", MessageBoxResult.Yes, isDefault: true);
                break;
            case MessageBoxButton.YesNoCancel:
                AddButton("Cancel", MessageBoxResult.Cancel, isCancel: true);
                AddButton("No", MessageBoxResult.No);
                AddButton("Yes", MessageBoxResult.Yes, isDefault: true);
                break;
            default:
                // A lone OK is both default and cancel, so Enter and Escape both return OK instead
                // of falling through to Cancel.
                AddButton("OK", MessageBoxResult.OK, isDefault: true, isCancel: true);
                break;
        }

        window.Content = grid;
        window.ShowDialog();
        // ShowDialog blocks until the window closes; result stays None only when it closed without
        // a button click, for example by the title-bar X or Alt+F4.
        if (result != MessageBoxResult.None) return result;
        // A custom-labelled prompt picked none of its buttons (title-bar X): Cancel, not No.
        if (buttonLabels != null) return MessageBoxResult.Cancel;
        // Without custom labels, a dismissed Yes/No prompt reports No and any
        // other layout reports Cancel, whatever Escape would have picked.
        return buttons is MessageBoxButton.YesNo
            ? MessageBoxResult.No
            : MessageBoxResult.Cancel;

        void AddButton(
            string label,
            MessageBoxResult buttonResult,
            bool isDefault = false,
            bool isCancel = false)
        {
            var button = new Button
            {
                Content = buttonLabels is not null && buttonLabels.TryGetValue(buttonResult, out var overridden)
                    ? overridden
                    : label,
                MinWidth = 88,
                Padding = new Thickness(15, 7, 15, 7),
                Margin = new Thickness(8, 0, 0, 0),
                IsDefault = isDefault,
                IsCancel = isCancel,
                Background = Brush(isDefault ? "#FF007E98" : "#FF2E3C52"),
                Foreground = Brushes.White,
                BorderBrush = Brush(isDefault ? "#FF00B8D4" : "#FF64748B")
            };
            button.Click += (_, _) =>
            {
                result = buttonResult;
                // Setting DialogResult on a window shown with ShowDialog closes it, so the click
                // both records the choice and ends the modal loop.
                window.DialogResult = true;
            };
            actions.Children.Add(button);
        }
    }

    private static SolidColorBrush Brush(string value)
    {
        // Throws if the string is not a colour the converter understands; every caller passes a
        // fixed ARGB hex literal.
        return new SolidColorBrush((Color)ColorConverter.ConvertFromString(value));
    }

    // An owner that is hidden or not currently loaded cannot anchor a modal, so the
    // dialog falls back to an ownerless topmost window.
    internal static Window? VisibleOwner(Window? owner) =>
        owner is not null && DialogOwnerPolicy.CanOwn(owner.IsLoaded, owner.IsVisible) ? owner : null;
}
