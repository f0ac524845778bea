/*
 * A modal multi-select picker for accounts: each account becomes a list item that is pre-selected
 * when its Id is in the given set. The search box only hides items, and All and Clear change the
 * selection of every item, hidden ones included. After Apply sets the dialog result to true, the
 * caller reads SelectedIds, which is rebuilt from the items' own selection state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace RokAccountNotes.Views;

/// <summary>Compact multi-select account picker.</summary>
public sealed class AccountFilterWindow : Window
{
    private readonly ListBox _list;
    /// <summary>
    /// Recomputed on each read by casting every item's Tag back to the account Id, so selected
    /// items hidden by the search are still returned.
    /// </summary>
    public HashSet<string> SelectedIds => _list.Items.OfType<ListBoxItem>().Where(i => i.IsSelected).Select(i => (string)i.Tag).ToHashSet();
    public AccountFilterWindow(IEnumerable<Choice> accounts, IReadOnlySet<string> selected)
    {
        Title = "Accounts"; Width = 350; Height = 480; MinHeight = 280;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = new SolidColorBrush(Color.FromRgb(28, 31, 38));
        Foreground = Brushes.WhiteSmoke;
        _list = new ListBox { SelectionMode = SelectionMode.Multiple, Background = new SolidColorBrush(Color.FromRgb(35, 39, 45)) };
        var root = new DockPanel { Margin = new Thickness(14) };
        Content = root;
        var search = new TextBox { ToolTip = "Search accounts", Margin = new Thickness(0,0,0,10) };
        DockPanel.SetDock(search, Dock.Top); root.Children.Add(search);
        var buttons = new UniformGrid { Columns = 4, Margin = new Thickness(0,10,0,0) };
        DockPanel.SetDock(buttons, Dock.Bottom); root.Children.Add(buttons);
        // Apply is the default button, so Enter sets DialogResult to true, and Cancel is the
        // cancel button, so Escape also closes the window. Each button's handler compares against
        // its captured title. Items keep the account's brush as their text colour.
        foreach(var title in new[]{"All","Clear","Apply","Cancel"}){var b=new Button{Content=title,Margin=new Thickness(2),Padding=new Thickness(5),IsCancel=title=="Cancel",IsDefault=title=="Apply"}; b.Click+=(_,_)=>{if(title=="All")_list.SelectAll();else if(title=="Clear")_list.UnselectAll();else if(title=="Apply")DialogResult=true;else Close();}; buttons.Children.Add(b);}        foreach (var account in accounts) _list.Items.Add(new ListBoxItem { Content = account.Name, Tag = account.Id, Foreground = account.Color, Padding = new Thickness(10), IsSelected = selected.Contains(account.Id) });
        // Matching is a trimmed, case-insensitive substring test on the display name under the
        // current culture; a blank box matches every name, so all items show again.
        search.TextChanged += (_,_) => { foreach(var i in _list.Items.OfType<ListBoxItem>()) i.Visibility = i.Content.ToString()!.Contains(search.Text.Trim(), StringComparison.CurrentCultureIgnoreCase) ? Visibility.Visible : Visibility.Collapsed; };
        // Added after the docked panels so the list, as the last child, fills the space left
        // between search box and buttons.
        root.Children.Add(_list);
    }
    /// <summary>Selectable game account shown in the list.</summary>
    public sealed record Choice(string Id, string Name, Brush Color);
}
