using System;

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
    }
}
