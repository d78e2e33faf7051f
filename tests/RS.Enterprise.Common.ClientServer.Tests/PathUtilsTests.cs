/*
 * Checks the model path helpers resolved from the container. They map model paths to storage, data
 * and identification file paths and back, and split relative paths. The shared helpers relate
 * paths to each other and open a file while another handle holds it.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Autodesk.RevitServer.Enterprise.Common.ClientServer.Helper.Utils;
using Autodesk.Social.Core.InversionOfControl;
using Xunit;

namespace RS.Enterprise.Common.ClientServer.Tests
{
    public class PathUtilsTests
    {
        /// <summary>
        /// Must equal the default storage path the settings tests expect, since unmapped storage
        /// names resolve under it.
        /// </summary>
        private const string sDefaultStoragePath = @"C:\ProgramData\Autodesk\Revit Server 2015\Projects";

        [Fact]
        public void ModelPathsMapToStorageDataAndIdentificationPaths()
        {
            IModelPathUtils pathUtils = CastleClassFactory.Instance.Resolve<IModelPathUtils>();
            string storagePath = Path.Combine(sDefaultStoragePath, "StorageA", "folderA", "modelA");

            // A storage name with no configured entry becomes the first folder under the default
            // path.
            Assert.Equal(storagePath, pathUtils.GetModelStoragePathUsingModelPath("StorageA/folderA/modelA"));
            // Storage2 is the configured disk storage, so its model sits directly under that
            // storage's own path, with no storage-name folder.
            Assert.Equal(Path.Combine(@"D:\Revit Server 2015\Projects", "modelA"), pathUtils.GetModelStoragePathUsingModelPath("Storage2/modelA"));
            Assert.Equal("StorageA/folderA/modelA", pathUtils.GetModelPathFromModelStoragePath(storagePath));
            Assert.Equal(Path.Combine(storagePath, "Model.rvt"), pathUtils.GetModelIdentificationFilePathUsingModelPath("StorageA/folderA/modelA"));
            Assert.Equal(Path.Combine(storagePath, "Data"), pathUtils.GetModelDataPathUsingModelStoragePath(storagePath));
            Assert.Equal(Path.Combine(storagePath, "Data", "global.3.dat"), pathUtils.GetStreamStoragePath("StorageA/folderA/modelA", "global.3.dat"));

            // This form drops the leading slash and keeps a trailing one, so a model at the root
            // gives an empty string, while the parent-folder form below gives "/".
            Assert.Equal("", pathUtils.GetModelDataPathUsingModelPath("/modelA"));
            Assert.Equal("folderA/", pathUtils.GetModelDataPathUsingModelPath("/folderA/modelA"));
            Assert.Equal("/", pathUtils.GetRelativeModelPathParentFolder("/modelA"));
            Assert.Equal("/folderA/", pathUtils.GetRelativeModelPathParentFolder("/folderA/modelA"));
            Assert.Equal("/folderA/modelA.rvt", pathUtils.GetModelPathUsingModelName("folderA/modelA.rvt"));

            string subFolder;
            // The text after the subfolder segment is returned, and the segment itself comes out
            // through subFolder.
            Assert.Equal("folderA/modelA", pathUtils.GetModelNameAndSubfolderPathFromModelDataPath("/LocalStorage/.ModelData/folderA/modelA", out subFolder));
            Assert.Equal(".ModelData", subFolder);
            Assert.Equal("modelA", pathUtils.GetModelNameAndSubfolderPathFromModelDataPath("modelA.lock", out subFolder));
            // The .lock suffix and the file inside it are stripped, leaving the model path.
            Assert.Equal("/folderA/modelA.rvt", pathUtils.GetModelPathFromModelLockDBPath("/folderA/modelA.rvt.lock/metadata.db"));
        }

        [Fact]
        public void SharedUtilsRelatesPathsAsDocumented()
        {
            ISharedUtils sharedUtils = CastleClassFactory.Instance.Resolve<ISharedUtils>();

            Assert.Equal("/leafA", sharedUtils.getRelativePath("/folderB", "/folderB/leafA"));
            foreach (string basePath in new[] { "/folderB", "/folderB/leafA", "/folderB/leafA/modelC", "/" })
            {
                Assert.True(sharedUtils.IsChildOf(basePath, "/folderB/leafA/modelC"));
            }
            Assert.False(sharedUtils.IsChildOf("/folderD", "/folderB/leafA/modelC"));
            // "/folder" is a text prefix of "/folderB" but not a whole segment, so it is not a
            // parent, whereas the root and the path itself are.
            Assert.False(sharedUtils.IsChildOf("/folder", "/folderB/leafA/modelC"));
            Assert.Equal("modelA.rvt", sharedUtils.GetModelNameFromModelPath("/folderA/modelA.rvt"));
        }

        [Fact]
        public void OpenFileWithRetryWaitsForTheHolderAndKeepsTheContent()
        {
            ISharedUtils sharedUtils = CastleClassFactory.Instance.Resolve<ISharedUtils>();
            string path = Path.Combine(Path.GetTempPath(), "PathUtilsTests_" + Guid.NewGuid().ToString("N"));
            File.WriteAllText(path, "kept");
            try
            {
                // FileShare.None makes every other open fail until the continuation disposes the
                // holder about 300 ms later, so openFileWithRetry has to retry past that point.
                FileStream holder = new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
                Task.Delay(300).ContinueWith(t => holder.Dispose());
                using (FileStream stream = sharedUtils.openFileWithRetry(path, false))
                {
                    // The earlier content is still read, so opening after the wait leaves the file
                    // as it was.
                    Assert.Equal("kept", new StreamReader(stream).ReadToEnd());
                }
            }
            finally
            {
                File.Delete(path);
            }
        }
    }
}
