/*
 * Exercises AtomFileStream's backup-and-restore cycle on a file in a fresh temporary folder. A
 * write interrupted by a failing flush must leave the old bytes in place. A write closed with
 * endAtomWrite must keep the new ones. A write-only stream must refuse to start. Either way, no
 * backup file may remain afterwards.
 */
using System;
using System.IO;
using System.Text;
using Autodesk.RevitServer.Enterprise.Common.ClientServer.Helper.Utils;
using Xunit;

namespace RS.Enterprise.Common.ClientServer.Tests
{
    public class AtomFileStreamTests
    {
        [Fact]
        public void FailedWriteRestoresOldContentAndCompletedWriteKeepsNewContent()
        {
            string folder = Path.Combine(Path.GetTempPath(), "rs-atom-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            try
            {
                string path = Path.Combine(folder, "data.per");
                // The backup is expected beside the file, named with a leading tilde and a .bak
                // suffix. It must exist only between beginAtomWrite and the end of the write.
                string backup = Path.Combine(folder, "~data.per.bak");
                File.WriteAllText(path, "old content");
                byte[] newContent = Encoding.ASCII.GetBytes("new");

                using (AtomFileStream stream = new AtomFileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                {
                    stream.beginAtomWrite();
                    Assert.True(File.Exists(backup));
                    stream.SetLength(0);
                    stream.Write(newContent, 0, newContent.Length);
                    // FlushForTest forces the flush to fail. The stream is expected to report
                    // RestoreSuccess, and after disposal the file must read old content again.
                    Assert.Throws<IOException>(() => stream.FlushForTest());
                    Assert.Equal(AtomFileStatus.RestoreSuccess, stream.AtomStatus);
                }
                Assert.Equal("old content", File.ReadAllText(path));
                Assert.False(File.Exists(backup));

                using (AtomFileStream stream = new AtomFileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                {
                    stream.beginAtomWrite();
                    stream.SetLength(0);
                    stream.Write(newContent, 0, newContent.Length);
                    // endAtomWrite itself must remove the backup, before Close is called.
                    stream.endAtomWrite();
                    Assert.False(File.Exists(backup));
                    stream.Close();
                }
                Assert.Equal("new", File.ReadAllText(path));

                // a stream that cannot be read back gives no backup, and says so
                using (AtomFileStream stream = new AtomFileStream(path, FileMode.Open, FileAccess.Write, FileShare.None))
                {
                    Assert.Throws<IOException>(() => stream.beginAtomWrite());
                }
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }
    }
}
