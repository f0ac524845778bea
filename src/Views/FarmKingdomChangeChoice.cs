/*
 * Options for a farm kingdom change decision; Cancel comes first, so it is value zero and equals
 * any default or unset result.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using RokAccountNotes.Services;
using ClipboardService = System.Windows.Clipboard;
using WpfButton = System.Windows.Controls.Button;
using DiagnosticsProcess = System.Diagnostics.Process;
using WpfMessageBox = System.Windows.MessageBox;

namespace RokAccountNotes.Views;

public enum FarmKingdomChangeChoice
{
    Cancel,
    FollowMain,
    ConvertToLocal
}
