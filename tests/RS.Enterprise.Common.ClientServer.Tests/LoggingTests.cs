/*
 * Drives three logging paths inside one trace capture: a plain message, a timed block, and the
 * construction of a storage exception. It then finds each logged line by a unique tag and checks
 * the prefix text written before it.
 */
using System;
using Autodesk.RevitServer.Enterprise.Common.ClientServer.Helper;
using Autodesk.RevitServer.Enterprise.Common.ClientServer.Helper.Exceptions;
using Autodesk.RevitServer.Enterprise.Common.ClientServer.Helper.Logging;
using Xunit;

namespace RS.Enterprise.Common.ClientServer.Tests
{
    public class LoggingTests
    {
        [Fact]
        public void LogUtilsBlockTimerAndDataStorageExceptionReachTheContainersLogger()
        {
            // A fresh 32-hex-digit tag per run keeps lines from other tests out of each LineWith
            // match.
            string tag = Guid.NewGuid().ToString("N");
            using (TraceCapture capture = new TraceCapture())
            {
                LogUtils.LogMessage("note " + tag);
                using (new BlockTimer("block " + tag))
                {
                }
                // The exception is only constructed, never thrown; the test expects construction
                // alone to log it, with the inner exception's type and message after the outer's.
                new DataStorageSystemException("broken " + tag, new InvalidOperationException("inner " + tag));

                Assert.Contains("Comment: note " + tag, capture.LineWith("note " + tag));
                Assert.Contains("BlockStart: block " + tag + " Current Private Memory Size: ", capture.LineWith("BlockStart: block " + tag));
                Assert.Contains("BlockEnd: block " + tag, capture.LineWith("BlockEnd: block " + tag));
                Assert.Contains("Exception: (DataStorageSystemException, broken " + tag + ")(InvalidOperationException, inner " + tag + ") StackTrace: [",
                    capture.LineWith("broken " + tag));
            }
        }
    }
}
