using System;
using System.Collections.Generic;
using System.Linq;
using System.Data.SQLite;

using Autodesk.RevitServer.Enterprise.Common.ClientServer.Helper.SQLite;
using Autodesk.RevitServer.Enterprise.Common.ClientServer.DataContract.Model;
using Autodesk.RevitServer.Enterprise.Common.ClientServer.Helper.Util.TypeExtension;
using Autodesk.RevitServer.Enterprise.Common.ClientServer.Helper.Util;
using Autodesk.RevitServer.Enterprise.Common.ClientServer.PermissionSource.Exceptions;

namespace Autodesk.RevitServer.Enterprise.Common.ClientServer.PermissionSource.SQLiteDbSource
{
    /// <summary>
    /// Workset permission data source is a sqlite DB source which support reading all permission records in the DB
    /// and given an user, reading all workset permission records with this user as owner as well as
    /// return a list of workset permission records given a list of workset permission ids.
    /// </summary>
    public class WorksetPermissionDataSQLiteDbSource : WorksetPermissionSQLiteDbSource, IWorksetPermissionDataSource
    {
       /// <summary>
        /// Constructor.
        /// </summary>
        public WorksetPermissionDataSQLiteDbSource() : base()
        {
        }

        /// <summary>
        /// Create and use a new table for this worksetpermissions db source.
        /// </summary>
        protected override void createNewTable()
        {
            //make sure no connection exists already
            checkAccess(true);

            // Table creation runs in a transaction. Leaving the using block without reaching
            // CommitWithRetry disposes the transaction uncommitted, so nothing is kept.
            try
            {
                using (SQLiteTransaction tr = mDbConnection.BeginTransactionWithRetry())
                {
                    // createTable(true) also upgrades an existing table by appending missing
                    // columns.
                    using (WorksetPermissionDataSQLiteDbWrapper wrapper = getDbWrapper())
                    {
                        //create the worksetpermissions table
                        wrapper.createTable(true);
                    }

                    tr.CommitWithRetry();
                }
            } catch (PermissionSourceException)
            {
                // Permission source exceptions, such as corruption, pass through unchanged. Only
                // other exceptions are wrapped as a create failure carrying the data source name.
                throw;
            } catch (Exception ex)
            {
                throw new PermissionSourceCreateFailedException(mDbConnection.DataSource, ex.Message);
            }
        }

        /// <summary>
        /// Check whether the workset permission source is empty.
        /// </summary>
        public override bool IsEmpty
        {
            get
            {
                //make sure no write connection exists already.
                checkAccess(false);

                try
                {
                    using (WorksetPermissionDataSQLiteDbWrapper wrapper = getDbWrapper())
                    {
                        return wrapper.isEmpty();
                    }
                }
                catch (PermissionSourceException)
                {
                    // Corruption and other permission source errors keep their type; anything else
                    // becomes a read failure.
                    throw;
                }
                catch (Exception ex)
                {
                    throw new PermissionSourceReadFailedException(mDbConnection.DataSource, ex);
                }
            }
        }

        /// <summary>
        /// Read and return all worksets permission records existing in the sqlite db into the given output records collection.
        /// </summary>
        /// <param name="readPermRecords">The collection that contain read permission records</param>
        /// <returns> Workset permission records read number </returns>
        public int readAllWorksets(ICollection<WorksetPermissionRecord> readPermRecords)
        {
            // Returns the number of rows read. Records are appended to readPermRecords without
            // clearing it, in ID order, and rows marked deleted are included.
            if (null == readPermRecords)
            {
                throw new ArgumentNullException("readPermRecords");
            }

            //make sure no write connection exists already.
            checkAccess(false);

            try
            {
                using (WorksetPermissionDataSQLiteDbWrapper wrapper = getDbWrapper())
                {
                    return wrapper.readAllWorksetRecords(readPermRecords);
                }
            }
            catch (PermissionSourceException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new PermissionSourceReadFailedException(mDbConnection.DataSource, ex);
            }
        }

        /// <summary>
        /// Read and return the permission record with the requested workset id in the sqlite db.
        /// </summary>
        /// <param name="toReadId"> requested workset id</param>
        /// <returns> permission record or null if no match</returns>
        public WorksetPermissionRecord readWorksetRecord(WorksetPermissionId toReadId)
        {
            if (null == toReadId)
            {
                throw new ArgumentNullException("toReadId");
            }

            //make sure no write connection exists already.
            checkAccess(false);

            try
            {
                using (WorksetPermissionDataSQLiteDbWrapper wrapper = getDbWrapper())
                {
                    return wrapper.readWorksetRecord(toReadId);
                }
            }
            catch (PermissionSourceException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new PermissionSourceReadFailedException(mDbConnection.DataSource, ex);
            }
        }

        /// <summary>
        /// Read and return all worksets permission records existing in the sqlite db into the given output records collection
        /// with the given owner as owner.
        /// </summary>
        /// <param name="userId">requested user id</param>
        /// <param name="readPermRecords">The collection that contain read permission records</param>
        public void readWorksetRecordsByOwner(UserId userId, ICollection<WorksetPermissionRecord> readPermRecords)
        {
            // Matches the owner value exactly. Rows marked deleted are returned too.
            if (!userId.isValid())
            {
                throw new ArgumentException("userId is invalid!");
            }
            if (null == readPermRecords)
            {
                throw new ArgumentNullException("readPermRecords");
            }

            //make sure no write connection exists already.
            checkAccess(false);

            try
            {
                using (WorksetPermissionDataSQLiteDbWrapper wrapper = getDbWrapper())
                {
                    wrapper.readWorksetRecords(userId, readPermRecords);
                }
            }
            catch (PermissionSourceException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new PermissionSourceReadFailedException(mDbConnection.DataSource, ex);
            }
        }
        
        /// <summary>
        /// Read and return all worksets permission records existing in the sqlite db into the given output records collection.
        /// </summary>
        /// <param name="toReadIds"> The collection that input all requested workset ids to read</param>
        /// <param name="readPermRecords"> The collection that contain read permission records</param>
        public void readWorksetRecords(ICollection<WorksetPermissionId> toReadIds, ICollection<WorksetPermissionRecord> readPermRecords)
        {
            if (null == toReadIds)
            {
                throw new ArgumentNullException("toReadIds");
            }
            if (null == readPermRecords)
            {
                throw new ArgumentNullException("readPermRecords");
            }

            //make sure no write connection exists already.
            checkAccess(false);

            try
            {
                using (WorksetPermissionDataSQLiteDbWrapper wrapper = getDbWrapper())
                {
                    // One wrapper is used for the whole loop, so its read command is prepared only
                    // once. Ids with no row are skipped, so readPermRecords can gain fewer records
                    // than toReadIds holds. An id with several rows throws corruption.
                    foreach (WorksetPermissionId toReadId in toReadIds)
                    {
                        WorksetPermissionRecord record = wrapper.readWorksetRecord(toReadId);
                        if (null != record)
                        {
                            readPermRecords.Add(record);
                        }
                    }
                }
            }
            catch (PermissionSourceException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new PermissionSourceReadFailedException(mDbConnection.DataSource, ex);
            }
        }

        /// <summary>
        /// Update the input records list to the sqlite db.
        /// </summary>
        /// <param name="updatedRecords"> The collection that input all updated workset permission records </param>
        public void updateWorksetRecords(ICollection<WorksetPermissionRecord> updatedRecords)
        {
            if (null == updatedRecords)
            {
                throw new ArgumentNullException("updatedRecords");
            }

            // Only updates are applied. An id without a row throws
            // PermissionSourceCorruptionException, and the whole batch is then left uncommitted.
            writeWorksetRecords(null, updatedRecords, null);
        }

        /// <summary>
        /// Write input workset records to the sqlite db.
        /// </summary>
        /// <param name="toAddRecords"> The collection that input all workset permission records to add</param>
        /// <param name="toUpdateRecords"> The collection that input all workset permission records to update</param>
        /// <param name="toDeleteRecordIds"> The collection that input all workset permission ids to delete</param>
        public void writeWorksetRecords(ICollection<WorksetPermissionRecord> toAddRecords, ICollection<WorksetPermissionRecord> toUpdateRecords, ICollection<WorksetPermissionId> toDeleteRecordIds)
        {
            //make sure no connection exists already
            checkAccess(true);

            try
            {
                // Adds run before updates, and updates before deletes, inside one transaction. A
                // record added here can therefore be updated or deleted in the same call. One
                // failing record aborts all of them.
                using (SQLiteTransaction tr = mDbConnection.BeginTransactionWithRetry())
                {
                    using (WorksetPermissionDataSQLiteDbWrapper wrapper = getDbWrapper())
                    {
                        if (null != toAddRecords)
                        {
                           //add workset permission records
                            foreach (WorksetPermissionRecord record in toAddRecords)
                            {
                                var wsId = record.WorksetPermissionId;
                                // A PermInfo that is not a WorksetPermissionInfo gives null here.
                                // The wrapper rejects null with ArgumentNullException, which is
                                // wrapped below as a write failure.
                                WorksetPermissionInfo wsInfo = record.PermissionRecord.PermInfo as WorksetPermissionInfo;
                                wrapper.insertWorksetRecord(wsId, wsInfo, record.WorksetId, record.LastDataModificationDate, record.IsDeleted);
                            }
                        }
                        if (null != toUpdateRecords)
                        {
                            //update workset permission records
                            foreach (WorksetPermissionRecord record in toUpdateRecords)
                            {
                                var wsId = record.WorksetPermissionId;
                                WorksetPermissionInfo wsInfo = record.PermissionRecord.PermInfo as WorksetPermissionInfo;
                                wrapper.updateWorksetRecord(wsId, wsInfo, record.WorksetId, record.LastDataModificationDate, record.IsDeleted);
                            }
                        }
                        if (null != toDeleteRecordIds)
                        {
                           //delete workset permission records
                            foreach (WorksetPermissionId toDeleteId in toDeleteRecordIds)
                            {
                                wrapper.deleteWorksetRecord(toDeleteId);
                            }
                        }
                    }
                    
                    tr.CommitWithRetry();
                }
            } catch (PermissionSourceException)
            {
                throw;
            } catch (Exception ex)
            {
                //no partial results are saved
                throw new PermissionSourceWriteFailedException(mDbConnection.DataSource, ex);
            }
        }

        // Write given records of the permission objects (workset, family type, family and category) permission records to the underline source.
        // For workset, use empty record to remove.
        protected override void writePermissionRecords(ICollection<PermissionRecord> toWritePermRecords, bool bOverwrite)
        {
            // With bOverwrite, the given records are the full intended set. Existing records that
            // differ are rewritten. Live records missing from the set lose their owner but are not
            // removed. Only changed records reach the base write.
            if (bOverwrite)
            {
                //check if need to update
                List<WorksetPermissionRecord> existPermRecords = new List<WorksetPermissionRecord>();
                readAllWorksets(existPermRecords);
                SortedDictionary<WorksetPermissionId, PermissionRecord> convRecord = new SortedDictionary<WorksetPermissionId, PermissionRecord>();
                foreach (var permRecord in toWritePermRecords)
                {
                    // Throws if two records share an id, or if an id is not a WorksetPermissionId
                    // and so becomes a null key.
                    convRecord.Add(permRecord.PermElementId as WorksetPermissionId, permRecord);
                }

                int existPids = 0;
                PermissionRecord pr;
                
                List<PermissionRecord> adjustedRecords = new List<PermissionRecord>();
                foreach (WorksetPermissionRecord record in existPermRecords)
                {
                    if (convRecord.ContainsKey(record.WorksetPermissionId))
                    {
                        // Counts the given ids that are found in the source.
                        ++existPids;
                        pr = convRecord[record.WorksetPermissionId];
                        // Records equal to the stored one are left out of the write.
                        if (!record.PermissionRecord.Equals(pr))
                        {
                            adjustedRecords.Add(pr);
                        }
                    }
                    else if (!record.IsDeleted)
                    {
                        //This workset will be deleted.
                        if (!record.PermissionRecord.PermInfo.Owner.isNoOne())
                        {
                            //Adjust.
                            PermissionRecord adjustedRecord = record.PermissionRecord;
                            // Clears ownership of a workset that is absent from the given set; its
                            // row stays in the table.
                            adjustedRecord.PermInfo.Owner = UserId.NoOne;
                            adjustedRecords.Add(adjustedRecord);
                        }
                    }
                }

                //Check that every given record exists in the source.
                if (existPids != toWritePermRecords.Count)
                {
                    throw new PermissionSourceWriteFailedException("No workset permission records for some workset permission to write.");
                }

                // Passing false makes the base apply exactly the adjusted records.
                base.writePermissionRecords(adjustedRecords, false);
            } else
            {
                //Adding or updating (nor deleting or not existing prefiltered outside).
                base.writePermissionRecords(toWritePermRecords, false);
            }
        }

        /// <summary>
        /// Gives the base class the data wrapper, on which permission-level insert and delete
        /// always throw.
        /// </summary>
        protected override WorksetPermissionSQLiteDbWrapper getWorksetPermissionSQLiteDbWrapper()
        {
            return getDbWrapper();
        }

        /// <summary>
        /// Get the sqlite db wrapper instance pointing to current db connection.
        /// </summary>
        /// <returns> The sqlite db wrapper instance </returns>
        private WorksetPermissionDataSQLiteDbWrapper getDbWrapper()
        {
            return new WorksetPermissionDataSQLiteDbWrapper(mDbConnection);
        }
    }
}
