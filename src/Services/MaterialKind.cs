/*
 * Material quality tiers, declared in order from Gray through Gold.
 */
namespace RokAccountNotes.Services;

public enum MaterialQuality { Gray, Green, Blue, Purple, Gold }
