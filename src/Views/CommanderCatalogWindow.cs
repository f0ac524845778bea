/*
 * A WPF window lists the commander catalog, filters it by search text, and lets the user set a
 * display name for one commander, which is stored in the configuration. Open allows one window per
 * configuration instance. Populate rebuilds the list rows, and choosing a row calls Load to fill
 * the editor. Typing in the name box marks the editor dirty, and MayLeave asks before a search, a
 * selection change or closing would drop those edits. The _loading flag makes the event handlers
 * ignore control changes that the code makes itself.
 */
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using RokAccountNotes.Models;
using RokAccountNotes.Services;

namespace RokAccountNotes.Views;

public sealed class CommanderCatalogWindow : Window
{
    /// <summary>
    /// Keyed by configuration instance, so each configuration has at most one open window. The key
    /// is held weakly, and the entry is removed when its window closes.
    /// </summary>
    private static readonly ConditionalWeakTable<AppConfiguration, CommanderCatalogWindow> Windows = [];
    private readonly AppConfiguration _configuration;
    private readonly Action _changed;
    private readonly ListBox _list = new() { Background = Brushes.Transparent, BorderBrush = Brushes.SlateGray, HorizontalContentAlignment = HorizontalAlignment.Stretch };
    private readonly TextBox _search = new() { Padding = new Thickness(7), AcceptsReturn = false, ToolTip = "Search original names or your display names and abbreviations" };
    private readonly TextBox _name = new() { Padding = new Thickness(7), AcceptsReturn = false, IsEnabled = false };
    private readonly TextBlock _status = new() { Foreground = Brushes.LightBlue, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 10, 0, 0) };
    private readonly Button _save;
    /// <summary>
    /// Decoded images keyed by path. A null result is also cached, because TryGetValue reports a
    /// stored null as found, so a missing image is looked up only once.
    /// </summary>
    private readonly Dictionary<string, System.Windows.Media.ImageSource?> _images = [];
    private System.Windows.Media.ImageSource? CatalogImage(string path)
    {
        if (!_images.TryGetValue(path, out var image))
            _images[path] = image = Decode(CommanderGameCatalog.Image(path));
        return image;
    }
    /// <summary>
    /// _entry is the entry shown in the editor. _loading is true while code fills controls. _dirty
    /// is set only by user edits to the name.
    /// </summary>
    private CommanderCatalogEntry? _entry;
    private bool _loading;
    private bool _dirty;

    /// <summary>
    /// If a window already exists for this configuration, it is brought to the front instead of
    /// opening a second one.
    /// </summary>
    public static void Open(AppConfiguration configuration, Action changed, Window owner)
    {
        if (Windows.TryGetValue(configuration, out var existing))
        {
            existing.Activate();
            return;
        }
        var window = new CommanderCatalogWindow(configuration, changed) { Owner = owner };
        Windows.Add(configuration, window);
        window.Closed += (_, _) => Windows.Remove(configuration);
        window.Show();
    }

    public CommanderCatalogWindow(AppConfiguration configuration, Action changed)
    {
        _configuration = configuration;
        _changed = changed;
        Title = "Commander Catalog"; Width = 1000; Height = 650; MinWidth = 940; MinHeight = 500; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(29, 33, 40)); Foreground = Brushes.WhiteSmoke;
        foreach (var text in new[] { _search, _name })
        {
            text.Foreground = Brushes.Black;
            text.Background = Brushes.White;
        }
        var root = new Grid { Margin = new Thickness(16) };
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition());
        _search.Margin = new Thickness(0, 0, 0, 14);
        root.Children.Add(_search);
        var content = new Grid();
        content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(570) });
        content.ColumnDefinitions.Add(new ColumnDefinition());
        Grid.SetRow(content, 1);
        root.Children.Add(content);
        content.Children.Add(_list);
        var editor = new StackPanel { Margin = new Thickness(20, 0, 0, 0) };
        Grid.SetColumn(editor, 1);
        content.Children.Add(editor);
        editor.Children.Add(new TextBlock { Text = "Display name in ROK Notes", Margin = new Thickness(0, 7, 0, 8) });
        editor.Children.Add(_name);
        _save = new Button { Content = "Save", IsEnabled = false, Padding = new Thickness(14, 6, 14, 6), Margin = new Thickness(0, 16, 0, 0), HorizontalAlignment = HorizontalAlignment.Left, Foreground = Brushes.WhiteSmoke, Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(53, 65, 82)) };
        _save.Click += (_, _) => Save();
        editor.Children.Add(_save);
        editor.Children.Add(_status);
        Content = root;
        // Re-filters the list and keeps the current entry selected if it still matches. If the
        // user cancels the prompt, the list is left unfiltered.
        _search.TextChanged += (_, _) => { if (!_loading && MayLeave()) Populate(_entry?.Id); };
        _list.SelectionChanged += (_, _) =>
        {
            if (_loading) return;
            // The target is read before MayLeave, because a save inside it runs Populate, which
            // clears the list and its selection.
            var next = (_list.SelectedItem as ListBoxItem)?.Tag as CommanderCatalogEntry;
            // On cancel, Populate restores the previous selection. Its own selection change is
            // ignored because _loading is set.
            if (!MayLeave()) { Populate(_entry?.Id); return; }
            Populate(next?.Id);
            Load(next);
        };
        _name.TextChanged += (_, _) => { if (!_loading) _dirty = true; };
        // Closing is cancelled when the user cancels the prompt or the save fails.
        Closing += (_, e) => { if (!MayLeave()) e.Cancel = true; };
        Populate(null);
    }

    /// <summary>
    /// With OnLoad the pixels are read during EndInit, so the stream can be disposed on return.
    /// Freezing makes the image read-only.
    /// </summary>
    private static System.Windows.Media.ImageSource? Decode(byte[]? data)
    {
        if (data is null) return null;
        using var stream = new MemoryStream(data);
        var image = new System.Windows.Media.Imaging.BitmapImage();
        image.BeginInit(); image.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad; image.StreamSource = stream; image.EndInit(); image.Freeze();
        return image;
    }

    /// <summary>
    /// An empty query matches every entry, since Contains("") is true. The Tag holds the entry
    /// resolved with the configuration's overrides, and the row shows the catalog name. Selecting
    /// by Id during the rebuild does not trigger Load, so callers load the editor themselves.
    /// </summary>
    private void Populate(string? selected)
    {
        _loading = true;
        _list.Items.Clear();
        var query = _search.Text.Trim();
        // An entry matches if its catalog name or its override name contains the trimmed query,
        // ignoring case. Results are sorted by catalog name.
        foreach (var source in CommanderCatalog.Entries.Where(e => e.Name.Contains(query, StringComparison.OrdinalIgnoreCase) || _configuration.CommanderCatalogOverrides?.GetValueOrDefault(e.Id)?.Name.Contains(query, StringComparison.OrdinalIgnoreCase) == true).OrderBy(e => e.Name))
        {
            var entry = CommanderCatalog.ResolveEntry(_configuration, source.Name, source.Id);
            var row = new Grid { Margin = new Thickness(4) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(44) }); row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(220) }); row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.Children.Add(new System.Windows.Controls.Image { Source = source.ImagePath is null ? null : CatalogImage(source.ImagePath), Width = 38, Height = 38 });
            var name = new TextBlock { Text = source.Name, Foreground = Brushes.WhiteSmoke, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 8, 0) };
            Grid.SetColumn(name, 1); row.Children.Add(name);
            var skills = new StackPanel { Orientation = Orientation.Horizontal };
            // Slots 1 to 4 are skills and slot 5 is expertise. Empty slots, or a commander with no
            // game data, add no icon.
            for (var slot = 1; slot <= 5; slot++)
            {
                var skill = CommanderGameCatalog.Get(source.SkillCommanderId)?.Skills.FirstOrDefault(s => s.Slot == slot);
                if (skill is null) continue;
                skills.Children.Add(new System.Windows.Controls.Image { Source = CatalogImage(skill.IconPath), Width = 40, Height = 40, Margin = new Thickness(2, 0, 2, 0), ToolTip = slot == 5 ? "Expertise" : $"Skill {slot}" });
            }
            Grid.SetColumn(skills, 2); row.Children.Add(skills);
            var item = new ListBoxItem { Content = row, Tag = entry };
            _list.Items.Add(item);
            if (entry.Id == selected) _list.SelectedItem = item;
        }
        _loading = false;
        // If the previous selection was filtered out, the editor is cleared.
        if (_list.SelectedItem is null) Load(null);
    }

    private void Load(CommanderCatalogEntry? entry)
    {
        _loading = true;
        _entry = entry;
        _name.Text = entry?.Name ?? "";
        _name.IsEnabled = entry is not null;
        _save.IsEnabled = entry is not null;
        _dirty = false;
        _status.Text = "";
        _loading = false;
    }
    /// <summary>
    /// Returns true when no entry is loaded or the save succeeds. Returns false when SaveEntry
    /// throws, and shows the innermost exception message. Rarity is passed through unchanged.
    /// </summary>
    private bool Save()
    {
        if (_entry is null) return true;
        try
        {
            _entry = CommanderCatalog.SaveEntry(_configuration, _entry.Id, _name.Text, _entry.Rarity);
            _changed();
            _dirty = false;
            var id = _entry.Id;
            Populate(id);
            // Reloading resets the editor to the saved entry and clears the status, so "Saved." is
            // set after it. If the renamed entry no longer matches the search, Populate has
            // already cleared the editor.
            if (_list.SelectedItem is not null) Load(_entry);
            _status.Text = "Saved.";
            return true;
        }
        catch (Exception exception) { _status.Text = exception.GetBaseException().Message; return false; }
    }
    /// <summary>
    /// Yes returns the save result, so a failed save keeps the user in place. No reverts the name
    /// box to the stored entry and clears the dirty flag. Cancel returns false.
    /// </summary>
    private bool MayLeave()
    {
        if (!_dirty) return true;
        var answer = ToolDialog.Show(this, "Save your changes to this commander?", "Unsaved changes", MessageBoxButton.YesNoCancel, MessageBoxImage.Warning);
        if (answer == MessageBoxResult.Cancel) return false;
        if (answer == MessageBoxResult.Yes) return Save();
        Load(_entry); return true;
    }
}
