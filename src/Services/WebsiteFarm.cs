/*
 * Holds one farm's synced data plus three view-only values (run time, chest flag, alarm count)
 * that raise PropertyChanged when they change. Those values and DisplayMeta are marked JsonIgnore,
 * so serialization carries only the synced fields. DisplayMeta is built from Origin and Kingdom.
 */
using System.ComponentModel;
using System.Text.Json.Serialization;
using RokAccountNotes.Models;

namespace RokAccountNotes.Services;

public sealed class WebsiteFarm : INotifyPropertyChanged
{
    private string _runTime = "00:00:00";
    	private int _alarmCount;
	private bool _chestReady;

    [JsonIgnore]
    public string RunTime
    {
        get => _runTime;
        set
        {
            // Equal values return early, so listeners only hear real changes; ChestReady and
            // AlarmCount follow the same rule.
            if (_runTime == value) return;
            _runTime = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(RunTime)));
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    [JsonIgnore]
    public bool ChestReady
    {
        get => _chestReady;
        set
        {
            if (_chestReady == value)
                return;

            _chestReady = value;
            PropertyChanged?.Invoke(
                this,
                new PropertyChangedEventArgs(
                    nameof(ChestReady)));
        }
    }

    public string WebsiteConnectionId { get; set; } = "";
    public string MainRokId { get; set; } = "";
    public string RokId { get; set; } = "";
    public string Name { get; set; } = "";
    public string Kingdom { get; set; } = "";
    public string KingdomId { get; set; } = "";
    public string AccentColor { get; set; } = "#FF9A61C8";
    public int Version { get; set; } = 1;
    public string UpdatedAt { get; set; } = "";
    /// <summary>
    /// Keys compare case-insensitively only while this default dictionary is kept; a dictionary
    /// assigned through the setter keeps its own comparer.
    /// </summary>
    public Dictionary<string, string> Resources { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public List<WebsiteFarmChecklistItem> Checklist { get; set; } = [];
    public FarmOrigin Origin { get; set; }
    public bool IsLinked { get; set; }
    public string DisplayLabel => Name;

    [JsonIgnore]
    public string DisplayMeta
        => !string.IsNullOrWhiteSpace(Kingdom)
            ? $"{Origin} · K{Kingdom}"
            : Origin.ToString();

    	[JsonIgnore]
	public int AlarmCount
	{
		get => _alarmCount;
		set
		{
			if (_alarmCount == value)
				return;

			_alarmCount = value;

			PropertyChanged?.Invoke(
				this,
				new PropertyChangedEventArgs(
					nameof(AlarmCount)));
		}
	}
}
