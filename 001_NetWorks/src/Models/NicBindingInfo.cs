/*
 * One protocol or service bound to a network adapter (a row of NIC Properties). Enabled is the state
 * shown and stored in presets; RealEnabled is the adapter's live state while a preset is previewed,
 * and IsPending marks a row whose shown state differs from it.
 */
using System.ComponentModel;
using System.Text.Json.Serialization;

namespace NetWorks.Models;

public class NicBindingInfo : INotifyPropertyChanged
{
    private bool _enabled;
    private bool? _realEnabled;

    public event PropertyChangedEventHandler? PropertyChanged;

    public string ComponentId { get; set; } = "";
    public string DisplayName { get; set; } = "";

    public bool Enabled
    {
        get => _enabled;
        set
        {
            if (_enabled == value) return;
            _enabled = value;
            OnPropertyChanged(nameof(Enabled));
            OnPropertyChanged(nameof(IsPending));
        }
    }

    /// <summary>The adapter's live state, when known; not stored in presets.</summary>
    [JsonIgnore]
    public bool? RealEnabled
    {
        get => _realEnabled;
        set
        {
            if (_realEnabled == value) return;
            _realEnabled = value;
            OnPropertyChanged(nameof(RealEnabled));
            OnPropertyChanged(nameof(IsPending));
        }
    }

    /// <summary>True when the shown state differs from the live one.</summary>
    [JsonIgnore]
    public bool IsPending => RealEnabled.HasValue && Enabled != RealEnabled.Value;

    private void OnPropertyChanged(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
