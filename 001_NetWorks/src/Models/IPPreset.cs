/*
 * A saved address preset with its secondary addresses, stored in the settings under the JSON key
 * names set by the attributes.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace NetWorks.Models;

public class IPPreset
{
    public string Name { get; set; } = "";
    /// <summary>
    /// Saved as "IP", so the C# property can be renamed without breaking saved files, as long as
    /// the attribute string stays the same.
    /// </summary>
    [JsonPropertyName("IP")]
    public string IpAddress { get; set; } = "";
    [JsonPropertyName("Subnet")]
    public string SubnetMask { get; set; } = "";
    public string Gateway { get; set; } = "";
    [JsonPropertyName("SecondaryIPs")]
    public List<SecondaryIpInfo> SecondaryIps { get; set; } = new();
    public string? Target { get; set; }
    public string? URL { get; set; }
    public string? Notes { get; set; }
    public string? PresetType { get; set; }
    
    public string? Browser { get; set; }
}

/// <summary>
/// Uses the same "IP" and "Subnet" key names as the preset's own address fields.
/// </summary>
public class SecondaryIpInfo
{
    [JsonPropertyName("IP")]
    public string IpAddress { get; set; } = "";
    [JsonPropertyName("Subnet")]
    public string SubnetMask { get; set; } = "";
}
