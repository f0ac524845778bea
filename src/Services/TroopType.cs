/*
 * Names four troop types; Infantry is value zero and so the default.
 */
using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Win32;
using DiagnosticsProcess = System.Diagnostics.Process;

namespace RokAccountNotes.Services;

public enum TroopType
{
    Infantry,
    Cavalry,
    Archer,
    Siege
}
