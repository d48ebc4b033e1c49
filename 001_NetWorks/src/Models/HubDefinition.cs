/*
 * One entry of the hub list: a built-in system hub or a saved custom hub. ServiceIp, when set, is
 * the address the local adapter takes before the hub opens ("ip[/prefix or mask[/gateway]]").
 * IsProRequired together with AllowFreePreview is the launch gate HubsView checks.
 */
namespace NetWorks.Models
{
    public class HubDefinition
    {
        public string Id { get; set; } = "";
        public string Name { get; set; } = "";
        public string ServiceIp { get; set; } = "";
        public bool IsProRequired { get; set; }
        public bool AllowFreePreview { get; set; }
        public bool IsSystemHub { get; set; }
        public bool IsInstalled { get; set; }
    }
}
