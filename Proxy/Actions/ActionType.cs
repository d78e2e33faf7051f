/*
 * Holds lowercase names for action kinds: buffered and streamed TCP transfer, and upload and
 * download.
 */
namespace Autodesk.RevitServer.Enterprise.Common.ClientServer.Proxy.Actions
{
    public static class ActionType
    {
        internal const string TCP_BUFFER = "tcpbuffer";
        internal const string TCP_STREAM = "tcpstream";

        internal const string UPLOAD = "upload";
        internal const string DOWNLOAD = "download";
    }
}
