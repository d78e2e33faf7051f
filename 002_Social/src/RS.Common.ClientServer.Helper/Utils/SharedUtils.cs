using System.Net;
using System.Net.Sockets;

namespace Autodesk.RevitServer.Enterprise.Common.ClientServer.Helper.Utils
{
    public class SharedUtils
    {
        /// <summary>
        /// Tests if the address is a bare IPv6 address (no brackets, no port), which must be put in brackets in a URI
        /// </summary>
        /// <param name="strAddress">Host name or address of a node</param>
        /// <returns>True if the address is a bare IPv6 address, false otherwise</returns>
        public static bool isPrimaryIPv6Address(string strAddress)
        {
            IPAddress address;
            return !string.IsNullOrEmpty(strAddress)
                && !strAddress.StartsWith("[")
                && IPAddress.TryParse(strAddress, out address)
                && address.AddressFamily == AddressFamily.InterNetworkV6;
        }
    }
}
