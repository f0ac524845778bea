using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using RokAccountNotes.Models;
using RokAccountNotes.Services;

namespace RokAccountNotes.Views;

/// <summary>
/// Picks the commander, skill and level of one auxiliary skill slot, or clears it. The caller
/// reads Selection after DialogResult is true; null means the slot was cleared.
/// </summary>
public sealed class AuxiliarySkillWindow : Window
{
    private readonly ComboBox _commander = new() { DisplayMemberPath = nameof(CommanderCatalogEntry.Name), Margin = new Thickness(0, 4, 0, 12) };
    private readonly ComboBox _slot = new() { Width = 90, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 4, 0, 12) };
    private readonly ComboBox _level = new() { Width = 90, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 4, 0, 12), ItemsSource = Enumerable.Range(1, 5).ToArray() };
    private readonly TextBlock _description = new() { TextWrapping = TextWrapping.Wrap, Foreground = new SolidColorBrush(Color.FromRgb(158, 174, 197)), MinHeight = 60 };
    private readonly TextBlock _status = new() { Foreground = Brushes.OrangeRed, TextWrapping = TextWrapping.Wrap };

    public AuxiliarySkillSelection? Selection { get; private set; }

    public AuxiliarySkillWindow(AppConfiguration configuration, AuxiliarySkillSelection? selection, int index)
    {
        Title = $"Auxiliary skill {index}";
        Width = 460;
        SizeToContent = SizeToContent.Height;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = new SolidColorBrush(Color.FromRgb(28, 31, 38));
        Foreground = Brushes.WhiteSmoke;
        Selection = selection;

        // Only commanders with skills in the game catalog can lend one; each game commander is
        // listed once, under the user's display name.
        var commanders = CommanderCatalog.GetEntries(configuration)
            .Where(entry => CommanderGameCatalog.Get(entry.SkillCommanderId) is not null)
            .GroupBy(entry => entry.SkillCommanderId).Select(group => group.First())
            .OrderBy(entry => entry.Name, StringComparer.CurrentCultureIgnoreCase).ToArray();
        _commander.ItemsSource = commanders;
        _commander.SelectionChanged += (_, _) => { FillSlots(); Describe(); };
        _slot.SelectionChanged += (_, _) => Describe();
        _level.SelectionChanged += (_, _) => Describe();
        _commander.SelectedItem = commanders.FirstOrDefault(entry => entry.SkillCommanderId == selection?.CommanderId);
        _slot.SelectedItem = selection?.Slot;
        _level.SelectedItem = selection?.Level ?? 5;

        var panel = new StackPanel { Margin = new Thickness(18) };
        panel.Children.Add(new TextBlock { Text = "Commander" });
        panel.Children.Add(_commander);
        panel.Children.Add(new TextBlock { Text = "Skill" });
        panel.Children.Add(_slot);
        panel.Children.Add(new TextBlock { Text = "Level" });
        panel.Children.Add(_level);
        panel.Children.Add(_description);
        panel.Children.Add(_status);
        var buttons = new DockPanel { LastChildFill = false, Margin = new Thickness(0, 12, 0, 0) };
        var clear = new Button { Content = "Clear slot", Padding = new Thickness(14, 6, 14, 6) };
        clear.Click += (_, _) => { Selection = null; DialogResult = true; };
        var save = new Button { Content = "Save", Padding = new Thickness(14, 6, 14, 6), IsDefault = true };
        save.Click += (_, _) => Save();
        var cancel = new Button { Content = "Cancel", Padding = new Thickness(14, 6, 14, 6), Margin = new Thickness(0, 0, 8, 0), IsCancel = true };
        DockPanel.SetDock(clear, Dock.Left);
        DockPanel.SetDock(save, Dock.Right);
        DockPanel.SetDock(cancel, Dock.Right);
        buttons.Children.Add(clear);
        buttons.Children.Add(save);
        buttons.Children.Add(cancel);
        panel.Children.Add(buttons);
        Content = panel;
    }

    private void FillSlots()
    {
        var selected = _slot.SelectedItem;
        var commander = CommanderGameCatalog.Get((_commander.SelectedItem as CommanderCatalogEntry)?.SkillCommanderId);
        _slot.ItemsSource = commander?.Skills.Select(skill => skill.Slot).Distinct().Order().ToArray();
        // The slot is kept when the new commander has it too.
        _slot.SelectedItem = selected;
    }

    private void Describe()
    {
        var skill = CommanderSkillCatalog.Get((_commander.SelectedItem as CommanderCatalogEntry)?.SkillCommanderId, _slot.SelectedItem as int? ?? 0, _level.SelectedItem as int? ?? 0);
        _description.Text = skill is null ? "" : skill.Name + "\n" + skill.Description;
    }

    private void Save()
    {
        if (_commander.SelectedItem is not CommanderCatalogEntry { SkillCommanderId: { } commander } || _slot.SelectedItem is not int slot || _level.SelectedItem is not int level)
        {
            _status.Text = "Select a commander, a skill and a level, or clear the slot.";
            return;
        }
        Selection = new AuxiliarySkillSelection { CommanderId = commander, Slot = slot, Level = level };
        DialogResult = true;
    }
}
