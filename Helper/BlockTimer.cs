/*
 * Brackets a block of code with two debug log entries: the constructor writes a start entry and
 * Dispose writes an end entry, both carrying the same message plus the process's private memory in
 * megabytes at that moment. Wrapping code in a using statement makes the end entry get written
 * when the block exits, even when it exits by exception.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using Autodesk.RevitServer.Enterprise.Common.ClientServer.Helper.Logging;

namespace Autodesk.RevitServer.Enterprise.Common.ClientServer.Helper
{
    public class BlockTimer : IDisposable
    {
        private string mMessage = string.Empty;

        public BlockTimer(string msg)
        {
            mMessage = msg;
            LogUtils.LogBlockTimer(mMessage + getMemoryUsageInfo(), true);
        }

        public BlockTimer(MethodBase methodBase)
            : this(string.Format("{0}.{1}", methodBase.DeclaringType.FullName, methodBase.Name))
        {
        }

        #region Implement IDisposable

        /// <summary>
        /// Generally implementation of IDisposable pattern.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                LogUtils.LogBlockTimer(mMessage + getMemoryUsageInfo(), false);
            }
        }

        #endregion

        private string getMemoryUsageInfo()
        {
            try
            {
                // Dividing twice by 1024 truncates bytes to whole megabytes, so 300,000,000 bytes
                // gives 292,968 KB and then 286 MB.
                Int64 memory = Process.GetCurrentProcess().PrivateMemorySize64 / 1024 / 1024;
                string memoryUsageInfo = " Current Private Memory Size: " + memory + " MB. ";
                return memoryUsageInfo;
            }
            catch (Exception e)
            {
                // On failure the exception text takes the place of the memory figure, so the entry
                // is still logged.
                return e.ToString();
            }
        }
    }
}
