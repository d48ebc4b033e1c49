/*
 * One saved ECS site: a name, its target address and a login whose password is kept only in the
 * form SettingsManager.Protect returns.
 */
namespace NetWorks.Models
{
    public class EcsSite
    {
        public string Name { get; set; } = "";
        public string TargetIp { get; set; } = "";
        public string Username { get; set; } = "";
        public string EncryptedPassword { get; set; } = "";
    }
}
