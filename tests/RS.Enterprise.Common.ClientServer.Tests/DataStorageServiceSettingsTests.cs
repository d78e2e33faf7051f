/*
 * Checks that a settings object built with no arguments reports a fixed set of values: the default
 * storage path, the free-disk and chunk-size limits, the thread and retry counts, exactly one
 * named disk storage, and no model-to-storage mappings.
 */
using System.Linq;
using Autodesk.RevitServer.Enterprise.Common.ClientServer.Helper.Configuration;
using Autodesk.RevitServer.Enterprise.Common.ClientServer.Helper.Settings;
using Xunit;

namespace RS.Enterprise.Common.ClientServer.Tests
{
    public class DataStorageServiceSettingsTests
    {
        [Fact]
        public void SettingsComeFromTheAppConfigSection()
        {
            DataStorageServiceSettings settings = new DataStorageServiceSettings();

            Assert.Equal(@"C:\ProgramData\Autodesk\Revit Server 2015\Projects", settings.GetDefaultStoragePath());
            Assert.Equal(200L, settings.GetLowLimitOfFreeDiskSpaceInMB());
            Assert.Equal(1024L, settings.GetMinChunkSizeInKB());
            Assert.Equal(4L, settings.GetMaxThreadsForChunking());
            Assert.Equal(10U, settings.GetAdminCancelLockRetryTimes());
            // Single throws unless exactly one disk storage is configured, so an added or missing
            // entry fails here.
            DiskStorageElement storage = settings.GetDiskStorages().Single();
            Assert.Equal("Storage2", storage.StorageName);
            Assert.Equal(@"D:\Revit Server 2015\Projects", storage.StoragePath);
            Assert.Empty(settings.ModelToStorageMapEntries);
        }
    }
}
