/*
 * Helpers and checks for the internal smoke test run. A failed Assert throws
 * InvalidOperationException carrying its message. The small factories build OCR rows and farm
 * records for other checks. The preview methods render WPF views that were never shown into PNG
 * files through SavePng, which does its own layout pass first. Each Test method builds its own
 * models or controls and asserts on the behaviour of one service or view.
 */
using System.Drawing;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using RokAccountNotes.Models;
using RokAccountNotes.Views;

namespace RokAccountNotes.Services;

internal static partial class InternalSmokeTestRunner
{
    /// <summary>Ends the run with the message when a checked behaviour does not hold.</summary>
    private static void Assert(bool condition, string message)
    {
        // The check fails by throwing, so the first failing Assert stops the rest of the calling
        // check and carries its message to whatever catches it.
        if (!condition) throw new InvalidOperationException(message);
    }

    /// <summary>An OCR row across the 300 px test page, 14 px high at y.</summary>
    private static EquipmentScreenshotScanner.OcrLine Line(string text, int y) =>
        new(text, new Rectangle(0, y, 300, 14));

    /// <summary>A cached website farm of the given connection and owner.</summary>
    private static FarmCacheEntry Cached(string websiteConnectionId, string mainRokId, string rokId, string name) =>
        new() { WebsiteConnectionId = websiteConnectionId, MainRokId = mainRokId, RokId = rokId, Name = name };

    /// <summary>A farm as the website returns it for the given connection and owner.</summary>
    private static WebsiteFarm Farm(string websiteConnectionId, string mainRokId, string rokId, string name) =>
        new() { WebsiteConnectionId = websiteConnectionId, MainRokId = mainRokId, RokId = rokId, Name = name };

    /// <summary>
    /// Renders the account's notes at 1000x650 with one section shown, numbered as in
    /// AccountNotesControl.SelectSection: -1 is the Overview tab, 1 Troops, 2 Commanders and 3
    /// Equipment.
    /// </summary>
    private static void RenderAccountPreview(AccountSettings account, string output, int section)
    {
        var view = new AccountNotesControl(account, [], () => { }, null, null, null, null, null, null)
        {
            // The explicit background keeps the Pbgra32 bitmap from having transparent areas
            // behind the notes.
            Width = 1000, Height = 650, Background = System.Windows.Media.Brushes.Black
        };
        // SelectSection reports whether the section could be shown, and a false result fails the
        // run before any file is written.
        Assert(view.SelectSection(section), $"preview section {section} must be shown");
        SavePng(view, output);
    }

    /// <summary>Checks the commander portraits, then renders the commander catalog window's content.</summary>
    public static void RenderCatalogPreview(string output)
    {
        CommanderCatalogSmokeChecks.TestPortraitImport();
        var window = new CommanderCatalogWindow(AppConfiguration.CreateDefault(), () => { });
        // The content moves into a plain border, because a window that was never shown renders
        // nothing; the border keeps the window's size and colours.
        var content = (UIElement)window.Content;
        // WPF allows an element only one logical parent, so the content must leave the window
        // before the border can take it as its Child.
        window.Content = null;
        var page = new Border { Width = window.Width, Height = window.Height, Background = window.Background, Child = content };
        // The border is outside the window, so the window's foreground is set again on it as the
        // inherited text colour.
        TextElement.SetForeground(page, window.Foreground);
        SavePng(page, output);
    }

    /// <summary>Lays out the element at its set size and writes it to path as a 96 DPI PNG.</summary>
    private static void SavePng(FrameworkElement view, string path)
    {
        // The element sits in no shown window, so no layout pass happens on its own; without
        // Measure and Arrange, ActualWidth and ActualHeight stay 0 and the bitmap has no size.
        view.Measure(new System.Windows.Size(view.Width, view.Height));
        view.Arrange(new Rect(0, 0, view.Width, view.Height));
        view.UpdateLayout();
        // At 96 DPI one device-independent unit is one pixel, so a 1000x650 view gives a 1000x650
        // image; the int cast drops any fractional part.
        var source = new System.Windows.Media.Imaging.RenderTargetBitmap(
            (int)view.ActualWidth, (int)view.ActualHeight, 96, 96,
            System.Windows.Media.PixelFormats.Pbgra32);
        source.Render(view);
        var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
        encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(source));
        // File.Create replaces an existing file at the path.
        using var file = File.Create(path);
        encoder.Save(file);
    }

    /// <summary>
    /// Moves march 1's primary commander into march 2's secondary slot, where Sun Tzu sits, and
    /// expects a swap in which the museum, skill details and talents travel with the commander
    /// while base stats stay with the march.
    /// </summary>
    private static void TestCommanderMoves()
    {
        var account = AccountSettings.Create(1, RokInstanceType.Normal, null, "#FFFFFFFF");
        var first = account.Commanders.Openfield[0];
        var second = account.Commanders.Openfield[1];
        first.PrimaryCommander = "Boudica";
        first.PrimaryCatalogId = "17";
        first.PrimarySkills = "5511";
        first.PrimaryMuseum.Buffs.Add("Cavalry Attack +3%");
        first.PrimaryTalentOverview.Lines.Add("Cavalry Attack +10%");
        first.BaseStats.TroopType = "Cavalry";
        second.SecondaryCommander = "Sun Tzu";
        second.SecondaryCatalogId = "3";
        // References are taken before the move so ReferenceEquals can show that the same objects
        // moved, not copies with equal content.
        var museum = first.PrimaryMuseum;
        var details = first.PrimarySkillDetails;
        CommanderMoveService.Move(first, true, second, false);
        Assert(second.SecondaryCommander == "Boudica" && second.SecondaryCatalogId == "17" && second.SecondarySkills == "5511"
               && ReferenceEquals(second.SecondaryMuseum, museum) && ReferenceEquals(second.SecondarySkillDetails, details)
               && second.SecondaryTalentOverview.Lines.SequenceEqual(["Cavalry Attack +10%"]),
            "a moved commander must take its skills, museum and talents along");
        Assert(first.PrimaryCommander == "Sun Tzu" && first.PrimaryCatalogId == "3" && first.PrimaryMuseum.Buffs.Count == 0,
            "the replaced commander must move into the freed slot");
        Assert(first.BaseStats.TroopType == "Cavalry" && first.LastUpdatedUtc is not null,
            "base stats must stay with their march");
        // Moving a slot onto itself is skipped, so its timestamp stays untouched.
        first.LastUpdatedUtc = null;
        CommanderMoveService.Move(first, true, first, true);
        Assert(first.LastUpdatedUtc is null && first.PrimaryCommander == "Sun Tzu", "a move onto the same slot must change nothing");
    }

    private static void TestInscriptionCategories()
    {
        var slot = new ArmamentSlot();
        Assert(ArmamentUsageView.Category(slot) == "None", "an armament without inscriptions must read None");
        // " Toppler " keeps its spaces so the check also expects a padded name to match its
        // catalog entry.
        slot.Inscriptions.AddRange([new() { Name = "Fearless" }, new() { Name = " Toppler " }, new() { Name = "Unstoppable" }]);
        Assert(ArmamentUsageView.Category(slot) == "Rare + Special + Common",
            "catalog inscriptions must give their categories with Common last");
        slot.Inscriptions.Add(new() { Name = "Unlisted inscription" });
        Assert(ArmamentUsageView.Category(slot) is null,
            "an inscription without catalog entry or badge must leave the combination unknown");
    }

    /// <summary>
    /// A 300x200 page holds a table whose 800x400 content needs both horizontal and vertical room,
    /// and a wheel turn over the table must still move the page vertically.
    /// </summary>
    private static void TestNestedMouseWheel()
    {
        var table = new HorizontalScrollViewer { Content = new Border { Width = 800, Height = 400 } };
        var page = new ScrollViewer { Width = 300, Height = 200, Content = table };
        // A layout pass gives the page its 400 px extent against a 200 px viewport, so there is
        // room to scroll before the event arrives.
        page.Measure(new System.Windows.Size(300, 200));
        page.Arrange(new Rect(0, 0, 300, 200));
        page.UpdateLayout();
        // The event is raised straight on the table with a delta of -120, one notch down;
        // MouseWheelEventArgs needs its RoutedEvent set before RaiseEvent.
        table.RaiseEvent(new MouseWheelEventArgs(Mouse.PrimaryDevice, 0, -120) { RoutedEvent = UIElement.MouseWheelEvent });
        page.UpdateLayout();
        Assert(page.VerticalOffset > 0, "the wheel over a wide table must scroll the enclosing page");
    }

    private static void TestWorkspacePlacement()
    {
        var placement = new DashboardWindowPlacement();
        // Remember returns whether anything was stored, so false together with IsSet still false
        // shows that nothing was written.
        Assert(!WorkspacePlacementService.Remember(placement, new Rect(40, 30, 900, 600), WindowState.Minimized)
               && !WorkspacePlacementService.Remember(placement, Rect.Empty, WindowState.Normal) && !placement.IsSet,
            "minimized or empty bounds must not be stored");
        Assert(WorkspacePlacementService.Remember(placement, new Rect(40, 30, 900, 600), WindowState.Maximized)
               && placement is { IsSet: true, IsMaximized: true, Left: 40, Top: 30, Width: 900, Height: 600 },
            "normal bounds and the maximized state must be stored");
        Assert(!WorkspacePlacementService.Remember(placement, new Rect(40, 30, 900, 600), WindowState.Maximized),
            "an unchanged placement must not be saved again");
        // A saved size below the minimum and a position far off every monitor.
        placement.Width = 100;
        placement.Left = -1_000_000;
        var window = new Window { MinWidth = 720, MinHeight = 420 };
        WorkspacePlacementService.Apply(window, placement);
        Assert(window.Width == 720 && window.Left == SystemParameters.VirtualScreenLeft && window.WindowState == WindowState.Maximized,
            "a restored window must keep its minimum size, stay on screen and reopen maximized");
    }

    private static void TestBattleInsights()
    {
        // Six axis scores of 8, with Combat Endurance at 4, weigh to 7.2; the reference version
        // differs from the local one, so the server's scores stay as sent.
        using var summary = JsonDocument.Parse("""
            {"schema": 1, "formula_version": "impact-1", "primary": 140, "secondary": 185, "generated_at": 1788000000,
             "reference_version": "other", "pairing": {"primary": 140, "secondary": 185, "reports": 10, "governors": 4,
             "observations": 12, "scores": {"I": 8, "M": 8, "P": 8, "A": 8, "C": 4, "T": 8},
             "average_duration": 95.5, "trade_percent": null, "dps": null, "sps": null, "tps": null}}
            """);
        // The pairing passed as 140 and 185 matches the summary's primary and secondary ids.
        var insights = NotesImpactInsights.Parse(summary.RootElement, 140, 185);
        // The overall score is a double, so it is compared within 1e-9 rather than with ==.
        Assert(insights.IsImpact && Math.Abs(insights.Rating!.Overall!.Value - 7.2) < 1e-9
               && insights.Combat is { Reports: 10, Governors: 4, AverageDurationSeconds: 95.5, Dps: null },
            "IMPACT must weigh the six axes into one score and keep the combat counts");
        var rejected = false;
        // The secondary id 3 differs from the summary's 185; only InvalidDataException counts as
        // rejection, and any other exception leaves this check through the try.
        try { NotesImpactInsights.Parse(summary.RootElement, 140, 3); }
        catch (InvalidDataException) { rejected = true; }
        Assert(rejected, "a summary for another pairing must not be accepted");
    }
}
