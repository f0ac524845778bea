/*
 * Classifies checklist tasks by kind; Daily is value zero, so a task whose kind is never set holds
 * Daily.
 */
using System.Net.Http;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Controls;
using RokAccountNotes.Services;
using WpfMessageBox = System.Windows.MessageBox;

namespace RokAccountNotes.Views;

public enum DailyTaskKind
{
    Daily,
    Weekly,
    Single,
    Individual
}
