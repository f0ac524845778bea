/*
 * Names battle insights sections; All is value zero and therefore the default.
 */
using System.Runtime.CompilerServices;
using System.Windows;
using Microsoft.Win32;
using RokAccountNotes.Services;
using WpfMessageBox = System.Windows.MessageBox;

namespace RokAccountNotes.Views;

public enum BattleInsightsSection
{
    All,
    Overview,
    Equipment,
    Armaments
}
