/*
 * Exercises the model storage helpers against real files in a temporary folder. It covers the
 * identification file and its version upgrades, picking and pruning stream file versions, the
 * basic file info and project information streams, checksum-framed stream decoding and zip entry
 * extraction. createModel builds the layout most tests start from, and tests then add or remove
 * files in it before calling the helper under test. xUnit builds a new instance for every test, so
 * each test gets its own folder, which Dispose removes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml;
using Autodesk.RevitServer.Enterprise.Common.ClientServer.DataContract.Model;
using Autodesk.RevitServer.Enterprise.Common.ClientServer.Helper.ModelStorage;
using Autodesk.RevitServer.Enterprise.Common.ClientServer.Helper.Utils;
using Autodesk.RevitServer.Enterprise.Common.ClientServer.Helper.VersionManager;
using Autodesk.Social.Core.InversionOfControl;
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

        /// <summary>
        /// Resolves the identification file through the container, handing the path in under the
        /// constructor argument name strIdentificationFilePath; the caller owns and disposes the
        /// result.
        /// </summary>
        private static IModelIdentificationFile openIdentificationFile(string path)
        {
            return CastleClassFactory.Instance.Resolve<IModelIdentificationFile>(
                new Dictionary<string, object> { { "strIdentificationFilePath", path } });
        }

        // a model storage folder: identification file of data format 3.0 and a data folder with version 1 of every stream
        private string createModel(string name)
        {
            string storagePath = Path.Combine(mFolder, name);
            // The using block closes the created file before anything else touches the folder, so
            // later readers can open the same path.
            using (IModelIdentificationFile idFile = ModelIdentificationFile.create(Path.Combine(storagePath, "Model.rvt"),
                new GUIDValue(Guid.NewGuid()), FileVersion.LatestVersion))
            {
                idFile.setModelFormatVersion(ProductReleaseVersion.ReleaseVersion_2019, DataFormatVersion.Version_3_0,
                    PermissionsFormatVersion.Version_0_2);
            }
            string dataPath = Directory.CreateDirectory(Path.Combine(storagePath, "Data")).FullName;
            // Steps through the stream type enum from 0 up to and including
            // mdstProjectInformation, so every value in that range gets an empty version-1 file
            // named after its DataName.
            for (ModelDataStreamType type = 0; type <= ModelDataStreamType.mdstProjectInformation; type++)
            {
                File.WriteAllText(Path.Combine(dataPath, new ModelDataStreamIdentifier(type).DataName + ".1.dat"), "");
            }
            File.WriteAllText(Path.Combine(dataPath, "0_7.rws"), "");
            return storagePath;
        }

        [Fact]
        public void ModelIdentificationFileKeepsVersionsAndIdentitiesAndUpgrades()
        {
            GUIDValue guid = new GUIDValue(Guid.NewGuid());
            string path = Path.Combine(mFolder, "latest", "Model.rvt");
            // The file is created and disposed at once, so only the reopened instance holds it.
            ModelIdentificationFile.create(path, guid, FileVersion.LatestVersion).Dispose();
            using (IModelIdentificationFile idFile = openIdentificationFile(path))
            {
                Assert.Equal(guid.GUID, idFile.getModelIdentity().IdentityGUID.GUID);
                // setModelFormatVersion reports success, and each of the three versions reads back
                // as set.
                Assert.True(idFile.setModelFormatVersion(ProductReleaseVersion.ReleaseVersion_2019,
                    DataFormatVersion.Version_2_0, PermissionsFormatVersion.Version_0_2));
                Assert.Equal(ProductReleaseVersion.ReleaseVersion_2019, idFile.getProductReleaseVersion());
                Assert.Equal(DataFormatVersion.Version_2_0, idFile.getDataFormatVersion());
                Assert.Equal(PermissionsFormatVersion.Version_0_2, idFile.getPermissionsFormatVersion());

                // A new identity replaces the stored one and is returned, while the data format
                // set above is left as it was.
                ModelIdentity newIdentity = idFile.setNewModelIdentity();
                Assert.NotEqual(guid.GUID, newIdentity.IdentityGUID.GUID);
                Assert.Equal(newIdentity.IdentityGUID.GUID, idFile.getModelIdentity().IdentityGUID.GUID);
                Assert.Equal(DataFormatVersion.Version_2_0, idFile.getDataFormatVersion());
            }

            string oldPath = Path.Combine(mFolder, "old", "Model.rvt");
            // A version 1.0 file stores the GUID as its permissions identity and reports the
            // shared pre-2013 model identity instead.
            ModelIdentificationFile.create(oldPath, guid, FileVersion.Version_1_0).Dispose();
            using (IModelIdentificationFile idFile = openIdentificationFile(oldPath))
            {
                Assert.Equal(guid.GUID, idFile.getPermissionsIdentity().IdentityGUID.GUID);
                Assert.Equal(ModelIdentity.IdentityForModelsPre2013.IdentityGUID.GUID, idFile.getModelIdentity().IdentityGUID.GUID);
                // The upgrade is made in place; the next block reopens the file and expects the
                // GUID to have become the model identity and a product release version to be set.
                idFile.upgradeToIfNeeded(FileVersion.LatestVersion);
            }
            using (IModelIdentificationFile idFile = openIdentificationFile(oldPath))
            {
                Assert.Equal(guid.GUID, idFile.getModelIdentity().IdentityGUID.GUID);
                Assert.Equal(ProductReleaseVersion.ReleaseVersion_2019, idFile.getProductReleaseVersion());
            }

            // a file of version 2.0, created so or upgraded to it, has no product release version
            string v20Path = Path.Combine(mFolder, "v20", "Model.rvt");
            ModelIdentificationFile.create(v20Path, guid, FileVersion.Version_2_0).Dispose();
            // The same path is created again at version 1.0, so it can be upgraded only as far as
            // 2.0.
            ModelIdentificationFile.create(oldPath, guid, FileVersion.Version_1_0).Dispose();
            using (IModelIdentificationFile idFile = openIdentificationFile(oldPath))
            {
                idFile.upgradeToIfNeeded(FileVersion.Version_2_0);
            }
            foreach (string v20File in new[] { v20Path, oldPath })
            {
                using (IModelIdentificationFile idFile = openIdentificationFile(v20File))
                {
                    Assert.Equal(ProductReleaseVersion.ReleaseVersion_UnknownVersion, idFile.getProductReleaseVersion());
                }
            }
        }

        [Fact]
        public void ModelDataVersionManagerKeepsTheLatestStreamFiles()
        {
            string storagePath = createModel("versions");
            string dataPath = Path.Combine(storagePath, "Data");
            // Adds higher versions for two streams, more element stream files, and a .chk file,
            // which the delete list expected below does not contain.
            foreach (string name in new[] { "global.3.dat", "global.2.dat", "history.2.dat", "0_4.rws", "1_0.rws", "2_0.rws", "x.chk" })
            {
                File.WriteAllText(Path.Combine(dataPath, name), "");
            }

            IDictionary<string, string> nonElemStreamFiles = new Dictionary<string, string>();
            IDictionary<int, string> elemStreamFiles = new Dictionary<int, string>();
            using (IModelDataVersionManager manager = CastleClassFactory.Instance.Resolve<IModelDataVersionManager>(
                new Dictionary<string, object> { { "strModelStoragePath", storagePath } }))
            {
                // Both maps are passed by ref and filled by the call; the non-element one is keyed
                // by stream name, the element one by number.
                Assert.True(manager.GetLatestStreamFiles(ref nonElemStreamFiles, ref elemStreamFiles));
                Assert.Equal(12, nonElemStreamFiles.Count);
                // The highest numbered version wins: global.3 over global.2 and createModel's
                // global.1, history.2 over history.1, while contents keeps its only file, version
                // 1.
                Assert.Equal(Path.Combine(dataPath, "global.3.dat"), nonElemStreamFiles["global"]);
                Assert.Equal(Path.Combine(dataPath, "history.2.dat"), nonElemStreamFiles["history"]);
                Assert.Equal(Path.Combine(dataPath, "contents.1.dat"), nonElemStreamFiles["contents"]);
                // Only element streams 0 and 2 get entries, and for 0 the test expects 0_4.rws
                // rather than the 0_7.rws that createModel wrote.
                Assert.Equal(new[] { 0, 2 }, elemStreamFiles.Keys.OrderBy(k => k));
                Assert.Equal(Path.Combine(dataPath, "0_4.rws"), elemStreamFiles[0]);

                // The returned names are exactly the files the maps above did not pick, apart from
                // the .chk file; ordinal sorting puts digits before letters, which gives a fixed
                // order to compare against.
                Assert.Equal(new[] { "0_7.rws", "1_0.rws", "global.1.dat", "global.2.dat", "history.1.dat" },
                    manager.DeleteOldStreamFiles().OrderBy(n => n, StringComparer.Ordinal));
            }
            Assert.Equal(14, Directory.GetFiles(dataPath).Length);

            // With its only version gone, the contents stream has no file to load.
            File.Delete(Path.Combine(dataPath, "contents.1.dat"));
            // This resolve passes the data folder and format version directly instead of the
            // storage path.
            using (IModelDataVersionManager manager = CastleClassFactory.Instance.Resolve<IModelDataVersionManager>(
                new Dictionary<string, object> { { "modelDataPath", dataPath }, { "formatVersion", DataFormatVersion.Version_3_0 } }))
            {
                // Initialize(true) is expected to throw FileNotFoundException for the missing
                // stream file.
                Assert.Throws<FileNotFoundException>(() => manager.Initialize(true));
            }
        }

        [Fact]
        public void BasicFileInfoRoundTripsThroughTheModelDataFolder()
        {
            string dataPath = Path.Combine(createModel("basic"), "Data");
            BasicFileInfo written = new BasicFileInfo
            {
                WorksharingState = WorksharingState.WS_Local, Username = "jane", CentralPath = "/folderA/modelA.rvt",
                BuildVersion = "20140223_1515(x64)", SavedPath = "C:\\local\\modelA.rvt", OpenWorksetDefault = 3, IsLT = true,
                CentralIdentity = ModelIdentity.NewModelIdentity, LocaleWhenSaved = "ENU", AllLocalChangesSavedToCentral = true,
                LatestCentralVersion = 42, LatestCentralEpisodeGUID = new GUIDValue(Guid.NewGuid()),
                UniqueDocumentVersionGUID = new GUIDValue(Guid.NewGuid()), UniqueDocumentVersionSequence = 7
            };
            ModelBasicFileInfoStream stream = new ModelBasicFileInfoStream(DataFormatVersion.Version_3_0);
            // The write reports success, and reading back from the same folder must find what it
            // wrote.
            Assert.True(stream.WriteToModelDataFolder(dataPath, written));

            BasicFileInfo read = stream.ReadFromModelDataFolder(dataPath);
            Assert.Equal(written.ToString(), read.ToString()); // every field
        }

        [Fact]
        public void ProjectInformationIsTheFirstZipEntryAsXml()
        {
            string dataPath = Path.Combine(createModel("projectinfo"), "Data");
            // Version 2 of the project information stream, written as a zip archive with two
            // entries.
            using (ZipArchive archive = ZipFile.Open(Path.Combine(dataPath, "projectinformation.2.dat"), ZipArchiveMode.Create))
            {
                // The writer is disposed before the next entry is created, because a ZipArchive in
                // Create mode allows only one open entry stream at a time.
                using (StreamWriter writer = new StreamWriter(archive.CreateEntry("info.xml").Open()))
                {
                    writer.Write("<ProjectInformation><Name>Tower</Name></ProjectInformation>");
                }
                // An empty, non-XML second entry shows that only the first entry is parsed.
                archive.CreateEntry("other.bin");
            }

            XmlDocument document = new ModelProjectInformationStream(DataFormatVersion.Version_3_0).ReadFromModelDataFolder(dataPath);
            Assert.Equal("Tower", document.SelectSingleNode("/ProjectInformation/Name").InnerText);
        }

        [Fact]
        public void CRCFileStreamDecodesBuffersOfDataPaddingAndChecksums()
        {
            // A full 65,249-byte buffer holds 64,896 data bytes (no padding); a last 1,000-byte buffer holds 941 bytes
            // less the padding whose size (5 bits at bit 7,535) is 20: 921 data bytes. Checksums follow, unchecked.
            byte[] data = Enumerable.Range(0, 64896 + 921).Select(i => (byte)(i * 7 + 3)).ToArray();
            // Bytes 64,896 to 65,248 of the first buffer (353 in all), the 20 padding bytes of the
            // second buffer and all checksum bytes stay zero.
            byte[] file = new byte[65249 + 1000];
            Array.Copy(data, 0, file, 0, 64896);
            // The second buffer starts at offset 65,249 and takes the remaining 921 data bytes.
            Array.Copy(data, 64896, file, 65249, 921);
            // 20 is even, so its low bit, which is the top bit of byte 941 (bit 7,535), is 0 and
            // that byte stays zero; the other four bits, 20 >> 1 = 10, fill the low bits of byte
            // 942.
            file[65249 + 942] = 20 >> 1;
            string path = Path.Combine(mFolder, "stream.dat");
            File.WriteAllBytes(path, file);

            using (CRCFileStream crcStream = new CRCFileStream(path, FileMode.Open))
            {
                // Checking starts before the first Read, and the reads are then expected to return
                // data bytes only, leaving out padding and checksums.
                crcStream.StartChecking(CRCFileAlgorithmVersion.CRCFileAlgorithmBasic, 0);
                MemoryStream decoded = new MemoryStream();
                // 4,096-byte reads do not line up with the 64,896-byte data run: the sixteenth
                // read spans decoded bytes 61,440 to 65,535, which crosses the buffer boundary.
                byte[] block = new byte[4096];
                int size;
                // Read may return fewer bytes than asked, so only size bytes are kept, and a
                // return of 0 ends the loop.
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

            // The index is zero-based, so 1 selects the second entry; the caller disposes the
            // returned stream.
            using (Stream entry = ZipUtils.DecompressEntry(path, 1))
            {
                Assert.Equal("second entry", new StreamReader(entry).ReadToEnd());
            }
            // An index past the last entry returns null rather than throwing.
            Assert.Null(ZipUtils.DecompressEntry(path, 2));
        }
    }
}
