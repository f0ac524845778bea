namespace RokAccountNotes.Models;

/// <summary>Potion count read at one capture.</summary>
public sealed record HealingPotionObservation(DateTimeOffset AtUtc, decimal Stock);
