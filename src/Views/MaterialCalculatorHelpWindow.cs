/*
 * A help dialog, built entirely in code, that shows which game screenshots the material calculator
 * needs. The constructor builds a fixed footer with Back and Close buttons and one content host,
 * then calls ShowChoices to fill the host with two large picture buttons. Each picture button
 * replaces the host's content with a detail page from CreateDetailPage. That page embeds a bundled
 * example image with a yellow frame drawn over it by CreateMarkedScreenshot, and Back returns to
 * the choices. Between views only the host's content and Back's visibility change, and each switch
 * rebuilds its page's elements from scratch.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace RokAccountNotes.Views;

public sealed class MaterialCalculatorHelpWindow : Window
{
    /// <summary>
    /// The coordinate space of both example images. Marker rectangles are given in these units, and
    /// because the Viewbox scales grid and frame together, the frame stays over the same spot at
    /// any window size.
    /// </summary>
    private const double ImageWidth = 1672;
    private const double ImageHeight = 940;

    /// <summary>
    /// Single slot whose Content is swapped on every view change, while the footer stays in place.
    /// </summary>
    private readonly ContentControl _contentHost;
    private readonly Button _backButton;

    public MaterialCalculatorHelpWindow()
    {
        Title = "ROK Notes - Material calculator screenshot help";
        Width = 1120;
        Height = 800;
        MinWidth = 780;
        MinHeight = 600;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false;
        Background = new SolidColorBrush(Color.FromRgb(28, 31, 38));
        Foreground = Brushes.WhiteSmoke;

        var root = new DockPanel { Margin = new Thickness(18) };

        var footer = new DockPanel { Margin = new Thickness(0, 14, 0, 0) };
        // The footer is docked to the bottom and added before the host, so the host, as the root's
        // last child, fills whatever space is left.
        DockPanel.SetDock(footer, Dock.Bottom);

        _backButton = new Button
        {
            Content = "Back",
            MinWidth = 90,
            Padding = new Thickness(15, 7, 15, 7),
            HorizontalAlignment = HorizontalAlignment.Left,
            Visibility = Visibility.Collapsed
        };
        // Back only makes sense on a detail page. It starts collapsed, the detail methods show it,
        // and ShowChoices collapses it again.
        _backButton.Click += (_, _) => ShowChoices();
        footer.Children.Add(_backButton);

        // No Click handler is attached. IsDefault and IsCancel let Enter and Escape press it, and
        // IsCancel ends the window by setting DialogResult to false when the window was opened
        // with ShowDialog.
        var close = new Button
        {
            Content = "Close",
            MinWidth = 90,
            Padding = new Thickness(15, 7, 15, 7),
            HorizontalAlignment = HorizontalAlignment.Right,
            IsDefault = true,
            IsCancel = true
        };
        // Back keeps the DockPanel default of Left. As the footer's last child, Close fills the
        // remaining width, and its Right alignment pushes it to the far edge.
        DockPanel.SetDock(close, Dock.Right);
        footer.Children.Add(close);
        root.Children.Add(footer);

        _contentHost = new ContentControl();
        root.Children.Add(_contentHost);

        Content = root;
        // Called last because it writes to _backButton and _contentHost, which must already be
        // assigned.
        ShowChoices();
    }

    /// <summary>
    /// Builds new elements and handlers on every call. Old buttons leave the tree with the replaced
    /// content, so handlers never pile up on one button.
    /// </summary>
    private void ShowChoices()
    {
        _backButton.Visibility = Visibility.Collapsed;

        var panel = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center
        };

        panel.Children.Add(new TextBlock
        {
            Text = "Which screenshot do you need help with?",
            FontSize = 24,
            FontWeight = FontWeights.SemiBold,
            TextAlignment = TextAlignment.Center,
            Margin = new Thickness(0, 0, 0, 8)
        });

        panel.Children.Add(new TextBlock
        {
            Text = "The material calculator needs the Equipment inventory and the Material Combination pages.",
            Foreground = new SolidColorBrush(Color.FromRgb(158, 174, 197)),
            FontSize = 14,
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 28)
        });

        // Two columns put the two cards side by side, and any further card would wrap onto a
        // second row.
        var grid = new UniformGrid
        {
            Columns = 2,
            HorizontalAlignment = HorizontalAlignment.Center
        };

        var chest = CreateChoiceButton("Equipment Chests", CreateChestIcon());
        chest.Click += (_, _) => ShowChestsHelp();
        grid.Children.Add(chest);

        var materials = CreateChoiceButton("Materials", CreateMaterialsIcon());
        materials.Click += (_, _) => ShowMaterialsHelp();
        grid.Children.Add(materials);

        panel.Children.Add(grid);
        _contentHost.Content = panel;
    }

    private void ShowChestsHelp()
    {
        _backButton.Visibility = Visibility.Visible;
        // The frame covers x 228 to 1083 and y 198 to 326 in the 1672 by 940 image space, a wide
        // strip near the top.
        _contentHost.Content = CreateDetailPage(
            "Equipment Chest Screenshot",
            "Open your inventory and select the Equipment tab. Keep the material Chests at the top of the inventory grid as shown below.",
            "ROK Notes reads the random Equipment Materials Chests and the choice-material Chests. Make sure every relevant Chest and its amount are visible, and capture the complete game window.",
            CreateMarkedScreenshot(
                "pack://application:,,,/Resources/Help/equipment-chests-example.png",
                new Rect(228, 198, 855, 128)));
    }

    private void ShowMaterialsHelp()
    {
        _backButton.Visibility = Visibility.Visible;
        // The frame covers x 895 to 1255 and y 300 to 710, a tall column right of centre.
        _contentHost.Content = CreateDetailPage(
            "Material Combination Screenshots",
            "Open Material & Blueprint Combination and keep the Materials tab selected. The material names, quality tiles, and amounts must be fully visible.",
            "All four material types usually do not fit on one screen. Take two screenshots: one before scrolling and one after scrolling down. Across both screenshots, the complete values for Leather, Iron Ore, Animal Bone, and Ebony must be visible. Add both screenshots before starting the scan.",
            CreateMarkedScreenshot(
                "pack://application:,,,/Resources/Help/material-combination-example.png",
                new Rect(895, 300, 360, 410)));
    }

    /// <summary>
    /// Stacks a title, two paragraphs, the bordered screenshot and a caption. Horizontal scrolling
    /// is disabled so the wrapped text and the Viewbox are measured against the viewport width and
    /// shrink instead of spreading sideways. A vertical bar appears only when the page is taller
    /// than the window.
    /// </summary>
    private static ScrollViewer CreateDetailPage(
        string title,
        string firstParagraph,
        string secondParagraph,
        FrameworkElement screenshot)
    {
        var panel = new StackPanel();
        panel.Children.Add(new TextBlock
        {
            Text = title,
            FontSize = 21,
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 0, 0, 8)
        });
        panel.Children.Add(CreateParagraph(firstParagraph));
        panel.Children.Add(CreateParagraph(secondParagraph, new Thickness(0, 0, 0, 12)));

        panel.Children.Add(new Border
        {
            Padding = new Thickness(6),
            Background = new SolidColorBrush(Color.FromRgb(20, 23, 29)),
            BorderBrush = new SolidColorBrush(Color.FromRgb(78, 91, 108)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(7),
            Child = screenshot
        });

        panel.Children.Add(new TextBlock
        {
            Text = "The yellow frame shows the area that must remain visible.",
            Foreground = new SolidColorBrush(Color.FromRgb(255, 218, 45)),
            FontSize = 12,
            TextAlignment = TextAlignment.Center,
            Margin = new Thickness(0, 7, 0, 0)
        });

        return new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = panel
        };
    }

    /// <summary>
    /// The margin is nullable because a Thickness cannot be a constant default. Null falls back to
    /// an 8-unit bottom gap, which the second paragraph overrides with 12.
    /// </summary>
    private static TextBlock CreateParagraph(string text, Thickness? margin = null)
        => new()
        {
            Text = text,
            TextWrapping = TextWrapping.Wrap,
            FontSize = 14,
            LineHeight = 21,
            Margin = margin ?? new Thickness(0, 0, 0, 8)
        };

    /// <summary>
    /// The grid is fixed at image size and the image fills it exactly, whatever the bitmap's real
    /// pixel size. That way marker coordinates always line up with the drawing.
    /// </summary>
    private static Viewbox CreateMarkedScreenshot(string uri, Rect marker)
    {
        var grid = new Grid
        {
            Width = ImageWidth,
            Height = ImageHeight
        };
        grid.Children.Add(new Image
        {
            Source = new System.Windows.Media.Imaging.BitmapImage(new Uri(uri, UriKind.Absolute)),
            Stretch = Stretch.Fill
        });
        // Positioned only by a top-left margin, so marker.X and marker.Y are offsets from the
        // grid's corner. The 6-unit border is drawn inside the rectangle.
        grid.Children.Add(new Border
        {
            Width = marker.Width,
            Height = marker.Height,
            Margin = new Thickness(marker.X, marker.Y, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
            BorderBrush = new SolidColorBrush(Color.FromRgb(255, 218, 45)),
            BorderThickness = new Thickness(6),
            CornerRadius = new CornerRadius(5),
            IsHitTestVisible = false
        });

        // Uniform scaling keeps the aspect ratio. At a full 520 height the scale is about 0.553,
        // giving a width of about 925. A narrower window shrinks it further.
        return new Viewbox
        {
            Stretch = Stretch.Uniform,
            MaxHeight = 520,
            Child = grid
        };
    }

    /// <summary>
    /// Returns the button without a handler, and callers attach their own Click.
    /// </summary>
    private static Button CreateChoiceButton(string label, FrameworkElement icon)
    {
        var content = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Center
        };
        content.Children.Add(icon);
        content.Children.Add(new TextBlock
        {
            Text = label,
            FontSize = 17,
            FontWeight = FontWeights.SemiBold,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 12, 0, 0)
        });

        var button = new Button
        {
            Width = 280,
            Height = 180,
            Margin = new Thickness(12),
            Padding = new Thickness(20),
            Background = new SolidColorBrush(Color.FromRgb(40, 46, 55)),
            BorderBrush = new SolidColorBrush(Color.FromRgb(101, 113, 133)),
            BorderThickness = new Thickness(1),
            Foreground = Brushes.WhiteSmoke,
            Cursor = System.Windows.Input.Cursors.Hand,
            Content = content
        };
        return button;
    }

    /// <summary>
    /// Draws in an 80 by 72 canvas, with later children painted on top. The lid spans y 8 to 31 and
    /// overlaps the body starting at 23. The latch, spanning x 33 to 47 (centre 40, matching the
    /// body), spans y 29 to 50 and sits over both.
    /// </summary>
    private static FrameworkElement CreateChestIcon()
    {
        var canvas = new Canvas { Width = 80, Height = 72 };
        var gold = new SolidColorBrush(Color.FromRgb(255, 193, 56));
        var brown = new SolidColorBrush(Color.FromRgb(109, 66, 20));

        var body = new Border
        {
            Width = 68,
            Height = 43,
            Background = new SolidColorBrush(Color.FromRgb(164, 101, 39)),
            BorderBrush = gold,
            BorderThickness = new Thickness(4),
            CornerRadius = new CornerRadius(5)
        };
        Canvas.SetLeft(body, 6);
        Canvas.SetTop(body, 23);
        canvas.Children.Add(body);

        var lid = new Border
        {
            Width = 68,
            Height = 23,
            Background = new SolidColorBrush(Color.FromRgb(198, 132, 55)),
            BorderBrush = gold,
            BorderThickness = new Thickness(4),
            CornerRadius = new CornerRadius(12, 12, 3, 3)
        };
        Canvas.SetLeft(lid, 6);
        Canvas.SetTop(lid, 8);
        canvas.Children.Add(lid);

        var latch = new System.Windows.Shapes.Rectangle
        {
            Width = 14,
            Height = 21,
            Fill = gold,
            Stroke = brown,
            StrokeThickness = 2
        };
        Canvas.SetLeft(latch, 33);
        Canvas.SetTop(latch, 29);
        canvas.Children.Add(latch);

        return canvas;
    }

    /// <summary>
    /// Two columns at x 5 and 43 and two rows at y 5 and 39. With 31 by 28 tiles this leaves gaps
    /// of 7 and 6, and the outer edges at 74 and 67 stay inside the canvas.
    /// </summary>
    private static FrameworkElement CreateMaterialsIcon()
    {
        var canvas = new Canvas { Width = 80, Height = 72 };
        AddMaterialTile(canvas, 5, 5, Color.FromRgb(151, 59, 176));
        AddMaterialTile(canvas, 43, 5, Color.FromRgb(33, 154, 204));
        AddMaterialTile(canvas, 5, 39, Color.FromRgb(45, 171, 75));
        AddMaterialTile(canvas, 43, 39, Color.FromRgb(172, 172, 172));
        return canvas;
    }

    /// <summary>
    /// Each tile makes its own brushes and a centred diamond glyph, and is placed by its top-left
    /// corner.
    /// </summary>
    private static void AddMaterialTile(Canvas canvas, double left, double top, Color color)
    {
        var tile = new Border
        {
            Width = 31,
            Height = 28,
            Background = new SolidColorBrush(color),
            BorderBrush = new SolidColorBrush(Color.FromRgb(255, 193, 56)),
            BorderThickness = new Thickness(3),
            CornerRadius = new CornerRadius(5),
            Child = new TextBlock
            {
                Text = "◆",
                Foreground = Brushes.WhiteSmoke,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            }
        };
        Canvas.SetLeft(tile, left);
        Canvas.SetTop(tile, top);
        canvas.Children.Add(tile);
    }
}
