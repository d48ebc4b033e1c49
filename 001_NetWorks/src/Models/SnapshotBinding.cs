namespace NetWorks.Models;

/// <summary>A component binding captured in a snapshot.</summary>
public sealed class SnapshotBinding
{
    /// <summary>Component ID.</summary>
    public string ComponentId { get; set; } = "";

    /// <summary>Human-readable name of the component.</summary>
    public string DisplayName { get; set; } = "";

    /// <summary>Whether the binding is enabled.</summary>
    public bool Enabled { get; set; }
}
