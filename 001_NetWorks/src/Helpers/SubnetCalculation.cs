/*
 * The subnet calculator's IPv4 arithmetic, kept apart from its view: from an address and a prefix
 * (/1 to /32) it gives the mask, network, broadcast, usable host range and host count. A /32 is
 * one host and a /31 counts both of its addresses as usable.
 */
namespace NetWorks.Helpers
{
    public static class SubnetCalculation
    {
        public record Result(string Mask, string Network, string Broadcast, string Range, long UsableHosts);

        private static string ToDotted(uint value) =>
            $"{(value >> 24) & 0xFF}.{(value >> 16) & 0xFF}.{(value >> 8) & 0xFF}.{value & 0xFF}";

        /// <summary>bytes is the 4-byte IPv4 address; prefix runs from 1 to 32.</summary>
        public static Result Calculate(byte[] bytes, int prefix)
        {
            int ipInt = (bytes[0] << 24) | (bytes[1] << 16) | (bytes[2] << 8) | bytes[3];
            uint maskInt = (uint)(prefix == 0 ? 0 : (0xFFFFFFFF << (32 - prefix)));

            string maskStr = ToDotted(maskInt);
            uint networkInt = (uint)ipInt & maskInt;
            uint broadcastInt = networkInt | ~maskInt;

            string networkStr = ToDotted(networkInt);
            string broadcastStr = ToDotted(broadcastInt);

            long numHosts = 0;
            string rangeStr = "";

            // /32 is one address and /31 counts both of its addresses as usable, so neither case
            // subtracts the network and broadcast addresses.
            if (prefix == 32)
            {
                numHosts = 1;
                rangeStr = networkStr;
            }
            else if (prefix == 31)
            {
                numHosts = 2;
                rangeStr = networkStr + " - " + broadcastStr;
            }
            else
            {
                numHosts = (1L << (32 - prefix)) - 2;
                uint startInt = networkInt + 1;
                uint endInt = broadcastInt - 1;
                rangeStr = ToDotted(startInt) + " - " + ToDotted(endInt);
            }

            return new Result(maskStr, networkStr, broadcastStr, rangeStr, numHosts);
        }
    }
}
