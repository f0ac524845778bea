/*
 * A WPF dialog, built entirely in code, that picks a catalog entry in one of three modes: a
 * formation, an armament for a given slot, or a single inscription. Catalog entries are JSON
 * elements from CatalogSelection. They are filtered by the set's formation and the slot type,
 * wrapped in the private Item record, and shown in a searchable list. In armament mode, choosing
 * an entry fills three rolled-attribute rows from ArmamentRollCatalog, placing the slot's saved
 * attributes where they fit, and offers a multi-select inscription list. The button handler sets
 * exactly one of Formation, Armament or Inscription before setting DialogResult to true.
 */
using RokAccountNotes.Models;
using RokAccountNotes.Services;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
namespace RokAccountNotes.Views;
public sealed class ArmamentCatalogSelectionWindow : Window
{
    /// <summary>
    /// Set only in formation mode (no slot, not inscription-only) to the trimmed catalog name of
    /// the chosen entry; otherwise stays null.
    /// </summary>
    public string? Formation { get; private set; }
    /// <summary>
    /// Set only in armament mode: a new slot that keeps the original Key and Label and takes the
    /// chosen name, Class id, attributes and inscriptions.
    /// </summary>
    public ArmamentSlot? Armament { get; private set; }
    /// <summary>
    /// Set only in inscription-only mode, built by CatalogSelection.Inscription from the chosen
    /// entry's data.
    /// </summary>
    public ArmamentInscription? Inscription { get; private set; }
    /// <summary>
    /// inscriptionOnly takes precedence over slot; a null slot means formation mode, and any other
    /// slot means armament mode.
    /// </summary>
    public ArmamentCatalogSelectionWindow(ArmamentSet set, ArmamentSlot? slot = null, bool inscriptionOnly = false)
    {
        // For example, inscriptionOnly gives "Select from catalog · Inscription", and a null slot
        // gives "Select from catalog · Formation".
        Title = "Select from catalog · " + (inscriptionOnly ? "Inscription" : slot?.DisplayLabel ?? "Formation"); Width = 740; Height = 680;
        Background = new SolidColorBrush(Color.FromRgb(29, 34, 41)); Foreground = Brushes.White; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var root = new DockPanel { Margin = new Thickness(18) }; Content = root;
        // The button panel is docked to the bottom before the other children are added, so it
        // keeps its place, and the scroll viewer added last fills the remaining space.
        var buttons = new StackPanel { }; DockPanel.SetDock(buttons, Dock.Bottom); root.Children.Add(buttons);
        var status = new TextBlock { Foreground = Brushes.Goldenrod, TextWrapping = TextWrapping.Wrap }; buttons.Children.Add(status);
        var okButton = new Button { Content = "Use selection", Margin = new Thickness(0, 10, 0, 0) }; buttons.Children.Add(okButton);
        var middle = new StackPanel { }; DockPanel.SetDock(middle, Dock.Top); root.Children.Add(middle);
        var fieldBrush = new SolidColorBrush(Color.FromRgb(43, 48, 56));
        var fieldBorder = new SolidColorBrush(Color.FromRgb(110, 129, 157));
        var search = new TextBox { Foreground = Brushes.WhiteSmoke, Background = fieldBrush, BorderBrush = fieldBorder, CaretBrush = Brushes.White, Padding = new Thickness(6), ToolTip = "Search catalog" }; middle.Children.Add(search);
        var formationSummary = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 10, 0, 10), Visibility = Visibility.Collapsed }; middle.Children.Add(formationSummary);
        var list = new ListBox { Foreground = Brushes.WhiteSmoke, Background = new SolidColorBrush(Color.FromRgb(37, 42, 50)), DisplayMemberPath = "Name", MaxHeight = 190}; middle.Children.Add(list);
        // The section name doubles as the catalog section key passed to CatalogSelection.Entries
        // for armaments.
        var section = inscriptionOnly ? "Inscriptions" : slot is null ? "Formations" : "Armaments";
        // Formation and inscription lists get more height because these modes add nothing to the
        // attribute area below.
        if (section is "Formations" or "Inscriptions") list.MaxHeight = 450;
        ApplyWrappingTemplate(list);
        // Names are compared after FormationName strips " Formation" and trims, so "X Formation"
        // matches "X". If nothing matches, the default JsonElement has ValueKind Undefined,
        // formationId stays empty, and no formation filter applies.
        var formation = CatalogSelection.SelectableFormations().FirstOrDefault(f => ArmamentCatalogSelectionWindow.FormationName(CatalogSelection.Text(f, "NameText")) == ArmamentCatalogSelectionWindow.FormationName(set.Formation));
        var formationId = formation.ValueKind == JsonValueKind.Object ? CatalogSelection.Text(formation, "ID") : "";
        // Unknown or missing slot keys give an empty type, which no armament's Type equals, so the
        // list is then empty.
        var type = slot?.Key switch { "scroll" => "1", "instrument" => "2", "emblem" => "3", "flag" => "4", _ => "" };
        // Inscriptions must have Show "1" and a Formation_Id of "0" or the set's formation;
        // armaments must match the slot's Type and the set's Formation. The array is sorted by
        // name, then description, and is fixed, so searching only filters it.
        var entries = (section == "Formations" ? CatalogSelection.SelectableFormations() : section == "Inscriptions" ? ((IEnumerable<JsonElement>)CatalogSelection.Entries("Inscriptions")).Where(e => CatalogSelection.Text(e, "Show") == "1").Where(e => formationId.Length == 0 || CatalogSelection.Text(e, "Formation_Id") == "0" || CatalogSelection.Text(e, "Formation_Id") == formationId) : CatalogSelection.Entries(section))
            .Where(e => section != "Inscriptions" || formationId.Length == 0 || CatalogSelection.Text(e, "Formation_Id") == "0" || CatalogSelection.Text(e, "Formation_Id") == formationId)
            .Where(e => section != "Armaments" || (CatalogSelection.Text(e, "Type") == type && (formationId.Length == 0 || CatalogSelection.Text(e, "Formation") == formationId))).Select(e => FormationItem(e, section))
            .OrderBy(e => e.Name).ThenBy(e => e.Description).ToArray();
        // Matching is a case-insensitive substring test on DisplayName, so description text is
        // searchable too; empty text shows every entry.
        search.TextChanged += (_, _) => list.ItemsSource = entries.Where(e => e.DisplayName.Contains(search.Text, StringComparison.OrdinalIgnoreCase)).ToArray();
        list.ItemsSource = entries;
        var scroll = new StackPanel(); root.Children.Add(new ScrollViewer { Content = scroll, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        // This is state shared by the selection and button handlers. previousName starts as the
        // slot's saved name, so the first selection of that same armament keeps its values.
        var rolls = new List<(ComboBox Choice, TextBox Value, TextBlock Hint)>(); var retainedAttributes = new List<string>(); var firstSelection = true; string? previousName = slot?.Name; ListBox? inscriptions = null;
        if (slot is not null && !inscriptionOnly)
        {
            scroll.Children.Add(new TextBlock { Text = "Rolled attributes · select attribute and enter its value", Margin = new Thickness(0, 10, 0, 4) });
            // Three rows, which matches the limit of three attributes checked when the button is
            // pressed.
            for (var row = 0; row < 3; row++)
            {
                var line = new Grid { Margin = new Thickness(0, 3, 0, 3) }; line.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(22) }); line.ColumnDefinitions.Add(new ColumnDefinition()); line.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(90) }); line.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(25) });
                line.Children.Add(new TextBlock { Text = (row + 1).ToString(), VerticalAlignment = VerticalAlignment.Center });
                var choice = new ComboBox { Foreground = Brushes.WhiteSmoke, Background = fieldBrush, BorderBrush = fieldBorder, MinHeight = 28, Margin = new Thickness(0, 0, 8, 0 ) };
                choice.SetResourceReference(FrameworkElement.StyleProperty, "DarkComboBox");
                var optionText = new FrameworkElementFactory(typeof(TextBlock)); optionText.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding(nameof(ArmamentRollOption.Name)));
                choice.ItemTemplate = new DataTemplate { VisualTree = optionText }; Grid.SetColumn(choice, 1); line.Children.Add(choice);
                var value = new TextBox { Foreground = Brushes.WhiteSmoke, Background = fieldBrush, BorderBrush = fieldBorder, CaretBrush = Brushes.White, Padding = new Thickness(5) }; Grid.SetColumn(value, 2); line.Children.Add(value);
                var percent = new TextBlock { Text = "%", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(5, 0, 0, 0) }; Grid.SetColumn(percent, 3); line.Children.Add(percent);
                scroll.Children.Add(line);
                var hint = new TextBlock { Foreground = Brushes.LightSteelBlue, Margin = new Thickness(22, 0, 0, 4), FontSize = 11 }; scroll.Children.Add(hint);
                // Id 0 marks the placeholder option inserted in each row, so any positive Id means
                // a real attribute.
                choice.SelectionChanged += (_, _) => hint.Text = choice.SelectedItem is ArmamentRollOption { Id: > 0 } ? "Enter the value shown on your armament." : "Select an attribute for this row.";
                rolls.Add((choice, value, hint));
            }
            scroll.Children.Add(new TextBlock { Text = "Inscriptions · Ctrl-click to select multiple", Margin = new Thickness(0, 10, 0, 4) });
            scroll.Children.Add(inscriptions = new ListBox { Foreground = Brushes.WhiteSmoke, Background = new SolidColorBrush(Color.FromRgb(37, 42, 50)), DisplayMemberPath = "Name", SelectionMode = SelectionMode.Multiple, Height = 130, });
            ApplyWrappingTemplate(inscriptions);
            // This uses the same visibility and formation filter as the inscription-only list,
            // independent of which armament is selected.
            inscriptions.ItemsSource = ((IEnumerable<JsonElement>)CatalogSelection.Entries("Inscriptions")).Where(e => CatalogSelection.Text(e, "Show") == "1").Where(e => formationId.Length == 0 || CatalogSelection.Text(e, "Formation_Id") == "0" || CatalogSelection.Text(e, "Formation_Id") == formationId).Select(e => FormationItem(e, "Inscriptions")).OrderBy(e => e.Name).ThenBy(e => e.Description).ToArray();
            foreach (var saved in slot.Inscriptions)
            {
                // Saved inscriptions are matched by name first; a matching description wins, and a
                // single name match is accepted without one. Ambiguous or missing matches stay
                // unselected.
                var matches = inscriptions.Items.OfType<Item>().Where(e => e.Name == saved.Name).ToArray();
                var item = matches.FirstOrDefault(e => e.Description == saved.Description) ?? (matches.Length == 1 ? matches[0] : null);
                if (item is not null) inscriptions.SelectedItems.Add(item);
            }
        }
        // Returns at once in formation and inscription modes, because rolls is empty there.
        list.SelectionChanged += (_, _) => {
            if (list.SelectedItem is not Item item || rolls.Count == 0) return;
            // Only the first selection, and only if it is the saved armament, seeds the rows from
            // the slot's saved attributes.
            var previous = (firstSelection && item.Name == slot?.Name) ? slot.Attributes.ToArray() : [];
            if (firstSelection) retainedAttributes.Clear();
            var pending = previous.ToList();
            for (var row = 0; row < rolls.Count; row++)
            {
                var (choice, value, _) = rolls[row];
                var oldName = (choice.SelectedItem as ArmamentRollOption)?.Name;
                var options = ArmamentRollCatalog.Options(item.Data, row + 1);
                choice.ItemsSource = new[] { new ArmamentRollOption(0, "Select attribute…", "", 0) }.Concat(options).ToArray();
                // A row keeps its earlier choice only when the same armament is reselected;
                // otherwise it resets to the placeholder.
                choice.SelectedItem = options.FirstOrDefault(o => o.Name == oldName && item.Name == previousName)
                    ?? ((ArmamentRollOption[])choice.ItemsSource)[0];
                if (item.Name != previousName) value.Text = "";
                // Each row takes the first saved attribute, not already placed in an earlier row,
                // whose name (case-insensitive) is among that row's options.
                foreach (var attribute in pending)
                    if (ArmamentRollCatalog.TryRead(attribute, out var name, out var rolled) && options.FirstOrDefault(option => option.Name.Equals(name, StringComparison.OrdinalIgnoreCase)) is { } matching) { choice.SelectedItem = matching; value.Text = rolled; pending.Remove(attribute); break; }
            }
            // On the first selection, saved attributes that cannot be read, or whose name is in
            // none of the three rows' options, are kept aside so they are not lost.
            if (firstSelection) retainedAttributes.AddRange(previous.Where(attribute => !ArmamentRollCatalog.TryRead(attribute, out var name, out _) || !Enumerable.Range(1, 3).SelectMany(r => ArmamentRollCatalog.Options(item.Data, r)).Any(option => option.Name.Equals(name, StringComparison.OrdinalIgnoreCase))));
            // Switching to a different armament drops the kept attributes and the inscription
            // selection, because they belonged to the old one.
            if (item.Name != previousName) { retainedAttributes.Clear(); inscriptions?.UnselectAll(); }
            status.Text = retainedAttributes.Count == 0 ? "" : "Existing unrecognized attributes will be retained: " + string.Join("; ", retainedAttributes);
            firstSelection = false; previousName = item.Name;
        };
        // Setting this fires the handler above. An entry whose Class equals the slot's
        // CatalogClassId wins; otherwise a name match is used, and the highest Quality compared as
        // text breaks ties.
        list.SelectedItem = entries.FirstOrDefault(e => slot?.CatalogClassId > 0 && CatalogSelection.Text(e.Data, "Class") == slot.CatalogClassId.ToString()) ?? entries.Where(e => e.Name.Trim() == (slot?.Name ?? set.Formation).Trim()).OrderByDescending(e => CatalogSelection.Text(e.Data, "Quality")).FirstOrDefault();
        okButton.Click += (_, _) => {
            if (list.SelectedItem is not Item selected) { status.Text = "Select a catalog entry."; return; }
            if (inscriptionOnly)
                Inscription = CatalogSelection.Inscription(selected.Data);
            else if (slot is null) Formation = selected.Name;
            else
            {
                // Kept attributes come first and count toward the limit. For example, two kept
                // plus two filled rows gives 4, which is rejected.
                var values = new List<string>(retainedAttributes);
                try
                {
                    foreach (var (choice, value, _) in rolls)
                    {
                        // A placeholder row is skipped if its value is blank, but is an error if a
                        // value was typed.
                        if (choice.SelectedItem is not ArmamentRollOption option || option.Id <= 0)
                        {
                            if (!string.IsNullOrWhiteSpace(value.Text))
                                throw new InvalidDataException("Select an attribute next to each entered value.");
                            continue;
                        }
                        values.Add(ArmamentRollCatalog.Format(option, value.Text));
                    }
                    if (values.Count > 3) throw new InvalidDataException("An armament can contain at most three attributes. Review the existing attributes first.");
                }
                catch (InvalidDataException error) { status.Text = error.Message; return; }
                // In armament mode the inscription list always exists, so the null-forgiving
                // access holds. The Class property must be an integer.
                Armament = new ArmamentSlot { Key = slot.Key, Label = slot.Label, Name = selected.Name, CatalogClassId = selected.Data.GetProperty("Class").GetInt32(), Attributes = values, Inscriptions = inscriptions!.SelectedItems.OfType<Item>().Select(i => CatalogSelection.Inscription(i.Data)).ToList(), LastImportUtc = DateTimeOffset.UtcNow };
            }
            // Setting DialogResult to true closes the dialog and reports success to the caller.
            DialogResult = true;
        };
    }
    /// <summary>
    /// Clears DisplayMemberPath because WPF does not allow it together with ItemTemplate. Items
    /// must expose DisplayName. The fixed 630 width plus disabled horizontal scrolling forces long
    /// text to wrap.
    /// </summary>
    internal static void ApplyWrappingTemplate(ListBox target)
    {
        target.DisplayMemberPath = "";
        var text = new FrameworkElementFactory(typeof(TextBlock));
        text.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding(nameof(Item.DisplayName)));
        text.SetValue(TextBlock.TextWrappingProperty, TextWrapping.Wrap);
        text.SetValue(FrameworkElement.WidthProperty, 630.0);
        text.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 5, 0, 5));
        target.ItemTemplate = new DataTemplate { VisualTree = text };
        ScrollViewer.SetHorizontalScrollBarVisibility(target, ScrollBarVisibility.Disabled);
    }
    /// <summary>
    /// Removes every case-insensitive occurrence of " Formation", then trims; for example, "X
    /// formation " becomes "X".
    /// </summary>
    internal static string FormationName(string name) => name.Replace(" Formation", "", StringComparison.OrdinalIgnoreCase).Trim();
    /// <summary>
    /// The description depends on the section: formations use
    /// CatalogSelection.FormationDescription, inscriptions use their Description text, and
    /// armaments use a quality label. Quality codes 3, 4 and 5 map to names, and any other value q
    /// becomes "Quality q".
    /// </summary>
    static Item FormationItem(JsonElement e, string section) => new(
        CatalogSelection.Text(e, "NameText").Trim(), e,
        section == "Formations" ? CatalogSelection.FormationDescription(e) : section == "Inscriptions" ? CatalogSelection.Text(e, "Description") :
            CatalogSelection.Text(e, "Quality") switch { "3" => "Elite", "4" => "Epic", "5" => "Legendary", var q => "Quality " + q });
    /// <summary>
    /// Data keeps the raw catalog element so later steps can read Class, Quality or inscription
    /// details. DisplayName is "Name — Description", or just Name when the description is empty.
    /// </summary>
    private sealed record Item(string Name, JsonElement Data, string Description = "")
    { public string DisplayName => Description.Length == 0 ? Name : Name + " — " + Description; }
}
