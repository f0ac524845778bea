/*
 * A WPF window, built entirely in code, where the user enters Gold-quality material targets, owned
 * stock for each quality and equipment material chests, then calculates what is still missing and
 * pushes that result into the account's daily checklist. Stock can be filled from screenshots
 * through MaterialScreenshotScanner. Editor values are saved into _account.Materials.Calculator
 * when an editor loses focus, a scan is applied, production changes or the window closes, and
 * _accountChanged is then invoked. A per-editor text snapshot lets reward updates from
 * MaterialRewardBalance overwrite only the stock fields the user has not edited since the last
 * save. Daily supply days, the producing material and a completion forecast are shown and edited
 * alongside the calculator.
 */
#nullable disable
namespace RokAccountNotes.Views;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;
using RokAccountNotes.Models;
using RokAccountNotes.Services;

public sealed class MaterialCalculatorWindow : Window
{
    /// <summary>
    /// Maps each owned-stock and chest editor to the text it showed after the last save or merge.
    /// An editor whose text still equals its entry counts as untouched, so MergeRewardStock may
    /// overwrite it. SaveCalculatorState treats any mismatch as a manual edit. Required editors are
    /// not tracked here.
    /// </summary>
    private readonly Dictionary<TextBox, string> _displayedStock = new();
    /// <summary>
    /// True only while ApplyScan writes scanned values. During that time SaveCalculatorState skips
    /// the reward merge and resets the reward baseline, and RewardBalanceChanged ignores events.
    /// </summary>
    private bool _applyingStockScan;
    /// <summary>
    /// Raised while LoadProductionState sets IsChecked from the account, so the Checked and
    /// Unchecked handlers fired by those assignments do not call SelectProduction again.
    /// </summary>
    private bool _loadingProduction;
    /// <summary>
    /// Holds one checkbox per material in the same order as MaterialOrder, so a list index is the
    /// value stored as ProducingMaterialIndex.
    /// </summary>
    private readonly List<CheckBox> _productionChoices = [];
    private readonly TextBlock _productionStatus = new() { Foreground = Brushes.Silver, TextWrapping = TextWrapping.Wrap };
    private readonly TextBlock _forecastStatus = new()
    {
        Foreground = Brushes.WhiteSmoke,
        TextWrapping = TextWrapping.Wrap
    };
    /// <summary>
    /// Acts only as an indicator: hit testing and focus are disabled, so it just mirrors
    /// DailySupportEnabled, which changes through the days field.
    /// </summary>
    private readonly CheckBox _supportEnabled = new()
    {
        Content = "Material Supply detected",
        IsHitTestVisible = false,
        Focusable = false,
        Foreground = Brushes.WhiteSmoke,
        VerticalAlignment = VerticalAlignment.Center
    };
    private readonly TextBox _supportDays = CreateNumberEditor(64);
    /// <summary>
    /// Holds the days text last written from the account. SaveSupportDays does nothing while the
    /// field still shows it, and LoadSupportState compares against it so it does not overwrite a
    /// value being typed.
    /// </summary>
    private string _displayedSupportDays = "";
    /// <summary>
    /// Fixes the material order. A position in this array is the material index used by the saved
    /// Required, Owned and WishlistGray arrays and by the production checkboxes.
    /// </summary>
    private static readonly MaterialKind[] MaterialOrder =
    [
        MaterialKind.Leather,
        MaterialKind.IronOre,
        MaterialKind.Ebony,
        MaterialKind.AnimalBone
    ];
    private readonly AccountSettings _account;
    private readonly Action _accountChanged;
    private readonly TextBlock _scanStatus = new();
    private readonly TextBlock _materialScanTime = new();
    private readonly Button _scanButton = new();
    private readonly Grid _resultGrid = new();
    private readonly Dictionary<MaterialKind, TextBox> _required = [];
    /// <summary>
    /// Keyed by material and by a quality made from the ints 0 to 4, matching the five quality
    /// columns of the material grid.
    /// </summary>
    private readonly Dictionary<(MaterialKind Material, MaterialQuality Quality), TextBox> _owned = [];
    private readonly Dictionary<MaterialQuality, TextBox> _randomChests = [];
    private readonly Dictionary<MaterialQuality, TextBox> _choiceChests = [];
    /// <summary>
    /// These three editors hold the crafting time of one 15-material pack. They are combined into
    /// seconds by ApplyResultToDaily and SaveCalculatorState.
    /// </summary>
    private readonly TextBox _durationHours = CreateNumberEditor(44);
    private readonly TextBox _durationMinutes = CreateNumberEditor(44);
    private readonly TextBox _durationSeconds = CreateNumberEditor(44);
    private readonly TextBlock _applyResultStatus = new();
    /// <summary>
    /// Holds the last calculation shown. It is cleared when any stock or required editor changes,
    /// and reused by the Closing and duration focus handlers to push to the checklist.
    /// ApplyResultToDaily compares it by reference to skip a repeated apply.
    /// </summary>
    private MaterialCalculationResult? _lastResult;

    public MaterialCalculatorWindow(AccountSettings account, Action accountChanged)
    {
        _account = account;
        _accountChanged = accountChanged;
        Title = "ROK Notes - Material calculator";
        Width = 1120;
        Height = 800;
        MinWidth = 900;
        MinHeight = 650;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = new SolidColorBrush(Color.FromRgb(30, 32, 36));
        Foreground = Brushes.WhiteSmoke;

        var content = new StackPanel { Margin = new Thickness(14) };
        var scroll = new ScrollViewer { Content = content, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        Content = scroll;

        var header = new DockPanel { Margin = new Thickness(0, 0, 0, 10) };
        // Sets the scan button's initial caption, colours and tooltip. The same method restores
        // them after a failed scan or a new calculation.
        ResetUploadButton();
        _scanButton.Padding = new Thickness(16, 7, 16, 7);
        _scanButton.Click += ScanScreenshots_Click;
        var reset = new Button
        {
            Content = "Reset calculator",
            Padding = new Thickness(13, 7, 13, 7),
            Margin = new Thickness(0, 0, 7, 0),
            Background = GrayBrush(),
            Foreground = Brushes.White
        };
        reset.Click += ResetCalculator_Click;
        var actions = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
        var help = new Button
        {
            Content = "?",
            Width = 34,
            Padding = new Thickness(7, 7, 7, 7),
            Margin = new Thickness(0, 0, 7, 0),
            FontWeight = FontWeights.Bold,
            Background = GrayBrush(),
            Foreground = Brushes.White,
            ToolTip = "How it works"
        };
        // Opens the help text as a modal dialog owned by this window.
        help.Click += (_, _) => new MaterialCalculatorHelpWindow { Owner = this }.ShowDialog();
        actions.Children.Add(help);
        actions.Children.Add(reset);
        actions.Children.Add(_scanButton);
        _materialScanTime.Foreground = new SolidColorBrush(Color.FromRgb(160, 176, 198));
        _materialScanTime.FontSize = 11;
        _materialScanTime.TextAlignment = TextAlignment.Center;
        _materialScanTime.Margin = new Thickness(0, 3, 0, 0);
        var uploadBlock = new StackPanel { HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
        uploadBlock.Children.Add(actions);
        uploadBlock.Children.Add(_materialScanTime);
        DockPanel.SetDock(uploadBlock, Dock.Right);
        header.Children.Add(uploadBlock);

        var targetRow = new WrapPanel { VerticalAlignment = VerticalAlignment.Center };
        targetRow.Children.Add(new TextBlock
        {
            Text = "Target:",
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 8, 0),
            FontWeight = FontWeights.SemiBold
        });
        // Adds the needed-amount editors left to right in MaterialOrder. BuildNeededEditor also
        // registers each one in _required.
        foreach (var material in MaterialOrder)
        {
            targetRow.Children.Add(BuildNeededEditor(material));
        }
        header.Children.Add(targetRow);
        content.Children.Add(header);
        _scanStatus.Visibility = Visibility.Collapsed;
        _scanStatus.TextWrapping = TextWrapping.Wrap;
        _scanStatus.Margin = new Thickness(0, 0, 0, 8);
        content.Children.Add(_scanStatus);

        var calculatorGrid = new Grid();
        calculatorGrid.ColumnDefinitions.Add(new ColumnDefinition());
        calculatorGrid.ColumnDefinitions.Add(new ColumnDefinition());

        var leftPanel = new StackPanel();
        leftPanel.Children.Add(SectionTitle("Materials in Equipment"));
        leftPanel.Children.Add(BuildMaterialGrid());
        calculatorGrid.Children.Add(leftPanel);

        var rightPanel = new StackPanel { Margin = new Thickness(10, 0, 0, 0) };
        rightPanel.Children.Add(SectionTitle("Equipment material Chests"));
        rightPanel.Children.Add(BuildChestGrid());
        Grid.SetColumn(rightPanel, 1);
        calculatorGrid.Children.Add(rightPanel);
        content.Children.Add(calculatorGrid);
        content.Children.Add(BuildDailyMaterialSupport());
        content.Children.Add(BuildProductionPanel());
        content.Children.Add(_forecastStatus);

        var calculate = new Button
        {
            Content = "Save, Update and Recalculate",
            HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
            Padding = new Thickness(18, 7, 18, 7),
            Margin = new Thickness(0, 12, 0, 8),
            Background = TurquoiseBrush(),
            Foreground = Brushes.White
        };
        calculate.Click += Calculate_Click;
        content.Children.Add(calculate);
        content.Children.Add(_resultGrid);

        content.Children.Add(BuildDailyTransferPanel());

        // The order matters. Editors are filled by LoadCalculatorState before
        // HookCalculatorPersistence attaches its TextChanged and LostKeyboardFocus handlers.
        // Because of that, loading saved text neither discards a result nor triggers a save.
        RenderEmptyResult();
        LoadCalculatorState();
        RefreshForecast();
        HookCalculatorPersistence();
        // The static event would otherwise keep updating this window after it closes, so the
        // handler is detached again on Closed.
        MaterialRewardBalance.Changed += RewardBalanceChanged;
        Closed += (_, _) => MaterialRewardBalance.Changed -= RewardBalanceChanged;
        // Before closing, pending support days are saved and any shown result is pushed to the
        // checklist. An invalid duration cancels the close so the user can correct it, instead of
        // losing the result.
        Closing += (_, e) =>
        {
            SaveSupportDays();
            try
            {
                if (_lastResult != null)
                {
                    ApplyResultToDaily(_lastResult);
                }
            }
            catch (Exception exception)
            {
                e.Cancel = true;
                ToolDialog.Show(this, exception.Message, "Invalid crafting duration");
            }
        };
        // Runs after a close that was not cancelled and stores the final editor values.
        Closed += (_, _) => SaveCalculatorState();
    }

    private Grid BuildMaterialGrid()
    {
        // The grid has six columns (material plus five qualities) and five rows (header plus four
        // materials).
        var grid = NewTableGrid(6, 5, 108);
        AddCell(grid, "Material", 0, 0, true);
        for (var column = 0; column < 5; column++)
        {
            AddCell(grid, QualityLabel((MaterialQuality)column), 0, column + 1, true);
        }

        var row = 1;
        foreach (var material in MaterialOrder)
        {
            AddMaterialIconCell(grid, material, row, 0);
            for (var quality = 0; quality < 5; quality++)
            {
                // Each owned-stock editor is stored by material and quality so reading, loading
                // and merging can find it without searching the grid.
                _owned[(material, (MaterialQuality)quality)] = AddNumberEditor(grid, row, quality + 1);
            }
            row++;
        }
        return grid;
    }

    private Grid BuildChestGrid()
    {
        // The grid has six columns and three rows: the quality header, random chests and choice
        // chests.
        var grid = NewTableGrid(6, 3, 108);
        AddCell(grid, "", 0, 0, true);
        for (var quality = 0; quality < 5; quality++)
        {
            AddCell(grid, QualityLabel((MaterialQuality)quality), 0, quality + 1, true);
        }
        // This label marks the row whose counts the calculation treats as random chests. Its
        // meaning is expressed only by the caption here.
        AddCell(grid, "Random (÷4)", 1, 0, true);
        AddCell(grid, "Choice", 2, 0, true);
        for (var quality = 0; quality < 5; quality++)
        {
            var key = (MaterialQuality)quality;
            _randomChests[key] = AddNumberEditor(grid, 1, quality + 1);
            _choiceChests[key] = AddNumberEditor(grid, 2, quality + 1);
            // The five background colours are indexed by quality, so chest icons in column quality
            // + 1 take colours[quality].
            string[] colors = ["#FF686C72", "#FF237D38", "#FF1573A6", "#FF8432A0", "#FFB78016"];
            foreach (var (editor, row, prefix) in new[] { (_randomChests[key], 1, "random"), (_choiceChests[key], 2, "choice") })
            {
                // AddNumberEditor placed the editor straight into the grid. It is removed and
                // re-added inside a stack with a coloured chest icon above it, in the same cell.
                // The _randomChests and _choiceChests entries still point at the same TextBox.
                grid.Children.Remove(editor);
                var stack = new StackPanel { Margin = new Thickness(2) };
                stack.Children.Add(new Border
                {
                    Width = 30,
                    Height = 30,
                    Background = (Brush)new BrushConverter().ConvertFromString(colors[quality])!,
                    Child = new System.Windows.Controls.Image
                    {
                        Source = new System.Windows.Media.Imaging.BitmapImage(new Uri($"pack://application:,,,/ROK Notes;component/Resources/MaterialStock/{prefix}.png")),
                        Stretch = Stretch.Uniform
                    }
                });
                stack.Children.Add(editor);
                Grid.SetRow(stack, row);
                Grid.SetColumn(stack, quality + 1);
                grid.Children.Add(stack);
            }
        }
        return grid;
    }

    /// <summary>
    /// async void suits an event handler. A null selection means the picker was cancelled. While
    /// the scan runs, the button is disabled and relabelled. Success stamps LastScanUtc, applies
    /// and saves the values, and shows any scanner warnings in amber. Failure restores the button
    /// and shows the innermost exception both inline and in a dialog. The finally block re-enables
    /// the button in every case.
    /// </summary>
    private async void ScanScreenshots_Click(object? sender, RoutedEventArgs e)
    {
        using var selection = ScreenshotSelectionWindow.Select(this, "Select Equipment and Material Combination screenshots", allowMultiple: true);
        if (selection == null) return;
        _scanButton.IsEnabled = false;
        _scanButton.Content = "Processing running...";
        _scanButton.Background = GrayBrush();
        _scanButton.Foreground = TurquoiseBrush();
        _scanStatus.Visibility = Visibility.Collapsed;
        try
        {
            var scan = await MaterialScreenshotScanner.ScanIsolatedAsync(selection.Paths);
            // The calculator state may not exist yet, so it is created before LastScanUtc is
            // written to it.
            _account.Materials.Calculator ??= new MaterialCalculatorState();
            _account.Materials.Calculator.LastScanUtc = DateTimeOffset.UtcNow;
            ApplyScan(scan);
            UpdateMaterialScanTime();
            SaveCalculatorState();
            _scanButton.Content = "Screenshots processed";
            _scanButton.Background = new SolidColorBrush(Color.FromRgb(48, 153, 91));
            _scanButton.Foreground = Brushes.White;
            _scanButton.ToolTip = "Screenshots were processed successfully. Click to select a new screenshot set.";
            if (scan.Warnings.Count > 0)
            {
                // Each warning gets its own line, prefixed with "Warning: ".
                _scanStatus.Text = string.Join(Environment.NewLine, scan.Warnings.Select(warning => "Warning: " + warning));
                _scanStatus.Foreground = new SolidColorBrush(Color.FromRgb(245, 192, 88));
                _scanStatus.Visibility = Visibility.Visible;
            }
        }
        catch (Exception exception)
        {
            ResetUploadButton();
            _scanStatus.Text = exception.GetBaseException().Message;
            _scanStatus.Foreground = new SolidColorBrush(Color.FromRgb(245, 105, 105));
            _scanStatus.Visibility = Visibility.Visible;
            ToolDialog.Show(this, exception.GetBaseException().Message, "Material screenshot scan failed", image: MessageBoxImage.Error);
        }
        finally
        {
            _scanButton.IsEnabled = true;
        }
    }

    private void ResetUploadButton()
    {
        _scanButton.Content = "Upload Screenshots";
        _scanButton.Background = GrayBrush();
        _scanButton.Foreground = Brushes.White;
        _scanButton.ToolTip = "Upload the Equipment inventory screenshot and all visible Material & Blueprint Combination screenshots. Any number of screenshots is allowed; ROK Notes assigns recognized pages automatically.";
    }

    /// <summary>
    /// Writes scanned values into the editors and saves them. Throws when the scan recognised
    /// neither materials nor chests, and the caller reports that as a scan failure.
    /// </summary>
    private void ApplyScan(MaterialScreenshotScanResult scan)
    {
        if (!scan.HasMaterials && !scan.HasEquipmentChests)
        {
            throw new InvalidOperationException("No recognized material or Equipment Chest page to apply.");
        }
        var input = scan.Values;
        DailyMaterialSupport.Tick(_account, DateTimeOffset.UtcNow);
        // Untouched editors first receive the account's latest stock. A section the scan did not
        // cover, such as chests when only material pages were found, then keeps current values
        // rather than stale ones.
        MergeRewardStock();
        // The flag stays set through the save below. SaveCalculatorState then treats the scanned
        // values as the new reward baseline, and reward events arriving meanwhile are ignored.
        _applyingStockScan = true;
        try
        {
            // Only the sections the scanner recognised are overwritten. For example, a set of
            // material pages alone leaves the chest editors as they were.
            if (scan.HasMaterials)
            {
                foreach (var material in MaterialOrder)
                {
                    for (var quality = 0; quality < 5; quality++)
                    {
                        _owned[(material, (MaterialQuality)quality)].Text = input.Owned[material][quality].ToString(CultureInfo.InvariantCulture);
                    }
                }
            }
            if (scan.HasEquipmentChests)
            {
                for (var quality = 0; quality < 5; quality++)
                {
                    _randomChests[(MaterialQuality)quality].Text = input.RandomChests[quality].ToString(CultureInfo.InvariantCulture);
                    _choiceChests[(MaterialQuality)quality].Text = input.ChoiceChests[quality].ToString(CultureInfo.InvariantCulture);
                }
            }
            SaveCalculatorState();
        }
        finally
        {
            _applyingStockScan = false;
        }
    }

    /// <summary>
    /// ReadInput throws on the first invalid editor and focuses it. The exception is shown in a
    /// dialog and the previous result stays in place.
    /// </summary>
    private void Calculate_Click(object? sender, RoutedEventArgs e)
    {
        try
        {
            var result = MaterialCalculatorService.Calculate(ReadInput());
            // The result is applied before it is stored in _lastResult. The reference check in
            // ApplyResultToDaily therefore sees a new object and always writes this calculation to
            // the checklist.
            ApplyResultToDaily(result);
            _lastResult = result;
            RenderResult(result);
            ResetUploadButton();
            SaveCalculatorState();
        }
        catch (Exception exception)
        {
            ToolDialog.Show(this, exception.Message, "Invalid calculator value");
        }
    }

    /// <summary>
    /// Builds the service input from the editors with strict parsing. The target is fixed at Gold.
    /// Each needed amount is the typed value plus the wishlist share; for example, typed 3 with
    /// WishlistGray 384 gives 3 + 1.5 = 4.5.
    /// </summary>
    private MaterialCalculatorInput ReadInput()
    {
        var input = new MaterialCalculatorInput { TargetQuality = MaterialQuality.Gold };
        foreach (var material in MaterialOrder)
        {
            input.Required[material] = ReadNonNegative(_required[material], "Needed " + MaterialScreenshotScanner.Display(material));
            // Wishlist (Future To-do) contributions are added automatically, in 256ths of one Gold material.
            input.Required[material] += (decimal)(_account.Materials.Calculator.WishlistGray
                .ElementAtOrDefault(Array.IndexOf(MaterialOrder, material))) / 256m;
            for (var quality = 0; quality < 5; quality++)
            {
                input.Owned[material][quality] = ReadNonNegative(
                    _owned[(material, (MaterialQuality)quality)],
                    MaterialScreenshotScanner.Display(material) + " " + QualityLabel((MaterialQuality)quality));
            }
        }
        // Random and choice chest counts are read per quality into arrays indexed 0 to 4.
        for (var quality = 0; quality < 5; quality++)
        {
            input.RandomChests[quality] = ReadNonNegative(_randomChests[(MaterialQuality)quality], "Random " + QualityLabel((MaterialQuality)quality) + " Chests");
            input.ChoiceChests[quality] = ReadNonNegative(_choiceChests[(MaterialQuality)quality], "Choice " + QualityLabel((MaterialQuality)quality) + " Chests");
        }
        return input;
    }

    /// <summary>
    /// Rebuilds the result area with one card per result row in MaterialOrder in row 0, and a
    /// coloured summary line in row 1.
    /// </summary>
    private void RenderResult(MaterialCalculationResult result)
    {
        _resultGrid.Children.Clear();
        _resultGrid.RowDefinitions.Clear();
        _resultGrid.ColumnDefinitions.Clear();
        _resultGrid.ColumnDefinitions.Add(new ColumnDefinition());
        _resultGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        _resultGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        var cards = new WrapPanel { Margin = new Thickness(0, 2, 0, 5) };
        var cardBorders = new List<Border>();
        foreach (var row in result.Rows.OrderBy(row => Array.IndexOf(MaterialOrder, row.Material)))
        {
            var card = BuildResultCard(row, result.TargetQuality);
            cardBorders.Add(card);
            cards.Children.Add(card);
        }
        // Each card is measured at its fixed 430 width with unlimited height, then all cards are
        // given the tallest height. This keeps the wrapped tiles in even rows.
        foreach (var card in cardBorders)
        {
            card.Measure(new Size(430, double.PositiveInfinity));
        }
        var tileHeight = cardBorders.Max(card => card.DesiredSize.Height);
        foreach (var card in cardBorders)
        {
            card.Height = tileHeight;
        }
        Grid.SetRow(cards, 0);
        _resultGrid.Children.Add(cards);

        // Lists every quality with its remaining choice chests, such as "0 Normal, 2 Advanced, …",
        // including zeros.
        var choiceUsage = string.Join(", ", Enum.GetValues<MaterialQuality>()
            .Select(quality => $"{result.ChoiceChestsRemaining[(int)quality]} {QualityLabel(quality)}"));
        var warning = result.IsComplete ? "All materials reached - choice Chests remaining: " : "Materials still missing - choice Chests remaining: ";
        // Green means every material is reached and orange means something is still missing. The
        // same list of remaining chests follows in both cases.
        AddCell(_resultGrid, warning + choiceUsage, 1, 0, true, result.IsComplete ? new SolidColorBrush(Color.FromRgb(95, 225, 135)) : new SolidColorBrush(Color.FromRgb(255, 178, 88)), columnSpan: 1);
    }

    /// <summary>
    /// Builds one result tile. The material counts as ready when MissingGray is 0. Otherwise it
    /// shows the shortfall at the target quality, its Normal equivalent and the craft count. Only
    /// qualities with choice chests actually used are listed, or "none".
    /// </summary>
    private static Border BuildResultCard(MaterialCalculationRow row, MaterialQuality targetQuality)
    {
        var ready = row.MissingGray == 0;
        var accent = ready ? new SolidColorBrush(Color.FromRgb(70, 190, 112)) : new SolidColorBrush(Color.FromRgb(225, 100, 90));
        var choiceText = string.Join(", ", Enum.GetValues<MaterialQuality>()
            .Where(quality => row.ChoiceChestsUsed[(int)quality] > 0)
            .Select(quality => $"{row.ChoiceChestsUsed[(int)quality]} {QualityLabel(quality)}"));
        if (choiceText.Length == 0) choiceText = "none";
        var text = new StackPanel { Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        text.Children.Add(new TextBlock { Text = MaterialScreenshotScanner.Display(row.Material), FontWeight = FontWeights.SemiBold, FontSize = 14 });
        text.Children.Add(new TextBlock { Text = $"Needed: {row.Required}  |  Available: {row.AvailableAtTarget}", Foreground = Brushes.WhiteSmoke });
        text.Children.Add(new TextBlock { Text = ready ? "Ready" : $"Missing: {row.MissingAtTarget} {QualityLabel(targetQuality)} = {row.MissingGray} Normal | Craft 15x: {row.Craftings}", Foreground = accent, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap });
        text.Children.Add(new TextBlock { Text = "Choice Chests used: " + choiceText, Foreground = new SolidColorBrush(Color.FromRgb(160, 176, 198)), TextWrapping = TextWrapping.Wrap });
        var content = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        content.Children.Add(CreateMaterialIcon(row.Material, 54));
        content.Children.Add(text);
        return new Border
        {
            Child = content,
            Background = new SolidColorBrush(Color.FromRgb(39, 44, 52)),
            BorderBrush = accent,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(7),
            Margin = new Thickness(0, 0, 8, 8),
            Width = 430
        };
    }

    /// <summary>
    /// Replaces any result with a single instruction cell. It is used at start-up, after a reset,
    /// and when an input change invalidates the shown result.
    /// </summary>
    private void RenderEmptyResult()
    {
        _resultGrid.Children.Clear();
        _resultGrid.RowDefinitions.Clear();
        _resultGrid.ColumnDefinitions.Clear();
        _resultGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        _resultGrid.ColumnDefinitions.Add(new ColumnDefinition());
        AddCell(_resultGrid, "Enter requirements, upload the screenshots, review the detected values, then calculate.", 0, 0, false);
    }

    /// <summary>
    /// Creates the icon and editor for one needed amount and registers the editor in _required.
    /// When the wishlist adds a positive Gold amount, that amount is shown in gold after the
    /// editor. For example, WishlistGray 64 gives 64 / 256 = 0.25 and shows " + 0.25".
    /// </summary>
    private Border BuildNeededEditor(MaterialKind material)
    {
        var stack = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        stack.Children.Add(CreateMaterialIcon(material, 38));
        // Animal Bone, the last item, gets a wider editor and no right margin.
        var editor = CreateNumberEditor(material == MaterialKind.AnimalBone ? 58 : 50);
        editor.Height = 32;
        editor.ToolTip = "Needed " + MaterialScreenshotScanner.Display(material);
        _required[material] = editor;
        stack.Children.Add(editor);
        var wished = (decimal)(_account.Materials.Calculator.WishlistGray
            .ElementAtOrDefault(Array.IndexOf(MaterialOrder, material))) / 256m;
        if (wished > 0)
        {
            stack.Children.Add(new TextBlock
            {
                Text = $" + {wished:0.########}",
                Foreground = Brushes.Gold,
                VerticalAlignment = VerticalAlignment.Center,
                ToolTip = "Wishlist target (Gold equivalent). Added automatically; completing the Future To-do removes this contribution."
            });
        }
        var border = new Border
        {
            Child = stack,
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(1),
            Margin = new Thickness(0, 0, material == MaterialKind.AnimalBone ? 0 : 9, 0),
            ToolTip = MaterialScreenshotScanner.Display(material)
        };
        return border;
    }

    /// <summary>
    /// Builds the pack-duration editors and the status line that reports checklist updates.
    /// </summary>
    private Border BuildDailyTransferPanel()
    {
        var panel = new StackPanel { Margin = new Thickness(0, 7, 0, 0) };
        panel.Children.Add(new TextBlock
        {
            Text = "Crafting time for one 15-material pack",
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 0, 0, 5)
        });
        var duration = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        duration.Children.Add(_durationHours);
        duration.Children.Add(DurationLabel("h"));
        duration.Children.Add(_durationMinutes);
        duration.Children.Add(DurationLabel("min"));
        duration.Children.Add(_durationSeconds);
        duration.Children.Add(DurationLabel("sec"));
        panel.Children.Add(duration);
        _applyResultStatus.Text = "Calculate to update packs, crafting selections and duration in Daily Checklist.";
        _applyResultStatus.Margin = new Thickness(0, 9, 0, 0);
        _applyResultStatus.TextWrapping = TextWrapping.Wrap;
        _applyResultStatus.Foreground = Brushes.WhiteSmoke;
        panel.Children.Add(_applyResultStatus);
        return new Border
        {
            Child = panel,
            Background = new SolidColorBrush(Color.FromRgb(39, 44, 52)),
            BorderBrush = new SolidColorBrush(Color.FromRgb(60, 68, 80)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(10),
            Margin = new Thickness(0, 8, 0, 12)
        };
    }

    /// <summary>
    /// Validates the duration and converts it to seconds. Minutes and seconds must be at most 59,
    /// while hours have no upper limit. For example, 1 h 30 min 15 s gives 5415.
    /// </summary>
    private void ApplyResultToDaily(MaterialCalculationResult result)
    {
        var hours = ReadNonNegative(_durationHours, "Hours");
        var minutes = ReadNonNegative(_durationMinutes, "Minutes");
        var seconds = ReadNonNegative(_durationSeconds, "Seconds");
        if (minutes > 59 || seconds > 59)
        {
            throw new InvalidOperationException("Minutes and seconds must be between 0 and 59.");
        }
        // checked arithmetic makes a huge hour value throw OverflowException rather than wrap
        // around. For example, 600000 hours is 2,160,000,000 seconds, which exceeds int.MaxValue.
        // Callers catch the exception and show its message.
        var packetDurationSeconds = checked(hours * 3600 + minutes * 60 + seconds);

        // Writing to the checklist is skipped only when this exact result was already applied and
        // the duration equals the one already stored on the account. This avoids repeated writes
        // on close or on focus loss.
        if (!ReferenceEquals(result, _lastResult) || packetDurationSeconds != _account.Materials.PacketDurationSeconds)
        {
            MaterialCalculatorService.ApplyToChecklist(_account.Materials, result, packetDurationSeconds, DateTimeOffset.UtcNow);
        }
        // A zero duration with missing materials cannot give a ready time, so the message asks for
        // the duration. All other cases report a full update.
        _applyResultStatus.Text = packetDurationSeconds == 0 && !result.IsComplete
            ? "Packs and crafting selections saved. Enter the pack duration to calculate the ready time."
            : "Daily Checklist updated: packs, crafting selections and duration saved.";
        _applyResultStatus.Foreground = new SolidColorBrush(Color.FromRgb(140, 219, 164));
    }

    /// <summary>
    /// Fills every editor from saved state, creating that state if it is absent and forcing the
    /// target to Gold. NonNegativeAt turns missing or negative saved entries into 0. The snapshot
    /// is taken afterwards, so the loaded text counts as untouched.
    /// </summary>
    private void LoadCalculatorState()
    {
        var calculator = _account.Materials.Calculator ?? (_account.Materials.Calculator = new MaterialCalculatorState());
        calculator.TargetQuality = (int)MaterialQuality.Gold;
        foreach (var material in MaterialOrder)
        {
            var materialIndex = Array.IndexOf(MaterialOrder, material);
            _required[material].Text = NonNegativeAt(calculator.Required, materialIndex).ToString(CultureInfo.InvariantCulture);
            for (var quality = 0; quality < 5; quality++)
            {
                _owned[(material, (MaterialQuality)quality)].Text = NonNegativeAt(calculator.Owned?.ElementAtOrDefault(materialIndex), quality).ToString(CultureInfo.InvariantCulture);
            }
        }
        for (var quality = 0; quality < 5; quality++)
        {
            _randomChests[(MaterialQuality)quality].Text = NonNegativeAt(calculator.RandomChests, quality).ToString(CultureInfo.InvariantCulture);
            _choiceChests[(MaterialQuality)quality].Text = NonNegativeAt(calculator.ChoiceChests, quality).ToString(CultureInfo.InvariantCulture);
        }
        // The calculator's own duration is used once it has been saved or is positive. Otherwise
        // the account's PacketDurationSeconds seeds the editors.
        var savedSeconds = calculator.HasSavedDuration || calculator.PacketDurationSeconds > 0
            ? calculator.PacketDurationSeconds
            : _account.Materials.PacketDurationSeconds;
        var duration = TimeSpan.FromSeconds(Math.Max(0, savedSeconds));
        // TotalHours is truncated rather than wrapped at 24. For example, 90000 s shows 25 h 0 min
        // 0 s, and 5430 s shows 1 h 30 min 30 s.
        _durationHours.Text = ((int)duration.TotalHours).ToString(CultureInfo.InvariantCulture);
        _durationMinutes.Text = duration.Minutes.ToString(CultureInfo.InvariantCulture);
        _durationSeconds.Text = duration.Seconds.ToString(CultureInfo.InvariantCulture);
        UpdateMaterialScanTime();
        RememberDisplayedStock();
        LoadSupportState();
        LoadProductionState();
    }

    /// <summary>
    /// Writes all editors to the calculator state with lenient parsing, so invalid text becomes 0.
    /// It then reconfigures production and reloads the checkboxes, resets the reward baseline when
    /// needed, retakes the snapshot, refreshes the forecast and notifies the owner.
    /// </summary>
    private void SaveCalculatorState()
    {
        // The reward merge runs before the change check, so untouched editors pick up the latest
        // values and their snapshots move with them. After that, only editors the user typed into
        // differ from the snapshot.
        if (!_applyingStockScan)
        {
            MergeRewardStock();
        }
        var calculator = _account.Materials.Calculator ?? (_account.Materials.Calculator = new MaterialCalculatorState());
        // A deliberate screenshot scan replaces the observed-reward baseline; ordinary input edits preserve it.
        var referenceManuallyChanged = _applyingStockScan || _displayedStock.Any(pair => pair.Key.Text != pair.Value);
        calculator.TargetQuality = (int)MaterialQuality.Gold;
        calculator.Required = MaterialOrder.Select(material => ReadEditorOrZero(_required[material])).ToArray();
        calculator.Owned = MaterialOrder.Select(material => Enum.GetValues<MaterialQuality>().Select(quality => ReadEditorOrZero(_owned[(material, quality)])).ToArray()).ToArray();
        calculator.RandomChests = Enum.GetValues<MaterialQuality>().Select(quality => ReadEditorOrZero(_randomChests[quality])).ToArray();
        calculator.ChoiceChests = Enum.GetValues<MaterialQuality>().Select(quality => ReadEditorOrZero(_choiceChests[quality])).ToArray();
        // Hours are multiplied as long so a large entry cannot overflow before the clamp. For
        // example, 1 h 2 min 3 s gives 3723 seconds.
        var seconds = ReadEditorOrZero(_durationHours) * 3600L + ReadEditorOrZero(_durationMinutes) * 60L + ReadEditorOrZero(_durationSeconds);
        calculator.PacketDurationSeconds = (int)Math.Min(int.MaxValue, seconds);
        calculator.HasSavedDuration = true;
        // Production is reconfigured with the unchanged producing index and the duration just
        // saved, so the production rate follows edits to the pack time.
        MaterialProduction.Configure(_account, _account.Materials.ProducingMaterialIndex, calculator.PacketDurationSeconds, DateTimeOffset.UtcNow);
        LoadProductionState();
        // The baseline is reset after a scan or manual stock edit, or when no baseline exists yet.
        if (referenceManuallyChanged || calculator.RewardBaselineUtc == null)
        {
            MaterialRewardBalance.ResetBaseline(calculator, DateTimeOffset.UtcNow);
        }
        RememberDisplayedStock();
        RefreshForecast();
        _accountChanged();
    }

    /// <summary>
    /// Records the current text of every stock editor as untouched. Required and duration editors
    /// are not included.
    /// </summary>
    private void RememberDisplayedStock()
    {
        foreach (var editor in _owned.Values.Concat(_randomChests.Values).Concat(_choiceChests.Values))
        {
            _displayedStock[editor] = editor.Text;
        }
    }

    /// <summary>
    /// Copies saved calculator stock into each editor the user has not changed since the last
    /// snapshot. Owned is indexed by material position in MaterialOrder and then by quality 0 to 4.
    /// Chests are indexed by quality only.
    /// </summary>
    private void MergeRewardStock()
    {
        var calculator = _account.Materials.Calculator;
        for (var material = 0; material < MaterialOrder.Length; material++)
        {
            for (var quality = 0; quality < 5; quality++)
            {
                UpdateEditor(_owned[(MaterialOrder[material], (MaterialQuality)quality)], calculator.Owned[material][quality]);
            }
        }
        for (var quality = 0; quality < 5; quality++)
        {
            UpdateEditor(_randomChests[(MaterialQuality)quality], calculator.RandomChests[quality]);
            UpdateEditor(_choiceChests[(MaterialQuality)quality], calculator.ChoiceChests[quality]);
        }
    }

    /// <summary>
    /// Overwrites the editor only when it is in the snapshot and still shows the recorded text, and
    /// keeps the snapshot in step. For example, if the editor shows "12" and was recorded as "12",
    /// a value of 15 makes it show "15". If the user had typed "20", the 20 is kept.
    /// </summary>
    private void UpdateEditor(TextBox editor, int value)
    {
        if (_displayedStock.TryGetValue(editor, out var displayed) && editor.Text == displayed)
        {
            editor.Text = value.ToString(CultureInfo.InvariantCulture);
            _displayedStock[editor] = editor.Text;
        }
    }

    /// <summary>
    /// Reacts to reward stock changes for this window's account only, and not during a scan. The
    /// result is recalculated from the saved calculator state and shown.
    /// </summary>
    private void RewardBalanceChanged(AccountSettings account)
    {
        if (!ReferenceEquals(account, _account) || _applyingStockScan) return;
        MergeRewardStock();
        LoadSupportState();
        // The calculation runs after the merge. Editor texts changed by the merge fire
        // TextChanged, which clears _lastResult, and this assignment then sets the new result.
        _lastResult = MaterialCalculatorService.Calculate(_account.Materials.Calculator);
        RefreshForecast();
        RenderResult(_lastResult);
        _applyResultStatus.Text = "Reward stock updated. Material requirements and crafting time recalculated automatically.";
        _applyResultStatus.Foreground = new SolidColorBrush(Color.FromRgb(140, 219, 164));
    }

    /// <summary>
    /// Recomputes the forecast for the account, then shows two ready times: one with the remaining
    /// supply days, and one with supply that never ends.
    /// </summary>
    private void RefreshForecast()
    {
        MaterialForecast.Refresh(_account, DateTimeOffset.UtcNow);
        // A null time means no completion, a past time shows "Ready", and a future time shows
        // local date and time plus days left. For example, 36 hours ahead shows "(in 1.5 days)".
        string Format(DateTimeOffset? at) => at == null
            ? "No completion within 100 years at these rates"
            : at.Value <= DateTimeOffset.UtcNow ? "Ready" : $"{at.Value.ToLocalTime():dd.MM.yyyy HH:mm} (in {(at.Value - DateTimeOffset.UtcNow).TotalDays:N1} days)";
        _forecastStatus.Text =
            $"With current Supply ({(_account.Materials.DailySupportEnabled ? _account.Materials.DailySupportDaysRemaining : 0)} days left): {Format(_account.Materials.EstimatedReadyUtc)}\n" +
            $"With permanent Supply: {Format(_account.Materials.PermanentSupplyReadyUtc)}";
    }

    /// <summary>
    /// Builds four checkboxes acting as a single choice. Checking one makes it the producing
    /// material. Unchecking the current one pauses production. LoadProductionState then clears the
    /// others.
    /// </summary>
    private FrameworkElement BuildProductionPanel()
    {
        var panel = new StackPanel { Margin = new Thickness(0, 8, 0, 12) };
        panel.Children.Add(SectionTitle("Currently producing"));
        var row = new WrapPanel();
        // These names must stay in the same order as MaterialOrder, because the checkbox index is
        // stored as ProducingMaterialIndex.
        string[] names = ["Leather", "Iron Ore", "Ebony", "Animal Bone"];
        for (var index = 0; index < names.Length; index++)
        {
            // The for-loop variable is shared by all iterations, so each handler captures its own
            // copy of the index.
            var selected = index;
            var check = new CheckBox
            {
                Content = names[index],
                Foreground = Brushes.WhiteSmoke,
                Margin = new Thickness(0, 4, 18, 4)
            };
            _productionChoices.Add(check);
            row.Children.Add(check);
            check.Checked += (_, _) => SelectProduction(selected);
            check.Unchecked += (_, _) =>
            {
                // The handler pauses production only when the user unchecks the material that is
                // currently producing. It does nothing when the box is cleared by a reload, or
                // when another material was already selected.
                if (!_loadingProduction && _account.Materials.ProducingMaterialIndex == selected) SelectProduction(null);
            };
        }
        panel.Children.Add(row);
        panel.Children.Add(_productionStatus);
        return panel;
    }

    /// <summary>
    /// Saves the editors first so the stored pack duration is current, then sets the new producing
    /// material with that duration. The guard stops re-entry from checkbox changes made
    /// programmatically while state is loading.
    /// </summary>
    private void SelectProduction(int? index)
    {
        if (_loadingProduction) return;
        SaveCalculatorState();
        MaterialProduction.Configure(_account, index, _account.Materials.Calculator.PacketDurationSeconds, DateTimeOffset.UtcNow);
        LoadProductionState();
        _accountChanged();
    }

    /// <summary>
    /// Sets each checkbox from ProducingMaterialIndex with handlers suppressed, then explains the
    /// production rate. The materials figure is the pack count times 15; for example, 24 packs
    /// shows 360 materials.
    /// </summary>
    private void LoadProductionState()
    {
        _loadingProduction = true;
        for (var index = 0; index < _productionChoices.Count; index++)
        {
            _productionChoices[index].IsChecked = _account.Materials.ProducingMaterialIndex == index;
        }
        _loadingProduction = false;
        var packetSeconds = _account.Materials.Calculator.PacketDurationSeconds;
        var packsPerDay = MaterialProduction.DailyPacks(packetSeconds);
        _productionStatus.Text = "Select one material, or uncheck to pause. At each UTC day change: floor(24h / pack duration) × 15 gray materials. " +
            (packetSeconds > 0 ? $"Current estimate: {packsPerDay:N0} packs = {packsPerDay * 15:N0} materials per day. " : "Enter a positive pack duration to credit production. ") +
            "First credit at the next day change; missed days are caught up. Partial packs are discarded each day.";
    }

    /// <summary>
    /// Builds the supply indicator and the editable days field. The field saves when it loses focus
    /// or on Enter, and the Enter key is marked handled.
    /// </summary>
    private FrameworkElement BuildDailyMaterialSupport()
    {
        var panel = new StackPanel
        {
            Margin = new Thickness(0, 12, 0, 4),
            Children = { _supportEnabled }
        };
        var days = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        _supportDays.ToolTip = "Correct remaining days without changing material stock. Press Enter or leave the field to save. Set 0 to deactivate.";
        _supportDays.LostKeyboardFocus += (_, _) => SaveSupportDays();
        _supportDays.KeyDown += (_, e) =>
        {
            if (e.Key != Key.Enter) return;
            SaveSupportDays();
            e.Handled = true;
        };
        days.Children.Add(_supportDays);
        days.Children.Add(new TextBlock
        {
            Text = "days remaining",
            Foreground = Brushes.Silver,
            VerticalAlignment = VerticalAlignment.Center
        });
        panel.Children.Add(days);

        return panel;
    }

    /// <summary>
    /// Refreshes the indicator and the days field from the account. The field is left alone while
    /// it has focus and holds text different from what was last shown, so typing is not overwritten
    /// by reward events.
    /// </summary>
    private void LoadSupportState()
    {
        var materials = _account.Materials;
        _supportEnabled.IsChecked = materials.DailySupportEnabled;
        if (_supportDays.Text != _displayedSupportDays && _supportDays.IsKeyboardFocusWithin) return;
        _displayedSupportDays = materials.DailySupportDaysRemaining.ToString(CultureInfo.InvariantCulture);
        _supportDays.Text = _displayedSupportDays;
    }

    /// <summary>
    /// Applies a typed day count. Unchanged text does nothing. Text that cannot be parsed reverts,
    /// and NumberStyles.None also rejects signs such as "-3". A positive value enables supply and 0
    /// disables it. Both stamp today's UTC date as the last supply day.
    /// </summary>
    private void SaveSupportDays()
    {
        if (_supportDays.Text == _displayedSupportDays) return;
        if (!int.TryParse(_supportDays.Text.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var days))
        {
            _supportDays.Text = _displayedSupportDays;
            LoadSupportState();
            return;
        }
        var materials = _account.Materials;
        // The account is only written when the count or the enabled state would actually change.
        // Otherwise the text is just normalised, so "007" becomes "7".
        if (days != materials.DailySupportDaysRemaining || materials.DailySupportEnabled != days > 0)
        {
            materials.DailySupportDaysRemaining = days;
            materials.DailySupportEnabled = days > 0;
            materials.DailySupportLastDayUtc = DateOnly.FromDateTime(DateTimeOffset.UtcNow.UtcDateTime);
            RefreshForecast();
            _accountChanged();
        }
        _displayedSupportDays = materials.DailySupportDaysRemaining.ToString(CultureInfo.InvariantCulture);
        _supportDays.Text = _displayedSupportDays;
        LoadSupportState();
    }

    /// <summary>
    /// Replaces the saved calculator with a fresh state and zeroes every editor, including the
    /// duration fields, then saves. Setting the texts fires TextChanged, which writes "Inputs
    /// changed" to the status line. The reset message below overwrites it.
    /// </summary>
    private void ResetCalculator_Click(object? sender, RoutedEventArgs e)
    {
        _account.Materials.Calculator = new MaterialCalculatorState();
        foreach (var editor in _required.Values.Concat(_owned.Values).Concat(_randomChests.Values).Concat(_choiceChests.Values))
        {
            editor.Text = "0";
        }
        _durationHours.Text = "0";
        _durationMinutes.Text = "0";
        _durationSeconds.Text = "0";
        _lastResult = null;
        _applyResultStatus.Text = "Calculator reset. Calculate to update Daily Checklist.";
        _applyResultStatus.Foreground = Brushes.WhiteSmoke;
        _scanStatus.Visibility = Visibility.Collapsed;
        ResetUploadButton();
        RenderEmptyResult();
        // The fresh state has no reward baseline, so this save starts a new one. The scan-time
        // label is refreshed afterwards to show that change.
        SaveCalculatorState();
        UpdateMaterialScanTime();
    }

    /// <summary>
    /// Attaches the saving and invalidation handlers after the initial load. Duration editors have
    /// no TextChanged handler, so editing them keeps the shown result valid.
    /// </summary>
    private void HookCalculatorPersistence()
    {
        foreach (var editor in _required.Values.Concat(_owned.Values).Concat(_randomChests.Values).Concat(_choiceChests.Values))
        {
            editor.LostKeyboardFocus += (_, _) => SaveCalculatorState();
            // Any change to a stock or required value makes the shown result stale. The result is
            // dropped and the area shows the placeholder until the next calculation.
            editor.TextChanged += (_, _) =>
            {
                var hadResult = _lastResult != null;
                _lastResult = null;
                if (hadResult) RenderEmptyResult();
                _applyResultStatus.Text = "Inputs changed. Calculate to update Daily Checklist.";
                _applyResultStatus.Foreground = Brushes.WhiteSmoke;
            };
        }
        foreach (var editor in new[] { _durationHours, _durationMinutes, _durationSeconds })
        {
            // On leaving a duration field, the shown result is pushed again with the new time and
            // state is saved. Errors such as minutes above 59 appear in the status line instead of
            // a dialog.
            editor.LostKeyboardFocus += (_, _) =>
            {
                try
                {
                    if (_lastResult != null) ApplyResultToDaily(_lastResult);
                    SaveCalculatorState();
                }
                catch (Exception exception)
                {
                    _applyResultStatus.Text = exception.Message;
                    _applyResultStatus.Foreground = new SolidColorBrush(Color.FromRgb(245, 192, 88));
                }
            };
        }
    }

    /// <summary>
    /// Shows the last scan time in UTC, and appends when reward tracking started if a baseline
    /// exists.
    /// </summary>
    private void UpdateMaterialScanTime()
    {
        var last = _account.Materials.Calculator?.LastScanUtc;
        _materialScanTime.Text = last == null
            ? "Materials last read: never"
            : $"Materials last read: {last.Value.ToUniversalTime():dd.MM.yyyy HH:mm}";
        if (_account.Materials.Calculator?.RewardBaselineUtc is { } baseline)
        {
            _materialScanTime.Text += $" · Reward tracking since {baseline.ToUniversalTime():dd.MM.yyyy HH:mm} UTC (barbarians + checked Daily Chests)";
        }
    }

    /// <summary>
    /// Returns 0 for a null array, an index past its end, or a negative entry. For example, [3, -2]
    /// at index 1 or index 5 both give 0.
    /// </summary>
    private static int NonNegativeAt(int[]? values, int index) => Math.Max(0, values?.ElementAtOrDefault(index) ?? 0);

    /// <summary>
    /// The lenient counterpart of ReadNonNegative, used for saving. Surrounding spaces are trimmed,
    /// but any text that fails to parse, such as "1,5" or "-2", is stored as 0 without an error.
    /// </summary>
    private static int ReadEditorOrZero(TextBox editor)
    {
        return int.TryParse(editor.Text.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var value)
            ? Math.Max(0, value)
            : 0;
    }

    private static TextBlock DurationLabel(string text) => new()
    {
        Text = text,
        VerticalAlignment = VerticalAlignment.Center,
        Margin = new Thickness(5, 0, 10, 0),
        Foreground = new SolidColorBrush(Color.FromRgb(160, 176, 198))
    };

    private static void AddMaterialIconCell(Grid grid, MaterialKind material, int row, int column)
    {
        var border = new Border
        {
            Background = new SolidColorBrush(Color.FromRgb(39, 44, 52)),
            BorderBrush = new SolidColorBrush(Color.FromRgb(60, 68, 80)),
            BorderThickness = new Thickness(0.5),
            Padding = new Thickness(4),
            Child = CreateMaterialIcon(material, 38),
            ToolTip = MaterialScreenshotScanner.Display(material)
        };
        Grid.SetRow(border, row);
        Grid.SetColumn(border, column);
        grid.Children.Add(border);
    }

    /// <summary>
    /// Maps the material to its resource image and inserts "-4" before the extension, so Leather
    /// loads "leather-4.png". A kind outside the four throws.
    /// </summary>
    private static System.Windows.Controls.Image CreateMaterialIcon(MaterialKind material, double size)
    {
        var file = material switch
        {
            MaterialKind.Leather => "leather.png",
            MaterialKind.IronOre => "iron-ore.png",
            MaterialKind.Ebony => "ebony.png",
            MaterialKind.AnimalBone => "animal-bone.png",
            _ => throw new ArgumentOutOfRangeException(nameof(material))
        };
        return new System.Windows.Controls.Image
        {
            Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/ROK Notes;component/Resources/MaterialStock/" + file.Replace(".png", "-4.png"), UriKind.Absolute)),
            Width = size,
            Height = size,
            Stretch = Stretch.Uniform,
            Margin = new Thickness(4),
            ToolTip = MaterialScreenshotScanner.Display(material)
        };
    }

    /// <summary>
    /// Gives the display name of each quality. Any other value falls back to the enum name.
    /// </summary>
    private static string QualityLabel(MaterialQuality quality) => quality switch
    {
        MaterialQuality.Gray => "Normal",
        MaterialQuality.Green => "Advanced",
        MaterialQuality.Blue => "Elite",
        MaterialQuality.Purple => "Epic",
        MaterialQuality.Gold => "Legendary",
        _ => quality.ToString()
    };

    private static SolidColorBrush TurquoiseBrush() => new(Color.FromRgb(20, 150, 165));
    private static SolidColorBrush GrayBrush() => new(Color.FromRgb(82, 87, 94));

    /// <summary>
    /// The first column has a fixed width for labels or icons. The remaining columns share the rest
    /// as star columns, and rows size to their content.
    /// </summary>
    private static Grid NewTableGrid(int columns, int rows, double firstColumnWidth)
    {
        var grid = new Grid { Margin = new Thickness(0, 2, 0, 8) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(firstColumnWidth) });
        for (var i = 1; i < columns; i++) grid.ColumnDefinitions.Add(new ColumnDefinition());
        for (var i = 0; i < rows; i++) grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        return grid;
    }

    private static TextBlock SectionTitle(string text) => new()
    {
        Text = text,
        FontSize = 15,
        FontWeight = FontWeights.SemiBold,
        Margin = new Thickness(0, 8, 0, 4)
    };

    /// <summary>
    /// Places a 42-pixel-high number editor into the given cell and returns it so the caller can
    /// register it.
    /// </summary>
    private static TextBox AddNumberEditor(Grid grid, int row, int column)
    {
        var editor = CreateNumberEditor(42);
        editor.Height = 42;
        editor.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetRow(editor, row);
        Grid.SetColumn(editor, column);
        grid.Children.Add(editor);
        return editor;
    }

    /// <summary>
    /// Creates a centred number box that starts at "0". The whole text is selected on focus. A
    /// first click on an unfocused box is swallowed and replaced by Focus(), so placing the caret
    /// does not undo the selection. Typed input containing any non-digit character is rejected.
    /// </summary>
    private static TextBox CreateNumberEditor(double minWidth)
    {
        var editor = new TextBox
        {
            Text = "0",
            TextAlignment = TextAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            Background = new SolidColorBrush(Color.FromRgb(53, 58, 67)),
            Foreground = Brushes.White,
            BorderBrush = new SolidColorBrush(Color.FromRgb(75, 84, 98)),
            MinWidth = minWidth
        };
        editor.GotKeyboardFocus += (_, _) => editor.SelectAll();
        editor.PreviewMouseLeftButtonDown += (_, args) =>
        {
            if (editor.IsKeyboardFocusWithin) return;
            args.Handled = true;
            editor.Focus();
        };
        editor.PreviewTextInput += (_, args) => args.Handled = args.Text.Any(character => !char.IsDigit(character));
        return editor;
    }

    /// <summary>
    /// Adds a bordered text cell. Bold header cells do not wrap and plain cells do. The optional
    /// brush and column span serve the result summary line.
    /// </summary>
    private static void AddCell(Grid grid, string text, int row, int column, bool bold, Brush? foreground = null, int columnSpan = 1)
    {
        var border = new Border
        {
            Background = new SolidColorBrush(Color.FromRgb(39, 44, 52)),
            BorderBrush = new SolidColorBrush(Color.FromRgb(60, 68, 80)),
            BorderThickness = new Thickness(0.5),
            Padding = new Thickness(7, 5, 7, 5)
        };
        var block = new TextBlock
        {
            Text = text,
            FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal,
            Foreground = foreground ?? Brushes.WhiteSmoke,
            TextWrapping = bold ? TextWrapping.NoWrap : TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center
        };
        border.Child = block;
        Grid.SetRow(border, row);
        Grid.SetColumn(border, column);
        Grid.SetColumnSpan(border, columnSpan);
        grid.Children.Add(border);
    }

    /// <summary>
    /// Strict parsing for calculation. Unparsable text focuses the offending editor and throws with
    /// the given label. Calculate_Click and ApplyResultToDaily's callers turn that into a message.
    /// </summary>
    private static int ReadNonNegative(TextBox editor, string label)
    {
        if (!int.TryParse(editor.Text.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var value) || value < 0)
        {
            editor.Focus();
            throw new InvalidOperationException(label + " must be a whole number of 0 or more.");
        }
        return value;
    }
}
