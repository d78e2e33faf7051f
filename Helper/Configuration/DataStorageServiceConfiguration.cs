/*
 * Typed view of the data storage service's configuration section. It holds top-level attributes
 * for the default storage path, a free-disk-space floor, chunking limits and admin lock-retry
 * settings, plus two keyed child collections: one of named disk storages and one mapping model
 * names to storage names. Values are read through the ConfigurationSection indexer. The required
 * string properties throw on read when their value is empty rather than returning it.
 */
using System;
using System.Configuration;

namespace Autodesk.RevitServer.Enterprise.Common.ClientServer.Helper.Configuration
{
    internal class DataStorageServiceConfiguration : ConfigurationSection
    {
        [ConfigurationProperty("DefaultStoragePath", IsRequired = true)]
        public string DefaultStoragePath
        {
            get
            {
                // IsRequired only checks that the attribute is present; an empty value passes
                // loading and then throws here on every read.
                var name = (string)this["DefaultStoragePath"];
                if (string.IsNullOrEmpty(name))
                {
                    throw new Exception("DefaultStoragePath can not be empty");
                }

                return name;
            }
            set { this["DefaultStoragePath"] = value; }
        }

        /// <summary>
        /// Falls back to 200 when the attribute is absent.
        /// </summary>
        [ConfigurationProperty("LowLimitOfFreeDiskSpaceInMB", IsRequired = false, DefaultValue = 200L)]
        public long LowLimitOfFreeDiskSpaceInMB
        {
            get { return (long) this["LowLimitOfFreeDiskSpaceInMB"]; }
            set { this["LowLimitOfFreeDiskSpaceInMB"] = value; }
        }

        [ConfigurationProperty("MinChunkSizeInKB", IsRequired = false)]
        public long MinChunkSizeInKB
        {
            get { return (long)this["MinChunkSizeInKB"]; }
            set { this["MinChunkSizeInKB"] = value; }
        }

        [ConfigurationProperty("MaxThreadsForChunking", IsRequired = false)]
        public long MaxThreadsForChunking
        {
            get { return (long)this["MaxThreadsForChunking"]; }
            set { this["MaxThreadsForChunking"] = value; }
        }

        /// <summary>
        /// Read-only; its entries come from &lt;DiskStorage&gt; child elements of this section.
        /// </summary>
        [ConfigurationProperty("DiskStorages", IsRequired = false)]
        public DiskStoragesCollection DiskStorages
        {
            get { return (DiskStoragesCollection)this["DiskStorages"]; }
        }

        [ConfigurationProperty("ModelToStorageMapEntries", IsRequired = false)]
        public ModelToStorageMapEntriesCollection ModelToStorageMapEntries
        {
            get { return (ModelToStorageMapEntriesCollection)this["ModelToStorageMapEntries"]; }
        }

        /// <summary>
        /// The admin retry settings have no setter; the defaults here are 10 retries and an
        /// interval of 2000, and this class fixes no unit for the interval.
        /// </summary>
        [ConfigurationProperty("AdminCancelLockRetryTimes", IsRequired = false, DefaultValue = 10U)]
        public uint AdminCancelLockRetryTimes
        {
            get { return (uint)this["AdminCancelLockRetryTimes"]; }
        }

        [ConfigurationProperty("AdminCancelLockRetryInterval", IsRequired = false, DefaultValue = 2000U)]
        public uint AdminCancelLockRetryInterval
        {
            get { return (uint)this["AdminCancelLockRetryInterval"]; }
        }

        /// <summary>
        /// The defaults here are 50 retries and an interval of 2000.
        /// </summary>
        [ConfigurationProperty("AdminWaitClientUnlockRetryTimes", IsRequired = false, DefaultValue = 50U)]
        public uint AdminWaitClientUnlockRetryTimes
        {
            get { return (uint)this["AdminWaitClientUnlockRetryTimes"]; }
        }

        [ConfigurationProperty("AdminWaitClientUnlockRetryInterval", IsRequired = false, DefaultValue = 2000U)]
        public uint AdminWaitClientUnlockRetryInterval
        {
            get { return (uint)this["AdminWaitClientUnlockRetryInterval"]; }
        }
    }

    /// <summary>
    /// Collection type for DiskStorages, keyed by StorageName. BasicMap lets each entry be written
    /// directly as a &lt;DiskStorage&gt; element, the tag named by ElementName, with no add, remove
    /// or clear wrappers.
    /// </summary>
    internal class DiskStoragesCollection : ConfigurationElementCollection
    {
        protected override ConfigurationElement CreateNewElement()
        {
            return new DiskStorageElement();
        }

        protected override object GetElementKey(ConfigurationElement element)
        {
            // The key is read through the StorageName getter, so an entry with an empty name
            // throws when the collection keys it.
            return ((DiskStorageElement)element).StorageName;
        }

        public override ConfigurationElementCollectionType CollectionType
        {
            get
            {
                return ConfigurationElementCollectionType.BasicMap;
            }
        }

        protected override string ElementName
        {
            get
            {
                return "DiskStorage";
            }
        }
    }

    /// <summary>
    /// Class for reading disk storage configuration element in .config file.
    /// </summary>
    public class DiskStorageElement : ConfigurationElement
    {
        /// <summary>
        /// Both names of a disk storage are required, and like DefaultStoragePath they throw on
        /// read when empty.
        /// </summary>
        [ConfigurationProperty("StorageName", IsRequired = true)]
        public string StorageName
        {
            get
            {
                var name = (string)this["StorageName"];
                if (string.IsNullOrEmpty(name))
                {
                    throw new Exception("StorageName can not be empty");
                }

                return name;
            }
            set { this["StorageName"] = value; }
        }

        [ConfigurationProperty("StoragePath", IsRequired = true)]
        public string StoragePath
        {
            get
            {
                var name = (string)this["StoragePath"];
                if (string.IsNullOrEmpty(name))
                {
                    throw new Exception("StoragePath can not be empty");
                }

                return name;
            }
            set { this["StoragePath"] = value; }
        }
    }

    /// <summary>
    /// Same layout as DiskStoragesCollection, for &lt;ModelToStorageMapEntry&gt; elements keyed by
    /// ModelName, which throws on read when empty.
    /// </summary>
    internal class ModelToStorageMapEntriesCollection : ConfigurationElementCollection
    {
        protected override ConfigurationElement CreateNewElement()
        {
            return new ModelToStorageMapEntryElement();
        }

        protected override object GetElementKey(ConfigurationElement element)
        {
            return ((ModelToStorageMapEntryElement)element).ModelName;
        }

        public override ConfigurationElementCollectionType CollectionType
        {
            get
            {
                return ConfigurationElementCollectionType.BasicMap;
            }
        }

        protected override string ElementName
        {
            get
            {
                return "ModelToStorageMapEntry";
            }
        }
    }

    /// <summary>
    /// Class for reading Model->DataStorage mapping configuration element in .config file.
    /// </summary>
    public class ModelToStorageMapEntryElement : ConfigurationElement
    {
        [ConfigurationProperty("ModelName", IsRequired = true)]
        public string ModelName
        {
            get
            {
                var name = (string)this["ModelName"];
                if (string.IsNullOrEmpty(name))
                {
                    throw new Exception("ModelName can not be empty");
                }

                return name;
            }
            set { this["ModelName"] = value; }
        }

        /// <summary>
        /// Optional, and returned without an empty check, unlike ModelName.
        /// </summary>
        [ConfigurationProperty("StorageName", IsRequired = false)]
        public string StorageName
        {
            get { return (string)this["StorageName"]; }
            set { this["StorageName"] = value; }
        }
    }
}
