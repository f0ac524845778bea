/*
 * One farm checklist entry whose text locks once RewardTaskProtection marks it a reward task; only
 * Id, Text and IsCompleted reach JSON.
 */
using System.Text.Json.Serialization;
using RokAccountNotes.Models;

namespace RokAccountNotes.Services;

public sealed class WebsiteFarmChecklistItem
{
    private string _text = "";

    public string Id { get; set; } = Guid.NewGuid().ToString("N");

    public string Text
    {
        // A title that RewardTaskProtection supplies for the recurrence key takes precedence over
        // the stored text.
        get => RewardTaskProtection.Title(RecurrenceKey) ?? _text;

        set
        {
            // Writes to a reward task are dropped silently; null becomes empty.
            if (!IsRewardTask)
                _text = value ?? "";
        }
    }

    [JsonIgnore]
    public bool IsRewardTask =>
        RewardTaskProtection.IsProtected(
            RecurrenceKey,
            _text);

    [JsonIgnore]
    public bool CanEdit => !IsRewardTask;

    public bool IsCompleted { get; set; }

    [JsonIgnore]
    public string RecurrenceKey { get; set; } = "";

    [JsonIgnore]
    public ChecklistRecurrence Recurrence { get; set; }

    [JsonIgnore]
    public bool KeepCompletedVisible { get; set; }
}
