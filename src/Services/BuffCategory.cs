/*
 * Splits buffs into two categories: economic and military.
 */
namespace RokAccountNotes.Services;

public enum BuffCategory { Economic, Military }
