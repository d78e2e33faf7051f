using System.Diagnostics;

namespace Autodesk.RevitServer.Enterprise.Common.ClientServer.Helper.Logging
{
    /// <summary>
    /// ILogger writing through System.Diagnostics.Trace, so that the configured trace listeners record it.
    /// Debug messages are written only when DebugEnabled is set (the container's configuration sets it).
    /// </summary>
    public class TraceLogger : ILogger
    {
        public bool DebugEnabled { get; set; }

        public void LogDebug(string strDebug)
        {
            if (DebugEnabled)
            {
                // Trace has no debug level of its own. The "Debug" category goes out with the
                // message, and DebugEnabled is the only filter.
                Trace.WriteLine(strDebug, "Debug");
            }
        }

        public void LogInfo(string strInfo)
        {
            Trace.TraceInformation(strInfo);
        }

        public void LogWarn(string strWarn)
        {
            Trace.TraceWarning(strWarn);
        }

        public void LogError(string strError)
        {
            Trace.TraceError(strError);
        }

        public void LogFatal(string strFatal)
        {
            // Trace has no fatal level, so fatal entries go out as errors marked "Fatal: ".
            Trace.TraceError("Fatal: " + strFatal);
        }
    }
}
