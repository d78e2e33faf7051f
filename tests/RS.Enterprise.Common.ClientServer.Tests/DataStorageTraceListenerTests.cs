using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Xunit;

namespace RS.Enterprise.Common.ClientServer.Tests
{
    internal static class TraceConfigurationSetup
    {
        /// <summary>
        /// Applies the system.diagnostics section of the test's app.config, once, before any test runs:
        /// registering resets Trace.Listeners, which would drop the TraceCapture of a test already running.
        /// </summary>
        [ModuleInitializer]
        internal static void Register()
        {
            TraceConfiguration.Register();
        }
    }

    public class DataStorageTraceListenerTests
    {
        [Fact]
        public void ConfiguredListenerRotatesIntoNumberedFilesAndKeepsMaxFileCount()
        {
            // app.config gives the source a DataStorageMultipleXmlWritersTraceListener on RotatingTrace/rotating.svclog,
            // 1 KB a file, 2 files kept
            string folder = Path.GetFullPath("RotatingTrace");
            Directory.CreateDirectory(folder);
            try
            {
                TraceSource source = new TraceSource("RS.Tests.RotatingTrace");
                // 40 events of 200 characters run well past 1 KB, forcing several rotations.
                for (int i = 0; i < 40; i++)
                {
                    source.TraceEvent(TraceEventType.Information, i, new string('x', 200));
                }
                // Closing the source flushes the listener before the folder is inspected.
                source.Close();

                int[] numbers = Directory.GetFiles(folder)
                    .Select(f => int.Parse(Path.GetFileName(f).Split('.')[1])).OrderBy(n => n).ToArray();
                Assert.Equal(2, numbers.Length);
                Assert.Equal(numbers[0] + 1, numbers[1]);
                // Only the two newest files are kept, with consecutive numbers. A first number
                // above zero shows older files were rotated out.
                Assert.True(numbers[0] > 0);
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }
    }
}
