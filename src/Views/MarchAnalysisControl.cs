/*
 * A WPF control that lists a player's accounts as tabs and, for the chosen account, shows one
 * clickable summary row per open-field march. Clicking a row opens a detail view of that march,
 * with Overview and Equipment / Armaments tabs. The whole visual tree is rebuilt by Build from a
 * few state fields: the detail slot, the overview slot, the march key, the section index and the
 * filler flag. Every tab, button and checkbox handler only updates those fields and calls Build
 * again. Configure supplies the accounts, and insight or portrait changes trigger a rebuild only
 * while the overview is shown.
 */
using RokAccountNotes.Models;
using RokAccountNotes.Services;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace RokAccountNotes.Views;

public sealed class MarchAnalysisControl : UserControl
{
    /// <summary>
    /// Fixed top-level panel hosted inside the ScrollViewer; Build clears and refills it on every
    /// rebuild.
    /// </summary>
    private readonly StackPanel _root = new()
    {
        Margin = new Thickness(12),
        HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch
    };

    /// <summary>
    /// Insertion point for new elements. Build resets it to _root, and BuildAccounts and Build then
    /// move it into the selected tab's content panel, so later helpers such as BuildOwnMarchStats
    /// append into the innermost tab.
    /// </summary>
    private StackPanel _content;
    /// <summary>
    /// Accounts without Farm mode, in display order; replaced on each Configure call.
    /// </summary>
    private List<AccountSettings> _accounts = [];
    /// <summary>
    /// A non-null value means the detail view for that account slot is open; null means the
    /// overview of summary rows.
    /// </summary>
    private int? _selectedSlot;
    /// <summary>
    /// SetKey of the open march tab; when it matches no march of the current account, Build falls
    /// back to the first march and overwrites this field.
    /// </summary>
    private string _selectedMarch;
    private bool _showFillers;
    /// <summary>
    /// Index into the section tabs (0 Overview, 1 Equipment / Armaments); never reset, so the
    /// chosen section carries over when switching marches or accounts.
    /// </summary>
    private int _selectedSection;
    private AppConfiguration _configuration;
    /// <summary>
    /// Shared insight store: summary rows read from it with Get, the detail view hands it to
    /// ImpactInsightsControl, and its Changed event triggers overview rebuilds.
    /// </summary>
    private readonly NotesImpactInsights _insights = new();
    /// <summary>
    /// Slot of the account tab shown in the overview; also used to pick the account tab when no
    /// detail slot is set.
    /// </summary>
    private int? _overviewSlot;

    /// <summary>
    /// Walks every configured open-field pairing of all loaded accounts and calls RefreshAsync for
    /// each pair of two resolved, distinct commander IDs, the same filter the rows and detail view
    /// use. The calls are not awaited here; new data reaches the view through the Changed handler
    /// attached on Loaded.
    /// </summary>
    public void RefreshBattleInsights()
    {
        foreach (var pairing in _accounts
            .SelectMany(account => account.Commanders.Openfield)
            .Where(PairingTooltipFormatter.IsConfigured))
        {
            var primary = CommanderIdentity.Resolve(pairing.PrimaryCommander, pairing.PrimaryCatalogId, _configuration);
            var secondary = CommanderIdentity.Resolve(pairing.SecondaryCommander, pairing.SecondaryCatalogId, _configuration);
            if (primary is not null && secondary is not null && primary != secondary)
            {
                _insights.RefreshAsync(primary.Value, secondary.Value);
            }
        }
    }

    public MarchAnalysisControl()
    {
        _content = _root;
        Content = new ScrollViewer { Content = _root, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        // Handlers are attached on Loaded and detached on Unloaded, so the static PortraitChanged
        // event does not hold this control while it is out of the tree, and repeated Loaded events
        // do not stack subscriptions. Each load also rebuilds.
        Loaded += (_, _) => { _insights.Changed += RefreshAccountInsights; CommanderCatalog.PortraitChanged += RefreshCommanderPortrait; Build(); };
        Unloaded += (_, _) => { _insights.Changed -= RefreshAccountInsights; CommanderCatalog.PortraitChanged -= RefreshCommanderPortrait; };
    }

    private void RefreshAccountInsights()
    {
        // The rebuild is queued on the dispatcher so the handler works even when the event is
        // raised off the UI thread. It runs only in overview mode, because Build clears and
        // recreates the whole tree and would reset an open detail view.
        Dispatcher.BeginInvoke(() => { if (IsLoaded && _selectedSlot is null) Build(); });
    }

    /// <summary>
    /// The portrait id is ignored; summary rows decode portraits only while being built, so a full
    /// overview rebuild picks up the change.
    /// </summary>
    private void RefreshCommanderPortrait(string id) => RefreshAccountInsights();

    /// <summary>
    /// Opens the detail view of one march and keeps the overview tab on the same account, so the
    /// back button returns to it. Summary row buttons call this.
    /// </summary>
    internal void SelectMarch(int slot, string key)
    {
        _overviewSlot = slot;
        _selectedSlot = slot;
        _selectedMarch = key;
        Build();
    }

    /// <summary>
    /// Returns to the overview of the given account. A filler account is only visible in the tab
    /// strip when fillers are shown or it is the detail slot. Since the detail slot is cleared
    /// here, the filler toggle is switched on; otherwise BuildAccounts would fall back to the first
    /// visible account.
    /// </summary>
    internal void SelectAccount(int slot)
    {
        _overviewSlot = slot;
        _selectedSlot = null;
        _selectedMarch = null;
        if (_accounts.Any(a => a.Slot == slot && a.Mode == AccountMode.Filler)) _showFillers = true;
        Build();
    }

    /// <summary>
    /// Configuration may be null; the rest of the control then substitutes a default
    /// AppConfiguration or passes null on to CommanderIdentity.Resolve.
    /// </summary>
    public void Configure(IEnumerable<AccountSettings> accounts, AppConfiguration configuration = null)
    {
        _configuration = configuration;
        // Farm accounts never appear; ties in DisplayOrder are broken by slot number.
        _accounts = accounts.Where(account => account.Mode != AccountMode.Farm).OrderBy(account => account.DisplayOrder).ThenBy(account => account.Slot).ToList();
        if (configuration is not null) foreach (var account in _accounts) CommanderSkillCatalog.Attach(account, configuration);
        // Clears the detail slot when its account is gone, because Build looks the slot up with
        // Single and would throw on a missing account. A null slot also lands here, which is
        // harmless.
        if (!_accounts.Any(account => account.Slot == _selectedSlot))
        {
            _selectedSlot = null;
        }

        Build();
    }

    /// <summary>
    /// Shared label factory. The color string goes through BrushConverter, so both "#AARRGGBB"
    /// values and names like "White" work. The default 8-unit bottom margin is overridden by
    /// callers that need tight rows.
    /// </summary>
    private static TextBlock Text(string text, double size = 14, string color = "#FFD0D0D0") => new()
    {
        Text = text,
        FontSize = size,
        Foreground = (Brush)new BrushConverter().ConvertFromString(color),
        TextWrapping = TextWrapping.Wrap,
        Margin = new Thickness(0, 0, 0, 8)
    };

    /// <summary>
    /// Fixed en-US formatting with two decimals, for example 12.5 becomes "12.50 %". The summary
    /// rows instead format with the current culture, so the decimal separator can differ between
    /// views.
    /// </summary>
    private static string Percent(decimal value) => value.ToString("0.00", System.Globalization.CultureInfo.GetCultureInfo("en-US")) + " %";

    private static Border Card(UIElement child) => new()
    {
        Child = child,
        Padding = new Thickness(24),
        Margin = new Thickness(0, 0, 0, 16),
        Background = new SolidColorBrush(Color.FromRgb(32, 37, 45)),
        BorderBrush = new SolidColorBrush(Color.FromRgb(64, 82, 99)),
        BorderThickness = new Thickness(1),
        CornerRadius = new CornerRadius(8)
    };

    /// <summary>
    /// Rebuilds everything from the state fields in a fixed order: account tabs, then, in detail
    /// mode, march tabs inside the account tab, then section tabs inside the march tab, then the
    /// section body. Each nesting step moves _content one level deeper.
    /// </summary>
    private void Build()
    {
        // Previous builds left _content pointing at a nested panel that is about to be discarded,
        // so it must return to the root before clearing.
        _content = _root;
        _content.Children.Clear();
        BuildAccounts();
        // In overview mode BuildAccounts has already added the summary rows, so nothing else is
        // added.
        if (_selectedSlot is null)
        {
            return;
        }

        // Relies on Configure and the filler toggle keeping _selectedSlot pointing at a loaded
        // account; Single throws otherwise.
        var account = _accounts.Single(account => account.Slot == _selectedSlot);
        var back = new Button { Content = "← Account overview", HorizontalAlignment = System.Windows.HorizontalAlignment.Left, Margin = new Thickness(0, 0, 0, 8) };
        back.Click += (_, _) => { _selectedSlot = null; Build(); };
        var marches = MarchDevelopmentService.Calculate(account);
        if (marches.Count == 0)
        {
            _content.Children.Add(back);
            _content.Children.Add(Text("No open-field marches recorded for this account yet."));
            return;
        }

        // A stale key, such as one left over from another account after an account tab switch,
        // finds nothing, so the first march is shown and remembered instead.
        var selected = marches.FirstOrDefault(march => march.SetKey == _selectedMarch) ?? marches[0];
        _selectedMarch = selected.SetKey;
        var marchTabs = AnalysisTabs.Create(back);
        foreach (var march in marches)
        {
            var header = Text(march.Commanders, 14, "White");
            header.Margin = new Thickness(0);
            header.TextWrapping = TextWrapping.NoWrap;
            marchTabs.Items.Add(new TabItem { Header = header, Tag = march.SetKey });
        }
        // The index is set before the SelectionChanged handler is attached, so the initial
        // selection does not trigger a rebuild.
        marchTabs.SelectedIndex = marches.IndexOf(selected);
        _content.Children.Add(marchTabs);
        // Only the selected tab gets content; other tabs stay empty until chosen, which rebuilds
        // with them selected.
        var sectionView = new StackPanel { Margin = new Thickness(0, 10, 0, 0) };
        ((TabItem)marchTabs.SelectedItem).Content = sectionView;
        _content = sectionView;
        marchTabs.SelectionChanged += (_, e) =>
        {
            // SelectionChanged is a routed event that also bubbles up from selectors nested inside
            // this tab, such as the section tabs. The Source check limits the handler to this
            // TabControl, and the key check stops rebuilds when the selection did not really
            // change.
            if (!ReferenceEquals(e.Source, marchTabs) || marchTabs.SelectedItem is not TabItem { Tag: string key } || key == _selectedMarch) return;
            _selectedMarch = key;
            Build();
        };

        var sections = AnalysisTabs.Create(null);
        sections.Items.Add(new TabItem { Header = "Overview" });
        sections.Items.Add(new TabItem { Header = "Equipment / Armaments" });
        // Restores the last chosen section.
        sections.SelectedIndex = _selectedSection;
        _content.Children.Add(sections);
        var sectionContent = new StackPanel { Margin = new Thickness(0, 10, 0, 0) };
        ((TabItem)sections.SelectedItem).Content = sectionContent;
        _content = sectionContent;
        sections.SelectionChanged += (_, e) =>
        {
            if (!ReferenceEquals(e.Source, sections) || sections.SelectedIndex < 0 || sections.SelectedIndex == _selectedSection) return;
            _selectedSection = sections.SelectedIndex;
            Build();
        };

        // The Overview section shows troop type and own-march stats, then falls through to the
        // IMPACT block below.
        if (sections.SelectedIndex == 0)
        {
            _content.Children.Add(Text(selected.TroopType, 14, "#FF7ECFFF"));
            BuildOwnMarchStats(selected);
        }
        // Assumes Entries yields exactly one entry per SetKey returned by Calculate; Single throws
        // on none or several.
        var selectedPairing = MarchVisibilityService.Entries(account).Single(entry => entry.SetKey == selected.SetKey).Pairing;

        if (sections.SelectedIndex == 1)
        {
            var insightConfig = _configuration ?? new AppConfiguration();
            // The equipment view uses the catalog entry's SkillCommanderId rather than
            // CommanderIdentity.Resolve; either ID is null when no catalog entry matches.
            int? primaryEquipment = CommanderCatalog.ResolveEntry(insightConfig, selectedPairing.PrimaryCommander, selectedPairing.PrimaryCatalogId)?.SkillCommanderId;
            int? secondaryEquipment = CommanderCatalog.ResolveEntry(insightConfig, selectedPairing.SecondaryCommander, selectedPairing.SecondaryCatalogId)?.SkillCommanderId;
            // May be null when the account has no equipment set for this march.
            var set = account.Equipment.Sets.FirstOrDefault(@set => @set.Key == selected.SetKey);
            _content.Children.Add(new NotesLoadoutInsightsControl(primaryEquipment, secondaryEquipment, set, selected.TroopType));
            return;
        }

        int? primary = CommanderIdentity.Resolve(selectedPairing.PrimaryCommander, selectedPairing.PrimaryCatalogId, _configuration);
        int? secondary = CommanderIdentity.Resolve(selectedPairing.SecondaryCommander, selectedPairing.SecondaryCatalogId, _configuration);
        // IMPACT data is shown only for two resolved, different commanders, otherwise the hint
        // below is shown.
        if (primary is not null && secondary is not null && primary != secondary)
        {
            var insightSection = BattleInsightsSection.Overview;
            _content.Children.Add(new ImpactInsightsControl(_insights, primary.Value, secondary.Value, selected.TroopType, insightSection,
                account.Equipment.Sets.FirstOrDefault(@set => @set.Key == selected.SetKey)));
            return;
        }

        _content.Children.Add(Text("No IMPACT data available for this pairing. Commander IDs can be updated in Settings.", 13, "#FFD0D0D0"));
    }

    /// <summary>
    /// Lays out development, defensive and offensive panels as three equal star columns. MinWidth
    /// 960 gives each column at least 320 units and makes the outer scroll viewer scroll sideways
    /// in narrow windows.
    /// </summary>
    private void BuildOwnMarchStats(MarchDevelopmentResult selected)
    {
        var grid = new Grid { MinWidth = 960 };
        StackPanel[] sections = [BuildMarchDevelopment(selected), BuildDefensivePotential(selected), BuildOffensivePotential(selected)];
        for (var column = 0; column < sections.Length; column++)
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            // Outer edges get no padding, and columns after the first get a left border as a
            // divider.
            var cell = new Border
            {
                Child = sections[column],
                Padding = new Thickness(column == 0 ? 0 : 20, 0, column == sections.Length - 1 ? 0 : 20, 0),
                BorderThickness = new Thickness(column == 0 ? 0 : 1, 0, 0, 0),
                BorderBrush = new SolidColorBrush(Color.FromRgb(64, 82, 99))
            };
            Grid.SetColumn(cell, column);
            grid.Children.Add(cell);
        }

        _content.Children.Add(Card(new HorizontalScrollViewer
        {
            Content = grid,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled
        }));
    }

    /// <summary>
    /// Percent is nullable; without a value the ring still gets null and the number shows a dash.
    /// </summary>
    private StackPanel BuildMarchDevelopment(MarchDevelopmentResult selected)
    {
        var panel = new StackPanel { Children = { Text("March development", 21, "White") } };
        panel.Children.Add(new DevelopmentRing { Value = selected.Percent, Width = 110, Height = 110, Margin = new Thickness(0, 12, 0, 12), HorizontalAlignment = System.Windows.HorizontalAlignment.Left });
        panel.Children.Add(Text(selected.Percent is { } percent ? Percent(percent) : "—", 26, "White"));
        return panel;
    }

    /// <summary>
    /// Labelled percentage row with a 0–100 bar. The bar value is clamped but the number is not, so
    /// 130.5 shows a full bar next to "130.50 %". Highlighted rows get an amber border and a faint
    /// amber fill.
    /// </summary>
    private static Border PotentialStat(string label, decimal percent, string color, bool highlighted = false)
    {
        var content = new StackPanel();
        var row = new Grid();
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var title = Text(label, 17, color);
        title.FontWeight = highlighted ? FontWeights.Bold : FontWeights.Normal;
        row.Children.Add(title);
        var number = Text(Percent(percent), 20, color);
        Grid.SetColumn(number, 1);
        row.Children.Add(number);
        content.Children.Add(row);
        content.Children.Add(new ProgressBar { Minimum = 0, Maximum = 100, Value = (double)decimal.Clamp(percent, 0, 100), Height = 12, Foreground = (Brush)new BrushConverter().ConvertFromString(color), Background = new SolidColorBrush(Color.FromRgb(57, 68, 81)), BorderThickness = new Thickness(0) });
        return new Border
        {
            Child = content,
            Padding = new Thickness(8),
            Margin = new Thickness(0, 8, 0, 0),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(4),
            BorderBrush = highlighted ? new SolidColorBrush(Color.FromRgb(255, 194, 71)) : Brushes.Transparent,
            Background = highlighted ? new SolidColorBrush(Color.FromArgb(18, 255, 194, 71)) : Brushes.Transparent,
        };
    }

    /// <summary>
    /// Shows the attack percentage, or a dash when no offensive potential was computed.
    /// </summary>
    private StackPanel BuildOffensivePotential(MarchDevelopmentResult selected)
    {
        var panel = new StackPanel();
        panel.Children.Add(Text("Offensive potential", 21, "White"));
        if (selected.OffensivePotential is { } potential)
        {
            panel.Children.Add(PotentialStat("Attack", potential.Percent, "#FFFFB36B"));
        }
        else
        {
            panel.Children.Add(Text("—", 26, "White"));
        }
        return panel;
    }

    private StackPanel BuildDefensivePotential(MarchDevelopmentResult selected)
    {
        var panel = new StackPanel();
        panel.Children.Add(Text("Defensive potential", 21, "White"));
        if (selected.DefensivePotential is not { } potential)
        {
            panel.Children.Add(Text("—", 26, "White"));
            return panel;
        }

        // A stat is flagged only when it is strictly below both the target and the other stat, so
        // at most one flag can be true. For example, Defense 80, Health 95, Target 100 flags
        // Defense, while equal values of 90 and 90 flag neither.
        var defenseImbalance = potential.Defense < potential.Target && potential.Defense < potential.Health;
        var healthImbalance = potential.Health < potential.Target && potential.Health < potential.Defense;
        panel.Children.Add(PotentialStat("Defense", potential.DefensePercent, "#FF7ECFFF", defenseImbalance));
        panel.Children.Add(PotentialStat("Health", potential.HealthPercent, "#FF68D6AB", healthImbalance));
        if (defenseImbalance || healthImbalance)
        {
            // The text is chosen by the defense flag alone; the else branch is reached only when
            // the health flag is the one set.
            var hint = Text(defenseImbalance ? "Favor more Defense than Health if you can." : "Favor more Health than Defense if you can.", 15, "#FFFFC247");
            hint.FontWeight = FontWeights.SemiBold;
            hint.Margin = new Thickness(8, 12, 8, 0);
            panel.Children.Add(hint);
        }
        return panel;
    }

    /// <summary>
    /// Adds the account tab strip with the filler checkbox, selects an account and moves _content
    /// into that tab. In overview mode it also adds the march summary rows. In detail mode it stops
    /// early so Build can nest the march tabs inside the account tab.
    /// </summary>
    private void BuildAccounts()
    {
        var fillerToggle = new CheckBox { Content = "Show fillers", IsChecked = _showFillers, Foreground = Brushes.White, Margin = new Thickness(4, 9, 12, 0) };
        fillerToggle.Click += (_, _) =>
        {
            _showFillers = fillerToggle.IsChecked == true;
            // Hiding fillers while viewing a filler account's detail drops back to the overview,
            // because that account would otherwise stay visible only as the detail slot.
            if (!_showFillers && _accounts.Any(account => account.Slot == _selectedSlot && account.Mode == AccountMode.Filler)) _selectedSlot = null;
            Build();
        };
        // An account in the detail view stays visible even when it is a hidden filler.
        var visible = _accounts.Where(account => _showFillers || account.Mode != AccountMode.Filler || account.Slot == _selectedSlot).ToList();
        var tabs = AnalysisTabs.Create(fillerToggle);
        _content.Children.Add(tabs);
        if (visible.Count == 0)
        {
            _content.Children.Add(Text("No accounts match this selection.", 14, "#FFD0D0D0"));
            return;
        }
        // Picks the detail slot first, then the overview slot, then the first visible account, and
        // stores the result so the tab stays put across rebuilds.
        var selected = visible.FirstOrDefault(account => account.Slot == (_selectedSlot ?? _overviewSlot)) ?? visible[0];
        _overviewSlot = selected.Slot;
        foreach (var account in visible) tabs.Items.Add(new TabItem { Header = account.AccountName, Tag = account.Slot });
        tabs.SelectedIndex = visible.IndexOf(selected);
        var content = new StackPanel { Margin = new Thickness(0, 10, 0, 0) };
        ((TabItem)tabs.SelectedItem).Content = content;
        _content = content;
        tabs.SelectionChanged += (_, e) =>
        {
            if (!ReferenceEquals(e.Source, tabs) || tabs.SelectedItem is not TabItem { Tag: int slot } || slot == _overviewSlot) return;
            _overviewSlot = slot;
            // In detail mode, switching account tabs opens the detail view of the new account; the
            // old march key then falls back to its first march in Build.
            if (_selectedSlot is not null) _selectedSlot = slot;
            Build();
        };
        // _content is left on this account tab's panel on purpose, so Build adds the detail view
        // inside it.
        if (_selectedSlot is not null) return;
        var marches = MarchDevelopmentService.Calculate(selected);
        var panel = new StackPanel();
        if (marches.Count == 0) panel.Children.Add(Text("No open-field marches recorded yet"));
        foreach (var march in marches) panel.Children.Add(BuildMarchSummary(selected, march));
        _content.Children.Add(new HorizontalScrollViewer { Content = panel, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Disabled });
    }

    /// <summary>
    /// Builds one clickable summary row for a march. Insight data comes from the shared store and
    /// may be null, for example before a refresh; every missing value is shown as a dash.
    /// </summary>
    private Button BuildMarchSummary(AccountSettings account, MarchDevelopmentResult march)
    {
        var entry = MarchVisibilityService.Entries(account).Single(entry => entry.SetKey == march.SetKey);
        var pairing = entry.Pairing;
        int? primary = CommanderIdentity.Resolve(pairing.PrimaryCommander, pairing.PrimaryCatalogId, _configuration);
        int? secondary = CommanderIdentity.Resolve(pairing.SecondaryCommander, pairing.SecondaryCatalogId, _configuration);
        var insights = primary is not null && secondary is not null && primary != secondary
            ? _insights.Get(primary.Value, secondary.Value).Data
            : null;

        var row = new Grid { Margin = new Thickness(10, 4, 10, 4), MinWidth = 970 };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(180) });       // identity
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(140) });       // radar
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }); // axes
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(105) });        // overall
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(90) });         // dps
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(105) });        // observations
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(165) });        // march development

        var identity = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 12, 0) };
        identity.Children.Add(Text(march.Label, 18, "White"));
        // Adds a portrait-and-name line for one commander to the identity column. The portrait is
        // left empty when no catalog entry or portrait bytes exist.
        void commanderRow(string? name, string? catalogId)
        {
            var detail = new Grid { Height = 34 };
            detail.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(34) });
            detail.ColumnDefinitions.Add(new ColumnDefinition());
            var config = _configuration ?? new AppConfiguration();
            var catalog = CommanderCatalog.ResolveEntry(config, name, catalogId);
            var portraitImage = new Image { Width = 30, Height = 30, Stretch = Stretch.UniformToFill };
            if (catalog is not null && CommanderCatalog.GetPortrait(config, catalog.Id) is { } portrait)
            {
                using var stream = new System.IO.MemoryStream(portrait);
                var image = new System.Windows.Media.Imaging.BitmapImage();
                image.BeginInit();
                // OnLoad reads the whole stream during EndInit, which is why the using declaration
                // can dispose it when this local function returns. Decoding at 60 pixels gives a
                // 30-unit image twice the pixel density.
                image.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                image.DecodePixelWidth = 60;
                image.StreamSource = stream;
                image.EndInit();
                // Freezing makes the bitmap immutable and usable across threads.
                image.Freeze();
                portraitImage.Source = image;
            }
            detail.Children.Add(portraitImage);
            var commander = Text(string.IsNullOrWhiteSpace(name) ? "—" : name, 13, "#FF7ECFFF");
            commander.Margin = new Thickness(3, 0, 0, 0);
            commander.VerticalAlignment = VerticalAlignment.Center;
            commander.TextWrapping = TextWrapping.NoWrap;
            commander.TextTrimming = TextTrimming.CharacterEllipsis;
            Grid.SetColumn(commander, 1);
            detail.Children.Add(commander);
            identity.Children.Add(detail);
        }
        commanderRow(pairing.PrimaryCommander, pairing.PrimaryCatalogId);
        commanderRow(pairing.SecondaryCommander, pairing.SecondaryCatalogId);
        row.Children.Add(identity);

        var radar = new Grid { Height = 136, VerticalAlignment = VerticalAlignment.Center };
        if (insights?.Rating is not null)
        {
            radar.Children.Add(new Viewbox
            {
                Width = 139,
                Height = 136,
                Child = ImpactInsightsControl.Radar(insights.Rating, false)
            });
        }
        else
        {
            radar.Children.Add(Text("—", 24, "#FFD0D0D0"));
        }
        Grid.SetColumn(radar, 1);
        row.Children.Add(radar);

        var axes = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 16, 0) };
        foreach (var axis in NotesImpactInsights.Axes)
        {
            var axisRow = new Grid { Height = 21 };
            axisRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(115) });
            axisRow.ColumnDefinitions.Add(new ColumnDefinition());
            axisRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(38) });
            // Capitalizes the first letter, so "attack" becomes "Attack"; every axis name must be
            // non-empty.
            var label = Text(char.ToUpperInvariant(axis[0]) + axis[1..], 11);
            label.Margin = new Thickness(0);
            label.VerticalAlignment = VerticalAlignment.Center;
            axisRow.Children.Add(label);
            // A missing rating or axis score gives null, which draws an empty bar on the 0–10
            // scale and a dash.
            double? value = insights?.Rating?.Scores.TryGetValue(axis, out var score) == true ? score : null;
            var bar = new ProgressBar
            {
                Minimum = 0,
                Maximum = 10,
                Value = value ?? 0,
                Height = 5,
                BorderThickness = new Thickness(0),
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = new SolidColorBrush(Color.FromRgb(57, 128, 255)),
                Background = new SolidColorBrush(Color.FromRgb(59, 68, 83))
            };
            Grid.SetColumn(bar, 1);
            axisRow.Children.Add(bar);
            var number = Text(value?.ToString("0.00", System.Globalization.CultureInfo.CurrentCulture) ?? "—", 11, "White");
            number.Margin = new Thickness(3, 0, 0, 0);
            number.HorizontalAlignment = System.Windows.HorizontalAlignment.Right;
            number.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(number, 2);
            axisRow.Children.Add(number);
            axes.Children.Add(axisRow);
        }
        Grid.SetColumn(axes, 2);
        row.Children.Add(axes);
        // Two decimals in the current culture plus an optional suffix; 7.256 with " / 10" becomes
        // "7.26 / 10" in en-US.
        static string format(double? value, string suffix = "") => value is null ? "—" : value.Value.ToString("0.00", System.Globalization.CultureInfo.CurrentCulture) + suffix;
        void add(int column, string label, string value)
        {
            var summary = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 0, 0) };
            summary.Children.Add(Text(label, 12));
            summary.Children.Add(Text(value, 20, "White"));
            Grid.SetColumn(summary, column);
            row.Children.Add(summary);
        }
        add(3, "IMPACT", format(insights?.Rating?.Overall, " / 10"));
        add(4, "DPS", format(insights?.Combat?.Dps));
        // Observation counts get group separators, for example 12345 becomes "12,345" in en-US.
        add(5, "Observations", insights?.Rating?.Observations.ToString("N0", System.Globalization.CultureInfo.CurrentCulture) ?? "—");

        var marchBlock = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        marchBlock.Children.Add(Text("Own march", 13, "#FFFFC247"));
        marchBlock.Children.Add(Text("Stat development", 11, "#FFFFC247"));
        marchBlock.Children.Add(Text(march.Percent is { } percent ? percent.ToString("0.00", System.Globalization.CultureInfo.CurrentCulture) + " %" : "—", 23, "#FFFFC247"));
        var border = new Border
        {
            Child = marchBlock,
            Margin = new Thickness(20, 12, 0, 12),
            Padding = new Thickness(14, 0, 0, 0),
            BorderThickness = new Thickness(1, 0, 0, 0),
            BorderBrush = new SolidColorBrush(Color.FromRgb(133, 110, 58))
        };
        Grid.SetColumn(border, 6);
        row.Children.Add(border);

        // The XAML template replaces the default button chrome with a single bordered box that
        // stretches the row. Click still works, so the whole row acts as one button; the template
        // is parsed again for every row.
        var button = new Button
        {
            Content = row,
            Padding = new Thickness(0),
            Margin = new Thickness(0, 0, 0, 10),
            Background = new SolidColorBrush(Color.FromRgb(39, 46, 56)),
            BorderBrush = new SolidColorBrush(Color.FromRgb(64, 82, 99)),
            HorizontalContentAlignment = System.Windows.HorizontalAlignment.Stretch,
            Cursor = System.Windows.Input.Cursors.Hand,
            Template = (ControlTemplate)System.Windows.Markup.XamlReader.Parse(
                """
                <ControlTemplate xmlns="http://schemas.microsoft.com/winfx/2006/xaml/presentation" TargetType="Button">
                  <Border Background="{TemplateBinding Background}" BorderBrush="{TemplateBinding BorderBrush}" BorderThickness="1">
                    <ContentPresenter HorizontalAlignment="Stretch" VerticalAlignment="Center"/>
                  </Border>
                </ControlTemplate>
                """)
        };
        // Gives screen readers a name made of account, march and commanders instead of the row's
        // visual content.
        System.Windows.Automation.AutomationProperties.SetName(button, $"{account.AccountName}, {march.Label}, {march.Commanders}: Open details");
        // Opens this march's detail view.
        button.Click += (_, _) => SelectMarch(account.Slot, march.SetKey);
        return button;
    }
}
