/*
 * Bit flags naming which parts of the notes data changed, and event args that carry that
 * combination to handlers.
 */
using System.Diagnostics;
using System.Drawing;
using System.IO.Compression;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using DiagnosticsProcess = System.Diagnostics.Process;
using MediaColor = System.Windows.Media.Color;

namespace RokAccountNotes.Services;

[Flags]
public enum NotesDataChangeKind
{
    None = 0,
    Configuration = 1 << 0,
    Farms = 1 << 1,
    Notifications = 1 << 2,
    /// <summary>
    /// Sets all three bits, value 7, so a test for any single kind matches.
    /// </summary>
    All = Configuration | Farms | Notifications
}

public sealed class NotesDataChangedEventArgs(NotesDataChangeKind kind) : EventArgs
{
    public NotesDataChangeKind Kind { get; } = kind;
}
