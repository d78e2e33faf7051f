using System;
using System.Net;
using System.Net.Sockets;

namespace Autodesk.RevitServer.Enterprise.Common.ClientServer.Helper.Utils
{
    public class SharedUtils
    {
        /// <summary>
        /// Checks whether the given name can name a server: a host name or an IP address.
        /// </summary>
        /// <param name="serverName">The server name to check.</param>
        /// <returns>True if the name is a well-formed host name or IP address, false otherwise.</returns>
        public static bool isWellFormedServerName(string serverName)
        {
            return Uri.CheckHostName(serverName) != UriHostNameType.Unknown;
        }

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
