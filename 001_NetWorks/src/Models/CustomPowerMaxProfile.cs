/*
 * Holds a named pair of target and service IP strings.
 */
namespace NetWorks.Models
{
    public class CustomPowerMaxProfile
    {
        public string Name { get; set; } = "";
        public string TargetIp { get; set; } = "";
        public string ServiceIp { get; set; } = "";
    }
}
