using System;
using System.Collections.Generic;
using System.Transactions;
using System.IO;
using Autodesk.RevitServer.Enterprise.Common.ClientServer.DataContract.Model;
using Autodesk.RevitServer.Enterprise.Common.ClientServer.PermissionSource.Exceptions;

namespace Autodesk.RevitServer.Enterprise.Common.ClientServer.PermissionSource.FileSource
{
    /// <summary>
    /// This source keeps the whole permission file in mPermRecordDict. The file holds a header
    /// record, then one record per element in key order, then a sentinel record. Reads work on the
    /// in-memory copy, and every write rewrites the whole file.
    /// </summary>
    public class ElementPermissionFileSource : PermissionFileSource, IElementPermissionSource
    {
        // Flag that indicates if the in-Memory copy of data structure have been modified
        private bool mIsDirty = false;

        //  Flat that indicates the memory file has been already loaded.
        private bool mHaveLoad = false;

        /// <summary>
        /// Stores the data structure that represents the content of Element Permission file.
        /// </summary>
        private SortedDictionary<ElementPermissionId, PermissionInfo> mPermRecordDict = null;        

        private PermissionRecord  mStandardHeaderPermRecord;

        private PermissionRecord mStandardSentinelPermRecord;

        /// <summary>
        /// The hex string has its high bit set, so Convert.ToInt32 with base 16 returns a negative
        /// Int32 rather than throwing OverflowException.
        /// </summary>
        internal static readonly Int32 headerMagicNumber = Convert.ToInt32("CEFAEDFE", 16);

        public ElementPermissionFileSource() 
        {
        }

        /// <summary>
        /// The override implementation of base API. 
        /// It opens the provider, prepares header and sentinel data structures for this source.
        /// </summary>
        public override void openPermissionSource(string sourcePath, PermissionsFormatVersion formatVersion, SourceOption sourceOption, bool bReadOnly)
        {
            // The header and sentinel are built after the base open because createPermissionInfo
            // picks their info type from mFormatVersion. loadFileIntoMemory compares records read
            // from the file against them with Equals.
            base.openPermissionSource(sourcePath, formatVersion, sourceOption, bReadOnly);

            ElementPermissionId idStandardHeader = new ElementPermissionId(new GUIDValue(), new OriginalElementId(headerMagicNumber));
            mStandardHeaderPermRecord = new PermissionRecord(idStandardHeader, createPermissionInfo());

            // The loader compares a record with this sentinel only when the record fails isValid.
            ElementPermissionId idStandardSentinel = new ElementPermissionId();
            mStandardSentinelPermRecord = new PermissionRecord(idStandardSentinel, createPermissionInfo());
        }

        /// <summary>
        /// The override implementation of base API. 
        /// It clears up in-memory representation of permission file content before closing the provider.
        /// </summary>
        public override void closePermissionSource()
        {
            // Clearing the cache here makes the next open reload from the file instead of reusing
            // records of a previous source.
            mIsDirty = false;
            mHaveLoad = false;
            mPermRecordDict = null;
            
            base.closePermissionSource();
        }

        /// <summary>
        /// Implementation of IElementPermissionSource.readAll.
        /// It checks if input write mode is supported by this data source provider implementation.
        /// It loads binary file if this has not been done already. It returns all permission records of all elements
        /// in the file.
        /// </summary>
        /// <param name="readPermRecords">An array of permission record to receive the data.</param>
        /// <returns>Total number of items returned.</returns>        
        public int readAll(ICollection<PermissionRecord> readPermRecords)
        {
            // Records are appended to readPermRecords without clearing it, and records marked
            // deleted are returned too. The return value counts only the records added by this
            // call.
            checkAccess(true);

            loadFileIntoMemory(false); 

            int cReadItems = 0;
            foreach (ElementPermissionId perElementId in mPermRecordDict.Keys)
            {
                readPermRecords.Add(new PermissionRecord(perElementId, mPermRecordDict[perElementId]));
                cReadItems++;
            }

            return cReadItems;
        }

        /// <summary>
        /// Implementation of IElementPermissionSource.readRecords.
        /// It checks if input write mode is supported by this data source provider implementation.
        /// It loads binary file if this has not been done already. It returns permission records specified by the input element#               
        /// </summary>
        /// <param name="toReadIds">An array containing Ids of the elements whose permission records are requested.</param>
        /// <param name="readPermRecords">An array of permission data records to receive requested permission records.</param>
        /// <param name="deletedPermRecords">An array to receive deleted permission records.</param>        
        public void readRecords(ICollection<ElementPermissionId> toReadIds, ICollection<PermissionRecord> readPermRecords, ICollection<PermissionRecord> deletedPermRecords)
        {
            checkAccess(true);            

            loadFileIntoMemory(false); 

            foreach (ElementPermissionId perElementId in toReadIds)
            {
                if (mPermRecordDict.ContainsKey(perElementId))
                {
                    PermissionRecord permRecord = new PermissionRecord(perElementId, mPermRecordDict[perElementId]);
                    // A record counts as deleted when its GrantDate equals
                    // DeletedFromCentralEpisodeId. Its key stays in the file.
                    if (permRecord.PermInfo.GrantDate.Equals(EpisodeId.DeletedFromCentralEpisodeId))
                    {
                        deletedPermRecords.Add(permRecord);
                    }
                    else
                    {
                        readPermRecords.Add(permRecord);
                    }
                }
                else if (mFormatVersion == PermissionsFormatVersion.V1)
                {
                    ElementPermissionInfo permission = new ElementPermissionInfo(UserId.NoOne, EpisodeId.DeletedFromCentralEpisodeId);
                    deletedPermRecords.Add(new PermissionRecord(perElementId, permission));
                }
            }
        }

        public void readRecords(Autodesk.RevitServer.Enterprise.Common.ClientServer.DataContract.Model.WorksetPermissionId worksetPermissionId, ICollection<PermissionRecord> elements)
        {
            throw new System.NotSupportedException("DataStorage.Permissions.ElementPermissionFileSource.readRecords is not supported by Revit Server 2013 and earlier version.");
        }

        public void readRecords(TransactionId transactionId, ICollection<PermissionRecord> updatedRecords, ICollection<PermissionRecord> deletedRecords)
        {
            throw new System.NotSupportedException("DataStorage.Permissions.ElementPermissionFileSource.readRecords is not supported: the permission file keeps no transaction ids.");
        }

        public PermissionRecord readRecord(ElementPermissionId toReadId, out bool bDeleted)
        {   
            checkAccess(true);            

            loadFileIntoMemory(false);

            bDeleted = false;
            // In versions after V1 an unknown id returns null with bDeleted false, so callers must
            // check for null.
            if (mPermRecordDict.ContainsKey(toReadId))
            {
                PermissionRecord permRecord = new PermissionRecord(toReadId, mPermRecordDict[toReadId]);
                bDeleted = permRecord.PermInfo.GrantDate.Equals(EpisodeId.DeletedFromCentralEpisodeId);
                return permRecord;
            }
            else if (mFormatVersion == PermissionsFormatVersion.V1)            // this is Revit Server 2012 behaviour. Should not set deleted=true in Revit Server 2013 if inconsistency is found.
            {
                bDeleted = true;
                ElementPermissionInfo permission = new ElementPermissionInfo(UserId.NoOne, EpisodeId.DeletedFromCentralEpisodeId);
                return new PermissionRecord(toReadId, permission);
            }
            else
            {
                return null;
            }            
        }

        /// <summary>
        /// Implementation of IElementPermissionSource.readUpdatedRecords.
        /// It checks following conditions before actual operation:
        /// a. The underlying permission source provider has been opened.
        /// b. No pending source write operation that conflict with this read operation. 
        /// After all conditions are checked, it loads the binary source into memory and return permission records specified by the input element#
        /// Two implementations of IElementPermissionSource exists: ElementPermissionFileSource and ElementPermissionSQLiteDbSource. 
        /// They offers different implementations of this API.
        /// </summary>
        /// <param name="lastCommonEpisodeId">Specifies common episode id that has been merged into central.</param>
        /// <param name="checkedOutElements">An array of permission data records to receive checked-out permission records.</param>
        /// <param name="updatedElements">An array of permission data records to receive updated permission records since last common episode id.</param>
        /// <param name="deletedElements">An array of element permission records to receive permission records that have been deleted.</param>                                
        public void readUpdatedRecords(EpisodeId lastCommonEpisodeId, ICollection<PermissionRecord> checkedOutElements, ICollection<PermissionRecord> updatedElements, ICollection<ElementPermissionId> deletedElements)
        {
            // The version is checked before access, so any version above V1 throws
            // NotSupportedException even if the source was never opened.
            if (mFormatVersion > PermissionsFormatVersion.V1)
            {
                throw new NotSupportedException("DataStorage.Permissions.ElementPermissionFileSource.readUpdatedRecords is not supported by Revit Server 2012 and later version.");
            }

            checkAccess(true);

            loadFileIntoMemory(false); 

            foreach (ElementPermissionId perElementId in mPermRecordDict.Keys)
            {
                PermissionInfo permInfo = mPermRecordDict[perElementId];
                
                // This inconsistency exists in Revit Server 2012. Server does not consistently set EpisodeId.DeletedFromCentralEpisodeId when permission is deleted.
                EpisodeId grantDate = permInfo.GrantDate;
                // Deleted records go only to deletedElements, by id, and are not checked for owner
                // or date.
                if (grantDate.Equals(EpisodeId.DeletedFromCentralEpisodeId))
                {
                    deletedElements.Add(perElementId);
                    continue;
                }

                // Two workset store in the different permission file will cause inconsistency in C2CM
                UserId owner = permInfo.Owner;
                if (owner.isNoOne())
                {
                    // No checked out status when it is not including in file
                }
                else if (permInfo.Owner.isUnassigned())
                {
                    // No checked out status when it is not included in file
                }
                else
                {
                    // A record with a real owner goes only to checkedOutElements and is never also
                    // reported as updated.
                    checkedOutElements.Add(new PermissionRecord(perElementId, permInfo));
                    continue;
                }

                // The comparison is strict, so a record granted exactly at lastCommonEpisodeId is
                // not reported as updated.
                if (grantDate.isValid() && grantDate.CompareTo(lastCommonEpisodeId) > 0)
                {
                    updatedElements.Add(new PermissionRecord(perElementId, permInfo));
                }
            }
        }

        /// <summary>
        /// All three lists are merged and written as upserts, so no key is ever removed from the
        /// file. Deleted records stay as entries whose PermInfo carries the deletion. If the same
        /// id appears in several lists, the later list wins: the order is updated, then added, then
        /// deleted.
        /// </summary>
        public void writeRecords(Autodesk.RevitServer.Enterprise.Common.ClientServer.DataContract.Model.TransactionId transactionId, ICollection<PermissionRecord> updatedRecords, ICollection<PermissionRecord> addedRecords, ICollection<PermissionRecord> deletedRecords)
        {
            List<PermissionRecord> allUpdatedRecords = new List<PermissionRecord>();

            if (updatedRecords != null && updatedRecords.Count > 0)
            {
                allUpdatedRecords.AddRange(updatedRecords);
            }

            if (addedRecords != null && addedRecords.Count > 0)
            {
                allUpdatedRecords.AddRange(addedRecords);
            }

            if (deletedRecords != null && deletedRecords.Count > 0)
            {
                allUpdatedRecords.AddRange(deletedRecords);
            }

            writeRecords(transactionId, allUpdatedRecords, false);
        }

        /// <summary>
        /// Implementation of IElementPermissionSource.writeAllRecords.
        /// It expects verified input parameters from Permission Data Manager. 
        /// It checks if input write mode is supported by this data source provider implementation.
        /// It first loads file into memory. It then sends the content to be written into a header template. 
        /// Then it synch the in-memory data structure to disk, which involves writing header template and sentinel template.
        /// </summary>
        /// <param name="transactionId">Id of transaction in which files are being written to</param>
        /// <param name="toWritePermRecords">An array of permission records to be written.</param>
        public void writeAllRecords(TransactionId transactionId, ICollection<PermissionRecord> toWritePermRecords)
        {
            writeRecords(transactionId, toWritePermRecords, true);
        }

        /// <summary>
        /// With bOverwrite the file is not read at all. The fresh dictionary is marked dirty, so
        /// even an empty or null input rewrites the file as a header plus a sentinel.
        /// </summary>
        private void writeRecords(TransactionId transactionId, ICollection<PermissionRecord> toWritePermRecords, bool bOverwrite)
        {
            checkAccess(false);

            if (bOverwrite)
            {
                mPermRecordDict = new SortedDictionary<ElementPermissionId, PermissionInfo>();
                mIsDirty = true;
            }
            else
            {
                loadFileIntoMemory(false); 
            }

            if (toWritePermRecords != null)
            {
                foreach (PermissionRecord permRecord in toWritePermRecords)
                {
                    // clone these objects because permRecord in input list will be overwritten 
                    // later in EfficientPermissionManager.readLastCommonEpisode()
                    ElementPermissionId eltId = permRecord.PermElementId.Clone() as ElementPermissionId;
                    // The indexer assignment replaces an existing entry, so a duplicate id in the
                    // input keeps the last record.
                    mPermRecordDict[eltId] = permRecord.PermInfo.Clone() as PermissionInfo;
                    mIsDirty = true;
                }
            }

            // Without force, this writes only when something changed or the file is still empty.
            syncMemoryFileToDisk(false);
        }

        /// <summary>
        /// Loads the content of file identified by mFilePath to the data structure mPermRecordDict.
        /// </summary>
        /// <param name="bForce">Indicates if in-memory copy should be overwritten.</param>
        private void loadFileIntoMemory(bool bForce)
        {
            // Do not load file if it has been done before
            if (mHaveLoad && mPermRecordDict != null && !bForce)
            {
                return;
            }

            // The dictionary is created before the empty check, so an empty file reads as zero
            // records. mHaveLoad stays false in that case, so each later call rebuilds the empty
            // dictionary.
            mPermRecordDict = new SortedDictionary<ElementPermissionId, PermissionInfo>();

            // Do not load if file is empty. File is empty if it contains no records header and sentinel
            // The exposure mode may have never tried commit permission record and a dummy file was created.
            if (IsEmpty)
            {
                return;
            }

            
            // Read the header
            mFileStream.Seek(0, SeekOrigin.Begin);
            // The reader is not disposed, because disposing a BinaryReader built without leaveOpen
            // closes mFileStream.
            BinaryReader binaryReader = new BinaryReader(mFileStream, sPermissionFileEncoding);
            ElementPermissionId headerId = new ElementPermissionId();
            PermissionInfo header = createPermissionInfo();

            headerId.deserialize(binaryReader);
            header.deserialize(binaryReader);
            PermissionRecord permHeader = new PermissionRecord(headerId, header);

            // The header is read outside the try below. A failure while reading it propagates
            // unwrapped, and mHaveLoad stays false.
            if (! permHeader.Equals(mStandardHeaderPermRecord))
            {
                throw new PermissionSourceCorruptionException(mFilePath, "bad header magic");
            }

            try
            {
                //  Read in each element permission record 
                while (true)
                {
                    ElementPermissionId currentId = new ElementPermissionId();
                    PermissionInfo current = createPermissionInfo();

                    currentId.deserialize(binaryReader);
                    current.deserialize(binaryReader);

                    // A record that fails isValid ends the loop. Loading succeeds only if that
                    // record equals the sentinel and the stream is exactly at its end. A sentinel
                    // followed by more bytes, a non-sentinel at the end, or an invalid record in
                    // the middle all count as corruption.
                    if( (! currentId.isValid()) || (!current.isValid()))
                    {
                        PermissionRecord permNext = new PermissionRecord(currentId, current);
                        bool bIsSentinel = permNext.Equals(mStandardSentinelPermRecord);
                        bool bReachEnd = (binaryReader.BaseStream.Position == binaryReader.BaseStream.Length);

                        // Early pass sentinel detected
                        if (bIsSentinel && !bReachEnd)
                        {
                            throw new PermissionSourceCorruptionException(mFilePath, "premature sentinel");
                        }

                        // Valid sentinel reached. It indicates end of file.
                        if (bIsSentinel && bReachEnd)
                        {
                            break;
                        }

                        // Missing or corrupted sentinel.
                        if (!bIsSentinel && bReachEnd)
                        {
                            throw new PermissionSourceCorruptionException(mFilePath, "missing or corrupt sentinel");
                        }

                        throw new PermissionSourceCorruptionException(mFilePath, "invalid element permission record");
                    }

                    // Add throws on a duplicate id. A sentinel still follows, so the position is
                    // short of the end, and the catch turns this into
                    // PermissionSourceReadFailedException.
                    mPermRecordDict.Add(currentId, current);
                }
            }
            catch (Exception ex)
            {
                mPermRecordDict = null;      // Erase any partial data results.

                if (ex is PermissionSourceCorruptionException)
                {
                    throw;  // Rethrow exception with all the good information
                }
                else if (binaryReader.BaseStream.Position >= binaryReader.BaseStream.Length)
                {
                    throw new PermissionSourceCorruptionException(mFilePath, ex.Message);
                }
                else
                {
                    throw new PermissionSourceReadFailedException(mFilePath, ex);
                }
            }

            // This is set only after the sentinel is reached, so a partial parse is never cached.
            mHaveLoad = true;
        }

        /// <summary>
        /// Write the content of mPermRecordDict data structure to binary file. 
        /// It uses basicStream with exception handling and atomic writing feature.
        /// </summary>
        /// <param name="bForceSync">Whether to force writing content to file.</param>
        private void syncMemoryFileToDisk(bool bForceSync)
        {
            // The write is skipped only when the data is unchanged, not forced and the file is not
            // empty. An empty file always gets at least a header and a sentinel.
            if (!mIsDirty && !bForceSync && !IsEmpty)
            {
                return;
            }

            try
            {
                // Prepare for Atomic file write
                mFileStream.beginAtomWrite();
                // Truncation happens after beginAtomWrite, so it falls inside the same begin/end
                // bracket as the new content.
                mFileStream.SetLength(0);
                mFileStream.Seek(0, SeekOrigin.Begin);

                // leaveOpen is true, so closing this writer flushes its buffer without closing
                // mFileStream.
                using (BinaryWriter binaryWriter = new BinaryWriter(mFileStream, sPermissionFileEncoding, true))
                {
                    // Serialize standard header information to file first.
                    mStandardHeaderPermRecord.serialize(binaryWriter);

                    // Serialize content of mPermRecordDict to file.
                    foreach (ElementPermissionId perElementId in mPermRecordDict.Keys)
                    {
                        // The records are written in SortedDictionary key order, so the file order
                        // follows the ElementPermissionId comparison, not the order of insertion.
                        perElementId.serialize(binaryWriter);
                        mPermRecordDict[perElementId].serialize(binaryWriter);
                    }

                    // Serialize standard sentinel information to the end of file.
                    mStandardSentinelPermRecord.serialize(binaryWriter);
                    // Close flushes buffered bytes into mFileStream before endAtomWrite runs.
                    binaryWriter.Close();

                    // Reset state flag
                    mIsDirty = false;
                }           

                // This is reached only if every record was written. Any earlier failure skips it.
                mFileStream.endAtomWrite();
            }
            catch (Exception e)
            {
                // After a failed write the cache is dropped, so the next read reloads from the
                // file. mIsDirty stays true if the failure came before it was reset.
                mPermRecordDict = null;     // Erase any partial data results
                mHaveLoad = false;

                throw new PermissionSourceWriteFailedException(mFilePath, e);
            }
        }
        
        private PermissionInfo createPermissionInfo()
        { 
            // V1 files hold ElementPermissionInfo and later versions hold
            // ElementPermissionInfoExt. Every record, header and sentinel must use the same type
            // for reads and Equals comparisons to line up.
            return (mFormatVersion == PermissionsFormatVersion.V1) ? new ElementPermissionInfo() : new ElementPermissionInfoExt();
        }
    }
}
