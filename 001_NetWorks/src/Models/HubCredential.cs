/*
 * One saved login in the credential vault (AppSettings.HubCredentials). The secret is kept only in
 * the form SettingsManager.Protect returns; callers Unprotect it when they need the plain text.
 */
namespace NetWorks.Models
{
    public class HubCredential
    {
        public string Id { get; set; } = System.Guid.NewGuid().ToString();
        public string Name { get; set; } = "";
        public string Username { get; set; } = "";
        public string EncryptedPasswordOrKey { get; set; } = "";
    }
}
