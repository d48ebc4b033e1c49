/*
 * Which features sit behind the Pro licence: the integrated DHCP server, its PXE boot options and
 * the file server.
 */
namespace NetWorks.Helpers;

public static class FeatureGates
{
    public static bool DhcpRequiresPro => true;

    public static bool PxeOptionsRequirePro => true;

    public static bool FileServerRequiresPro => true;
}
