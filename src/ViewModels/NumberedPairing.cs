/*
 * Attaches a number to a pairing, with value equality over both.
 */
using RokAccountNotes.Models;

namespace RokAccountNotes.ViewModels;

public sealed record NumberedPairing(int Number, CommanderPairing Pairing);
