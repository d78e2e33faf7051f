using System.IO;
using ICSharpCode.SharpZipLib.Zip;

namespace Autodesk.RevitServer.Enterprise.Common.ClientServer.Helper.Utils
{
    public class ZipUtils
    {
        /// <summary>
        /// Extracts the entry at the given position of a zip file into memory.
        /// </summary>
        /// <returns>a stream positioned at its start, or null if there is no such entry</returns>
        public static Stream DecompressEntry(string filename, int entryIndex)
        {
            MemoryStream entryStream = null;
            // The using block disposes the zip stream. The selected entry's bytes stay in the
            // returned MemoryStream.
            using (ZipInputStream zipStream = new ZipInputStream(File.OpenRead(filename)))
            {
                byte[] buffer = new byte[4096];
                int currentIndex = 0;
                while (zipStream.GetNextEntry() != null)
                {
                    // Entries are counted from zero in archive order. A negative or too-large
                    // index yields null.
                    if (currentIndex == entryIndex)
                    {
                        entryStream = new MemoryStream();
                        int bytesRead;
                        while ((bytesRead = zipStream.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            entryStream.Write(buffer, 0, bytesRead);
                        }
                        // Rewound because the copy loop leaves the position at the end.
                        entryStream.Position = 0;
                        break;
                    }
                    currentIndex++;
                }
                zipStream.Close();
            }
            return entryStream;
        }
    }
}
