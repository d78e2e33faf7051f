/*
 * Holds URI scheme prefixes ending in "://", so a host name can follow them directly.
 */
namespace Autodesk.RevitServer.Enterprise.Common.ClientServer.Proxy.Actions
{
    public static class ActionScheme
    {
        internal const string TCP_SCHEME = "net.tcp://";
        internal const string HTTP_SCHEME = "http://";
        internal const string HTTPS_SCHEME = "https://";
    }
}
