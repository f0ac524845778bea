/*
 * Daily, weekly or monthly period options for activity values.
 */
using System.Text.Json.Serialization;

namespace RokAccountNotes.Services;

public enum ActivityValuePeriod { Daily, Weekly, Monthly }
