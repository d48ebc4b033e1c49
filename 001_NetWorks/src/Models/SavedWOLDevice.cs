/*
 * Stores a named device by MAC address, with optional IP.
 */
namespace NetWorks.Models
{
    public class SavedWOLDevice
    {
        public string Name { get; set; } = "";
        public string MacAddress { get; set; } = "";
        public string? IpAddress { get; set; }
    }
}
