/*
 * A modal WPF dialog collects screenshot paths from a file picker, from the clipboard (a copied
 * file list, or bitmap data saved as PNG into a temporary folder), or from Ctrl+V, and it can also
 * offer a manual mode or the reuse of an existing skill chosen by level. Select builds and shows
 * the window, then turns the shared fields _paths, _manual, _existingSkill and _temporaryDirectory
 * into a ScreenshotSelection. Every path added goes through AddPaths, which filters and dedupes
 * it, and then through RefreshList, which redraws the list and enables the Start button. _accepted
 * records whether an accepting button closed the dialog, and without it the temporary folder is
 * deleted on close.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using RokAccountNotes.Models;

namespace RokAccountNotes.Views;

public sealed class ScreenshotSelectionWindow : Window
{
    /// <summary>
    /// Used by IsImage and compared ignoring case, so entries carry the leading dot that
    /// Path.GetExtension returns.
    /// </summary>
    private static readonly string[] ImageExtensions = [".png", ".jpg", ".jpeg", ".bmp", ".webp"];
    /// <summary>
    /// When false, the picker disallows multiselect and each AddPaths call replaces the single held
    /// path.
    /// </summary>
    private readonly bool _allowMultiple;
    /// <summary>
    /// Full paths in the order they were added, and their indices match the items in _files because
    /// RefreshList rebuilds the list from here.
    /// </summary>
    private readonly List<string> _paths = [];
    private readonly ListBox _files = new();
    /// <summary>
    /// Enabled by RefreshList only while _paths holds at least one path.
    /// </summary>
    private readonly Button _startButton = new()
    {
        Content = "Start scan",
        IsEnabled = false,
        Padding = new Thickness(14, 6, 14, 6),
    };
    /// <summary>
    /// Created on the first clipboard bitmap and null until then; it is deleted on close unless the
    /// dialog was accepted, in which case it is handed to the caller.
    /// </summary>
    private string? _temporaryDirectory;
    /// <summary>
    /// Set by each accepting button before DialogResult, so the Closed handler keeps the temporary
    /// folder.
    /// </summary>
    private bool _accepted;
    private bool _manual;
    /// <summary>
    /// Set only by the "Use existing skill" button; when it is non-null, Select returns a selection
    /// even with no paths.
    /// </summary>
    private CommanderSkill? _existingSkill;

    private ScreenshotSelectionWindow(
        string title,
        bool allowMultiple,
        bool allowManual,
        bool showResourcesHelp,
        string? skillImage = null,
        Func<int, CommanderSkill?>? existingSkill = null,
        bool expertise = false)
    {
        _allowMultiple = allowMultiple;
        Title = title;
        Width = 560;
        Height = allowMultiple ? 360 : 285;
        // Same condition as the existing-skill row below, adding room for that row; for example,
        // single mode with a skill gives 285 + 110 = 395.
        if (!string.IsNullOrWhiteSpace(skillImage) && existingSkill is not null)
        {
            Height += 110;
        }
        MinWidth = 480;
        MinHeight = 250;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        Background = new SolidColorBrush(Color.FromRgb(28, 31, 38));
        Foreground = Brushes.WhiteSmoke;

        var layout = new DockPanel { Margin = new Thickness(16) };
        var instructions = new TextBlock
        {
            Text = allowMultiple
                ? "Choose screenshots or add images from the clipboard. Press Ctrl+V to add another clipboard image."
                : "Choose a screenshot or use the image currently in the clipboard. You can also press Ctrl+V.",
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 12),
        };
        DockPanel.SetDock(instructions, Dock.Top);
        layout.Children.Add(instructions);

        if (!string.IsNullOrWhiteSpace(skillImage) && existingSkill is not null)
        {
            var existing = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(0, 0, 0, 14),
            };
            // Invalid base64 or undecodable image data is swallowed, and the row still shows the
            // level picker without a picture.
            try
            {
                using var stream = new MemoryStream(Convert.FromBase64String(skillImage));
                var image = new BitmapImage();
                image.BeginInit();
                // OnLoad reads the whole stream during EndInit, so the MemoryStream can be
                // disposed at the end of this block; Freeze makes the image immutable.
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.StreamSource = stream;
                image.EndInit();
                image.Freeze();
                existing.Children.Add(new Image
                {
                    Source = image,
                    Width = 64,
                    Height = 64,
                    Margin = new Thickness(0, 0, 16, 0),
                });
            }
            catch (Exception exception) when (exception is FormatException or IOException or NotSupportedException or ArgumentException)
            {
            }

            // In expertise mode the single entry has index 0, so it maps to argument 1; otherwise
            // indices 0–4 map to levels 1–5.
            var level = new ComboBox
            {
                Width = 110,
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = Brushes.Black,
                Background = Brushes.WhiteSmoke,
                ItemsSource = expertise
                    ? ["Unlock expertise"]
                    : (from value in Enumerable.Range(1, 5) select $"Level {value}"),
            };
            var use = new Button
            {
                Content = "Use existing skill",
                IsEnabled = false,
                Padding = new Thickness(12, 6, 12, 6),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(12, 0, 0, 0),
            };
            // SelectedIndex + 1 turns the zero-based index into the one-based level; the button
            // stays disabled when the callback has no skill for that level.
            level.SelectionChanged += (_, _) => use.IsEnabled = level.SelectedIndex >= 0 && existingSkill(level.SelectedIndex + 1) is not null;
            use.Click += (_, _) =>
            {
                // The callback is queried again at click time, and a null result leaves the dialog
                // open.
                _existingSkill = existingSkill(level.SelectedIndex + 1);
                if (_existingSkill is null)
                {
                    return;
                }
                _accepted = true;
                DialogResult = true;
            };
            existing.Children.Add(level);
            existing.Children.Add(use);
            DockPanel.SetDock(existing, Dock.Top);
            layout.Children.Add(existing);
        }

        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(0, 0, 0, 10),
        };
        if (allowManual)
        {
            var manual = new Button
            {
                Content = "Manual",
                Padding = new Thickness(12, 6, 12, 6),
                Margin = new Thickness(0, 0, 8, 0),
            };
            // Accepts with no paths; Select still returns a selection because _manual is set.
            manual.Click += (_, _) =>
            {
                _manual = true;
                _accepted = true;
                DialogResult = true;
            };
            buttons.Children.Add(manual);
        }
        var choose = new Button
        {
            Content = allowMultiple ? "Choose files…" : "Choose file…",
            Padding = new Thickness(12, 6, 12, 6),
            Margin = new Thickness(0, 0, 8, 0),
        };
        choose.Click += ChooseFiles_Click;
        var clipboard = new Button
        {
            Content = "Use clipboard",
            Padding = new Thickness(12, 6, 12, 6),
            Margin = new Thickness(0, 0, 8, 0),
        };
        clipboard.Click += (_, _) => AddClipboardImage();
        var remove = new Button
        {
            Content = "Remove selected",
            Padding = new Thickness(12, 6, 12, 6),
            Margin = showResourcesHelp ? new Thickness(0, 0, 8, 0) : new Thickness(0),
        };
        remove.Click += (_, _) => RemoveSelected();
        buttons.Children.Add(choose);
        buttons.Children.Add(clipboard);
        buttons.Children.Add(remove);
        if (showResourcesHelp)
        {
            var help = new Button
            {
                Content = "?",
                Width = 34,
                Padding = new Thickness(7, 6, 7, 6),
                FontWeight = FontWeights.Bold,
                ToolTip = "How it works",
            };
            // Opened modally, on top of this dialog.
            help.Click += (_, _) => new ResourcesSpeedupsHelpWindow { Owner = this }.ShowDialog();
            buttons.Children.Add(help);
        }
        DockPanel.SetDock(buttons, Dock.Top);
        layout.Children.Add(buttons);

        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 12, 0, 0),
        };
        var cancel = new Button
        {
            Content = "Cancel",
            Padding = new Thickness(14, 6, 14, 6),
            Margin = new Thickness(0, 0, 8, 0),
            IsCancel = true,
        };
        _startButton.Click += (_, _) =>
        {
            _accepted = true;
            DialogResult = true;
        };
        actions.Children.Add(cancel);
        actions.Children.Add(_startButton);
        DockPanel.SetDock(actions, Dock.Bottom);
        layout.Children.Add(actions);

        _files.MinHeight = 100;
        _files.Background = new SolidColorBrush(Color.FromRgb(45, 50, 60));
        _files.Foreground = Brushes.WhiteSmoke;
        _files.BorderBrush = new SolidColorBrush(Color.FromRgb(100, 116, 139));
        // Added last so the DockPanel fills the remaining space between the top rows and the
        // bottom actions with the list.
        layout.Children.Add(_files);
        Content = layout;
        // A preview handler runs before the focused control sees the keystroke, and marking it
        // handled stops controls from also pasting; only exactly Ctrl counts, so Ctrl+Shift+V is
        // ignored.
        PreviewKeyDown += (_, args) =>
        {
            if (args.Key != Key.V || Keyboard.Modifiers != ModifierKeys.Control)
            {
                return;
            }
            args.Handled = true;
            AddClipboardImage();
        };
        // Covers every way of closing, including the title bar close button, which also leaves
        // _accepted false.
        Closed += (_, _) =>
        {
            if (!_accepted)
            {
                DeleteTemporaryDirectory();
            }
        };
    }

    public static ScreenshotSelection? Select(
        Window? owner,
        string title,
        bool allowMultiple = true,
        bool allowManual = false,
        bool showResourcesHelp = false,
        string? skillImage = null,
        Func<int, CommanderSkill?>? existingSkill = null,
        bool expertise = false,
        bool latestFirst = false,
        bool allowQuestionAnchors = true)
    {
        // Without question anchors the dialog shows no "?" help button.
        var window = new ScreenshotSelectionWindow(title, allowMultiple, allowManual, showResourcesHelp && allowQuestionAnchors, skillImage, existingSkill, expertise);
        if (owner is not null)
        {
            window.Owner = owner;
        }
        // Returns null when the dialog was not confirmed, or when it was confirmed but no skill,
        // manual choice or path was chosen.
        if (window.ShowDialog() != true || (window._existingSkill is null && !window._manual && window._paths.Count == 0))
        {
            return null;
        }
        // The temporary directory goes out with the selection, because accepted clipboard images
        // must outlive the dialog. The caller then owns it.
        // Latest first orders the paths by file time, newest first; otherwise they keep the order
        // in which they were added.
        var paths = latestFirst ? window._paths.OrderByDescending(File.GetLastWriteTimeUtc).ToArray() : window._paths.ToArray();
        return new ScreenshotSelection(paths, window._temporaryDirectory, window._manual)
        {
            ExistingSkill = window._existingSkill,
        };
    }

    /// <summary>
    /// Cancelling the picker leaves the current list unchanged.
    /// </summary>
    private void ChooseFiles_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = Title,
            Filter = "Screenshots (*.png;*.jpg;*.jpeg;*.bmp;*.webp)|*.png;*.jpg;*.jpeg;*.bmp;*.webp|All files (*.*)|*.*",
            Multiselect = _allowMultiple,
        };
        if (dialog.ShowDialog(this) != true)
        {
            return;
        }
        AddPaths(dialog.FileNames);
    }

    private void AddClipboardImage()
    {
        try
        {
            // A copied file list is checked first, and those files are added in place with no
            // temporary copy.
            if (Clipboard.ContainsFileDropList())
            {
                AddPaths(Clipboard.GetFileDropList().Cast<string>().Where(IsImage));
                return;
            }

            if (!Clipboard.ContainsImage())
            {
                ToolDialog.Show(this, "The clipboard does not contain an image.", "Screenshot clipboard");
                return;
            }

            // One folder per dialog, given a unique GUID name; ??= reuses it for later pastes.
            _temporaryDirectory ??= Directory.CreateDirectory(
                Path.Combine(Path.GetTempPath(), "rok-notes-clipboard-" + Guid.NewGuid().ToString("N"))).FullName;
            // Numbered from the files already in the folder, so pastes give clipboard-1.png, then
            // clipboard-2.png; removing an entry does not delete its file, so the numbers keep
            // rising.
            var path = Path.Combine(_temporaryDirectory, $"clipboard-{Directory.GetFiles(_temporaryDirectory).Length + 1}.png");
            var image = Clipboard.GetImage()
                ?? throw new InvalidOperationException("The clipboard image could not be read.");
            // The using block closes the file before AddPaths runs its File.Exists check.
            using (var stream = File.Create(path))
            {
                var encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(image));
                encoder.Save(stream);
            }
            AddPaths([path]);
        }
        catch (Exception exception)
        {
            ToolDialog.Show(this, exception.GetBaseException().Message, "Screenshot clipboard", image: MessageBoxImage.Error);
        }
    }

    private void AddPaths(IEnumerable<string> paths)
    {
        // Keeps existing image files only and drops duplicates ignoring case, while keeping their
        // order.
        var selected = paths.Where(IsImage).Where(File.Exists).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        // The clear happens even when nothing valid was chosen, so in single mode picking a
        // non-image file empties the current selection.
        if (!_allowMultiple)
        {
            _paths.Clear();
        }

        foreach (var path in selected)
        {
            // In single mode only the first valid path is kept.
            if (!_allowMultiple && _paths.Count > 0)
            {
                break;
            }
            // Also rejects paths already added by earlier calls, ignoring case.
            if (!_paths.Contains(path, StringComparer.OrdinalIgnoreCase))
            {
                _paths.Add(path);
            }
        }
        RefreshList();
    }

    private void RemoveSelected()
    {
        // An index of -1 means no item is selected.
        if (_files.SelectedIndex < 0)
        {
            return;
        }
        // The list items are built from _paths in the same order, so this index addresses the
        // matching path.
        _paths.RemoveAt(_files.SelectedIndex);
        RefreshList();
    }

    private void RefreshList()
    {
        // Setting null first drops the old items and selection; only file names are shown, and the
        // full paths stay in _paths.
        _files.ItemsSource = null;
        _files.ItemsSource = _paths.Select(Path.GetFileName).ToArray();
        _startButton.IsEnabled = _paths.Count > 0;
    }

    private static bool IsImage(string path) =>
        ImageExtensions.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Called only from the Closed handler when the dialog was not accepted.
    /// </summary>
    private void DeleteTemporaryDirectory()
    {
        if (string.IsNullOrWhiteSpace(_temporaryDirectory) || !Directory.Exists(_temporaryDirectory))
        {
            return;
        }
        try
        {
            // Deletes recursively, including the saved PNGs; any failure, such as a file still in
            // use, is ignored and the folder may remain.
            Directory.Delete(_temporaryDirectory, true);
        }
        catch
        {
        }
    }
}
