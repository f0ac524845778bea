/*
 * Adds a searchable suggestion popup and a portrait image to a commander-name TextBox and keeps
 * the chosen catalog entry in sync with a pairing row. Attach creates one instance per box and
 * wires it to the box, its list and its popup. Focusing or typing calls Suggest, which fills the
 * list from CommanderProgression.Search. A click or Enter calls Select, which records the entry on
 * the pairing, pushes the name to the binding and later opens a progression dialog. The _selecting
 * flag mutes the box's own handlers while the code itself rewrites text. Decoded portraits are
 * cached per configuration and dropped when the catalog reports a portrait change.
 */
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using RokAccountNotes.Models;
using RokAccountNotes.Services;
using RokAccountNotes.ViewModels;

namespace RokAccountNotes.Views;

internal sealed class CommanderNameSuggestions
{
    /// <summary>
    /// Ties each instance's lifetime to its TextBox. ConditionalWeakTable.Add throws on a duplicate
    /// key, so attaching the same box twice fails; callers can check IsAttached first.
    /// </summary>
    private static readonly ConditionalWeakTable<TextBox, CommanderNameSuggestions> Attached = [];
    /// <summary>
    /// Shared by every box that uses the same configuration and maps a catalog id to its decoded
    /// image. A null value marks an id without portrait bytes, so GetPortrait is not asked again.
    /// </summary>
    private static readonly ConditionalWeakTable<AppConfiguration, Dictionary<string, ImageSource?>> Pictures = [];
    private readonly TextBox _box;
    private readonly Image _portrait;
    private readonly AppConfiguration _configuration;
    private readonly Action _changed;
    private readonly Action _selectionChanged;
    private readonly Func<CommanderCatalogEntry, bool>? _canSelect;
    private readonly ListBox _list = new() { Background = new SolidColorBrush(Color.FromRgb(32, 37, 45)), Foreground = Brushes.WhiteSmoke, MaxHeight = 310, MinWidth = 300 };
    private readonly Popup _popup;
    /// <summary>
    /// _selecting is true while this code changes Text or the binding, so the TextChanged, focus
    /// and Closed handlers neither reopen the popup nor revert the text. _subscribed stops the
    /// constructor and Loaded from adding the static handlers twice.
    /// </summary>
    private bool _selecting, _subscribed;

    public static bool IsAttached(TextBox box) => Attached.TryGetValue(box, out _);

    public static void Attach(TextBox box, Image portrait, AppConfiguration configuration, Action changed, Action selectionChanged, Func<CommanderCatalogEntry, bool>? canSelect = null) => Attached.Add(box, new(box, portrait, configuration, changed, selectionChanged, canSelect));
    private CommanderPairing? Pairing => (_box.DataContext as CommanderPairingRow)?.Pairing;
    /// <summary>
    /// A Tag of exactly "Primary" selects the primary slot of the pairing; any other Tag, including
    /// null, selects the secondary slot.
    /// </summary>
    private bool Primary => Equals(_box.Tag, "Primary");

    private CommanderNameSuggestions(TextBox box, Image portrait, AppConfiguration configuration, Action changed, Action selectionChanged, Func<CommanderCatalogEntry, bool>? canSelect)
    {
        _box = box; _portrait = portrait; _configuration = configuration; _changed = changed; _selectionChanged = selectionChanged; _canSelect = canSelect;
        _popup = new() { PlacementTarget = box, Placement = PlacementMode.Bottom, StaysOpen = false, AllowsTransparency = true,
            Child = new Border { BorderBrush = Brushes.SlateGray, BorderThickness = new(1), Child = _list } };
        _list.SetValue(VirtualizingPanel.IsVirtualizingProperty, true);
        _list.SetValue(VirtualizingPanel.VirtualizationModeProperty, VirtualizationMode.Recycling);
        _list.SetValue(ScrollViewer.CanContentScrollProperty, true);
        _list.ItemTemplate = (DataTemplate)System.Windows.Markup.XamlReader.Parse("""
<DataTemplate xmlns="http://schemas.microsoft.com/winfx/2006/xaml/presentation">
  <StackPanel Orientation="Horizontal" Margin="3">
    <Image Source="{Binding Portrait}" Width="36" Height="36" Margin="0,0,8,0"/>
    <StackPanel><TextBlock Text="{Binding Name}" Foreground="WhiteSmoke"/>
      <TextBlock Text="{Binding Rarity}" Foreground="{Binding RarityColor}" FontSize="11"/>
    </StackPanel>
  </StackPanel>
</DataTemplate>
""");
        // Closing by clicking away reverts unconfirmed text to the bound value. This is skipped
        // while a selection is running or while focus is still inside the box.
        _popup.Closed += (_, _) => { if (!_selecting && !box.IsKeyboardFocusWithin) RestoreName(); };
        _list.PreviewMouseLeftButtonUp += (_, e) => { if (_list.SelectedItem is Suggestion suggestion) { Select(suggestion.Entry); e.Handled = true; } };
        _list.PreviewKeyDown += (_, e) => {
            if (e.Key == Key.Enter && _list.SelectedItem is Suggestion suggestion) { Select(suggestion.Entry); e.Handled = true; }
            if (e.Key == Key.Escape) { _popup.IsOpen = false; box.Focus(); e.Handled = true; }
        };
        box.PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape) { _popup.IsOpen = false; e.Handled = true; }
            else if (e.Key is Key.Down or Key.Up)
            {
                if (!_popup.IsOpen) Suggest();
                if (_list.Items.Count > 0)
                {
                    // The step is clamped to the list bounds. With nothing selected (index -1),
                    // Down gives 0; Up at 0 stays at 0; Down at the last item stays there.
                    _list.SelectedIndex = Math.Clamp(_list.SelectedIndex + (e.Key == Key.Down ? 1 : -1), 0, _list.Items.Count - 1);
                    _list.ScrollIntoView(_list.SelectedItem);
                }
                e.Handled = true;
            }
            else if (e.Key == Key.Enter && _popup.IsOpen && _list.SelectedItem is Suggestion suggestion) { Select(suggestion.Entry); e.Handled = true; }
            else if (e.Key == Key.Tab) _popup.IsOpen = false;
        };
        box.GotKeyboardFocus += (_, _) => { if (!_selecting) Suggest(); };
        box.TextChanged += (_, _) => { if (!_selecting && box.IsKeyboardFocusWithin) Suggest(); };
        // Leaving the box with the popup closed reverts the text here; if the popup is still open,
        // its Closed handler does the revert instead.
        box.LostKeyboardFocus += (_, _) => { if (!_selecting && !_popup.IsOpen) RestoreName(); box.ScrollToHome(); };
        box.DataContextChanged += (_, _) => RefreshPortrait();
        box.Loaded += (_, _) => Subscribe();
        // The catalog events are static and would keep this instance and its box reachable.
        // Dropping them on Unloaded and re-adding them in Loaded ties the subscription to the
        // visual tree.
        box.Unloaded += (_, _) => { _popup.IsOpen = false; if (_subscribed) { CommanderCatalog.PortraitChanged -= OnPortraitChanged; CommanderCatalog.CatalogChanged -= OnCatalogChanged; } _subscribed = false; };
        portrait.Cursor = Cursors.Hand;
        portrait.MouseLeftButtonUp += (_, e) => { OpenImageMenu(); e.Handled = true; };
        portrait.MouseRightButtonUp += (_, e) => { OpenImageMenu(); e.Handled = true; };
        Subscribe();
    }

    private void Subscribe()
    {
        if (!_subscribed) { CommanderCatalog.PortraitChanged += OnPortraitChanged; CommanderCatalog.CatalogChanged += OnCatalogChanged; _subscribed = true; }
        RefreshPortrait();
    }
    /// <summary>
    /// Evicts only the changed id so the next Picture call decodes fresh bytes; the open list is
    /// rebuilt so its rows pick up the new image.
    /// </summary>
    private void OnPortraitChanged(string id) { Pictures.GetOrCreateValue(_configuration).Remove(id); RefreshPortrait(); if (_popup.IsOpen) Suggest(); }
    private void OnCatalogChanged(AppConfiguration configuration)
    {
        // Catalog changes are raised for any configuration; boxes bound to a different one ignore
        // them.
        if (!ReferenceEquals(configuration, _configuration)) return;
        // UpdateTarget rewrites Text, which would otherwise fire TextChanged and reopen the
        // suggestions.
        _selecting = true;
        try { _box.GetBindingExpression(TextBox.TextProperty)?.UpdateTarget(); RefreshPortrait(); }
        finally { _selecting = false; }
        if (_popup.IsOpen) Suggest();
    }

    private CommanderCatalogEntry? Current()
    {
        // A stored catalog id wins. Without one, the trimmed text is matched case-insensitively
        // against entry names, so " foo " finds an entry named "Foo".
        var id = Primary ? Pairing?.PrimaryCatalogId : Pairing?.SecondaryCatalogId;
        var entries = CommanderCatalog.GetEntries(_configuration);
        return string.IsNullOrEmpty(id) ? entries.FirstOrDefault(e => e.Name.Equals(_box.Text.Trim(), StringComparison.OrdinalIgnoreCase)) : entries.FirstOrDefault(e => e.Id == id);
    }
    private void RestoreName() { _selecting = true; try { _box.GetBindingExpression(TextBox.TextProperty)?.UpdateTarget(); RefreshPortrait(); } finally { _selecting = false; } }
    private ImageSource? Picture(CommanderCatalogEntry entry)
    {
        var pictures = Pictures.GetOrCreateValue(_configuration);
        if (pictures.TryGetValue(entry.Id, out var cached)) return cached;
        var bytes = CommanderCatalog.GetPortrait(_configuration, entry.Id);
        if (bytes is null) { pictures[entry.Id] = null; return null; }
        using var stream = new MemoryStream(bytes);
        var image = new BitmapImage();
        // OnLoad makes EndInit read the whole stream, so disposing the MemoryStream afterwards is
        // fine. DecodePixelWidth decodes at a reduced width, and Freeze lets the cached image be
        // shared across boxes.
        image.BeginInit(); image.CacheOption = BitmapCacheOption.OnLoad; image.DecodePixelWidth = 72; image.StreamSource = stream; image.EndInit(); image.Freeze();
        pictures[entry.Id] = image; return image;
    }
    private static ImageSource Placeholder()
    {
        var drawing = new DrawingGroup();
        // The transparent 30×34 rectangle fixes the drawing bounds, so the small grey dot at
        // (15,17) stays centred instead of the image shrinking to the dot.
        drawing.Children.Add(new GeometryDrawing(Brushes.Transparent, null, new RectangleGeometry(new(0, 0, 30, 34))));
        drawing.Children.Add(new GeometryDrawing(Brushes.Gray, null, new EllipseGeometry(new(15, 17), 3.5, 3.5)));
        return new DrawingImage(drawing);
    }
    private void RefreshPortrait()
    {
        var current = Current();
        // Falls back to the placeholder both when no entry matches and when the entry has no
        // portrait bytes.
        _portrait.Source = current == null ? Placeholder() : Picture(current) ?? Placeholder();
        _portrait.ToolTip = current == null ? "Select a commander from the suggestions." : $"{current.Name} · {current.Rarity}";
    }
    private void Suggest()
    {
        var query = _box.Text.Trim();
        // Each row gets a delegate rather than an image, so portraits are decoded only when the
        // template binds Portrait. With recycling virtualization, that is mostly the visible rows.
        _list.ItemsSource = CommanderProgression.Search(_configuration, query).Select(entry => new Suggestion(entry, () => Picture(entry) ?? Placeholder())).ToArray();
        // An empty result closes the popup instead of showing an empty border.
        _popup.IsOpen = _list.Items.Count > 0;
    }
    private void Select(CommanderCatalogEntry entry)
    {
        // A vetoed entry or a box without a pairing row leaves the text, popup and pairing
        // unchanged.
        if (_canSelect is not null && !_canSelect(entry)) return;
        var pair = Pairing; if (pair is null) return;
        var primary = Primary;
        // The window is captured now because the deferred callback checks it after focus and
        // layout may have moved on.
        var owner = Window.GetWindow(_box);
        _selecting = true;
        try
        {
            CommanderProgression.Select(pair, primary, entry, _configuration);
            _box.Text = entry.Name;
            // Pushes the name into the bound property immediately instead of waiting for the
            // binding's normal update trigger.
            _box.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
            _popup.IsOpen = false;
            _box.Focus();
            _box.CaretIndex = _box.Text.Length;
            RefreshPortrait();
            _changed();
        }
        finally { _selecting = false; }
        // Raised after _selecting is cleared, so any text changes made by listeners go through the
        // normal handlers.
        _selectionChanged();
        // ContextIdle waits until pending input and layout are processed. The callback then
        // re-checks that the window is still shown and that the slot still holds this entry,
        // because either may change in between. A dialog result of true signals the selection
        // change again.
        _box.Dispatcher.BeginInvoke(new Action(() =>
        {
            if (owner is null || !owner.IsVisible) return;
            if ((primary ? pair.PrimaryCatalogId : pair.SecondaryCatalogId) != entry.Id) return;
            var resolver = new CommanderProgressionWindow(pair, primary, _configuration) { Owner = owner };
            if (resolver.ShowDialog() == true) _selectionChanged();
        }), System.Windows.Threading.DispatcherPriority.ContextIdle);
    }

    private void OpenImageMenu()
    {
        // Focusing may already trigger Suggest through GotKeyboardFocus; the explicit call also
        // covers a box that already had focus.
        _box.Focus();
        Suggest();
    }

    public sealed class Suggestion
    {
        private readonly Func<ImageSource?> _picture;
        public Suggestion(CommanderCatalogEntry entry, Func<ImageSource?> picture)
        {
            Entry = entry; _picture = picture;
            var originalName = CommanderCatalog.OriginalName(entry);
            // When CommanderCatalog.OriginalName returns something different from the entry's
            // name, both are shown joined by a middle dot; otherwise only one name appears.
            Name = originalName == entry.Name ? originalName : $"{entry.Name} · {originalName}";
        }
        public CommanderCatalogEntry Entry { get; }
        public string Name { get; }
        public string Rarity => Entry.Rarity;
        /// <summary>
        /// Only the exact string "Legendary" gets gold; every other rarity, including empty, is
        /// shown in plum.
        /// </summary>
        public Brush RarityColor => Rarity == "Legendary" ? Brushes.Gold : Brushes.Plum;
        public ImageSource? Portrait => _picture();
    }
}
