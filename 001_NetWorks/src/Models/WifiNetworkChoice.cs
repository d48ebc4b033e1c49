/*
 * One Wi-Fi network the picker offers: a saved profile, a network in range, or both.
 */
namespace NetWorks.Models;

public class WifiNetworkChoice
{
    public string Ssid { get; set; } = "";
    public bool InRange { get; set; }
    public bool HasSavedProfile { get; set; }
    public bool IsOpen { get; set; }
}
