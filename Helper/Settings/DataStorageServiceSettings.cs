/*
 * Loads the DataStorageServiceConfiguration section from the application config and exposes it
 * through IDataStorageServiceSettings. The constructor copies the scalar values into fields, so
 * their getters keep returning the values read at construction. The disk storage and model map
 * collections are taken from the cached section object on each call. A missing section throws
 * ConfigurationErrorsException from the constructor.
 */
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using Autodesk.RevitServer.Enterprise.Common.ClientServer.Helper.Configuration;

namespace Autodesk.RevitServer.Enterprise.Common.ClientServer.Helper.Settings
{
    public class DataStorageServiceSettings : IDataStorageServiceSettings
    {
        private DataStorageServiceConfiguration m_serviceConfig;
        private string m_defaultStoragePath;
        private long m_lowLimitOfFreeDiskSpaceInMB;
        private long m_minChunkSizeInKB;
        private long m_maxThreadsForChunking;
        private uint m_adminCancelLockRetryTimes;
        private uint m_adminCancelLockRetryInterval;
        private uint m_adminWaitClientUnlockRetryTimes;
        private uint m_adminWaitClientUnlockRetryInterval;

        /// <summary>
        /// The first ServiceConfig access loads the section. Every later read here reuses that same
        /// instance.
        /// </summary>
        public DataStorageServiceSettings()
        {
            DefaultStoragePath = ServiceConfig.DefaultStoragePath;
            LowLimitOfFreeDiskSpaceInMB = ServiceConfig.LowLimitOfFreeDiskSpaceInMB;
            MinChunkSizeInKB = ServiceConfig.MinChunkSizeInKB;
            MaxThreadsForChunking = ServiceConfig.MaxThreadsForChunking;
            m_adminCancelLockRetryTimes = ServiceConfig.AdminCancelLockRetryTimes;
            m_adminCancelLockRetryInterval = ServiceConfig.AdminCancelLockRetryInterval;
            m_adminWaitClientUnlockRetryTimes = ServiceConfig.AdminWaitClientUnlockRetryTimes;
            m_adminWaitClientUnlockRetryInterval = ServiceConfig.AdminWaitClientUnlockRetryInterval;
        }

        private DataStorageServiceConfiguration ServiceConfig
        {
            get
            {
                // Loaded once per instance. After that, changes to the config file are not seen by
                // this object.
                if (m_serviceConfig == null)
                {
                    const string sectionName = "DataStorageServiceConfiguration";
                    ConfigurationManager.RefreshSection(sectionName); // if the file content is changed (e.g. during testing) then use the new content
                    m_serviceConfig = (DataStorageServiceConfiguration)ConfigurationManager.GetSection(sectionName);
                    if (m_serviceConfig == null)
                    {
                        // Raised on first access, which the constructor triggers.
                        throw new ConfigurationErrorsException(sectionName + " section not found in application config file");
                    }
                }
                return m_serviceConfig;
            }
        }

        private IEnumerable<DiskStorageElement> DiskStorages
        {
            // Cast enumerates lazily, so elements are read from the section each time the result
            // is enumerated.
            get { return ServiceConfig.DiskStorages.Cast<DiskStorageElement>(); }
        }

        private string DefaultStoragePath
        {
            get { return m_defaultStoragePath; }
            set { m_defaultStoragePath = value; }
        }

        private long LowLimitOfFreeDiskSpaceInMB
        {
            get { return m_lowLimitOfFreeDiskSpaceInMB; }
            set { m_lowLimitOfFreeDiskSpaceInMB = value; }
        }

        private long MinChunkSizeInKB
        {
            get { return m_minChunkSizeInKB; }
            set { m_minChunkSizeInKB = value; }
        }

        private long MaxThreadsForChunking
        {
            get { return m_maxThreadsForChunking; }
            set { m_maxThreadsForChunking = value; }
        }

        public IEnumerable<ModelToStorageMapEntryElement> ModelToStorageMapEntries
        {
            // Read from the cached section on each call, not copied at construction.
            get { return ServiceConfig.ModelToStorageMapEntries.Cast<ModelToStorageMapEntryElement>(); }
        }

        public string GetDefaultStoragePath()
        {
            return DefaultStoragePath;
        }

        public long GetLowLimitOfFreeDiskSpaceInMB()
        {
            return LowLimitOfFreeDiskSpaceInMB;
        }

        public long GetMinChunkSizeInKB()
        {
            return MinChunkSizeInKB;
        }

        public long GetMaxThreadsForChunking()
        {
            return MaxThreadsForChunking;
        }

        /// <summary>
        /// The returned sequence is lazy. It is not a snapshot taken at construction.
        /// </summary>
        public IEnumerable<DiskStorageElement> GetDiskStorages()
        {
            return DiskStorages;
        }

        public uint GetAdminCancelLockRetryTimes()
        {
            // Returned exactly as read from configuration, with no unit conversion or range check
            // here.
            return m_adminCancelLockRetryTimes;
        }

        public uint GetAdminCancelLockRetryInterval()
        {
            return m_adminCancelLockRetryInterval;
        }

        public uint GetAdminWaitClientUnlockRetryTimes()
        {
            return m_adminWaitClientUnlockRetryTimes;
        }

        public uint GetAdminWaitClientUnlockRetryInterval()
        {
            // Returned as read, with no unit conversion or range check here.
            return m_adminWaitClientUnlockRetryInterval;
        }
    }
}
