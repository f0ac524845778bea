/*
 * Renders battle insights for one pair of ids as a WPF control, reading the cached entry that a
 * NotesImpactInsights service holds for that pair and showing the parts picked by the section
 * setting. Build throws away the whole visual tree and rebuilds it from the cache. It runs in the
 * constructor, on every Loaded, after each Changed event from the service, and after a Retry
 * click. Loaded subscribes to Changed and asks the service to refresh, and Unloaded unsubscribes.
 * Static helpers build the text, info headings, cards, bars, radar and donut charts that Build and
 * its sections put together.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Shapes;
using RokAccountNotes.Models;
using RokAccountNotes.Services;
using Path = System.Windows.Shapes.Path;

namespace RokAccountNotes.Views;

public sealed class ImpactInsightsControl : UserControl
{
    private readonly NotesImpactInsights _service;
    private readonly StackPanel _body = new();
    /// <summary>
    /// Both ids pick the cache entry. They are passed unchanged to every Get and RefreshAsync call.
    /// </summary>
    private readonly int _primary, _secondary;
    /// <summary>
    /// Filters the buff list in ArmamentCard. Null keeps every named buff.
    /// </summary>
    private readonly string? _troopType;
    private readonly BattleInsightsSection _section;
    private readonly EquipmentSet? _equipmentSet;
    /// <summary>
    /// Shared palette. Callers index it modulo its length, so the eighth item uses the first color
    /// again.
    /// </summary>
    private static readonly string[] Colors = ["#3980FF", "#8B5CF6", "#22B8CF", "#22C58B", "#F5A623", "#F15B83", "#8795AB"];
    /// <summary>
    /// A fixed culture keeps grouping commas and decimal points the same whatever the user's
    /// regional settings are.
    /// </summary>
    private static readonly CultureInfo Format = CultureInfo.GetCultureInfo("en-US");

    public ImpactInsightsControl(NotesImpactInsights service, int primary, int secondary, string? troopType = null, BattleInsightsSection section = BattleInsightsSection.All, EquipmentSet? equipmentSet = null)
    {
        _service = service; _primary = primary; _secondary = secondary; _troopType = troopType; _section = section; _equipmentSet = equipmentSet;
        Content = _body;
        // Loaded can fire more than once. Because Unloaded removes the handler, each load/unload
        // cycle leaves at most one subscription. Build runs first so that cache changes made while
        // unloaded show at once, before the refresh finishes.
        Loaded += async (_, _) => { _service.Changed += Updated; Build(); await _service.RefreshAsync(_primary, _secondary, true); };
        Unloaded += (_, _) => _service.Changed -= Updated;
        // Builds content right away so the control has something to show before it is loaded.
        Build();
    }
    /// <summary>
    /// Changed may be raised off the UI thread. BeginInvoke queues Build on this control's
    /// dispatcher, because WPF elements can only be touched from their owning thread.
    /// </summary>
    private void Updated() => Dispatcher.BeginInvoke(Build);

    /// <summary>
    /// Parses hex color strings. An eight-digit form such as "#553980FF" carries alpha first,
    /// giving a translucent fill.
    /// </summary>
    private static SolidColorBrush Brush(string color) => (SolidColorBrush)new BrushConverter().ConvertFromString(color)!;
    private static TextBlock Text(string text, double size = 13, string color = "#C7D2E3") => new()
    {
        Text = text, FontSize = size, Foreground = Brush(color), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 7)
    };
    /// <summary>
    /// Builds a title followed by a small "i" button whose tooltip holds the explanation.
    /// </summary>
    private static UIElement Heading(string title, string explanation, double size = 18)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        row.Children.Add(Text(title, size, "#FFFFFF"));
        var button = new Button() { Content = "i", Width = 21, Height = 21, Padding = new Thickness(0),
            Margin = new Thickness(8, 0, 0, 0), Foreground = Brushes.DeepSkyBlue, Background = Brushes.Transparent, BorderBrush = Brushes.DeepSkyBlue,
            ToolTip = new ToolTip { Content = new TextBlock { Text = explanation, MaxWidth = 380, TextWrapping = TextWrapping.Wrap } } };
        // The tooltip opens after 100 ms and, with int.MaxValue milliseconds, stays open while the
        // pointer rests on the button.
        ToolTipService.SetInitialShowDelay(button, 100);
        ToolTipService.SetShowDuration(button, int.MaxValue);
        // Gives screen readers a name for a button whose visible content is only "i".
        AutomationProperties.SetName(button, $"Information about {title}");
        row.Children.Add(button);
        return row;
    }
    private static Border Card(UIElement content) => new() {
        Child = content, Padding = new Thickness(20), Margin = new Thickness(0, 0, 0, 14), Background = Brush("#20252D"),
        BorderBrush = Brush("#405263"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8)
    };

    /// <summary>
    /// For example, 1234567 becomes "1,234,567".
    /// </summary>
    private static string Number(long value) => value.ToString("N0", Format);
    /// <summary>
    /// For example, count 3 of total 8 gives "37.50%". A zero total returns a dash instead of
    /// dividing by zero.
    /// </summary>
    private static string Percent(long count, long total) => total == 0 ? "—" : (100d*count/total).ToString("0.00", Format) + "%";

    private void Build()
    {
        // Every call starts from an empty panel, so calling it repeatedly never duplicates
        // elements.
        _body.Children.Clear();
        var cache = _service.Get(_primary, _secondary);
        var header = new StackPanel();
        // Three header states: no data and no error means still loading, no data with an error
        // means nothing saved, and otherwise the observation count (0 when no rating exists).
        header.Children.Add(Text(cache.Data is null
            ? (cache.Error is null ? "No local data yet. Loading in the background…" : "No saved data is available.")
            : $"ROK Notes · IMPACT · Observations #: {cache.Data.Rating?.Observations ?? 0:N0}", 12));
        if (cache.Error is not null) header.Children.Add(Text(cache.Error, 13, "#FFC078"));
        if (cache.Error is not null)
        {
            var retry = new Button { Content = "Retry update", HorizontalAlignment = HorizontalAlignment.Left };
            // The button is disabled only while the refresh runs. The Build that follows replaces
            // it with a new enabled button if the error is still there.
            retry.Click += async (_, _) => { retry.IsEnabled = false; await _service.RefreshAsync(_primary, _secondary, true); Build(); };
            header.Children.Add(retry);
        }
        // The header, including the error text and the Retry button, appears only in the All and
        // Overview sections.
        if (_section is BattleInsightsSection.All or BattleInsightsSection.Overview)
            _body.Children.Add(header);
        var data = cache.Data;
        // Without data, the Armaments and Equipment sections still render their views with null
        // data. The Overview section shows only the header.
        if (data is null)
        {
            if (_section == BattleInsightsSection.Equipment)
                _body.Children.Add(EquipmentUsageView.Create(_equipmentSet, null));
            else if (_section == BattleInsightsSection.Armaments)
                _body.Children.Add(ArmamentUsageView.Create(_equipmentSet?.Armaments, null, _troopType ?? ""));
            return;
        }
        // With data, sections are added in a fixed order: overview, armaments, equipment. All
        // shows all three.
        if (_section is BattleInsightsSection.All or BattleInsightsSection.Overview)
            _body.Children.Add(CombatOverview(data));
        if (_section is BattleInsightsSection.All or BattleInsightsSection.Armaments)
            _body.Children.Add(ArmamentUsageView.Create(_equipmentSet?.Armaments, data, _troopType ?? ""));
        if (_section is BattleInsightsSection.All or BattleInsightsSection.Equipment)
            _body.Children.Add(EquipmentUsageView.Create(_equipmentSet, data));
    }

    private static UIElement CombatOverview(BattleInsights data)
    {
        // The rating card takes a fixed 620 px column and the combat tiles take the rest. The 1140
        // px minimum width, inside a horizontally scrolling host, makes narrow windows scroll
        // instead of squeezing the cards.
        var body = new Grid { MinWidth = 1140, Height = 225, Margin = new Thickness(0, 0, 0, 14) };
        body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(620) });
        body.ColumnDefinitions.Add(new ColumnDefinition());
        body.Children.Add(RatingCard(data.Rating, data.Combat));
        var combat = CombatCard(data.Combat); Grid.SetColumn(combat, 1); body.Children.Add(combat);
        return new HorizontalScrollViewer
        {
            Content = body,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled
        };
    }

    /// <summary>
    /// Six equal columns let the top row hold three tiles spanning two columns and the bottom row
    /// hold two tiles spanning three. A null summary shows a dash in every tile.
    /// </summary>
    private static UIElement CombatCard(BattleCombatSummary? summary)
    {
        var tiles = new Grid { Margin = new Thickness(8, 0, 0, 0) };
        for (int column = 0; column < 6; column++) tiles.ColumnDefinitions.Add(new ColumnDefinition());
        tiles.RowDefinitions.Add(new RowDefinition()); tiles.RowDefinitions.Add(new RowDefinition());
        Tile(0, 0, 2, "Avg. battle duration", FormatMetric(summary?.AverageDurationSeconds, " s"));
        Tile(0, 2, 2, "Trade percentage", FormatMetric(summary?.TradePercent, "%"), "#22C58B");
        Tile(0, 4, 2, "Damage per second (DPS)", FormatMetric(summary?.Dps));
        Tile(1, 0, 3, "Sevs per second (SPS)", FormatMetric(summary?.Sps));
        Tile(1, 3, 3, "Sevs taken per sec (TPS)", FormatMetric(summary?.Tps));
        return tiles;

        void Tile(int row, int column, int span, string title, string value, string color = "#FFFFFF")
        {
            var stack = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            stack.Children.Add(Text(title, 13)); stack.Children.Add(Text(value, 25, color));
            // The top row gets a 4 px bottom margin and the bottom row a 4 px top margin, which
            // gives an 8 px gap between rows.
            var border = new Border { Child = stack, Padding = new Thickness(12, 8, 12, 8), Margin = new Thickness(4, row == 0 ? 0 : 4, 0, row == 0 ? 4 : 0),
                Background = Brush("#272E38"), BorderBrush = Brush("#405263"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(5) };
            Grid.SetRow(border, row); Grid.SetColumn(border, column); Grid.SetColumnSpan(border, span); tiles.Children.Add(border);
        }
    }
    /// <summary>
    /// For example, 1234.5 with suffix " s" gives "1,234.50 s". Null gives a dash with no suffix.
    /// </summary>
    internal static string FormatMetric(double? value, string suffix = "") => value is null ? "—" : value.Value.ToString("N2", Format) + suffix;

    private UIElement ArmamentCard(BattleArmament armament)
    {
        var stack = new StackPanel();
        // Slot indexes a fixed list whose index 0 is empty, so slots 1 to 4 map to the four
        // armament names.
        var kind = new[] { "", "Scroll", "Flag", "Instrument", "Emblem" }[armament.Slot];
        stack.Children.Add(Heading("Armament · " + kind,
            "Open field · 1 year. Source percentages and buff rolls for this armament slot, averaged across time points with equal weight."));

        var grid = new UniformGrid { Columns = 2 };
        var left = new StackPanel { Margin = new Thickness(0, 0, 20, 0) };
        left.Children.Add(Heading("Inscription usage · average", "For each category: sum of the source percentages divided by the number of available time points. Every point has equal weight, including 0%. Empty periods are excluded. Categories are not rescaled to add up to 100%.", 15));
        left.Children.Add(Text($"{armament.Periods} time points", 12, "#80BCFF"));
        // With zero time points the inscription bars are replaced by a message. Buff rolls are
        // still listed on the right.
        if (armament.Periods == 0)
            left.Children.Add(Text("No inscription percentages available.", 13, "#C7D2E3"));
        else
            for (int i = 0; i < armament.Inscriptions.Count; i++)
            {
                var item = armament.Inscriptions[i];
                // Inscription bars use a fixed 0–100 scale, and colors cycle through the palette
                // by position.
                left.Children.Add(AverageBar(item.Label, item.Percent, 100, Colors[i % Colors.Length],
                    $"Mean of {armament.Periods} source percentages. Sum ÷ number of time points; 0% is included. The bar uses a 0–100% scale."));
            }

        var right = new StackPanel();
        right.Children.Add(Heading("Buff rolls · average", "For each buff: sum of its time-point average rolls divided by the number of measured time points. Missing measurements are excluded; actual zero rolls are included. Each time point has equal weight. These are averages of observed rolls, not averages across all players.", 15));
        // Buffs with no known name are dropped. With a troop type, a buff is kept only if it is id
        // 10002 or its name starts with the troop type plus a space, so "Cavalry" matches "Cavalry
        // Attack" but not a longer word.
        var buffs = armament.Buffs.Where(buff =>
        {
            var name = CombatStatNames.BuffName(buff.Id);
            return name is not null && (_troopType is null || buff.Id == 10002
                || name.StartsWith(_troopType + " ", StringComparison.Ordinal));
        }).ToList();
        right.Children.Add(Text((_troopType is null ? "" : _troopType + " · ") + "Mean of available time-point rolls", 12, "#80BCFF"));
        // The bar scale is at least 3.5. For example, rolls 2.1 and 4.8 give a scale of 4.8, while
        // rolls all below 3.5 give 3.5. DefaultIfEmpty makes Max return 0 instead of throwing on
        // an empty list.
        var maximum = Math.Max(3.5, buffs.Select(b => b.Percent).DefaultIfEmpty().Max());
        if (buffs.Count == 0)
            right.Children.Add(Text("No buff-roll measurements available.", 13, "#C7D2E3"));
        foreach (var buff in buffs)
            right.Children.Add(AverageBar(CombatStatNames.BuffName(buff.Id), buff.Percent, maximum, "#8B5CF6",
                $"Mean of {buff.Periods} measured time-point rolls. Missing measurements are excluded; measured 0% is included. Values are converted to percent. Bar scale: 0–{maximum:0.00}%."));

        grid.Children.Add(left);
        grid.Children.Add(right);
        stack.Children.Add(grid);
        return Card(stack);
    }

    /// <summary>
    /// A label row with its info button and right-aligned percentage sits above a thin progress
    /// bar. ProgressBar clamps a value above maximum to a full bar, while the text still shows the
    /// real value.
    /// </summary>
    private static UIElement AverageBar(string label, double value, double maximum, string color, string explanation)
    {
        var container = new StackPanel { Margin = new Thickness(0, 4, 0, 8) };
        var row = new Grid();
        row.ColumnDefinitions.Add(new ColumnDefinition());
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(80) });
        row.Children.Add(Heading(label, explanation, 13));
        var percent = Text(value.ToString("0.00", Format) + "%", 14, "#FFFFFF");
        percent.HorizontalAlignment = HorizontalAlignment.Right;
        Grid.SetColumn(percent, 1);
        row.Children.Add(percent);
        container.Children.Add(row);
        container.Children.Add(new ProgressBar
        {
            Minimum = 0, Maximum = maximum, Value = value, Height = 8, Foreground = Brush(color), Background = Brush("#3B4453"),
            BorderThickness = new Thickness(0), ToolTip = $"{label}: {value.ToString("0.00", Format)}%"
        });
        return container;
    }

    /// <summary>
    /// Three columns: counts and the overall score, the radar chart, and one score row per axis. A
    /// null rating shows dashes throughout.
    /// </summary>
    private static UIElement RatingCard(BattleRating? rating, BattleCombatSummary? summary)
    {
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(180) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(210) });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        var summaryBox = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        // Counts come from the rating when it has them, otherwise from the combat summary. If
        // neither has them, a dash is shown.
        long? reports = rating?.Reports ?? summary?.Reports;
        long? governors = rating?.Governors ?? summary?.Governors;
        summaryBox.Children.Add(Text(reports is null ? "— reports" : Number(reports.Value) + " reports"));
        summaryBox.Children.Add(Text(governors is null ? "— governors" : Number(governors.Value) + " governors"));
        var count = Text(rating is null ? "— Observations" : Number(rating.Observations) + " Observations", 15, "#FFFFFF");
        count.Margin = new Thickness(0, 8, 0, 14);
        summaryBox.Children.Add(count);
        summaryBox.Children.Add(Text("IMPACT", 14));
        summaryBox.Children.Add(Text(rating?.Overall?.ToString("0.00", Format) ?? "—", 34, "#FFFFFF"));
        summaryBox.ToolTip = "I 25% · M 10% · P 10% · A 10% · C 20% · T 25%\nMissing references or undefined trade: no overall score.\nMomentum and Assistance: theoretical reference tables. License details are included in ThirdPartyNotices.\nOther axes: ROK Notes reports. Popularity uses a 90-day half-life.";
        grid.Children.Add(summaryBox);
        // The 230×225 radar canvas is scaled into a 210×205 Viewbox. Its tooltip is off because
        // the score list beside it already shows the numbers.
        UIElement radarOrEmpty = rating is null
            ? Text("—", 26, "#C7D2E3")
            : new Viewbox { Width = 210, Height = 205, Child = Radar(rating, showTooltip: false) };
        Grid.SetColumn(radarOrEmpty, 1); grid.Children.Add(radarOrEmpty);
        var scoreList = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0) };
        foreach (var key in NotesImpactInsights.Axes)
        {
            var row = new Grid { Height = 29 };
            row.ColumnDefinitions.Add(new ColumnDefinition());
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            // Capitalizes the first letter of each axis key, so keys must be non-empty.
            row.Children.Add(Text(char.ToUpperInvariant(key[0]) + key[1..], 13));
            // "0.##" drops trailing zeros, so 7.5 gives "7.5/10" and 8 gives "8/10". An axis
            // missing from the scores shows a dash.
            var value = Text(rating is not null && rating.Scores.TryGetValue(key, out var score) ? score.ToString("0.##", Format) + "/10" : "—", 13, "#FFFFFF");
            value.Margin = new Thickness(8, 0, 0, 7);
            Grid.SetColumn(value, 1); row.Children.Add(value);
            scoreList.Children.Add(row);
        }
        Grid.SetColumn(scoreList, 2); grid.Children.Add(scoreList);
        var card = Card(grid);
        card.Padding = new Thickness(10, 0, 10, 0);
        card.Margin = new Thickness(0);
        return card;
    }

    /// <summary>
    /// Axis i sits at -90 + 60·i degrees around the center (115, 110) with radius 85·factor. Screen
    /// y grows downward, so axis 0 points up and later axes go clockwise. For example, i = 1 with
    /// factor 1 gives angle -30°, which is about (188.6, 67.5).
    /// </summary>
    internal static Point Point(int i, double factor) { double a = (-90 + i * 60) * Math.PI / 180; return new(115+Math.Cos(a)*85*factor,110+Math.Sin(a)*85*factor); }
    internal static Canvas Radar(BattleRating rating, bool showTooltip = true)
    {
        var canvas = new Canvas { Width = 230, Height = 225 };
        // Five hexagonal rings at 20% steps mark scores 2, 4, 6, 8 and 10.
        for (int step = 1; step <= 5; step++)
        {
            var ring = new Polygon { Points = new PointCollection(Enumerable.Range(0, 6).Select(i => Point(i, step/5d))), Stroke = Brush("#445063"), StrokeThickness = 1 };
            canvas.Children.Add(ring);
        }
        var labels = NotesImpactInsights.Axes;
        // Six spokes and letters are drawn, so Axes must have at least six entries.
        for (int i = 0; i < 6; i++)
        {
            var edge = Point(i, 1); canvas.Children.Add(new Line { X1 = 115, Y1 = 110, X2 = edge.X, Y2 = edge.Y, Stroke = Brush("#445063") });
            // Letters sit at 119% of the radius, shifted left 5 and up 8 to roughly center a
            // single character on that point.
            var label = Text(labels[i][0].ToString().ToUpperInvariant(), 13); var lp = Point(i, 1.19);
            Canvas.SetLeft(label, lp.X - 5); Canvas.SetTop(label, lp.Y - 8); canvas.Children.Add(label);
        }
        // The filled shape is drawn only when every axis has a score. A partial rating shows just
        // the grid. A score of 10 reaches the outer ring.
        if (labels.All(rating.Scores.ContainsKey))
        {
            var score = new Polygon { Points = new PointCollection(labels.Select((key, i) => Point(i, rating.Scores[key]/10d))),
                Fill = Brush("#553980FF"), Stroke = Brush("#3980FF"), StrokeThickness = 2, ToolTip = showTooltip ? string.Join("\n", labels.Select(k => $"{k}: {rating.Scores[k]:0.00} / 10")) : null };
            canvas.Children.Add(score);
        }
        return canvas;
    }
    /// <summary>
    /// Angle is in degrees around the center (86, 86) of a 172 px canvas. 0° points right, and
    /// rising angles turn clockwise on screen.
    /// </summary>
    internal static Point Cartesian(double angle, double radius) => new(86 + Math.Cos(angle * Math.PI/180)*radius, 86 + Math.Sin(angle*Math.PI/180)*radius);

    private static UIElement Distribution(string title, List<BattleSlice> raw, long total, string explanation, int limit, bool wide = false)
    {
        var root = new StackPanel { Margin = new Thickness(5, 12, 12, 0) };
        root.Children.Add(Heading(title, explanation, 15));
        var slices = raw.ToList();
        // Slices past the limit are merged into one "Other" slice holding their summed count. For
        // example, seven slices with limit 5 become five plus "Other".
        if (slices.Count > limit) slices = slices.Take(limit).Append(new BattleSlice("Other", slices.Skip(limit).Sum(s => s.Count))).ToList();
        // Sweeps and percentages divide by the given total, not by the sum of slices. A zero total
        // shows a message instead of a chart.
        if (total == 0) { root.Children.Add(Text("No observations available.")); return root; }

        var donut = new Grid
        {
            Width = 172, Height = 172, HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0, 5, 0, 12)
        };
        var canvas = new Canvas { Width = 172, Height = 172 };
        donut.Children.Add(canvas);
        donut.Children.Add(new TextBlock
        {
            Text = Number(total), FontSize = 17, FontWeight = FontWeights.SemiBold,
            Foreground = Brushes.White, HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center, ToolTip = "Total observations for this chart"
        });
        double start = -90;
        var legend = new StackPanel();
        for (int i = 0; i < slices.Count; i++)
        {
            var slice = slices[i];
            // "Iconic tiers" indexes a six-color list directly, so it supports at most six slices.
            // "Special Talent" colors the first slice blue and the rest gray. Other titles cycle
            // through the shared palette.
            var color = title == "Iconic tiers" ? new[] { "#8795AB", "#3980FF", "#22B8CF", "#8B5CF6", "#F5A623", "#F15B83" }[i]
                : title == "Special Talent" ? (i == 0 ? "#3980FF" : "#8795AB") : Colors[i % Colors.Length];
            // For example, 25 of 100 observations gives a 90° sweep.
            double sweep = 360d * slice.Count / total;
            string tip = $"{slice.Label}\n{Number(slice.Count)} / {Number(total)} · {Percent(slice.Count, total)}";
            // A full-circle arc cannot be drawn because its start and end points coincide. A
            // stroked ellipse is drawn instead. Diameter 134 with a 20 px stroke spans radii 57 to
            // 77 around (86, 86), close to the 55–76 band of the segments.
            if (sweep >= 359.999)
                canvas.Children.Add(new Ellipse { Width = 134, Height = 134, Margin = new Thickness(19), Stroke = Brush(color), StrokeThickness = 20, ToolTip = tip });
            else if (sweep > 0)
            {
                // Each segment traces the outer arc clockwise at radius 76, steps inward to radius
                // 55, then traces the inner arc back counterclockwise. The closed figure is a ring
                // wedge, and sweeps over 180° need the large-arc flag.
                var geometry = new StreamGeometry();
                using (var c = geometry.Open())
                {
                    c.BeginFigure(Cartesian(start, 76), true, true);
                    c.ArcTo(Cartesian(start + sweep, 76), new Size(76, 76), 0, sweep > 180, SweepDirection.Clockwise, true, false);
                    c.LineTo(Cartesian(start + sweep, 55), true, false);
                    c.ArcTo(Cartesian(start, 55), new Size(55, 55), 0, sweep > 180, SweepDirection.Counterclockwise, true, false);
                }
                canvas.Children.Add(new Path { Data = geometry, Fill = Brush(color), Stroke = Brush("#20252D"), StrokeThickness = 1, ToolTip = tip });
            }
            // Starting from -90° (straight up), each slice begins where the previous one ended.
            // Zero-count slices add nothing to the chart but still get a legend row.
            start += sweep;
            var row = new Grid { Margin = new Thickness(0, 0, 0, 6), ToolTip = tip };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(15) });
            row.ColumnDefinitions.Add(new ColumnDefinition()); row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(65) });
            row.Children.Add(new Ellipse { Width = 8, Height = 8, Fill = Brush(color), VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 5, 0, 0) });
            var label = Text(slice.Label, 12); Grid.SetColumn(label, 1); row.Children.Add(label);
            var pct = Text(Percent(slice.Count, total), 12, "#FFFFFF"); pct.HorizontalAlignment = HorizontalAlignment.Right; Grid.SetColumn(pct, 2); row.Children.Add(pct);
            legend.Children.Add(row);
        }
        // Wide mode puts the legend in a column beside the donut instead of below it.
        if (wide)
        {
            var wideGrid = new Grid();
            wideGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(205) });
            wideGrid.ColumnDefinitions.Add(new ColumnDefinition());
            wideGrid.Children.Add(donut);
            Grid.SetColumn(legend, 1); wideGrid.Children.Add(legend);
            root.Children.Add(wideGrid);
        }
        else
        {
            root.Children.Add(donut);
            root.Children.Add(legend);
        }
        return root;
    }
}
