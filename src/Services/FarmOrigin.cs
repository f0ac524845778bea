/*
 * Source of a farm entry: the website or local.
 */
namespace RokAccountNotes.Services;

public enum FarmOrigin { Website, Local }
