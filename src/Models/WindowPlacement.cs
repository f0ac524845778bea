using System.Linq;

namespace RokAccountNotes.Models
{
    public sealed class WindowPlacement
    {
        public int OffsetXPx { get; set; }
        public int OffsetYPx { get; set; }
        public bool IsSet { get; set; }
    }

    public sealed class MonitorIdentity
    {
        public string DeviceName { get; set; } = "";
        public string DeviceId { get; set; } = "";
        public string FriendlyName { get; set; } = "";
        public int WidthPx { get; set; }
        public int HeightPx { get; set; }

        /// <summary>Human-readable list label from the friendly name, device name,
        /// and the resolution at the time the identity was captured.</summary>
        [System.Text.Json.Serialization.JsonIgnore]
        public string DisplayLabel => $"{FriendlyName} ({DeviceName}, {WidthPx} × {HeightPx})";
    }
}
