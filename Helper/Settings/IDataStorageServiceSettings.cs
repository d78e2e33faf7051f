using System.Collections.Generic;

using Autodesk.RevitServer.Enterprise.Common.ClientServer.Helper.Configuration;

namespace Autodesk.RevitServer.Enterprise.Common.ClientServer.Helper.Settings
{
    /// <summary>
    /// Units differ between getters. Free disk space is in MB, chunk size in KB, and retry
    /// intervals in milliseconds. Retry counts and intervals are unsigned, so zero is the smallest
    /// possible value for each.
    /// </summary>
    public interface IDataStorageServiceSettings
    {
        #region Properties
        /// <summary>
        /// Read-only sequence of configuration elements. This interface offers no way to change the
        /// model-to-storage map.
        /// </summary>
        IEnumerable<ModelToStorageMapEntryElement> ModelToStorageMapEntries { get; }
        #endregion

        #region Methods

        /// <summary>
        /// Get Default storage path from from config.
        /// </summary>
        /// <returns>the default storage path from config</returns>
        string GetDefaultStoragePath();

        /// <summary>
        /// Get the minimum limit of free disk space of DbMainRequestManager 
        /// during the file transport in MB from config.
        /// </summary>
        /// <returns>the minimum limit of free disk space of DbMainRequestManager 
        /// during the file transport in MB as a long value.</returns>
        long GetLowLimitOfFreeDiskSpaceInMB();

        /// <summary>
        /// Get the Minimum chunk size in KB when doing some read/write operations.
        /// </summary>
        /// <returns>the Minimum chunk size in KB when doing some read/write operations.</returns>
        long GetMinChunkSizeInKB();

        /// <summary>
        /// Get max thread for chunking in parallel if exceeding the min chunk size.
        /// </summary>
        /// <returns>max thread for chunking in parallel if exceeding the min chunk size.</returns>
        long GetMaxThreadsForChunking();

        /// <summary>
        /// Get the cluster disk storage service setting
        /// </summary>
        /// <returns>the cluster disk storage service setting</returns>
        IEnumerable<DiskStorageElement> GetDiskStorages();

        /// <summary>
        /// How many times the server should attempt to retry the admin cancel lock in the face of failure.
        /// </summary>
        /// <returns>how many times the server should attempt to retry the admin cancel lock</returns>
        uint GetAdminCancelLockRetryTimes();

        /// <summary>
        /// After a retry, how long (in milliseconds) should the server wait until trying the admin cancel lock again.
        /// </summary>
        /// <returns>how long (in milliseconds) should the server wait until trying the admin cancel lock again</returns>
        uint GetAdminCancelLockRetryInterval();

        /// <summary>
        /// How many times the server should attempt to retry the admin wait client unlock in the face of failure.
        /// </summary>
        /// <returns>how many times the server should attempt to retry the admin wait client unlock</returns>
        uint GetAdminWaitClientUnlockRetryTimes();

        /// <summary>
        /// After a retry, how long (in milliseconds) should the server wait until trying the admin wait client unlock again.
        /// </summary>
        /// <returns>how long (in milliseconds) should the server wait until trying the admin wait client unlock again</returns>
        uint GetAdminWaitClientUnlockRetryInterval();

        #endregion
      
    }
}
