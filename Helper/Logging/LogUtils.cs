/*
 * Static logging front end. The static constructor resolves one ILogger from the Castle class
 * factory, and every method forwards to it, writing nothing if that resolution failed. Info
 * messages, comments, exceptions, block-timer start and end entries and session tokens each get
 * their own prefix or format. Calls to the logger are wrapped so that exceptions they raise are
 * swallowed rather than passed to the caller.
 */
using System;
using System.Diagnostics.Tracing;
using System.Text;
using Autodesk.RevitServer.Enterprise.Common.ClientServer.DataContract.SessionToken;

namespace Autodesk.RevitServer.Enterprise.Common.ClientServer.Helper.Logging
{
    public static class LogUtils
    {
        private static ILogger sLogger = null;
        private static object lockObj = new object();

        static LogUtils()
        {
            // The runtime runs a static constructor once, before the class is first used. If
            // Resolve throws, sLogger stays null, every method below logs nothing, and no later
            // call retries.
            if (sLogger == null)
            {
                lock (lockObj)
                {
                    if (sLogger == null)
                    {
                        try
                        {
                            sLogger = Autodesk.Social.Core.InversionOfControl.CastleClassFactory.Instance.Resolve<ILogger>();
                        }
                        catch (System.Exception e)
                        {
                            ;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Writes the message at info level with no prefix.
        /// </summary>
        public static void logInfo(string msg)
        {
            try
            {
                if (null != sLogger)
                {
                    sLogger.LogInfo(msg);
                }
            }
            catch (Exception e)
            {
                ;
            }
        }

        /// <summary>
        /// To log a given exception
        /// </summary>
        public static void LogMessage(Exception ex)
        {
            logException(ex);
        }

        /// <summary>
        /// To log a message string
        /// </summary>
        public static void LogMessage(string strMessage)
        {
            logComment(strMessage);
        }

        /// <summary>
        /// Comments are info-level entries prefixed "Comment: "; LogMessage(string) and
        /// logSessionTokenInfo both route here.
        /// </summary>
        public static void logComment(string msg)
        {
            try
            {
                if (null != sLogger)
                {
                    sLogger.LogInfo("Comment: " + msg);
                }
            }
            catch (Exception e)
            {
                ;
            }
        }
        /// <summary>
        /// To log an exception, if the given pointer is not null.
        /// </summary>
        public static void logException(Exception ex)
        {
            if (null == ex)
            {
                return;
            }

            try
            {
                if (null != sLogger)
                {
                    // An exception that was never thrown, such as one logged from a
                    // DataStorageException constructor, has an empty StackTrace, so the current
                    // call stack is used instead.
                    string stackTrace = ex.StackTrace;
                    if (string.IsNullOrEmpty(stackTrace))
                    {
                        stackTrace = Environment.StackTrace;
                    }

                    string[] stackElements = stackTrace.Split(
                        new string[] { Environment.NewLine },
                        StringSplitOptions.RemoveEmptyEntries);

                    StringBuilder exceptionMessageBuffer = new StringBuilder("Exception: ");
                    // Walks the InnerException chain from the outermost exception inward. An
                    // exception A wrapping B gives "Exception: (A, msgA)(B, msgB)", with line
                    // breaks inside messages turned into spaces.
                    while (ex != null)
                    {
                        exceptionMessageBuffer.AppendFormat("({0}, {1})", ex.GetType().Name,
                            ex.Message.Replace(Environment.NewLine, " "));
                        ex = ex.InnerException;
                    }

                    exceptionMessageBuffer.Append(" StackTrace: ");
                    // Each stack line is bracketed so the whole record stays on one line, as in
                    // "StackTrace: [at X][at Y]".
                    foreach (string e in stackElements)
                    {
                        exceptionMessageBuffer.AppendFormat("[{0}]", e);
                    }

                    sLogger.LogError(exceptionMessageBuffer.ToString());
                }
            }
            catch (Exception e)
            {
                ;
            }
        }

        /// <summary>
        /// To log an block timer
        /// </summary>
        public static void LogBlockTimer(string strBlockTimer, bool bStart)
        {
            try
            {
                if (null != sLogger)
                {
                    // Entries go to debug level, prefixed "BlockStart: " or "BlockEnd: ";
                    // BlockTimer calls this with true on creation and false on dispose.
                    sLogger.LogDebug((bStart ? "BlockStart: " : "BlockEnd: ") + strBlockTimer);
                }
            }
            catch (Exception e)
            {
                ;
            }
        }

        // To log session token presented by client/server app to server
        public static void logSessionTokenInfo(ServiceSessionToken sessionToken, string callerAPINameToLog)
        {
            // The API name is joined to the token text with no separator. The token's ToString
            // runs before logComment's try block, so a null token raises NullReferenceException to
            // the caller.
            logComment(callerAPINameToLog + sessionToken.ToString());
        }
    }
}
