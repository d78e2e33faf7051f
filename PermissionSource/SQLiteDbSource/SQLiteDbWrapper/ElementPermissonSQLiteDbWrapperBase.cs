using System;
using System.Collections.Generic;
using System.Data.SQLite;

using Autodesk.RevitServer.Enterprise.Common.ClientServer.Helper.SQLite;
using Autodesk.RevitServer.Enterprise.Common.ClientServer.DataContract.Model;
using Autodesk.RevitServer.Enterprise.Common.ClientServer.PermissionSource.Exceptions;

namespace Autodesk.RevitServer.Enterprise.Common.ClientServer.PermissionSource.SQLiteDbSource.SQLiteDbWrapper
{
    /// <summary>
    /// This class is the base class of two different ElementPermissionSQlite wrappers which can provide easier way for the caller to access the SQLite db.
    /// </summary>
    internal abstract class ElementPermissonSQLiteDbWrapperBase : IDisposable
    {
        #region Interface

        /// <summary>
        /// This method will provide the databae connection for the specific element permission db wrapper.
        /// </summary>
        /// <returns></returns>
        protected abstract SQLiteConnection getDbConnection();

        /// <summary>
        /// This method will provide the SQLite command will can create an element permission table in the database.
        /// </summary>
        /// <returns>A SQLite command object.</returns>
        protected abstract SQLiteCommand getCreateTableCmd();

        /// <summary>
        /// This method will provide an array of SQLite commands which can create necessary index for the element permission table.
        /// </summary>
        /// <returns>The array of SQLite commands.</returns>
        protected abstract SQLiteCommand[] getCreateIndexCmds();

        /// <summary>
        /// This method will provide the SQLite command which can drop an element permission table.
        /// </summary>
        /// <returns>A SQLite command object.</returns>
        protected abstract SQLiteCommand getDropTableCmd();

        /// <summary>
        /// This method will provide the SQLite command which can get the record count of an element permission table.
        /// </summary>
        /// <returns>A SQLite command object.</returns>
        protected abstract SQLiteCommand getGetSizeCmd();

        /// <summary>
        /// This method will provide the SQLite command which can check whether an element permission table is empty or not.
        /// </summary>
        /// <returns>A SQLite command object.</returns>
        protected abstract SQLiteCommand getIsEmptyCmd();

        /// <summary>
        /// This method will provide the SQLite command which can read all records from an element permission table.
        /// </summary>
        /// <returns>A SQLite command object.</returns>
        protected abstract SQLiteCommand getReadAllCmd();

        /// <summary>
        /// This method will provide the SQLite command which can check whether a certain permission record exists in an element permission table.
        /// </summary>
        /// <param name="eId">The element id.</param>
        /// <returns>A SQLite command object.</returns>
        protected abstract SQLiteCommand getContainCmd(ElementPermissionId eId);

        /// <summary>
        /// This method will provide the SQLite command which can read just a certain permission record specified by an element id from an element permission table.
        /// </summary>
        /// <param name="eId">The element id.</param>
        /// <returns>A SQLite command object.</returns>
        protected abstract SQLiteCommand getReadOneCmd(ElementPermissionId eId);

        /// <summary>
        /// This method will provide the SQLite command which can read a group of records in a certain revision from an element permission table.
        /// </summary>
        /// <param name="transactionId">The transaction id.</param>
        /// <returns>A SQLite command object.</returns>
        protected abstract SQLiteCommand getReadGroupCmd(TransactionId transactionId);

        /// <summary>
        /// This method will provide the SQLite command which can insert a certain permissionr ecord into an element permission table.
        /// </summary>
        /// <param name="transactionId">The transaction id.</param>
        /// <param name="record">A permission record.</param>
        /// <returns>A SQLite command object.</returns>
        protected abstract SQLiteCommand getInsertCmd(TransactionId transactionId, PermissionRecord record);

        /// <summary>
        /// This method will provide the SQLite command which can update a certain permissionr ecord into an element permission table.
        /// </summary>
        /// <param name="transactionId">The transaction id.</param>
        /// <param name="record">A permission record.</param>
        /// <returns>A SQLite command object.</returns>
        protected abstract SQLiteCommand getUpdateCmd(TransactionId transactionId, PermissionRecord record);

        /// <summary>
        /// This method will provide the SQLite command which can delete a certain permissionr ecord from an element permission table.
        /// </summary>
        /// <param name="transactionId">The transaction id.</param>
        /// <param name="record">A permission record.</param>
        /// <returns>A SQLite command object.</returns>
        protected abstract SQLiteCommand getDeleteCmd(TransactionId transactionId, PermissionRecord record);

        /// <summary>
        /// This method can read one record from the SQLite DB.
        /// </summary>
        /// <param name="reader"></param>
        /// <param name="isMarkedDelete"></param>
        /// <returns></returns>
        protected abstract PermissionRecord readOneRecord(SQLiteDataReader reader, out bool isMarkedDelete);
        #endregion

        #region Common Implementation
        #region IDisposable
        /// <summary>
        /// This method will implement the IDisposable interface.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            // Derived classes release their resources in Dispose(bool). SuppressFinalize stops a
            // finalizer, if one is declared, from running again after explicit disposal.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The reference method
        /// </summary>
        /// <param name="disposing"></param>
        protected virtual void Dispose(bool disposing)
        {
        }

        #endregion

        #region createTable, dropTable, getSize, isEmpty

        /// <summary>
        /// This method can create a table in the SQLite database. If bCreateIndex is true, it will create the index at the same time.
        /// </summary>
        /// <param name="bCreateIndex"></param>
        public void createTable(bool bCreateIndex)
        {
            // Create the tabale
            SQLiteCommand cmd = getCreateTableCmd();
            // The table must exist before createIndex runs, because the index commands refer to
            // it.
            cmd.ExecuteNonQueryWithRetry();

            // Create the index
            if (bCreateIndex)
                createIndex();
        }

        /// <summary>
        /// This method can create the necessary index for the Element Permission Table.
        /// </summary>
        public void createIndex()
        {
            // Create the index
            SQLiteCommand[] cmdIndexes = getCreateIndexCmds();
            // The commands run in array order. An exception stops the remaining ones, and indexes
            // created earlier are left in place. An empty array creates no index.
            foreach (SQLiteCommand cmd in cmdIndexes)
            {
                cmd.ExecuteNonQueryWithRetry();
            }
        }

        /// <summary>
        /// This method can drop the Element Permission Table in the SQLite Database.
        /// </summary>
        public void dropTable()
        {
            SQLiteCommand cmd = getDropTableCmd();
            cmd.ExecuteNonQueryWithRetry();
        }

        /// <summary>
        /// This method will return the record count in the Element Permission Table.
        /// </summary>
        /// <returns></returns>
        public long getSize()
        {
            SQLiteCommand cmdGetCount = getGetSizeCmd();
            // ExecuteScalar returns object, and unboxing to long succeeds only if the boxed value
            // is exactly an Int64. A boxed Int32 would throw InvalidCastException, and a null
            // result would throw NullReferenceException.
            return (long)(cmdGetCount.ExecuteScalar());
        }

        /// <summary>
        /// This method will return false if it finds any data in the Element Permission Table. Otherwise, return true.
        /// It is more efficient than getSize.
        /// </summary>
        /// <returns></returns>
        public bool isEmpty()
        {
            SQLiteCommand sqliteCmd = getIsEmptyCmd();
            // SingleRow is enough here, since only the existence of a row matters and none of its
            // values are read.
            using (SQLiteDataReader reader = sqliteCmd.ExecuteReaderWithRetry(System.Data.CommandBehavior.SingleRow))
            {
                // A null reader is treated the same as an empty result, so this method reports
                // true instead of throwing.
                if (reader == null || !reader.HasRows)
                {
                    return true;
                }
            }

            // This is reached only when a row was found. The reader has already been disposed by
            // the using block.
            return false;
        }
        #endregion

        #region Basic Record Read/Update/Insert/Delete
        /// <summary>
        /// This method return true if there exist a record with certain permission element id in the Element Permission Table. 
        /// Otherwise, return false.
        /// </summary>
        /// <param name="elemId">The permission element id that you want to search in the element permission table.</param>
        /// <returns></returns>
        public bool containRecord(ElementPermissionId elemId)
        {
            SQLiteCommand sqliteCmd = getContainCmd(elemId);
            using (SQLiteDataReader reader = sqliteCmd.ExecuteReaderWithRetry())
            {
                // The expression is evaluated before the using block disposes the reader, so
                // HasRows is read while the reader is still open.
                return (reader != null && reader.HasRows);
            }
        }

        /// <summary>
        /// This method will read all the records from the Element Permission Table into "readPermRecords".
        /// </summary>
        /// <param name="readPermRecords">In normal cases, the contents of readPermRecords is empty.</param>
        /// <returns>The count of all records read.</returns>
        public int readAllRecords(ICollection<PermissionRecord> readPermRecords)
        {
            int nRecordCounts = 0;
            SQLiteCommand sqliteCmd = getReadAllCmd();
            using (SQLiteDataReader reader = sqliteCmd.ExecuteReaderWithRetry())
            {
                while (reader.Read())
                {
                    bool isMarkedDelete;
                    // The deleted flag is discarded here, so rows marked as deleted are returned
                    // alongside live ones with no way to tell them apart.
                    PermissionRecord permRecord = readOneRecord(reader, out isMarkedDelete);
                    // Records are appended to whatever the collection already holds. The return
                    // value counts only the rows read by this call: with 2 items already present
                    // and 3 rows read, this returns 3 while the collection holds 5.
                    readPermRecords.Add(permRecord);

                    ++nRecordCounts;
                }
            }

            return nRecordCounts;
        }

        /// <summary>
        /// This method will read a certain record specified by the permission element id, from Element Permission Table.
        /// If it cannot find any record meeting requirements, return null.
        /// </summary>
        /// <param name="elemId">The permission element id that you want to search in the element permission table.</param>
        /// <returns>The permission record found.</returns>
        public PermissionRecord readRecord(ElementPermissionId elemId, out bool bDeleted)
        {
            // An out parameter must be set on every path, including the early null return. So a
            // missing record always reports bDeleted as false.
            bDeleted = false;

            SQLiteCommand sqliteCmd = getReadOneCmd(elemId);
            using (SQLiteDataReader reader = sqliteCmd.ExecuteReaderWithRetry())
            {
                // If no record, then return null
                if (reader == null || !reader.HasRows)
                    return null;
                // HasRows does not move the cursor, so this Read is needed to land on the first
                // row before readOneRecord reads its columns. Its result is ignored because
                // HasRows has already shown a row exists.
                reader.Read();

                // A row marked as deleted is still returned here; the caller tells it apart only
                // through bDeleted, which readOneRecord sets.
                PermissionRecord permRecord = readOneRecord(reader, out bDeleted);

                // If there are more than 1 record in the source with the same invariant permission element id, we need to raise an exception indicating data is corrupted.
                if (reader.Read())
                    throw new PermissionSourceCorruptionException(getDbConnection().DataSource,
                        "There are multiple records in the source with same invariant element id: " + elemId.ToString());

                return permRecord;
            }
        }

        /// <summary>
        /// This method will read all the records in the Element Permission Table in a certain revision (transaction id) into updatedRecords and deletedRecords.
        /// </summary>
        /// <param name="transactionId">The transaction id.</param>
        /// <param name="updatedRecords">The collection to store those permission records that are not marked as deleted.</param>
        /// <param name="deletedRecords">The collection to store those permission records that are marked as deleted.</param>
        public void readRecords(TransactionId transactionId, ICollection<PermissionRecord> updatedRecords, ICollection<PermissionRecord> deletedRecords)
        {
            SQLiteCommand sqliteCmd = getReadGroupCmd(transactionId);
            // Only rows selected by the command for this transaction id are read. An empty result
            // leaves both collections unchanged.
            using (SQLiteDataReader reader = sqliteCmd.ExecuteReaderWithRetry())
            {
                while (reader.Read())
                {
                    bool isDeleted;
                    PermissionRecord permRecord = readOneRecord(reader, out isDeleted);

                    // Add to that collection (updatedRecords or deletedRecords) according to its "isMarkDeleted" status.
                    if (isDeleted)
                    {
                        deletedRecords.Add(permRecord);
                    }
                    else
                    {
                        updatedRecords.Add(permRecord);
                    }
                }
            }
        }

        /// <summary>
        /// This method will insert a permission record object into the Element Permission Table. If insert operation fails due to some reasons
        /// (such as there is already a row with same primary key existing in the db), a <b>PermissionSourceCorruptionException</b> is thrown.
        /// </summary>
        /// <param name="transactionId"></param>
        /// <param name="permRecord"></param>
        public void insertRecord(TransactionId transactionId, PermissionRecord permRecord)
        {
            SQLiteCommand sqliteCmd = getInsertCmd(transactionId, permRecord);
            // The row count is checked only after the statement has run. Whatever it changed is
            // already applied when the exception is thrown, unless an enclosing transaction rolls
            // it back.
            int nAffectedRows = sqliteCmd.ExecuteNonQueryWithRetry();

            // If the insert operation fails (for example, there is already a row in the table with the same primary key),
            // we need to throw an exception indicating windows DB file is corrupted.
            if (nAffectedRows != 1)
                throw new PermissionSourceCorruptionException(getDbConnection().DataSource, 
                    "There is already one record in the source with invariant element id: " + permRecord.PermElementId.ToString());
        }

        /// <summary>
        /// This method will update a permission record object into the Element Permission Table. If update operation fails due to some reasons
        /// (such as there is no corresponding row with same primary key existing in the db), a <b>PermissionSourceCorruptionException</b> is thrown.
        /// </summary>
        /// <param name="transactionId"></param>
        /// <param name="permRecord"></param>
        public virtual void updateRecord(TransactionId transactionId, PermissionRecord permRecord)
        {
            SQLiteCommand sqliteCmd = getUpdateCmd(transactionId, permRecord);
            // Any count other than exactly 1 is treated as corruption. That includes 0 and more
            // than one, and in either case the update has already been applied.
            int nAffectedRows = sqliteCmd.ExecuteNonQueryWithRetry();

            // If the update operation fails (for example, there is no such row in the table with the same primary key),
            // we need to throw an exception indicating windows DB file is corrupted.
            if (nAffectedRows != 1)
                throw new PermissionSourceCorruptionException(getDbConnection().DataSource,
                    "There is no record in the source with invariant element id: " + permRecord.PermElementId.ToString());

        }

        /// <summary>
        /// This method will delete a record matching transaction id and permission element id in the Element Permission Table.
        /// </summary>
        /// <param name="transactionId"></param>
        /// <param name="permRecord"></param>
        public void deleteRecord(TransactionId transactionId, PermissionRecord permRecord)
        {
            SQLiteCommand cmdDelSpecifiedRecord = getDeleteCmd(transactionId, permRecord);
            // A count above 1 also throws, but by then every matching row has already been
            // deleted.
            int nAffectedRows = cmdDelSpecifiedRecord.ExecuteNonQueryWithRetry();
            // If the delete operation fails (for example, there is no such row in the table with the same primary key),
            // we need to throw an exception indicating windows DB file is corrupted.
            if (nAffectedRows != 1)
                throw new PermissionSourceCorruptionException(getDbConnection().DataSource,
                    "There is no record in the source with invariant element id: " + permRecord.PermElementId.ToString());
        }
        #endregion

        #endregion
    }

}
