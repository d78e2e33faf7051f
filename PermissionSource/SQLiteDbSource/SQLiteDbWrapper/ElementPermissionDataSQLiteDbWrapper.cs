using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Data;
using System.Linq;

using Autodesk.RevitServer.Enterprise.Common.ClientServer.DataContract.Model;
using Autodesk.RevitServer.Enterprise.Common.ClientServer.PermissionSource.Exceptions;
using Autodesk.RevitServer.Enterprise.Common.ClientServer.Helper.SQLite;


namespace Autodesk.RevitServer.Enterprise.Common.ClientServer.PermissionSource.SQLiteDbSource.SQLiteDbWrapper
{
    /// <summary>
    /// Manages sqlite database for element permission records.
    /// </summary>
    /// <remarks>Instances of this class are not thread safe.</remarks>
    internal class ElementPermissionDataSQLiteDbWrapper : IDisposable
    {
        #region static SQL queries

        private static readonly string sTableName;
        private static readonly string[] sColNames;

        private static readonly string sCreateTableCmdText;
        private static readonly string sCreateElementPermissionIdIndexCmdText;
        private static readonly string sCreateTransanctionIdIndexCmdText;
        private static readonly string sCreateWorksetPermissionIdIndexCmdText;
        private static readonly string sContainCmdText;
        private static readonly string sGetSizeCmdText;
        private static readonly string sIsEmptyCmdText;
        private static readonly string sReadOneCmdText;
        private static readonly string sReadGroupCmdText;
        private static readonly string sReadByWorksetPermissionIdCmdText;
        private static readonly string sReadByOwnerCmdText;
        private static readonly string sReadAllCmdText;
        private static readonly string sInsertCmdText;
        private static readonly string sUpdateCmdText;
        private static readonly string sDeleteCmdText;
        private static readonly string sAddColumnWorksetPermCmdText;
        private static readonly string sAddColumnCreationDateCmdText;
        private static readonly string sListColumnsCmdText;


        /// <summary>
        /// Member order must match the physical column order of the table, because readOneRecord
        /// reads a SELECT * row by ordinal using these int values. New columns may only be
        /// appended, in the same order that upgradeTableIfnecessary adds them.
        /// </summary>
        private enum Columns
        {
            ID,
            OriginalElementId,
            ElementGuid,
            GrantDate,
            BorrowerId,
            ModifierId,
            UpdateTransactionId,
            WorksetPermissionId,
            CreationDate
        }

        /// <summary>
        /// One parameter object per column, shared by every command that uses that column. Each
        /// getter overwrites the values before returning its command, so a command must be executed
        /// before any other getter is called.
        /// </summary>
        private SQLiteParameter[] mParameters;
        
        // All queries are for the same connection
        private SQLiteConnection mDbConnection;

        private SQLiteCommand mCreateTableCmd;
        private SQLiteCommand[] mCreateIndexCmds;
        private SQLiteCommand mContainCmd;
        private SQLiteCommand mGetSizeCmd;
        private SQLiteCommand mIsEmptyCmd;
        private SQLiteCommand mReadOneCmd;
        private SQLiteCommand mReadGroupCmd;
        private SQLiteCommand mReadAllCmd;
        private SQLiteCommand mReadByWorksetPermissionCmd;
        private SQLiteCommand mReadByOwnerCmd;
        private SQLiteCommand mInsertCmd;
        private SQLiteCommand mUpdateCmd;
        private SQLiteCommand mDeleteCmd;
        private SQLiteCommand mAddNewColumnWorksetPerm;
        private SQLiteCommand mAddNewColumnCreationDate;
        private SQLiteCommand mListColumnsCmd;

        #endregion

        #region static methods

        /// <summary>
        /// Initializes static query strings.
        /// </summary>
        static ElementPermissionDataSQLiteDbWrapper()
        {
            // Table and column names are supposed to be ASCII names setup in the beginning of application.
            // However, the database can still be corrupted.
            // So carefully use them outside of this class.
            // If there is a bug, let it to crush the program for early intervention.

            sTableName = "ElementPermissions";

            // One slot per Columns value, so sColNames and mParameters can both be indexed by
            // (int)Columns.X.
            sColNames = new string[
                Enum.GetValues(typeof(Columns)).Length];

            foreach(Columns colName in Enum.GetValues(typeof(Columns)))
            {
                // The stored name is the enum identifier itself, e.g.
                // sColNames[(int)Columns.WorksetPermissionId] is "WorksetPermissionId", so
                // renaming an enum member renames the SQL column.
                sColNames[((int)colName)] = colName.ToString();
            }

            /*
             * Index information of PermissionSource table
             * ID : INTEGER PRIMARY KEY AUTOINCREMENT
             * ORIGINAL_ELEMENT_ID : INTEGER
             * ELEMENT_GUID : GUID
             * GRANT_DATE : INTEGER
             * BORROWER_ID : INTEGER
             * MODIFIER_ID : INTEGER
             * UPDATE_TRANSACTION_ID : INTEGER
             * WORKSET_PERMISSION_ID : GUID
             * CREATION_DATE : INTEGER
             */

            sCreateTableCmdText = string.Format(
                "CREATE TABLE IF NOT EXISTS {0} ({1} INTEGER PRIMARY KEY AUTOINCREMENT, {2} INTEGER,{3} GUID,{4} INTEGER,{5} INTEGER, {6} INTEGER, {7} INTEGER, {8} GUID, {9} INTEGER)",
                sTableName, sColNames[(int)Columns.ID], sColNames[(int)Columns.OriginalElementId], sColNames[(int)Columns.ElementGuid], sColNames[(int)Columns.GrantDate], sColNames[(int)Columns.BorrowerId], sColNames[(int)Columns.ModifierId], sColNames[(int)Columns.UpdateTransactionId], sColNames[(int)Columns.WorksetPermissionId], sColNames[(int)Columns.CreationDate]);

            // This composite index serves the key lookups in contain, read one, update and delete.
            // It is not unique, so duplicate keys can exist, and readRecord is where they are
            // detected.
            sCreateElementPermissionIdIndexCmdText = string.Format("CREATE INDEX IF NOT EXISTS {0}_{1} ON {2}({0},{1})", sColNames[(int)Columns.OriginalElementId], sColNames[(int)Columns.ElementGuid], sTableName);

            // The index takes the same name as the column it covers.
            sCreateTransanctionIdIndexCmdText = string.Format("CREATE INDEX IF NOT EXISTS {0} ON {1}({0})", sColNames[(int)Columns.UpdateTransactionId], sTableName);

            sCreateWorksetPermissionIdIndexCmdText = string.Format("CREATE INDEX IF NOT EXISTS {0} ON {1}({0})", sColNames[(int)Columns.WorksetPermissionId], sTableName);

            sContainCmdText = string.Format(
                "SELECT 1 FROM {0} WHERE {1} = ? AND {2} = ? LIMIT 1",
                sTableName, sColNames[(int)Columns.OriginalElementId], sColNames[(int)Columns.ElementGuid]);

            sGetSizeCmdText =
                string.Format("SELECT COUNT(*) FROM {0}", sTableName);

            sIsEmptyCmdText =
                string.Format("SELECT 1 FROM {0} LIMIT 1", sTableName);

            sReadOneCmdText = string.Format("SELECT * FROM {0} WHERE {1} = ? AND {2} = ?", sTableName, sColNames[(int)Columns.OriginalElementId], sColNames[(int)Columns.ElementGuid]);

            // Strictly greater: records written in the given transaction itself are excluded.
            // There is no ORDER BY, so row order is not defined.
            sReadGroupCmdText = string.Format("SELECT * FROM {0} WHERE {1} > ?", sTableName, sColNames[(int)Columns.UpdateTransactionId]);

            // ID is AUTOINCREMENT, so ascending ID returns rows in insertion order.
            sReadAllCmdText = string.Format("SELECT * FROM {0} ORDER BY {1} ASC", sTableName, sColNames[(int)Columns.ID]);

            sReadByWorksetPermissionIdCmdText = string.Format("SELECT * FROM {0} WHERE {1}=? ORDER BY {2} ASC", sTableName, sColNames[(int)Columns.WorksetPermissionId], sColNames[(int)Columns.ID]);

            sReadByOwnerCmdText = string.Format("SELECT * FROM {0} WHERE {1}=? ORDER BY {2} ASC", sTableName, sColNames[(int)Columns.BorrowerId], sColNames[(int)Columns.ID]);

            // ID is omitted so SQLite assigns it. The eight placeholders are filled in the order
            // getInsertCmd adds the parameters.
            sInsertCmdText = string.Format(
                "INSERT INTO {0} ({1}, {2}, {3}, {4}, {5}, {6}, {7}, {8}) VALUES (?,?,?,?,?,?,?,?)",
                sTableName, sColNames[(int)Columns.OriginalElementId], sColNames[(int)Columns.ElementGuid], sColNames[(int)Columns.GrantDate], sColNames[(int)Columns.BorrowerId],
                sColNames[(int)Columns.ModifierId], sColNames[(int)Columns.UpdateTransactionId], sColNames[(int)Columns.WorksetPermissionId], sColNames[(int)Columns.CreationDate]);

            // The key columns appear only in WHERE, so an update never changes a record's element
            // permission id. Because the SET placeholders come first, the key parameters are added
            // last in getUpdateCmd.
            sUpdateCmdText = string.Format(
                "UPDATE {0} SET {1}=?, {2}=?, {3}=?, {4}=?, {5}=?, {6}=? WHERE {7}=? AND {8}=?",
                sTableName, sColNames[(int)Columns.GrantDate], sColNames[(int)Columns.BorrowerId], sColNames[(int)Columns.ModifierId], sColNames[(int)Columns.UpdateTransactionId], sColNames[(int)Columns.WorksetPermissionId], sColNames[(int)Columns.CreationDate], sColNames[(int)Columns.OriginalElementId], sColNames[(int)Columns.ElementGuid]);

            sDeleteCmdText = string.Format("DELETE FROM {0} WHERE {1}=? AND {2}=?",
                sTableName, sColNames[(int)Columns.OriginalElementId], sColNames[(int)Columns.ElementGuid]);

            // Rows that existed before this column was added take the default given here as their
            // workset permission id.
            sAddColumnWorksetPermCmdText = string.Format("ALTER TABLE {0} ADD COLUMN {1} GUID default '{2}'", sTableName,
                Columns.WorksetPermissionId.ToString(), Guid.Empty.ToString());

            // Rows that existed before this column was added take the default given here as their
            // creation date.
            sAddColumnCreationDateCmdText = string.Format("ALTER TABLE {0} ADD COLUMN {1} GUID default '{2}'", sTableName,
                Columns.CreationDate.ToString(), 0);

            // Returns one row per column, or no rows if the table is absent.
            // upgradeTableIfnecessary depends on this.
            sListColumnsCmdText = string.Format("PRAGMA table_info({0})", sTableName);
        }

        #endregion

        /// <summary>
        /// Initializes the class.
        /// </summary>
        /// <param name="dbConnection">A sqlite database instance. Should not be null.</param>
        public ElementPermissionDataSQLiteDbWrapper(SQLiteConnection dbConnection)
        {
            // The connection is not owned by this wrapper; Dispose releases only the commands and
            // never closes it.
            mDbConnection = dbConnection;

            mParameters = new SQLiteParameter[Enum.GetValues(typeof(Columns)).Length];

            foreach(Columns parameterColumn in Enum.GetValues(typeof(Columns)))
            {
                // The SQL text uses '?' placeholders, so these names are not matched against the
                // statement. Values are bound by their order in each command's Parameters
                // collection.
                mParameters[((int)parameterColumn)] = new SQLiteParameter("@" + parameterColumn.ToString());
            }

            // lets be lazy by not allocating all the sql command objects directly away.
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Implementation of Dispose pattern.
        /// Though sqlite database instance type is internal in System.Data.SQLite
        /// We still releases all the database resources
        /// </summary>
        /// <param name="disposing">whether it is true disposing or is only called by finalizer</param>
        protected virtual void Dispose(bool disposing)
        {
            // Only the lazily created commands are released; called with false, nothing is done.
            if (disposing)
            {
                if (mCreateTableCmd != null)
                {
                    mCreateTableCmd.Dispose();
                }

                if (mCreateIndexCmds != null)
                {
                    for (int i = 0; i < mCreateIndexCmds.Length; i++)
                    {
                        mCreateIndexCmds[i].Dispose();
                    }
                    // The array is cleared so that a later getCreateIndexCmds call would build
                    // fresh commands rather than reuse disposed ones.
                    mCreateIndexCmds = null;
                }

                if (mContainCmd != null)
                {
                    mContainCmd.Dispose();
                }

                if (mGetSizeCmd != null)
                {
                    mGetSizeCmd.Dispose();
                }

                if (mIsEmptyCmd != null)
                {
                    mIsEmptyCmd.Dispose();
                }                

                if (mReadOneCmd != null)
                {
                    mReadOneCmd.Dispose();
                }

                if (mReadGroupCmd != null)
                {
                    mReadGroupCmd.Dispose();
                }

                if (mReadAllCmd != null)
                {
                    mReadAllCmd.Dispose();
                }

                if (mReadByWorksetPermissionCmd != null)
                {
                    mReadByWorksetPermissionCmd.Dispose();
                }

                if (mReadByOwnerCmd != null)
                {
                    mReadByOwnerCmd.Dispose();
                }
                
                if (mInsertCmd != null)
                {
                    mInsertCmd.Dispose();
                }

                if (mUpdateCmd != null)
                {
                    mUpdateCmd.Dispose();
                }

                if (mDeleteCmd != null)
                {
                    mDeleteCmd.Dispose();
                }

                if (mAddNewColumnWorksetPerm != null)
                {
                    mAddNewColumnWorksetPerm.Dispose();
                }

                if (mAddNewColumnCreationDate != null)
                {
                    mAddNewColumnCreationDate.Dispose();
                }

                if (mListColumnsCmd != null)
                {
                    mListColumnsCmd.Dispose();
                }
            }
        }

        #region public methods

        /// <summary>
        /// Create the table if it does not exist already.
        /// </summary>
        /// <param name="bCreateIndex">true if index should be created.</param>
        public void createTable(bool bCreateIndex)
        {
            // CREATE TABLE and the indexes run only when the table did not exist. For an existing
            // table this call only adds missing columns, and indexes are created only through a
            // separate createIndex call.
            if(!upgradeTableIfnecessary())
            {
                getCreateTableCmd().ExecuteNonQueryWithRetry();
                
                if(bCreateIndex)
                    createIndex();
            }
        }

        /// <summary>
        /// Create the index on table if it does not exist already.
        /// </summary>
        public void createIndex()
        {
            // create index on table : 
            // ElementPermissions
            // The reason we need to create index is that query on transaction id and element guid are performance critical.
            foreach(SQLiteCommand command in getCreateIndexCmds())
            {
                command.ExecuteNonQueryWithRetry();
            }
        }

        public long getSize()
        {
            // COUNT(*) comes back as a boxed 64-bit integer, so a direct unbox to long is
            // required. This query runs without the retry used by the others.
            return (long)getGetSizeCmd().ExecuteScalar();
        }

        public bool isEmpty()
        {
            using (SQLiteDataReader reader = getIsEmptyCmd().ExecuteReaderWithRetry(CommandBehavior.SingleRow))
            {
                // A null reader is treated the same as an empty table.
                return (null == reader || !reader.HasRows);
            }
        }

        /// <summary>
        /// Checks whether there is an ElementPermissionRecord whose element permission id is as provided
        /// </summary>
        /// <param name="elemId">must be non-null</param>
        /// <returns>Whether such ElementPermissionRecord exists</returns>
        public bool containRecord(ElementPermissionId elemId)
        {
            // The query stops at the first match (LIMIT 1), so duplicates still yield true.
            using (SQLiteDataReader rows = getContainCmd(elemId).ExecuteReaderWithRetry())
            {
                return (null != rows && rows.HasRows);
            }
        }

        /// <summary>
        /// Gets all the element permission records stored in the database.
        /// </summary>
        /// <param name="readPermRecords">The collection to store the returned element permission records.</param>
        /// <returns>The total number of read records</returns>
        public int readAllRecords(
            ICollection<ElementPermissionRecord> readPermRecords)
        {
            // Records are appended without clearing the collection. The count covers only rows
            // added by this call.
            int count = 0;
            
            // Read through all element permission records currently in the database
            using (SQLiteDataReader reader = getReadAllCmd().ExecuteReaderWithRetry())
            {
                // Get each SQLite data row
                while (reader.Read())
                {
                    // Get a single record
                    ElementPermissionRecord readPermRecord = readOneRecord(reader);
                    readPermRecords.Add(readPermRecord);
                    count++;
                }
            }

            return count;
        }

        /// <summary>
        /// Gets an element permission record specified element permission id.
        /// </summary>
        /// <param name="elemId">Element permission id associated to the record to retrieve.</param>
        /// <returns>Null if there is no such record. Otherwise retrieved record from the database.</returns>
        /// <exception cref="PermissionSourceCorruptionException">
        /// Thrown when there are multiple records in the source with the same element permission ids.
        /// </exception>
        public ElementPermissionRecord readRecord(
            ElementPermissionId elemId)
        {
            using (SQLiteDataReader rows = getReadOneCmd(elemId).ExecuteReaderWithRetry())
            {
                if(null == rows || !rows.HasRows)
                {
                    return null;
                }

                // HasRows was true, so this first Read always positions on a row.
                rows.Read();// read the first row
                ElementPermissionRecord record = readOneRecord(rows);

                // read should be done once only
                if(rows.Read())
                {
                    throw new PermissionSourceCorruptionException(mDbConnection.DataSource, "There are multiple records in the source with same invariant element id: " + elemId.ToString());
                }
                return record;
            }
        }

        /// <summary>
        /// Gets the records for which element permission transaction id is greater than the provided one.
        /// </summary>
        /// <param name="transactionId">A transaction id.</param>
        /// <param name="updatedRecords">The collection to store the records retrieved.</param>
        public void readRecords(
            TransactionId transactionId,
            ICollection<ElementPermissionRecord> updatedRecords)
        {
            // Retrieves the records of all the elements updated after this transaction
            using (SQLiteDataReader reader = getReadGroupCmd(transactionId).ExecuteReaderWithRetry())
            {

                // Get each SQLite data row
                while (reader.Read())
                {
                    ElementPermissionRecord readRecord = readOneRecord(reader);
                    updatedRecords.Add(readRecord);
                }
            }
        }

        /// <summary>
        /// Gets the records for which workset permission id is same as the providied one.
        /// </summary>
        /// <param name="worksetPermissionId">A workset permission id.</param>
        /// <param name="records">The collection to store the records retrieved.</param>
        public void readRecords(
            WorksetPermissionId worksetPermissionId,
            ICollection<ElementPermissionRecord> records)
        {
            // Retrieves the records of all the elements belonging to this workset permission
            using (SQLiteDataReader reader = getQueryByWorksetPermissionCmd(worksetPermissionId).ExecuteReaderWithRetry())
            {

                // Get each SQLite data row
                while (reader.Read())
                {
                    ElementPermissionRecord readRecord = readOneRecord(reader);
                    records.Add(readRecord);
                }
            }
        }

        /// <summary>
        /// Gets the records for which owner is same as the providied one.
        /// </summary>
        /// <param name="userId">A user id.</param>
        /// <param name="records">The collection to store the records retrieved.</param>
        public void readRecordsByOwner(
            UserId userId,
            ICollection<ElementPermissionRecord> records)
        {
            // Retrieves the records of all the elements borrowed by this user
            using (SQLiteDataReader reader = getQueryByOwnerCmd(userId).ExecuteReaderWithRetry())
            {

                // Get each SQLite data row
                while (reader.Read())
                {
                    ElementPermissionRecord readRecord = readOneRecord(reader);
                    records.Add(readRecord);
                }
            }
        }

        /// <summary>
        /// Inserts the records. Assumes that inserted records do not exists in the database.
        /// </summary>
        /// <param name="transactionId">Transaction causing this change.</param>
        /// <param name="permRecord">record to be inserted</param>
        /// <exception cref="PermissionSourceCorruptionException">the record could not be inserted</exception>
        public void insertRecord(
            TransactionId transactionId,
            ElementPermissionRecord permRecord)
        {
            // Any affected-row count other than exactly one throws.
            if (1 != getInsertCmd(transactionId, permRecord).ExecuteNonQueryWithRetry())
            {
                // No need to postpone the error.
                throw new PermissionSourceCorruptionException(mDbConnection.DataSource,
                    "There is already one record in the source with invariant element id: " + permRecord.ElementPermissionId.ToString());
            }
        }

        /// <summary>
        /// Same as insertRecord but with a single attempt, so any error from SQLite propagates at
        /// once.
        /// </summary>
        public void insertRecordWithoutRetry(
            TransactionId transactionId,
            ElementPermissionRecord permRecord)
        {
            if (1 != getInsertCmd(transactionId, permRecord).ExecuteNonQuery())
            {
                // No need to postpone the error.
                throw new PermissionSourceCorruptionException(mDbConnection.DataSource,
                    "There is already one record in the source with invariant element id: " + permRecord.ElementPermissionId.ToString());
            }
        }

        /// <summary>
        /// Updates the records. 
        /// </summary>
        /// <param name="transactionId">Transaction causing this change.</param>
        /// <param name="permRecord">record to be updated</param>
        /// <exception cref="PermissionSourceCorruptionException">the record could not be updated</exception>
        public virtual void updateRecord(
            TransactionId transactionId,
            ElementPermissionRecord permRecord)
        {
            // Zero means no row matched. More than one means duplicate keys, all of which have
            // already been updated when the exception is thrown.
            if (1 != getUpdateCmd(transactionId, permRecord).ExecuteNonQueryWithRetry())
            {
                // No need to postpone the error.
                throw new PermissionSourceCorruptionException(mDbConnection.DataSource,
                    "There is no record in the source with invariant element id: " + permRecord.ElementPermissionId.ToString());
            }
        }

        /// <summary>
        /// Deletes an element permission record of specified element permission.
        /// </summary>
        /// <param name="elemPermId">Element permission id to be deleted.</param>
        /// <exception cref="PermissionSourceCorruptionException">
        /// Thrown when exactly one record was not deleted.
        /// </exception>
        public void deleteRecord(
            ElementPermissionId elemPermId)
        {
            // Zero means nothing matched. More than one means every duplicate was already deleted
            // when the exception is thrown.
            if (1 != getDeleteCmd(elemPermId).ExecuteNonQueryWithRetry())
            {
                // No need to postpone the error.
                throw new PermissionSourceCorruptionException(mDbConnection.DataSource,
                    "Delete operation - there is no record in the source with invariant element id: " + elemPermId.ToString());
            }
        }
        #endregion


        #region SQLite Commands in getters


        #region commands operate on table and index
        private SQLiteCommand getAddNewColumnWorksetPerm()
        {
            if (mAddNewColumnWorksetPerm == null)
            {
                mAddNewColumnWorksetPerm = mDbConnection.CreateCommand();
                mAddNewColumnWorksetPerm.CommandText = sAddColumnWorksetPermCmdText;
            }
            return mAddNewColumnWorksetPerm;
        }

        private SQLiteCommand getAddNewColumnCreationDate()
        {
            if(mAddNewColumnCreationDate == null)
            {
                mAddNewColumnCreationDate = mDbConnection.CreateCommand();
                mAddNewColumnCreationDate.CommandText = sAddColumnCreationDateCmdText;
            }
            return mAddNewColumnCreationDate;
        }

        private SQLiteCommand getListColumnsCmd()
        {
            if (mListColumnsCmd == null)
            {
                mListColumnsCmd = mDbConnection.CreateCommand();
                mListColumnsCmd.CommandText = sListColumnsCmdText;
            }
            return mListColumnsCmd;
        }

        /// <summary>
        /// DDL command for creating this table.
        /// </summary>
        /// <returns>SQLiteCommand for create table DDL.</returns>
        private SQLiteCommand getCreateTableCmd()
        {
            if (mCreateTableCmd == null)
            {
                mCreateTableCmd = mDbConnection.CreateCommand();
                mCreateTableCmd.CommandText = sCreateTableCmdText;
            }
            return mCreateTableCmd;
        }

        /// <summary>
        /// DDL command for creating indexes on this table.
        /// </summary>
        /// <returns>SQLiteCommands for create index DDL.</returns>
        private SQLiteCommand[] getCreateIndexCmds()
        {
            if (mCreateIndexCmds == null)
            {
                // Three index commands; the length must match the three assignments below.
                mCreateIndexCmds = new SQLiteCommand[3];
                for (int i = 0; i < mCreateIndexCmds.Length; i++)
                {
                    mCreateIndexCmds[i] = mDbConnection.CreateCommand();
                }

                mCreateIndexCmds[0].CommandText = sCreateElementPermissionIdIndexCmdText;
                mCreateIndexCmds[1].CommandText = sCreateTransanctionIdIndexCmdText;
                mCreateIndexCmds[2].CommandText = sCreateWorksetPermissionIdIndexCmdText;
            }
            return mCreateIndexCmds;
        }        

        private SQLiteCommand getGetSizeCmd()
        {
            if (mGetSizeCmd == null)
            {
                mGetSizeCmd = mDbConnection.CreateCommand();
                mGetSizeCmd.CommandText = sGetSizeCmdText;
            }
            return mGetSizeCmd;
        }

        private SQLiteCommand getIsEmptyCmd()
        {
            if (mIsEmptyCmd == null)
            {
                mIsEmptyCmd = mDbConnection.CreateCommand();
                mIsEmptyCmd.CommandText = sIsEmptyCmdText;
            }
            return mIsEmptyCmd;
        }
        #endregion

        #region commands operate on rows

        /// <summary>
        /// Gets the query cmd for reading all record.
        /// </summary>
        /// <returns>Query cmd.</returns>
        private SQLiteCommand getReadAllCmd()
        {
            if (mReadAllCmd == null)
            {
                mReadAllCmd = mDbConnection.CreateCommand();
                mReadAllCmd.CommandText = sReadAllCmdText;
            }
            return mReadAllCmd;
        }

        /// <summary>
        /// Gets the workset permission id query cmd.
        /// </summary>
        /// <param name="worksetPermissionId">workset permission id</param>
        /// <returns>Query cmd.</returns>
        private SQLiteCommand getQueryByWorksetPermissionCmd(WorksetPermissionId worksetPermissionId)
        {
            if (mReadByWorksetPermissionCmd == null)
            {
                mReadByWorksetPermissionCmd = mDbConnection.CreateCommand();
                mReadByWorksetPermissionCmd.CommandText = sReadByWorksetPermissionIdCmdText;
                // The parameter is attached only when the command is first created, but its value
                // is set on every call.
                mReadByWorksetPermissionCmd.Parameters.Add(mParameters[(int)Columns.WorksetPermissionId]);
            }
            mParameters[(int)Columns.WorksetPermissionId].Value = worksetPermissionId.GUIDValue.GUID;
            return mReadByWorksetPermissionCmd;
        }

        /// <summary>
        /// Gets the owner id query cmd.
        /// </summary>
        /// <param name="userId">Owner id</param>
        /// <returns>Query cmd.</returns>
        private SQLiteCommand getQueryByOwnerCmd(UserId userId)
        {
            if (mReadByOwnerCmd == null)
            {
                mReadByOwnerCmd = mDbConnection.CreateCommand();
                mReadByOwnerCmd.CommandText = sReadByOwnerCmdText;
                mReadByOwnerCmd.Parameters.Add(mParameters[(int)Columns.BorrowerId]);
            }
            // Stored as a short, which readOneRecord reads back with GetInt16.
            mParameters[(int)Columns.BorrowerId].Value = userId.asShort();
            return mReadByOwnerCmd;
        }

        /// <summary>
        /// Gets the query cmd.
        /// </summary>
        /// <param name="eId">Specifies which element permission id record to check</param>
        /// <returns>Query cmd.</returns>
        private SQLiteCommand getContainCmd(ElementPermissionId eId)
        {
            if (mContainCmd == null)
            {
                mContainCmd = mDbConnection.CreateCommand();
                mContainCmd.CommandText = sContainCmdText;
                // Order must match the two '?' in sContainCmdText: OriginalElementId first, then
                // ElementGuid.
                mContainCmd.Parameters.Add(mParameters[(int)Columns.OriginalElementId]);
                mContainCmd.Parameters.Add(mParameters[(int)Columns.ElementGuid]);
            }
            mParameters[(int)Columns.OriginalElementId].Value = eId.OriginalElementId.asInteger();
            mParameters[(int)Columns.ElementGuid].Value = eId.GUIDValue.GUID;
            return mContainCmd;
        }

        /// <summary>
        /// Gets the query cmd.
        /// </summary>
        /// <returns>Query cmd.</returns>
        private SQLiteCommand getReadOneCmd(ElementPermissionId eId)
        {
            if (mReadOneCmd == null)
            {
                mReadOneCmd = mDbConnection.CreateCommand();
                mReadOneCmd.CommandText = sReadOneCmdText;
                mReadOneCmd.Parameters.Add(mParameters[(int)Columns.OriginalElementId]);
                mReadOneCmd.Parameters.Add(mParameters[(int)Columns.ElementGuid]);
            }
            mParameters[(int)Columns.OriginalElementId].Value = eId.OriginalElementId.asInteger();
            mParameters[(int)Columns.ElementGuid].Value = eId.GUIDValue.GUID;
            return mReadOneCmd;
        }

        /// <summary>
        /// Gets the query cmd for updated records.
        /// </summary>
        /// <returns>Query cmd.</returns>
        private SQLiteCommand getReadGroupCmd(TransactionId transactionId)
        {
            if (mReadGroupCmd == null)
            {
                mReadGroupCmd = mDbConnection.CreateCommand();
                mReadGroupCmd.CommandText = sReadGroupCmdText;
                mReadGroupCmd.Parameters.Add(mParameters[(int)Columns.UpdateTransactionId]);
            }
            mParameters[(int)Columns.UpdateTransactionId].Value = transactionId.asInteger();
            return mReadGroupCmd;
        }

        /// <summary>
        /// Gets the insert cmd.
        /// </summary>
        /// <returns>Insert cmd.</returns>
        private SQLiteCommand getInsertCmd(TransactionId transactionId,
            ElementPermissionRecord record)
        {
            if (mInsertCmd == null)
            {
                mInsertCmd = mDbConnection.CreateCommand();
                mInsertCmd.CommandText = sInsertCmdText;
                // Add order must follow the column list in sInsertCmdText exactly.
                mInsertCmd.Parameters.Add(mParameters[(int)Columns.OriginalElementId]);
                mInsertCmd.Parameters.Add(mParameters[(int)Columns.ElementGuid]);
                mInsertCmd.Parameters.Add(mParameters[(int)Columns.GrantDate]);
                mInsertCmd.Parameters.Add(mParameters[(int)Columns.BorrowerId]);
                mInsertCmd.Parameters.Add(mParameters[(int)Columns.ModifierId]);
                mInsertCmd.Parameters.Add(mParameters[(int)Columns.UpdateTransactionId]);
                mInsertCmd.Parameters.Add(mParameters[(int)Columns.WorksetPermissionId]);
                mInsertCmd.Parameters.Add(mParameters[(int)Columns.CreationDate]);
            }

            ElementPermissionId eId = record.ElementPermissionId;
            // If PermInfo is not an ElementPermissionInfoExt, the 'as' cast gives null and the
            // following lines throw NullReferenceException. Callers must supply that type.
            ElementPermissionInfoExt permInfo = record.PermissionRecord.PermInfo as ElementPermissionInfoExt;
            mParameters[(int)Columns.OriginalElementId].Value = eId.OriginalElementId.asInteger();
            mParameters[(int)Columns.ElementGuid].Value = eId.GUIDValue.GUID;
            mParameters[(int)Columns.GrantDate].Value = permInfo.GrantDate.asInteger();
            mParameters[(int)Columns.BorrowerId].Value = permInfo.Owner.asShort();
            mParameters[(int)Columns.ModifierId].Value = permInfo.Modifier.asShort();
            mParameters[(int)Columns.UpdateTransactionId].Value = transactionId.asInteger();
            // record.WorksetPermissionId is dereferenced, so it must be non-null.
            mParameters[(int)Columns.WorksetPermissionId].Value = record.WorksetPermissionId.GUIDValue.GUID;
            mParameters[(int)Columns.CreationDate].Value = record.CreationDate.asInteger();
            return mInsertCmd;
        }

        /// <summary>
        /// Gets the update cmd.
        /// </summary>
        /// <returns>Update cmd.</returns>
        private SQLiteCommand getUpdateCmd(TransactionId transactionId, ElementPermissionRecord record)
        {
            if (mUpdateCmd == null)
            {
                mUpdateCmd = mDbConnection.CreateCommand();
                mUpdateCmd.CommandText = sUpdateCmdText;
                // Add order must follow the placeholders in sUpdateCmdText: the six SET values
                // first, then the two key columns of the WHERE clause.
                mUpdateCmd.Parameters.Add(mParameters[(int)Columns.GrantDate]);
                mUpdateCmd.Parameters.Add(mParameters[(int)Columns.BorrowerId]);
                mUpdateCmd.Parameters.Add(mParameters[(int)Columns.ModifierId]);
                mUpdateCmd.Parameters.Add(mParameters[(int)Columns.UpdateTransactionId]);
                mUpdateCmd.Parameters.Add(mParameters[(int)Columns.WorksetPermissionId]);
                mUpdateCmd.Parameters.Add(mParameters[(int)Columns.CreationDate]);
                mUpdateCmd.Parameters.Add(mParameters[(int)Columns.OriginalElementId]);
                mUpdateCmd.Parameters.Add(mParameters[(int)Columns.ElementGuid]);
            }
           
            ElementPermissionId eId = record.ElementPermissionId;
            // Same precondition as in getInsertCmd: PermInfo must be an ElementPermissionInfoExt.
            ElementPermissionInfoExt permInfo = record.PermissionRecord.PermInfo as ElementPermissionInfoExt;
            mParameters[(int)Columns.OriginalElementId].Value = eId.OriginalElementId.asInteger();
            mParameters[(int)Columns.ElementGuid].Value = eId.GUIDValue.GUID;
            mParameters[(int)Columns.GrantDate].Value = permInfo.GrantDate.asInteger();
            mParameters[(int)Columns.BorrowerId].Value = permInfo.Owner.asShort();
            mParameters[(int)Columns.ModifierId].Value = permInfo.Modifier.asShort();
            mParameters[(int)Columns.UpdateTransactionId].Value = transactionId.asInteger();
            mParameters[(int)Columns.WorksetPermissionId].Value = record.WorksetPermissionId.GUIDValue.GUID;
            mParameters[(int)Columns.CreationDate].Value = record.CreationDate.asInteger();
            return mUpdateCmd;
        }

        /// <summary>
        /// Gets the delete cmd.
        /// </summary>
        /// <param name="elemPermId">Element permission id associated to the record to delete.</param>
        /// <returns>SQLiteCommand for delete.</returns>
        private SQLiteCommand getDeleteCmd(ElementPermissionId elemPermId)
        {
            if (mDeleteCmd == null)
            {
                mDeleteCmd = mDbConnection.CreateCommand();
                mDeleteCmd.CommandText = sDeleteCmdText;
                mDeleteCmd.Parameters.Add(mParameters[(int)Columns.OriginalElementId]);
                mDeleteCmd.Parameters.Add(mParameters[(int)Columns.ElementGuid]);
            }

            mParameters[(int)Columns.OriginalElementId].Value = elemPermId.OriginalElementId.asInteger();
            mParameters[(int)Columns.ElementGuid].Value = elemPermId.GUIDValue.GUID;
            return mDeleteCmd;
        }
        #endregion

        #endregion

        #region private methods

        private ElementPermissionRecord readOneRecord(
            SQLiteDataReader reader)
        {
            try
            {
                // Ordinal reads are valid only while the table's column order matches Columns.
                // Ordinal 0 (ID) is never read into the record.
                OriginalElementId originalElementId = new OriginalElementId(reader.GetInt32((int)Columns.OriginalElementId));
                GUIDValue elemGuid = new GUIDValue(reader.GetGuid((int)Columns.ElementGuid));
                EpisodeId grantDate = new EpisodeId(reader.GetInt32((int)Columns.GrantDate));
                UserId borrowerId = new UserId(reader.GetInt16((int)Columns.BorrowerId));
                UserId modifierId = new UserId(reader.GetInt16((int)Columns.ModifierId));
                GUIDValue worksetGuid = new GUIDValue(reader.GetGuid((int)Columns.WorksetPermissionId));
                EpisodeId creationDate = new EpisodeId(reader.GetInt32((int)Columns.CreationDate));

                return new ElementPermissionRecord(
                    new ElementPermissionId(elemGuid, originalElementId),
                    new ElementPermissionInfoExt(grantDate, borrowerId, modifierId),
                    new WorksetPermissionId(worksetGuid),
                    creationDate);
            }
            catch (Exception ex)
            {
                // Any read or conversion failure, such as a NULL column or a type mismatch, is
                // reported as corruption. Only the original message is kept, not the inner
                // exception.
                throw new PermissionSourceCorruptionException(mDbConnection.Database,
                    ex.Message);
            }
        }

        private bool upgradeTableIfnecessary()
        {
            using (SQLiteDataReader reader = getListColumnsCmd().ExecuteReaderWithRetry())
            {
                if (reader.HasRows)
                {
                    bool hasWorksetPermColumn = false;
                    bool hasCreationDateColumn = false;
                    while (reader.Read())
                    {
                        // Column 1 of a table_info row holds the column name.
                        string columnName = reader.GetString(1).ToLower();
                        if (columnName.Equals(Columns.WorksetPermissionId.ToString().ToLower(), StringComparison.InvariantCultureIgnoreCase))
                        {
                            hasWorksetPermColumn = true;
                        }
                        if (columnName.Equals(Columns.CreationDate.ToString().ToLower(), StringComparison.InvariantCultureIgnoreCase))
                        {
                            hasCreationDateColumn = true;
                        }
                    }

                    // ALTER TABLE ADD COLUMN always appends, so WorksetPermissionId must be added
                    // before CreationDate. That places them at ordinals 7 and 8, matching the
                    // Columns enum that readOneRecord relies on.
                    if (!hasWorksetPermColumn)
                    {
                        getAddNewColumnWorksetPerm().ExecuteNonQueryWithRetry();
                    }

                    if (!hasCreationDateColumn)
                    {
                        getAddNewColumnCreationDate().ExecuteNonQueryWithRetry();
                    }

                    // Returns true whenever the table already exists, even if no column had to be
                    // added.
                    return true;
                }
            }
            return false;
        }
        #endregion
    }
}
