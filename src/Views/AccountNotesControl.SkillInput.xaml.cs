using System;
using System.Linq;
using Microsoft.Win32;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Input;
using RokAccountNotes.Services;

namespace RokAccountNotes.Views;

public partial class AccountNotesControl : UserControl
{
    private void ApplyScreenshotResult(RokScreenshotImportResult result)
    {
        RokStatisticsImport.ApplyScreenshot(_account, result, DateTimeOffset.UtcNow);
        ViewModel.ScreenshotImported();
        // Force binding refresh.
        DataContext = null;
        // Clearing DataContext first makes WPF re-evaluate every binding. Reassigning the same
        // ViewModel alone would not raise a change, so values written straight into _account would
        // not show.
        DataContext = ViewModel;
    }

    // Skill fields allow only digits (skill effects are whole numbers).
    private void Skills_PreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        // The check runs on each text chunk, so pasted or IME text containing any non-digit is
        // rejected whole.
        e.Handled = e.Text.Any(c => !char.IsDigit(c));
    }

    // Loss-of-focus correction: the skill fields need exactly 4
    // digits when non-empty; anything else is reset to blank.
    private void Skills_LostFocus(object sender, RoutedEventArgs e)
    {
        if (sender is TextBox tb && tb.Text.Length > 0 && tb.Text.Length != 4)
        {
            tb.Text = "";
        }
    }

    // Iconic slot: a single digit from 1 to 5.
    private void Iconic_PreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        // Multi-character input is rejected outright, even when every character is 1 to 5.
        e.Handled = e.Text.Length != 1 || e.Text[0] is < '1' or > '5';
    }

    // Loss-of-focus correction for the Iconic slot: only 1-5 and blank are kept.
    private void Iconic_LostFocus(object sender, RoutedEventArgs e)
    {
        // Preview input does not cover paste, so this check still catches values outside 1 to 5.
        if (sender is TextBox tb && tb.Text is not ("" or "1" or "2" or "3" or "4" or "5"))
        {
            tb.Text = "";
        }
    }

    private static Brush ParseBrush(string? value, Brush fallback)
    {
        // A null or unparseable colour string gives the fallback brush instead of throwing.
        try { return (Brush)new BrushConverter().ConvertFromString(value)!; }
        catch { return fallback; }
    }
}
