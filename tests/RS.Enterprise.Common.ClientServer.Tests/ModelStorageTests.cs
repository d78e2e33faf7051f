using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Autodesk.RevitServer.Enterprise.Common.ClientServer.Helper.ModelStorage;
using Autodesk.RevitServer.Enterprise.Common.ClientServer.Helper.Utils;
using Xunit;

namespace RS.Enterprise.Common.ClientServer.Tests
{
    public class ModelStorageTests : IDisposable
    {
        private readonly string mFolder = Path.Combine(Path.GetTempPath(), "ModelStorageTests_" + Guid.NewGuid().ToString("N"));

        public ModelStorageTests()
        {
            Directory.CreateDirectory(mFolder);
        }

        public void Dispose()
        {
            Directory.Delete(mFolder, true);
        }

        [Fact]
        public void CRCFileStreamDecodesBuffersOfDataPaddingAndChecksums()
        {
            // A full 65,249-byte buffer holds 64,896 data bytes (no padding); a last 1,000-byte buffer holds 941 bytes
            // less the padding whose size (5 bits at bit 7,535) is 20: 921 data bytes. Checksums follow, unchecked.
            byte[] data = Enumerable.Range(0, 64896 + 921).Select(i => (byte)(i * 7 + 3)).ToArray();
            byte[] file = new byte[65249 + 1000];
            Array.Copy(data, 0, file, 0, 64896);
            Array.Copy(data, 64896, file, 65249, 921);
            file[65249 + 942] = 20 >> 1;
            string path = Path.Combine(mFolder, "stream.dat");
            File.WriteAllBytes(path, file);

            using (CRCFileStream crcStream = new CRCFileStream(path, FileMode.Open))
            {
                crcStream.StartChecking(CRCFileAlgorithmVersion.CRCFileAlgorithmBasic, 0);
                MemoryStream decoded = new MemoryStream();
                byte[] block = new byte[4096];
                int size;
                while ((size = crcStream.Read(block, 0, block.Length)) > 0)
                {
                    decoded.Write(block, 0, size);
                }
                Assert.Equal(data, decoded.ToArray());
            }
        }

        [Fact]
        public void ZipUtilsDecompressesTheEntryAtAnIndex()
        {
            string path = Path.Combine(mFolder, "two.zip");
            using (ZipArchive archive = ZipFile.Open(path, ZipArchiveMode.Create))
            {
                foreach (string name in new[] { "first", "second" })
                {
                    using (StreamWriter writer = new StreamWriter(archive.CreateEntry(name + ".txt").Open()))
                    {
                        writer.Write(name + " entry");
                    }
                }
            }

            using (Stream entry = ZipUtils.DecompressEntry(path, 1))
            {
                Assert.Equal("second entry", new StreamReader(entry).ReadToEnd());
            }
            Assert.Null(ZipUtils.DecompressEntry(path, 2));
        }
    }
}
