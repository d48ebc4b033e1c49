/*
 * Session-only cache of the hub login used for the V3/V4 auto-login URL. Nothing is written to
 * disk; the values live until the program exits. UserDeclined remembers that the prompt was
 * cancelled, so it is not shown again in this session.
 */
namespace NetWorks.Services
{
    public static class CredentialService
    {
        public static string? Username { get; set; }
        public static string? Password { get; set; }
        public static bool UserDeclined { get; set; }

        public static bool HasCredentials() => !string.IsNullOrEmpty(Username) && !string.IsNullOrEmpty(Password);
    }
}
