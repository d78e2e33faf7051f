using System;
using System.Collections.Generic;
using System.Data.SQLite;
using Autodesk.RevitServer.Enterprise.Common.ClientServer.Helper.SQLite;
using Autodesk.RevitServer.Enterprise.Common.ClientServer.DataContract.Model;
using Autodesk.RevitServer.Enterprise.Common.ClientServer.PermissionSource.SQLiteDbSource.SQLiteDbWrapper;
using Autodesk.RevitServer.Enterprise.Common.ClientServer.PermissionSource.Exceptions;

namespace Autodesk.RevitServer.Enterprise.Common.ClientServer.PermissionSource.SQLiteDbSource
{
    /// <summary>
    /// Element permission source that works with ElementPermissionRecord. Each call builds its own
    /// ElementPermissionDataSQLiteDbWrapper and disposes it before returning. It never uses the
    /// cached wrapper that the base class picks by format version.
    /// </summary>
    public class ElementPermissionDataSQLiteDbSource: ElementPermissionSQLiteDbSource, IElementPermissionDataSource, IPermissionSource
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public ElementPermissionDataSQLiteDbSource()
            : base()
        {
        }

        /// <summary>
        /// Create tables for element permission database.
        /// </summary>
        protected override void createNewTable()
        {
            // Write operations pass true to checkAccess and read operations pass false. Keep that
            // pairing when adding members. The check runs before the try, so its exceptions are
            // never wrapped.
            checkAccess(true);
            try
            {
                // Table creation runs inside a transaction. If createTable throws, the transaction
                // is disposed without a commit and is rolled back, so no partial schema is left
                // behind.
                using (SQLiteTransaction transaction = mDbConnection.BeginTransactionWithRetry())
                {
                    using (ElementPermissionDataSQLiteDbWrapper dbWrapper = new ElementPermissionDataSQLiteDbWrapper(mDbConnection))
                    {
                        dbWrapper.createTable(true);
                    }
                    // The wrapper is disposed before the commit, so it releases its resources
                    // while the transaction is still open.
                    transaction.CommitWithRetry();
                }
            }
            catch (PermissionSourceException)
            {
                // A PermissionSourceException is rethrown unchanged so callers keep its specific
                // type. Any other exception becomes a create failure that carries only the
                // message, not the inner exception.
                throw;
            }
            catch (Exception e)
            {
                throw new PermissionSourceCreateFailedException(mDbConnection.DataSource, e.Message);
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
                    // Reads run without an explicit transaction and use a new wrapper on every
                    // access.
                    using (ElementPermissionDataSQLiteDbWrapper dbWrapper = new ElementPermissionDataSQLiteDbWrapper(mDbConnection))
                    {
                        return dbWrapper.isEmpty();
                    }
                }
                catch (PermissionSourceException)
                {
                    throw;
                }
                catch (Exception e)
                {
                    throw new PermissionSourceReadFailedException(mDbConnection.DataSource, e);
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
        public int readAllElements(ICollection<ElementPermissionRecord> readPermRecords)
        {
            // Records are appended to the caller's collection, which is not cleared first. The
            // return value is the count the wrapper reports.
            if (readPermRecords == null)
            {
                throw new ArgumentNullException("readPermRecords");
            }

            checkAccess(false);
            try
            {
                using (ElementPermissionDataSQLiteDbWrapper dbWrapper = new ElementPermissionDataSQLiteDbWrapper(mDbConnection))
                {
                    return dbWrapper.readAllRecords(readPermRecords);
                }
            }
            catch (PermissionSourceException)
            {
                throw;
            }
            catch (Exception e)
            {
                throw new PermissionSourceReadFailedException(mDbConnection.DataSource, e);
            }
        }

        /// <summary>
        /// Read a record from database into C# object.
        /// </summary>
        /// <param name="toReadId">
        /// Read condition.
        /// </param>
        /// <returns>
        /// The record of permission read from database file.
        /// </returns>
        public ElementPermissionRecord readElementRecord(ElementPermissionId toReadId)
        {
            if (toReadId == null)
            {
                throw new ArgumentNullException("toReadId");
            }

            checkAccess(false);

            try
            {
                using (ElementPermissionDataSQLiteDbWrapper dbWrapper = new ElementPermissionDataSQLiteDbWrapper(mDbConnection))
                {
                    return dbWrapper.readRecord(toReadId);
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
        /// Read a group of objects from database into an list instance.
        /// </summary>
        /// <param name="toReadIds">
        /// The id list of objects to be read.
        /// </param>
        /// <param name="readPermRecords">
        /// The objects read from database.
        /// </param>
        public void readElementRecords(ICollection<ElementPermissionId> toReadIds, ICollection<ElementPermissionRecord> readPermRecords)
        {
            if (toReadIds == null)
            {
                throw new ArgumentNullException("toReadIds");
            }
            if (readPermRecords == null)
            {
                throw new ArgumentNullException("readPermRecords");
            }

            checkAccess(false);

            try
            {
                // One wrapper serves every id in the loop. If any id throws, the loop stops, and
                // records added before that stay in readPermRecords.
                using (ElementPermissionDataSQLiteDbWrapper dbWrapper = new ElementPermissionDataSQLiteDbWrapper(mDbConnection))
                {
                    // An id with no matching row is skipped without error, so the output can hold
                    // fewer items than toReadIds. A duplicate id is read again and added again. An
                    // empty id list adds nothing.
                    foreach (ElementPermissionId toReadId in toReadIds)
                    {
                        ElementPermissionRecord readPermRecord = dbWrapper.readRecord(toReadId);
                        if (readPermRecord != null)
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
        /// <param name="readPermRecords">
        /// The objects read from database.
        /// </param>      
        public void readElementRecords(WorksetPermissionId worksetPermissionId, ICollection<ElementPermissionRecord> readPermRecords)
        {
            if (worksetPermissionId == null)
            {
                throw new ArgumentNullException("worksetPermissionId");
            }
            if (readPermRecords == null)
            {
                throw new ArgumentNullException("readPermRecords");
            }

            checkAccess(false);

            try
            {
                using (ElementPermissionDataSQLiteDbWrapper dbWrapper = new ElementPermissionDataSQLiteDbWrapper(mDbConnection))
                {
                    // Matching records are appended to readPermRecords. Which rows belong to the
                    // workset is decided by the wrapper.
                    dbWrapper.readRecords(worksetPermissionId, readPermRecords);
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
        /// Read a group of objects for one user from database into an list instance.
        /// </summary>
        /// <param name="userId">
        /// The qualified user id.
        /// </param>
        /// <param name="readPermRecords">
        /// The objects read from database.
        /// </param>      
        public void readElementRecordsByOwner(UserId userId, ICollection<ElementPermissionRecord> readPermRecords)
        {
            // The owner id must pass isValid. An invalid id raises ArgumentNullException before
            // any database access.
            if (!userId.isValid())
            {
                throw new ArgumentNullException("userId is invalid!");
            }
            if (readPermRecords == null)
            {
                throw new ArgumentNullException("readPermRecords");
            }

            checkAccess(false);

            try
            {
                using (ElementPermissionDataSQLiteDbWrapper dbWrapper = new ElementPermissionDataSQLiteDbWrapper(mDbConnection))
                {
                    dbWrapper.readRecordsByOwner(userId, readPermRecords);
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
        /// Write element permission records into database.
        /// </summary>
        /// <param name="transactionId">
        /// Transaction Id to save element permission records.
        /// </param>
        /// <param name="toAddeRecords">
        /// Newly added element permission records.
        /// </param>
        /// <param name="toUpdateRecords">
        /// Updated element permission records.
        /// </param>
        /// <param name="toDeleteIds">
        /// Deleted element permission records.
        /// </param>
        public void writeElementRecords(TransactionId transactionId, ICollection<ElementPermissionRecord> toAddeRecords,
                                        ICollection<ElementPermissionRecord> toUpdateRecords, ICollection<ElementPermissionId> toDeleteIds)
        {
            // If all three collections are null, the call does nothing. This test runs before the
            // transactionId check, so a null id is accepted in that case.
            if (toAddeRecords == null && toUpdateRecords == null && toDeleteIds == null)
            {
                return;
            }

            if (transactionId == null)
            {
                throw new ArgumentNullException("transactionId");
            }

            checkAccess(true);

            try
            {
                // Inserts, updates and deletes share one transaction. Either all of them are
                // committed, or, if any step throws, none are.
                using (SQLiteTransaction transaction = mDbConnection.BeginTransactionWithRetry())
                {
                    using (ElementPermissionDataSQLiteDbWrapper wrapper = new ElementPermissionDataSQLiteDbWrapper(mDbConnection))
                    {
                        if (toAddeRecords != null)
                        {
                            if (mDatabaseOpenOptions == SourceOption.CreateNew)
                            {
                                // For newly created database, we can insert record without retry operation becayse the database can not be accessed by others.
                                foreach (ElementPermissionRecord record in toAddeRecords)
                                {
                                    wrapper.insertRecordWithoutRetry(transactionId, record);
                                }
                            }
                            else
                            {
                                // Add retry operation for the database which may be access by mutiple clients.
                                foreach (ElementPermissionRecord record in toAddeRecords)
                                {
                                    wrapper.insertRecord(transactionId, record);
                                }
                            }
                        }

                        // The steps run in a fixed order: insert, then update, then delete. An id
                        // that appears in both toAddeRecords and toDeleteIds is inserted and then
                        // deleted within the same commit.
                        if (toUpdateRecords != null)
                        {
                            foreach (ElementPermissionRecord record in toUpdateRecords)
                            {
                                wrapper.updateRecord(transactionId, record);
                            }
                        }
                        if (toDeleteIds != null)
                        {
                            foreach (ElementPermissionId id in toDeleteIds)
                            {
                                // Deletes take only the id, with no transactionId, unlike inserts
                                // and updates.
                                wrapper.deleteRecord(id);
                            }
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
        /// Write newly added and updated element permission records into database.
        /// </summary>
        /// <param name="transactionId">
        /// Transaction Id to save element permission records.
        /// </param>
        /// <param name="updatedRecords">
        /// Updated element permission records.
        /// </param>       
        public void updateElementRecords(TransactionId transactionId, ICollection<ElementPermissionRecord> updatedRecords)
        {
            // Unlike writeElementRecords, a null collection here is an error rather than a no-op.
            // An empty collection still opens and commits an empty transaction.
            if (transactionId == null)
            {
                throw new ArgumentNullException("transactionId");
            }
            if (updatedRecords == null)
            {
                throw new ArgumentNullException("updatedRecords");
            }

            checkAccess(true);

            try
            {
                using (SQLiteTransaction transaction = mDbConnection.BeginTransactionWithRetry())
                {
                    using (ElementPermissionDataSQLiteDbWrapper wrapper = new ElementPermissionDataSQLiteDbWrapper(mDbConnection))
                    {
                        if (updatedRecords != null)
                        {
                            foreach (ElementPermissionRecord record in updatedRecords)
                            {
                                wrapper.updateRecord(transactionId, record);
                            }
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
        /// Transaction Id to save the permission records
        /// </param>
        /// <param name="toWritePermRecords">
        /// The records to be written into database.
        /// </param>
        public override void writeAllRecords(TransactionId transactionId, ICollection<PermissionRecord> toWritePermRecords)
        {
            // The records go to the base writeRecords as its updatedRecords argument, with null
            // for the added and deleted sets. Each record therefore goes through updateRecord. The
            // drop-and-recreate path of the base writeAllRecords is not used.
            writeRecords(transactionId, toWritePermRecords, null, null);
        }
    }
}
