namespace Autodesk.RevitServer.Enterprise.Common.ClientServer.Helper.Logging
{
    /// <summary>
    /// Interface for logging
    /// </summary>
    public interface ILogger
    {
        // Only if the respective debug level is enabled, the message is logged
        void LogDebug(string strDebug);
        /// <summary>
        /// Unlike LogDebug, these levels state no enabling condition.
        /// </summary>
        void LogInfo(string strInfo);
        void LogWarn(string strWarn);
        void LogError(string strError);
        void LogFatal(string strFatal);
    }
}
