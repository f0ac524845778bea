/*
 * A WPF dialog that lists EquipmentGameCatalog entries, filters them by name text, slot and
 * quality, and shows the selected entry's details. Filter rebuilds the Row list whenever the
 * search text, slot or quality changes. Changing the selection or the crit box calls Detail, which
 * rebuilds the right-hand panel from the entry's JSON. When a target slot is given, a bottom bar
 * adds iconic level and special talent pickers. "Use in this slot" then stores a
 * CatalogSelection.Equipment result in Result and closes the dialog. InvalidOperationException
 * from that action or from the wishlist callback is shown in a status line.
 */
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using RokAccountNotes.Models;
using RokAccountNotes.Services;

namespace RokAccountNotes.Views;

public sealed class EquipmentCatalogWindow : Window
{
    /// <summary>
    /// Row pairs a display name with its catalog JSON. Picture and Summary are read by name through
    /// bindings in the item template, so renaming them breaks the list display.
    /// </summary>
    public sealed record Row(string Name, JsonElement Data)
    {
        public ImageSource? Picture => EquipmentGameCatalog.Image(Data.GetProperty("Icon").GetString());
        /// <summary>
        /// HeroLevel is appended as raw JSON text, so Slot "Weapon" with HeroLevel 40 gives "Weapon
        /// · Level 40". A missing Slot or HeroLevel property throws from GetProperty.
        /// </summary>
        public string Summary => Data.GetProperty("Slot").GetString() + " · Level " + Data.GetProperty("HeroLevel");
    }

    /// <summary>
    /// Indexed directly by the entry's Quality number, so 1 is Normal and 5 is Legendary. Slot 0 is
    /// empty so that the _quality combo's index matches Quality once "All rarities" takes index 0.
    /// </summary>
    private static readonly string[] Qualities = { "", "Normal", "Advanced", "Elite", "Epic", "Legendary" };
    private readonly TextBox _search = new() { Width = 260, Padding = new Thickness(6), ToolTip = "Search equipment and accessories" };
    private readonly ComboBox _slot = new() { Width = 130, Margin = new Thickness(8, 0, 0, 0) };
    private readonly ComboBox _quality = new() { Width = 130, Margin = new Thickness(8, 0, 0, 0) };
    private readonly CheckBox _crit = new() { Content = "Special talent (crit)", Foreground = Brushes.WhiteSmoke, Margin = new Thickness(16, 6, 0, 0) };
    private readonly ListBox _list = new() { DisplayMemberPath = nameof(Row.Name), Background = Brushes.Transparent, Foreground = Brushes.WhiteSmoke };
    private readonly StackPanel _details = new() { Margin = new Thickness(20, 0, 10, 0) };
    private readonly TextBlock _count = new() { Foreground = Brushes.LightBlue, Margin = new Thickness(0, 8, 0, 10) };
    public EquipmentEntry? Result { get; private set; }
    /// <summary>
    /// A null targetSlot gives a plain browsing window. kingdomStage and addToWishlist are only
    /// used in the slot-picking bar.
    /// </summary>
    public EquipmentCatalogWindow(string? targetSlot = null, int kingdomStage = 4, Action<JsonElement>? addToWishlist = null)
    {
        Title = "Equipment Catalog"; Width = 1040; Height = 760; MinWidth = 900; MinHeight = 500; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = new SolidColorBrush(Color.FromRgb(29, 33, 40)); Foreground = Brushes.WhiteSmoke; _search.Background = Brushes.White; _search.Foreground = Brushes.Black;
        // DisplayMemberPath must be cleared before ItemTemplate is set, because WPF throws if an
        // ItemsControl has both.
        _quality.Foreground = _slot.Foreground = Brushes.Black; _list.DisplayMemberPath = "";
        // The template is parsed at runtime and binds Row.Picture, Row.Name and Row.Summary.
        _list.ItemTemplate = (DataTemplate)System.Windows.Markup.XamlReader.Parse("""
<DataTemplate xmlns="http://schemas.microsoft.com/winfx/2006/xaml/presentation">
  <StackPanel Orientation="Horizontal" Margin="3">
    <Image Source="{Binding Picture}" Width="42" Height="42" Margin="0,0,8,0"/>
    <StackPanel Width="210"><TextBlock Text="{Binding Name}" Foreground="WhiteSmoke" TextWrapping="Wrap"/>
      <TextBlock Text="{Binding Summary}" Foreground="LightBlue" FontSize="11"/>
    </StackPanel>
  </StackPanel>
</DataTemplate>
""");
        var root = new DockPanel { Margin = new Thickness(16) }; Content = root;
        if (targetSlot is not null)
        {
            // Hidden rather than Collapsed keeps its space in the top bar. In this mode the talent
            // combo drives the box instead.
            _crit.Visibility = Visibility.Hidden;
            // The bar is docked to the bottom before the grid is added. The grid is the
            // DockPanel's last child, so it fills whatever space is left.
            var bar = new StackPanel { Margin = new Thickness(0, 10, 0, 0) }; DockPanel.SetDock(bar, Dock.Bottom); root.Children.Add(bar);
            // The list 0 to 5 is only a placeholder until a row is selected and the handler below
            // replaces it.
            var row = new WrapPanel(); bar.Children.Add(row); var iconic = new ComboBox { ItemsSource = Enumerable.Range(0, 6), SelectedIndex = 0, Width = 65 };
            var talent = new ComboBox { ItemsSource = new[] { "None", "Infantry", "Cavalry", "Archer", "Siege" }, SelectedIndex = 0, Width = 110 };
            foreach (var control in new UIElement[] { new TextBlock { Text = "Iconic level", Margin = new Thickness(8) }, iconic,
                new TextBlock { Text = "Special talent", Margin = new Thickness(8) }, talent })
                row.Children.Add(control);
            var status = new TextBlock { Foreground = Brushes.Goldenrod };
            bar.Children.Add(status);
            var use = new Button { Content = "Use in this slot", Margin = new Thickness(0, 8, 0, 0) }; bar.Children.Add(use);
            if (addToWishlist is not null)
            {
                var wishlist = new Button { Content = "Add to wishlist", Margin = new Thickness(0, 8, 0, 0) }; bar.Children.Add(wishlist);
                // Does nothing without a selection and passes the raw entry JSON to the callback.
                wishlist.Click += (_, _) => { if (_list.SelectedItem is not Row row) return; try { addToWishlist(row.Data); status.Text = "Added to Future To-dos and material targets."; } catch (InvalidOperationException exception) { status.Text = exception.Message; } };
            }
            // Any talent other than "None" checks the crit box, and its Checked handler redraws
            // the details with special stats.
            talent.SelectionChanged += (_, _) => _crit.IsChecked = talent.SelectedIndex > 0;
            // Subscribed before the Detail handler, so the pickers are reset before the panel is
            // redrawn.
            _list.SelectionChanged += (_, _) =>
            {
                if (_list.SelectedItem is not Row row) return;
                // Offers 0 plus the entry's distinct iconic levels in ascending order; levels 3, 1
                // and 3 give 0, 1, 3.
                iconic.ItemsSource = new[] { 0 }.Concat(row.Data.GetProperty("Iconic").EnumerateArray().Select(i => i.GetProperty("Level").GetInt32()).Distinct().Order()).ToArray();
                // For entries without a special talent the combo is disabled and reset to "None",
                // which through the talent handler also unchecks crit.
                iconic.SelectedIndex = 0; talent.IsEnabled = row.Data.GetProperty("HasSpecialTalent").GetBoolean();
                if (!talent.IsEnabled) talent.SelectedIndex = 0;
            };
            use.Click += (_, _) =>
            {
                if (_list.SelectedItem is not Row row) return;
                // The casts assume both combos always hold a selection, which the resets above
                // keep. DialogResult true closes the dialog with Result filled.
                try { Result = CatalogSelection.Equipment(row.Data, targetSlot, (int)iconic.SelectedItem!, (string)talent.SelectedItem!, kingdomStage, true); DialogResult = true; }
                catch (InvalidOperationException exception) { status.Text = exception.Message; }
            };
        }
        var top = new StackPanel(); DockPanel.SetDock(top, Dock.Top); root.Children.Add(top);
        var bar0 = new StackPanel { Orientation = Orientation.Horizontal }; bar0.Children.Add(_search); bar0.Children.Add(_slot); bar0.Children.Add(_quality); bar0.Children.Add(_crit); top.Children.Add(bar0); top.Children.Add(_count);
        // Slot choices are the catalog's distinct Slot values, sorted, after the "All slots" entry
        // at index 0.
        _slot.Items.Add("All slots"); foreach (var s in EquipmentGameCatalog.Entries.Select(e => S(e, "Slot")).Distinct().Order()) _slot.Items.Add(s);
        // Both indexes are set before any SelectionChanged handler is attached, so this does not
        // trigger Filter.
        _quality.Items.Add("All rarities"); foreach (var q in Qualities.Skip(1)) _quality.Items.Add(q); _quality.SelectedIndex = _slot.SelectedIndex = 0;
        if (targetSlot is not null) { _slot.SelectedItem = CatalogSelection.Slot(targetSlot); _slot.IsEnabled = false; }
        var grid = new Grid(); grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(300) }); grid.ColumnDefinitions.Add(new ColumnDefinition()); root.Children.Add(grid);
        // Recycling virtualization keeps the long item list cheap to scroll.
        grid.Children.Add(_list); VirtualizingPanel.SetIsVirtualizing(_list, true); VirtualizingPanel.SetVirtualizationMode(_list, VirtualizationMode.Recycling);
        var detailScroll = new ScrollViewer { Content = _details, VerticalScrollBarVisibility = ScrollBarVisibility.Auto }; Grid.SetColumn(detailScroll, 1); grid.Children.Add(detailScroll);
        _search.TextChanged += (_, _) => Filter(); _slot.SelectionChanged += (_, _) => Filter(); _quality.SelectionChanged += (_, _) => Filter(); _list.SelectionChanged += (_, _) => Detail(); _crit.Checked += (_, _) => Detail(); _crit.Unchecked += (_, _) => Detail();
        // The first Filter selects a row, and the resulting SelectionChanged draws its details.
        Filter();
    }
    /// <summary>
    /// A JSON null yields an empty string. A missing key or a non-string value throws.
    /// </summary>
    private static string S(JsonElement e, string key) => e.GetProperty(key).GetString() ?? "";
    private void Filter()
    {
        // Keeps the current name so the same item stays selected after the list is rebuilt.
        var selected = (_list.SelectedItem as Row)?.Name;
        // An empty or blank search matches every name, since Contains("") is true. An index of 0
        // or below means "All" or nothing chosen. Quality is compared with the combo index, which
        // equals the Quality number.
        var rows = EquipmentGameCatalog.Entries.Where(e => S(e, "Name").Contains(_search.Text.Trim(), StringComparison.OrdinalIgnoreCase)
            && (_slot.SelectedIndex <= 0 || S(e, "Slot") == _slot.SelectedItem?.ToString())
            && (_quality.SelectedIndex <= 0 || e.GetProperty("Quality").GetInt32() == _quality.SelectedIndex))
            .OrderBy(e => S(e, "Name")).Select(e => new Row(S(e, "Name"), e)).ToArray();
        // Falls back to the first row when the old name is gone. With no rows the selection
        // becomes null and Detail leaves the panel empty.
        _list.ItemsSource = rows; _list.SelectedItem = rows.FirstOrDefault(r => r.Name == selected) ?? rows.FirstOrDefault(); _count.Text = $"{rows.Length} items · Original game data · Includes entries marked hidden by the client";
    }
    /// <summary>
    /// Blank text is skipped, so missing optional fields such as Effect or Description add no empty
    /// rows.
    /// </summary>
    private void Line(string text, bool heading = false)
    {
        if (string.IsNullOrWhiteSpace(text)) return;
        _details.Children.Add(new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, FontSize = heading ? 17 : 13, FontWeight = heading ? FontWeights.SemiBold : FontWeights.Normal, Foreground = heading ? Brushes.LightSkyBlue : Brushes.WhiteSmoke, Margin = new Thickness(0, heading ? 16 : 4, 0, 4) });
    }
    private void Detail()
    {
        _details.Children.Clear(); if (_list.SelectedItem is not Row row) return;
        // Special stats are shown only when the box is checked and the entry actually has a
        // special talent.
        var json = row.Data; var special = _crit.IsChecked == true && json.GetProperty("HasSpecialTalent").GetBoolean();
        _details.Children.Add(new Image { Source = EquipmentGameCatalog.Image(S(json, "Icon")), Width = 96, Height = 96, HorizontalAlignment = HorizontalAlignment.Left });
        // For example, Quality 4, slot "Chest" and HeroLevel 30 gives "Epic · Chest · Commander
        // level 30".
        Line(row.Name, true); Line(Qualities[json.GetProperty("Quality").GetInt32()] + " · " + S(json, "Slot") + " · Commander level " + json.GetProperty("HeroLevel"));
        if (!json.GetProperty("Visible").GetBoolean()) Line("Hidden in the client data; availability may depend on the game mode.");
        Line(S(json, "Description")); Line(special ? "Special talent stats" : "Base stats", true);
        foreach (var stat in json.GetProperty(special ? "SpecialStats" : "Stats").EnumerateArray()) Line(EquipmentGameCatalog.Stat(stat));
        Line(S(json, special ? "SpecialEffect" : "Effect")); if (special) Line("Special talent values apply when the equipment matches the commander's troop type.");
        // The heading appears only when the entry has at least one iconic upgrade.
        var upgrades = json.GetProperty("Iconic").EnumerateArray().ToArray(); if (upgrades.Length > 0) Line("Iconic upgrades", true);
        // Upgrades sharing a level are grouped under one heading, in ascending level order.
        foreach (var level in upgrades.GroupBy(a => a.GetProperty("Level").GetInt32()).OrderBy(g => g.Key))
        {
            Line("Iconic " + level.Key, true);
            // A Season of 0 or below adds no prefix. A positive Season labels the line with the
            // KvK stage it belongs to.
            foreach (var a in level) { var season = a.GetProperty("Season").GetInt32(); Line((season > 0 ? $"KvK stage {season}: " : "") + EquipmentGameCatalog.Stat(a.GetProperty(special ? "Special" : "Normal"))); Line(S(a, special ? "SpecialEffect" : "Effect")); }
        }
        foreach (var set in json.GetProperty("SetBonuses").EnumerateArray()) { Line($"{S(set, "Name")} · {set.GetProperty("Pieces")} pieces", true); foreach (var stat in set.GetProperty("Stats").EnumerateArray()) Line(EquipmentGameCatalog.Stat(stat)); }
        // N0 formats with the current culture's group separator, so 125000 shows as "125,000" in
        // English cultures.
        Line("Crafting", true); Line("Gold: " + json.GetProperty("Gold").GetInt64().ToString("N0"));
        foreach (var material in json.GetProperty("Materials").EnumerateArray()) Line($"{S(material, "Name")}: {material.GetProperty("Count")}");
    }
}
