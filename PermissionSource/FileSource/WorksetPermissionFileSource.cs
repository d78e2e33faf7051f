using System;
using System.Collections.Generic;
using System.IO;

using System.Runtime.Versioning;

using Autodesk.RevitServer.Enterprise.Common.ClientServer.PermissionSource.Exceptions;
using Autodesk.RevitServer.Enterprise.Common.ClientServer.DataContract.Model;
using Autodesk.RevitServer.Enterprise.Common.ClientServer.PermissionSource.Helper;
using Autodesk.RevitServer.Enterprise.Common.ClientServer.DataContract.Session;
using Autodesk.RevitServer.Enterprise.Common.ClientServer.Helper.Logging;
using Autodesk.RevitServer.Enterprise.Common.ClientServer.Helper;

namespace Autodesk.RevitServer.Enterprise.Common.ClientServer.PermissionSource.FileSource
{
    /// <summary>
    /// This class implements IWorksetPermissionSource interface, handling read/write operations on permission records
    /// to the workset permission file. The file consists of the permission record list followed by a sentinel record.
    /// Permission records will be serialized into the permission file in sequential order.
    /// </summary>
    /// <remarks>
    /// Section 1 - Permission Record list
    /// Section 2 - Sentinel Permission Record
    /// </remarks>
    /// <see cref="WorksetPermissionId"/>
    /// <see cref="WorksetPermissionInfo"/>
    public class WorksetPermissionFileSource : PermissionFileSource, IWorksetPermissionSource
    {
        public WorksetPermissionFileSource() : base() { }

        /// <summary>
        /// close the FileSource, release the cached map table
        /// </summary>
        public override void closePermissionSource()
        {
            // Dropping the cache means a source reopened later reloads from its own file.
            mRdMap = null;
            base.closePermissionSource();
        }

        /// <summary>
        /// read all PermissionRecords from file
        /// </summary>
        /// <param name="readPermRecords">on output, contains all PermissionRecords in the file</param>
        /// <return>return the number of permissions read</return>
        /// <exception cref="PermissionSourceNotOpenedException">permission source is not opened yet</exception>
        /// <exception cref="PermissionSourceReadFailedException">fail to read from the permission source</exception>
        /// <exception cref="InvalidPermissionSourceException">the file is not a valid permission source</exception>
        public int readAll(ICollection<PermissionRecord> readPermRecords)
        {
            if (null == readPermRecords)
            {
                throw new ArgumentNullException("readPermRecords");
            }

            checkAccess(true);
            LoadFileIntoMap(false);

            int numPerms = 0;
            // The map is a SortedDictionary, so records come out in ascending id order. They are
            // added to the caller's collection without clearing it. The return value counts only
            // the records added here, not the collection's size.
            foreach (var kvp in mRdMap)
            {
                readPermRecords.Add(new PermissionRecord(kvp.Key, kvp.Value));
                ++numPerms;
            }

            return numPerms;
        }

        /// <summary>
        /// Read  a specific range of permission records from the file
        /// </summary>
        /// <param name="toReadIds">the Ids for permission records to be read</param>
        /// <param name="readPermRecords">on output, contains the queried permissionRecords</param>
        /// <param name="unReadIds">on output, contains the Id of the unreadPermission records</param>
        /// <return>number of permission records read</return>
        /// <exception cref="PermissionSourceNotOpenedException">the permission source is not opened yet</exception>
        /// <exception cref="PermissionSourceReadFailedException">fail to read from the permission source</exception>
        /// <exception cref="InvalidPermissionSourceException">the file is not a valid permission source</exception>
        public int readRecords(ICollection<WorksetPermissionId> toReadIds, ICollection<PermissionRecord> readPermRecords, ICollection<WorksetPermissionId> unReadIds)
        {
            if (null == toReadIds)
            {
                throw new ArgumentNullException("toReadIds");
            }
            if (null == readPermRecords)
            {
                throw new ArgumentNullException("readPermRecords");
            }
            if (null == unReadIds)
            {
                throw new ArgumentNullException("unReadIds");
            }

            checkAccess(true);
            LoadFileIntoMap(false);

            int numPerms = 0;
            // Each requested id goes to exactly one output. If an id is repeated in toReadIds, it
            // produces a repeated entry in whichever output it goes to. The return value counts
            // only the ids that were found.
            foreach (WorksetPermissionId permId in toReadIds)
            {
                if (mRdMap.ContainsKey(permId))
                {
                    readPermRecords.Add(new PermissionRecord(permId, mRdMap[permId]));
                    ++numPerms;
                }
                else
                {
                    // Missing ids are reported as clones rather than as the caller's objects.
                    unReadIds.Add((WorksetPermissionId)permId.Clone());
                }
            }

            return numPerms;
        }
        
        /// <summary>
        /// Read the PermissionRecord of one element
        /// </summary>
        /// <param name="toReadId">the Id of the element to be checked</param>
        /// <return>the permission information</return>
        /// <exception cref="PermissionSourceNotOpenedException">the permission file is not opened yet</exception>
        /// <exception cref="PermissionSourceReadFailedException">fail to read the file</exception>
        /// <exception cref="InvalidPermissionSourceException">the file is not a valid permission source</exception>
        public PermissionRecord readRecord(WorksetPermissionId toReadId)
        {
            if (null == toReadId)
            {
                throw new ArgumentNullException("toReadId");
            }

            checkAccess(true);
            LoadFileIntoMap(false);
            // An id that is absent yields null rather than an exception.
            if (mRdMap.ContainsKey(toReadId))
            {
                return new PermissionRecord(toReadId, mRdMap[toReadId]);
            }
            else
            {
                /// for non-existent record, return null
                return null;
            }
        }

        /// <summary>
        /// Write all PermissionRecords in the list into permission file. Existing records with the same Id are overwritten.
        /// </summary>
        /// <param name="toWritePermRecords">the PermissionRecords to be written</param>
        /// <exception cref="PermissionSourceNotOpenedException">the permission file is not opened yet</exception>
        /// <exception cref="PermissionSourceWriteFailedException">fail to write to permission file</exception>
        public void writeRecords(ICollection<PermissionRecord> toWritePermRecords)
        {
            writeRecords(toWritePermRecords, false);
        }


        /// <summary>
        /// Write all permission records into the file. On return, there will be no any permission records
        /// except for those in the input collection.
        /// </summary>
        /// <param name="toWritePermRecords">the permission records to write to the file</param>
        /// <exception cref="PermissionSourceNotOpenedException">the permission file is not opened yet</exception>
        /// <exception cref="PermissionSourceOutOfLockException">the permission file is opened with readOnly</exception>
        /// <exception cref="PermissionSourceWriteFailedException">fail to write to permission file</exception>
        public void writeAllRecords(ICollection<PermissionRecord> toWritePermRecords)
        {
            writeRecords(toWritePermRecords, true);
        }

        /// <summary>
        /// Delete the permission records from the permission file, if the records doesn't exist, then do nothing.
        /// </summary>
        /// <param name="toDeleteIds">the Id array indicating which permission records need to be deleted</param>
        /// <exception cref="PermissionSourceReadFailedException">fail to read the file</exception>
        /// <exception cref="PermissionSourceNotOpenedException">the permission file is not opened yet</exception>
        /// <exception cref="PermissionSourceOutOfLockException">the permission file is opened with readOnly</exception>
        /// <exception cref="PermissionSourceWriteFailedException">fail to write to permission file</exception>
        public void deleteRecords(ICollection<WorksetPermissionId> toDeleteIds)
        {
            if (null == toDeleteIds)
            {
                throw new ArgumentNullException("toDeleteIds");
            }

            checkAccess(false);
            LoadFileIntoMap(false);
            // Ids that are not present are ignored.
            foreach (WorksetPermissionId permId in toDeleteIds)
            {
                if (mRdMap.ContainsKey(permId))
                {
                    mRdMap.Remove(permId);
                }
            }

            // The whole file is rewritten from the map even when nothing was removed.
            storeMapIntoFile();
        }

        /// <summary>
        /// Write permission records into the file, and the same existed permission records will be overrode
        /// </summary>
        /// <param name="toWritePermRecords">the permission records to write to the file</param>
        /// <param name="bOverwrite">whether to discard the old records or not</param>
        /// <exception cref="PermissionSourceNotOpenedException">the permission file is not opened yet</exception>
        /// <exception cref="PermissionSourceOutOfLockException">the permission file is opened with readOnly</exception>
        /// <exception cref="PermissionSourceWriteFailedException">fail to write to permission file</exception>
        /// <exception cref="ArgumentException">the input permission records are invalid</exception>
        private void writeRecords(ICollection<PermissionRecord> toWritePermRecords, bool bOverwrite)
        {
            if (null == toWritePermRecords)
            {
                throw new ArgumentNullException("toWritePermRecords");
            }

            checkAccess(false);

            // In overwrite mode the file is never read, so existing contents, even corrupt ones,
            // are discarded. The merge mode below reads the file first and can fail on a corrupt
            // file.
            if (bOverwrite)
            {
                /// clear up old records in the map
                mRdMap = new SortedDictionary<WorksetPermissionId, WorksetPermissionInfo>();
            }
            else
            {
                LoadFileIntoMap(false);
            }

            WorksetPermissionId worksetId;
            WorksetPermissionInfo permInfo;
            foreach (PermissionRecord perm in toWritePermRecords)
            {
                /// we don't accept any null permission info or pId
                if ((!(perm.PermElementId is WorksetPermissionId)) || (!(perm.PermInfo is WorksetPermissionInfo)))
                {
                    throw new ArgumentException("PermElementId is not a WorksetPermissionId or PermInfo is not a WorksetPermissionInfo");
                }

                // A record whose owner is no one is skipped, not stored. In merge mode it leaves
                // any existing entry for that id in place rather than removing it.
                if (!perm.PermInfo.Owner.isNoOne())
                {
                    // The map keeps clones, not the caller's record objects.
                    worksetId = perm.PermElementId.Clone() as WorksetPermissionId;
                    permInfo = perm.PermInfo.Clone() as WorksetPermissionInfo;
                    if (mRdMap.ContainsKey(worksetId))
                    {
                        mRdMap[worksetId] = permInfo;
                    }
                    else
                    {
                        mRdMap.Add(worksetId, permInfo);
                    }

                }
            }
            storeMapIntoFile();
        }

        /// <summary>
        /// Load all permission records from the file into the map, unless the map has already been cached
        /// and no forced reload is requested.
        /// </summary>
        /// <param name="bForce">force to load the file into mRdMap even if mRdMap already has been created</param>
        /// <exception cref="PermissionSourceNotOpenedException">the permission file is not opened yet</exception>
        /// <exception cref="PermissionSourceReadFailedException">fail to read the file</exception>
        /// <exception cref="InvalidPermissionSourceException">the file is not a valid permission source</exception>
        private void LoadFileIntoMap(bool bForce)
        {
            // A cached map is reused unless bForce is set. Write and delete paths keep it in step
            // with the file, or null it on failure.
            if (null != mRdMap && !bForce)
            {
                return;
            }

            mRdMap = new SortedDictionary<WorksetPermissionId, WorksetPermissionInfo>();
            // An empty file is valid and needs no sentinel.
            if (IsEmpty)
            {
                /// empty file, skip check
                return;
            }

            try
            {
                mFileStream.Seek(0, SeekOrigin.Begin);
                // The reader is not disposed, because disposing it would also close mFileStream.
                BinaryReader binReader = new BinaryReader(mFileStream, sPermissionFileEncoding);
                // These start equal to the sentinel, so if the loop reads nothing, the sentinel
                // comparison below does not fail on them.
                var worksetId = sSentinel.PermElementId as WorksetPermissionId;
                var permInfo = sSentinel.PermInfo as WorksetPermissionInfo;

                while (mFileStream.Position < mFileStream.Length)
                {
                    worksetId = new WorksetPermissionId();
                    permInfo = new WorksetPermissionInfo();
                    worksetId.deserialize(binReader);
                    permInfo.deserialize(binReader);
                    // The first record whose id or info is invalid ends the scan. The check below
                    // then requires that record to equal the sentinel exactly.
                    if (!worksetId.isValid() || !permInfo.isValid())
                    {
                        break;
                    }
                    else
                    {
                        // A duplicate id makes Add throw ArgumentException, which is reported as a
                        // read failure.
                        mRdMap.Add(worksetId, permInfo);
                    }
                }

                /// at last, the position of file stream should point to the end of file.
                if (mFileStream.Position < mFileStream.Length || !sSentinel.PermElementId.Equals(worksetId) || !sSentinel.PermInfo.Equals(permInfo))
                {
                    string exceptionMessage = string.Format("position {0} length {1} worksetId {2} permInfo {3}",
                        mFileStream.Position, mFileStream.Length, worksetId, permInfo);
                    throw new PermissionSourceCorruptionException(mFilePath, exceptionMessage);
                }
            }
            catch (Exception e)
            {
                mRdMap = null;
                // Only corruption is rethrown as is. Every other exception, including other
                // permission exceptions, is wrapped as a read failure.
                if (e is PermissionSourceCorruptionException)
                {
                    throw;
                }
                else
                {
                    throw new PermissionSourceReadFailedException(mFilePath, e);
                }
                
            }
        }

        /// <summary>
        /// write the map back to file according to its contents
        /// </summary>
        /// <exception cref="PermissionSourceWriteFailedException">fail to write to permission file</exception>
        private void storeMapIntoFile()
        {
            if (null == mRdMap)
            {
                /// if map is null, there is nothing to write
                return;
            }

            try
            {
                mFileStream.beginAtomWrite();
                // Truncating first keeps bytes from a longer earlier file from trailing the new
                // sentinel, which the loader would reject as corruption.
                mFileStream.SetLength(0);
                // The writer leaves mFileStream open. Records are written in sorted id order, and
                // the sentinel goes last so the loader stops there.
                using (BinaryWriter binWriter = new BinaryWriter(mFileStream, sPermissionFileEncoding, true))
                {
                    /// first, write all new permission records
                    foreach (var kvp in mRdMap)
                    {
                        kvp.Key.serialize(binWriter);
                        kvp.Value.serialize(binWriter);
                    }

                    /// then, write the sentinel
                    sSentinel.serialize(binWriter);
                    binWriter.Close();
                }
                mFileStream.endAtomWrite();
            }
            catch (Exception e)
            {
                // The cache no longer matches what is on disk, so dropping it forces the next
                // access to reload from the file.
                mRdMap = null;

                throw new PermissionSourceWriteFailedException(mFilePath, e);
            }
        }

        #region Class Data Members
        /// <summary>
        /// We need a cached read table to improve performance
        /// </summary>
        private SortedDictionary<WorksetPermissionId, WorksetPermissionInfo> mRdMap;

        /// <summary>
        /// The Sentiel PermissionRecord serves as the end flag of the permission file
        /// </summary>
        private static readonly PermissionRecord sSentinel = new PermissionRecord(new WorksetPermissionId(), new WorksetPermissionInfo());
        
        #endregion
    }
}
