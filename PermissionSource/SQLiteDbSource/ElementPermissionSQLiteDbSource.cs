using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Transactions;
using Autodesk.RevitServer.Enterprise.Common.ClientServer.Helper.SQLite;
using Autodesk.RevitServer.Enterprise.Common.ClientServer.DataContract.Model;
using Autodesk.RevitServer.Enterprise.Common.ClientServer.PermissionSource.SQLiteDbSource.SQLiteDbWrapper;
using Autodesk.RevitServer.Enterprise.Common.ClientServer.PermissionSource.Exceptions;

namespace Autodesk.RevitServer.Enterprise.Common.ClientServer.PermissionSource.SQLiteDbSource
{
    /// <summary>
    /// Implements the IElementPermissionSource interface. It represents the permission
    /// information stored in a SQLite database file.
    /// </summary>
    public class ElementPermissionSQLiteDbSource : PermissionSQLiteDbSource, IElementPermissionSource, IPermissionSource
    {
        /// <summary>
        /// The internal ElementPermission database object. Provides all implementations
        /// for SQLite database query.
        /// </summary>
        private ElementPermissonSQLiteDbWrapperBase mSQLiteDbWrapper = null;

        /// <summary>
        /// Constructor
        /// </summary>
        public ElementPermissionSQLiteDbSource()
            : base()
        {
        }

        /// <summary>
        /// Release all resource and make the permission source closed.
        /// </summary>
        public override void closePermissionSource()
        {
            // The cached wrapper was built on mDbConnection, so it is disposed before the base
            // class closes the connection. Clearing the field makes a later getDbWrapper call
            // build a new wrapper instead of returning a disposed one.
            if (mSQLiteDbWrapper != null)
            {
                mSQLiteDbWrapper.Dispose();
                mSQLiteDbWrapper = null; 
            }

            base.closePermissionSource();
        }

        /// <summary>
        /// Create tables for element permission database.
        /// </summary>
        protected override void createNewTable()
        {
            checkAccess(true);
            try
            {
                using (SQLiteTransaction transaction = mDbConnection.BeginTransactionWithRetry())
                {
                    // getDbWrapper chooses the table layout from mFormatVersion, so mFormatVersion
                    // must already be set when this runs.
                    getDbWrapper().createTable(true);

                    transaction.CommitWithRetry();
                }
            }
            catch (PermissionSourceException)
            {
                throw;
            }
            catch (Exception e)
            {
                // Only the message of a non-permission exception is kept. The inner exception is
                // not passed on.
                throw new PermissionSourceCreateFailedException(mDbPath, e.Message);
            }

        }

        /// <summary>
        /// Gets if the database is empty.
        /// </summary>
        public override bool IsEmpty
        {
            get
            {
                checkAccess(false);
                try
                {
                    // This uses the cached wrapper, so the result reflects the table layout of the
                    // current format version.
                    return getDbWrapper().isEmpty();
                }
                catch (PermissionSourceException)
                {
                    throw;
                }
                catch (Exception e)
                {
                    throw new PermissionSourceReadFailedException(mDbPath, e);
                }
            }
        }

        /// <summary>
        /// This function read all the records in database.
        /// </summary>
        /// <param name="readPermRecords">
        /// The records read from DB.
        /// </param>
        /// <returns>
        /// The number of records read from DB.
        /// </returns>
        public int readAll(ICollection<PermissionRecord> readPermRecords)
        {
            checkAccess(false);
            try
            {
                // readPermRecords is passed straight to the wrapper without a null check here.
                // Records are appended, not replaced.
                return getDbWrapper().readAllRecords(readPermRecords);
            }
            catch (PermissionSourceException)
            {
                throw;
            }
            catch (Exception e)
            {
                throw new PermissionSourceReadFailedException(mDbPath, e);
            }
        }
        /// <summary>
        /// Read a record from database into C# object.
        /// </summary>
        /// <param name="toReadId">
        /// Read condition.
        /// </param>
        /// <param name="bDeleted">
        /// Whether the record was marked as deleted.
        /// </param>
        /// <returns>
        /// The record of permission read from database file.
        /// </returns>
        public PermissionRecord readRecord(ElementPermissionId toReadId, out bool bDeleted)
        {
            checkAccess(false);

            try
            {
                // bDeleted is set by the wrapper. A record marked as deleted is still returned,
                // and the caller decides what to do with it.
                return getDbWrapper().readRecord(toReadId, out bDeleted);
            }
            catch (PermissionSourceException)
            {
                throw;
            }
            catch (Exception e)
            {
                throw new PermissionSourceReadFailedException(mDbPath, e);
            }
        }

        /// <summary>
        /// Read a group of objects from database into an list instance.
        /// </summary>
        /// <param name="toReadIds">
        /// The id list of objects to be read.
        /// </param>
        /// <param name="readPermRecords">
        /// The objects read from database.
        /// </param>
        /// <param name="deletedPermRecords">
        /// The objects read from database which is marked as deleted.
        /// </param>
        public void readRecords(ICollection<ElementPermissionId> toReadIds,
                                         ICollection<PermissionRecord> readPermRecords,
                                         ICollection<PermissionRecord> deletedPermRecords)
        {
            checkAccess(false);

            try
            {
                ElementPermissonSQLiteDbWrapperBase dbWrapper = getDbWrapper();
                bool bDeleted;
                // An exception on any id stops the loop. Records already added to either
                // collection stay there.
                foreach (ElementPermissionId toReadId in toReadIds)
                {
                    // Records marked as deleted go to deletedPermRecords and the others go to
                    // readPermRecords. An id with no row is skipped, and bDeleted is only read
                    // when a record came back.
                    PermissionRecord readPermRecord = dbWrapper.readRecord(toReadId, out bDeleted);
                    if (readPermRecord != null)
                    {
                        if (bDeleted)
                        {
                            deletedPermRecords.Add(readPermRecord);
                        }
                        else
                        {
                            readPermRecords.Add(readPermRecord);
                        }
                    }
                }
            }
            catch (PermissionSourceException)
            {
                throw;
            }
            catch (Exception e)
            {
                throw new PermissionSourceReadFailedException(mDbPath, e);
            }
        }

        /// <summary>
        /// Read a group of objects for a single worksets from database into an list instance.
        /// </summary>
        /// <param name="worksetPermissionId">
        /// The id list of worksets to be read.
        /// </param>
        /// <param name="elements">
        /// The objects read from database.
        /// </param>      
        public void readRecords(WorksetPermissionId worksetPermissionId, ICollection<PermissionRecord> elements)
        {
            // This overload always throws. Callers must not route workset reads through this
            // class.
            throw new NotImplementedException("DataStorage.Permissions.ElementPermissionSQLiteDbSource.readRecords is not implemented now.");
        }

        /// <summary>
        /// Read the last checkout and last updated elements since last common episode
        /// for backward compatibility with Revit Server 2011.
        /// The content of episodeId will be updated to last episode with linear link.
        /// </summary>
        /// <param name="lastCommonEpisodeId">
        /// The last common episode's Id.
        /// </param>
        /// <param name="checkedOutElements">
        /// The elements checkout in the latest episode.
        /// </param>
        /// <param name="updatedElements">
        /// The elements updated after the last common episode.
        /// </param>
        /// <param name="deletedElements">
        /// The elements deleted after the last common episode.
        /// </param>
        public void readUpdatedRecords(EpisodeId lastCommonEpisodeId,
                                       ICollection<PermissionRecord> checkedOutElements,
                                       ICollection<PermissionRecord> updatedElements,
                                       ICollection<ElementPermissionId> deletedElements)
        {
            // Only formats up to Revit2011 are supported. The format check runs before
            // checkAccess, so a newer format fails with NotSupportedException whatever the access
            // state.
            if (mFormatVersion > PermissionsFormatVersion.Revit2011)
            {
                throw new NotSupportedException("DataStorage.Permissions.ElementPermissionSQLiteDbSource.readUpdatedRecords is not supported by Revit Server 2012 and later version.");
            }

            checkAccess(false);
            try
            {
                // A separate 2011 wrapper is created and disposed here instead of the cached one.
                // That is possible because the format was already confirmed to be no newer than
                // Revit2011.
                using (ElementPermissonSQLiteDbWrapper2011 dbWrapper = new ElementPermissonSQLiteDbWrapper2011(mDbConnection))
                {
                    // Checked-out records are read first, then updated and deleted ones. Both
                    // reads share one wrapper but no transaction.
                    dbWrapper.readCheckedOutRecords(checkedOutElements);
                    dbWrapper.readUpdatedRecords(lastCommonEpisodeId, updatedElements, deletedElements);
                }
            }
            catch (PermissionSourceException)
            {
                throw;
            }
            catch (Exception e)
            {
                throw new PermissionSourceReadFailedException(mDbPath, e);
            }
        }

        /// <summary>
        /// Read both updated and deleted records with last updated transaction Id other
        /// than given transaction Id from DB table.
        /// </summary>
        /// <param name="transactionId">
        /// Transaction Id to read element permission records.
        /// </param>
        /// <param name="updatedRecords">
        /// Collection to record updated element permission records.
        /// </param>
        /// <param name="deletedRecords">
        /// Collection to record deleted element permission records.
        /// </param>
        public void readRecords(TransactionId transactionId, ICollection<PermissionRecord> updatedRecords, ICollection<PermissionRecord> deletedRecords)
        {
            checkAccess(false);
            try
            {
                // Which rows count as updated or deleted relative to transactionId is decided by
                // the wrapper for the current format.
                getDbWrapper().readRecords(transactionId, updatedRecords, deletedRecords);
            }
            catch (PermissionSourceException)
            {
                throw;
            }
            catch (Exception e)
            {
                throw new PermissionSourceReadFailedException(mDbPath, e);
            }
        }

        /// <summary>
        /// Save or update information to file system.
        /// </summary>
        /// <param name="transactionId">
        /// Transaction Id to save the element permission records.
        /// </param>
        /// <param name="updatedRecords">
        /// Element permission records need to be updated.
        /// </param>
        /// <param name="addedRecords">
        /// Element permission records need to be inserted.
        /// </param>
        /// <param name="deletedRecords">
        /// Element permission record need to be deleted.
        /// </param>
        public void writeRecords(TransactionId transactionId, ICollection<PermissionRecord> updatedRecords, 
                                            ICollection<PermissionRecord> addedRecords, ICollection<PermissionRecord> deletedRecords)
        {
            // If all three collections are null, the call returns before a transaction is opened.
            if (updatedRecords == null && addedRecords == null && deletedRecords == null)
            {
                return;
            }

            try
            {
                // The steps run in a fixed order, update, then insert, then delete, all in one
                // transaction. A failure in any step discards the whole batch.
                using (SQLiteTransaction transaction = mDbConnection.BeginTransactionWithRetry())
                {
                    ElementPermissonSQLiteDbWrapperBase wrapper = getDbWrapper();

                    if (updatedRecords != null)
                    {
                        foreach (PermissionRecord record in updatedRecords)
                        {
                            wrapper.updateRecord(transactionId, record);
                        }
                    }
                    if (addedRecords != null)
                    {
                        foreach (PermissionRecord record in addedRecords)
                        {
                            wrapper.insertRecord(transactionId, record);
                        }
                    }
                    if (deletedRecords != null)
                    {
                        foreach (PermissionRecord record in deletedRecords)
                        {
                            // Deletion here takes the transactionId and the full record, not just
                            // an id.
                            wrapper.deleteRecord(transactionId, record);
                        }
                    }
                    transaction.CommitWithRetry();
                }
            }
            catch (PermissionSourceException)
            {
                throw;
            }
            catch (Exception e)
            {
                throw new PermissionSourceWriteFailedException(mDbPath, e);
            }
        }

        /// <summary>
        /// Write all the records into DB
        /// </summary>
        /// <param name="transactionId">
        /// Transaction Id to save the permission records.
        /// </param>
        /// <param name="toWritePermRecords">
        /// The records to be written into database.
        /// </param>
        public virtual void writeAllRecords(TransactionId transactionId, ICollection<PermissionRecord> toWritePermRecords)
        {
            checkAccess(true);
            try
            {
                using (SQLiteTransaction transaction = mDbConnection.BeginTransactionWithRetry())
                {
                    ElementPermissonSQLiteDbWrapperBase dbWrapper = getDbWrapper();
                    // The drop and the re-create happen inside the same transaction. A failure
                    // anywhere before the commit restores the previous table and its rows.
                    dbWrapper.dropTable();
                    dbWrapper.createTable(false);

                    // A null collection leaves the table recreated but empty.
                    if (toWritePermRecords != null)
                    {
                        foreach (PermissionRecord permRecord in toWritePermRecords)
                        {
                            dbWrapper.insertRecord(transactionId, permRecord);
                        }
                    }

                    // The index is built once, after all inserts, instead of being updated row by
                    // row during them. It is still part of the same transaction.
                    dbWrapper.createIndex();
                    transaction.CommitWithRetry();
                }
            }
            catch (PermissionSourceException)
            {
                throw;
            }
            catch (Exception e)
            {
                throw new PermissionSourceWriteFailedException(mDbPath, e);
            }

        }

        /// <summary>
        /// Get db wrapper instance corresponding to the format of permission source.
        /// </summary>
        private ElementPermissonSQLiteDbWrapperBase getDbWrapper()
        {
            // The wrapper is created once and then reused. Its type is fixed by mFormatVersion at
            // the first call, and any format other than Revit2011 gets the 2012 wrapper. A later
            // change of mFormatVersion has no effect until closePermissionSource clears the field.
            if (mSQLiteDbWrapper == null)
            {
                if (mFormatVersion == PermissionsFormatVersion.Revit2011)
                {
                    mSQLiteDbWrapper = new ElementPermissonSQLiteDbWrapper2011(mDbConnection);
                }
                else
                {
                    mSQLiteDbWrapper = new ElementPermissonSQLiteDbWrapper2012(mDbConnection);
                }
            }
            return mSQLiteDbWrapper;
        }
    }
}
