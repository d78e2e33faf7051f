using System;
using System.Data;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.SQLite;

using Autodesk.RevitServer.Enterprise.Common.ClientServer.DataContract.Model;
using Autodesk.RevitServer.Enterprise.Common.ClientServer.PermissionSource.Exceptions;
using Autodesk.RevitServer.Enterprise.Common.ClientServer.Helper.SQLite;

namespace Autodesk.RevitServer.Enterprise.Common.ClientServer.PermissionSource.SQLiteDbSource
{
    /// <summary>
    /// Wrapper for writing and reading of permission records from a permission sqlite data source.
    /// </summary>
    public class WorksetPermissionSQLiteDbWrapper : IDisposable
    {
         #region Columns for table WorksetPermissions
        /// <summary>
        /// Ordinals are used three ways: as indexes into sColNames, as indexes into mParameters,
        /// and as reader column positions in readOneRecord. readOneRecord relies on SELECT *
        /// returning ID, WorksetGuid, UserId in this order. Reordering or inserting members changes
        /// the layout of new tables and breaks reading tables already written.
        /// </summary>
        private enum Columns
        {
            ID,
            WorksetGuid,
            UserId
        };
        #endregion

        #region DB queries
        //create table for WorksetPermissions in a sqlite source, schema defined as table Columns enum
        private static readonly String sTableName = "WorksetPermissions";
        private static readonly String[] sColNames = new String[Enum.GetValues(typeof(Columns)).Length];
        private static readonly String sCreateTableCmdText;
        private static readonly String sCreateIndexCmdText;
        //read one workset permission record from WorksetPermissions table
        private static readonly String sReadCmdText;
        //read all workset permissions records from WorksetPermissions table
        private static readonly String sReadAllCmdText;
        //check the existence of one workset permission record from WorksetPermissions table
        private static readonly String sContainCmdText;
        //count the number of workset permission records in WorksetPermissions table
        private static readonly String sCountAllCmdText;
        private static readonly String sIsEmptyCmdText;
        //update one workset permission record from WorksetPermissions table
        private static readonly String sUpdateCmdText;
        //insert one workset permission record into WorksetPermissions table
        private static readonly String sInsertCmdText;
        //remove one workset record from WorksetPermissions table
        private static readonly String sDeleteCmdText;
        //drop the table WorksetPermissions
        private static readonly String sDropTableCmdText;
        #endregion
        private SQLiteConnection mDbConnection;
        /// <summary>
        /// There is one parameter object per column, shared by every command of this wrapper.
        /// Setting a value once affects all commands holding it, so a value must be set just before
        /// the command that uses it runs.
        /// </summary>
        private SQLiteParameter[] mParameters;

        /// <summary>
        /// Commands are created on first use and reused for the life of the wrapper.
        /// </summary>
        private SQLiteCommand mReadCmd;
        private SQLiteCommand mReadAllCmd;
        private SQLiteCommand mContainCmd;
        private SQLiteCommand mCountAllCmd;
        private SQLiteCommand mIsEmptyCmd;
        private SQLiteCommand mUpdateCmd;
        private SQLiteCommand mInsertCmd;
        private SQLiteCommand mDeleteCmd;

        /// <summary>
        /// Static constructor.
        /// </summary>
        static WorksetPermissionSQLiteDbWrapper()
        {
            // sColNames must be filled first, because every command text below is built from it.
            foreach (Columns col in Enum.GetValues(typeof(Columns)))
            {
                sColNames[(int)col] = col.ToString();
            }

            // ID autoincrements, which gives rows their insertion order. WorksetGuid has no
            // constraint in the table itself; uniqueness comes only from the separate index, so
            // rows written before createIndex can share a GUID.
            sCreateTableCmdText = String.Format("CREATE TABLE IF NOT EXISTS {0} ({1} INTEGER PRIMARY KEY AUTOINCREMENT, {2} GUID,{3} INTEGER)",
                sTableName, sColNames[(int)Columns.ID], sColNames[(int)Columns.WorksetGuid], sColNames[(int)Columns.UserId]);
            // The index is named after the column it covers, so IF NOT EXISTS finds it by that
            // name.
            sCreateIndexCmdText = String.Format("CREATE UNIQUE INDEX IF NOT EXISTS {0} ON {1}({0})", sColNames[(int)Columns.WorksetGuid], sTableName);
            // Queries use positional ? placeholders. Each init method below adds its parameters in
            // placeholder order, so the text and the adding order must change together.
            sReadCmdText = String.Format("SELECT * FROM {0} WHERE {1}=?", sTableName, sColNames[(int)Columns.WorksetGuid]);
            sReadAllCmdText = String.Format("SELECT * FROM {0} ORDER BY {1} ASC", sTableName, sColNames[(int)Columns.ID]);
            sContainCmdText = String.Format("SELECT 1 FROM {0} WHERE {1}=? LIMIT 1", sTableName, sColNames[(int)Columns.WorksetGuid]);
            sCountAllCmdText = String.Format("SELECT COUNT(*) FROM {0}", sTableName);
            sIsEmptyCmdText = String.Format("SELECT 1 FROM {0} LIMIT 1", sTableName);
            // Update binds UserId first and then WorksetGuid, the reverse of insert.
            sUpdateCmdText = String.Format("UPDATE {0} SET {1}=? WHERE {2}=?", sTableName, sColNames[(int)Columns.UserId], sColNames[(int)Columns.WorksetGuid]);
            sInsertCmdText = String.Format("INSERT INTO {0} ({1}, {2}) VALUES (?,?)", sTableName, sColNames[(int)Columns.WorksetGuid], sColNames[(int)Columns.UserId]);
            sDeleteCmdText = String.Format("DELETE FROM {0} WHERE {1}=?", sTableName, sColNames[(int)Columns.WorksetGuid]);
            sDropTableCmdText = String.Format("DROP TABLE IF EXISTS {0}", sTableName);
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        public WorksetPermissionSQLiteDbWrapper(SQLiteConnection dbConnection)
        {
            mDbConnection = dbConnection;
            mParameters = new SQLiteParameter[Enum.GetValues(typeof(Columns)).Length];

            foreach (Columns col in Enum.GetValues(typeof(Columns)))
            {
                mParameters[(int)col] = new SQLiteParameter("@" + col.ToString());
            }
        }

        /// <summary>
        /// Implements IDisposable and performs cleanup of typed-specific commands.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only the cached commands are disposed. The connection belongs to the caller and is not
        /// touched.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                //cleanup any type-specific commands
                if (null != mReadCmd)
                {
                    mReadCmd.Dispose();
                }

                if (null != mReadAllCmd)
                {
                    mReadAllCmd.Dispose();
                }

                if (null != mContainCmd)
                {
                    mContainCmd.Dispose();
                }

                if (null != mCountAllCmd)
                {
                    mCountAllCmd.Dispose();
                }

                if (null != mIsEmptyCmd)
                {
                    mIsEmptyCmd.Dispose();
                }

                if (null != mUpdateCmd)
                {
                    mUpdateCmd.Dispose();
                }

                if (null != mInsertCmd)
                {
                    mInsertCmd.Dispose();
                }

                if (null != mDeleteCmd)
                {
                    mDeleteCmd.Dispose();
                }
            }
        }

        /// <summary>
        /// Create a table with all required columns.
        /// </summary>
        /// <param name="bCreateIndex">whether create a unique index on the workset guid</param>
        public virtual void createTable(bool bCreateIndex)
        {
            using (SQLiteCommand createCmd = mDbConnection.CreateCommand())
            {
                createCmd.CommandText = sCreateTableCmdText;
                createCmd.ExecuteNonQueryWithRetry();
            }

            if (bCreateIndex)
            {
                createIndex();
            }
        }

        /// <summary>
        /// Creates a unique index on the workset guid.
        /// </summary>
        public virtual void createIndex()
        {
            using (SQLiteCommand createIndexCmd = mDbConnection.CreateCommand())
            {
                createIndexCmd.CommandText = sCreateIndexCmdText;
                createIndexCmd.ExecuteNonQueryWithRetry();
            }
        }
     
        /// <summary>
        /// Drops the table WorksetPermissions.
        /// </summary>
        public virtual void dropTable()
        {
            using (SQLiteCommand dropTableCmd = mDbConnection.CreateCommand())
            {
                dropTableCmd.CommandText = sDropTableCmdText;
                dropTableCmd.ExecuteNonQueryWithRetry();
            }
        }

        /// <summary>
        /// Returns the number of worksetpermission records in the source.
        /// </summary>
        /// <returns> the number of records</returns>
        public virtual Int64 getSize()
        {
            if (null == mCountAllCmd)
            {
                initCountAllCommand();
            }

            // SQLite returns COUNT(*) as a 64-bit integer, hence the Int64 cast.
            return (Int64)mCountAllCmd.ExecuteScalar();
        }

        /// <summary>
        /// Probes for a single row instead of counting, so the cost does not grow with table size.
        /// </summary>
        public virtual bool isEmpty()
        {
            if (null == mIsEmptyCmd)
            {
                initIsEmptyCmd();
            }

            using (SQLiteDataReader reader = mIsEmptyCmd.ExecuteReaderWithRetry(CommandBehavior.SingleRow))
            {
                if (null == reader || !reader.HasRows)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Reads all records from source. Expects inputRecord to be without existing entries (no merging existing with read records).
        /// </summary>
        /// <param name="records"> collection for records </param>
        /// <returns> number of records read</returns>
        public virtual int readAllPermissionRecords(ICollection<PermissionRecord> records)
        {
            // Rows come in ID order, which is insertion order. Records are appended without
            // checking for existing entries. If a row fails to convert, reading stops with a
            // corruption exception, and records already added stay in the collection.
            if (null == mReadAllCmd)
            {
                initReadAllCommand();
            }

            int ret = 0;

            using (SQLiteDataReader reader = executeQueryCommand(null, mReadAllCmd)) //reads all entries (no default filter on given id)
            {

                while (reader.Read())
                {
                    PermissionRecord record = readOneRecord(reader);

                    records.Add(record);
                    ret++;
                }
            }

            return ret;
        }


        /// <summary>
        /// Checks if source contains a record belonging to a specified workset id.
        /// </summary>
        /// <param name="id"> Id of workset</param>
        /// <returns> true if exists, false otherwise</returns>
        public virtual bool containPermissionRecord(WorksetPermissionId id)
        {
            if (null == mContainCmd)
            {
                initContainCommand();
            }
            using (SQLiteDataReader reader = executeQueryCommand(id, mContainCmd))
            {
                return (null != reader && reader.HasRows);
            }
        }

        /// <summary>
        /// Reads a record from source.
        /// </summary>
        /// <param name="id"> id of the record (workset id)</param>
        /// <returns> read record (or null if record with specified id doesn't exist)</returns>
        public virtual PermissionRecord readPermissionRecord(WorksetPermissionId id)
        {
            if (null == mReadCmd)
            {
                initReadCommand();
            }

            using (SQLiteDataReader reader = executeQueryCommand(id, mReadCmd))
            {
                // More than one row can occur only when the unique index is absent. That case is
                // treated as corruption rather than picking one row.
                if (null == reader || !reader.HasRows)
                {
                    return null;
                }
                else 
                {
                    reader.Read();
                    PermissionRecord permRecord = readOneRecord(reader);

                    if (reader.Read())
                    {
                        throw new PermissionSourceCorruptionException(
                            mDbConnection.DataSource, "there are multiple records in the source with the same workset id: " + id);
                    } 
                    else
                    {
                        return permRecord;
                    }
                }
            }
        }

        /// <summary>
        /// Updates value for a specific record.
        /// </summary>
        /// <param name="id"> The id of the element specifying that record (workset id)</param>
        /// <param name="permInfo"> permission explicitly for this element</param>
        public virtual void updatePermissionRecord(WorksetPermissionId id, WorksetPermissionInfo permInfo)
        {
            if (null == mUpdateCmd)
            {
                initUpdateCommand();
            }

            executeModificationCommand(id, permInfo, mUpdateCmd);
        }

        /// <summary>
        /// Inserts a record into the source.
        /// </summary>
        /// <param name="id"> The id of the element specifying that record (workset id)</param>
        /// <param name="permInfo"> permission explicitly for this element</param>
        public virtual void insertPermissionRecord(WorksetPermissionId id, WorksetPermissionInfo permInfo)
        {
            if (null == mInsertCmd)
            {
                initInsertCommand();
            }

            executeModificationCommand(id, permInfo, mInsertCmd);
        }

        /// <summary>
        /// Deletes a record from the source.
        /// </summary>
        /// <param name="id"> The id of the element specifying that permission record (workset id)</param>
        public virtual void deletePermissionRecord(WorksetPermissionId id)
        {
            if (null == mDeleteCmd)
            {
                initDeleteCommand();
            }

            executeModificationCommand(id, null, mDeleteCmd);
        }

        private void initReadCommand()
        {
            mReadCmd = mDbConnection.CreateCommand();
            mReadCmd.Parameters.Add(mParameters[(int)Columns.WorksetGuid]);

            mReadCmd.CommandText = sReadCmdText;
        }

        private void initReadAllCommand()
        {
            mReadAllCmd = mDbConnection.CreateCommand();
            mReadAllCmd.CommandText = sReadAllCmdText;
        }

        private void initContainCommand()
        {
            mContainCmd = mDbConnection.CreateCommand();
            mContainCmd.Parameters.Add(mParameters[(int)Columns.WorksetGuid]);
            mContainCmd.CommandText = sContainCmdText;
        }

        private void initCountAllCommand()
        {
            mCountAllCmd = mDbConnection.CreateCommand();
            mCountAllCmd.CommandText = sCountAllCmdText;
        }

        private void initIsEmptyCmd()
        {
            mIsEmptyCmd = mDbConnection.CreateCommand();
            mIsEmptyCmd.CommandText = sIsEmptyCmdText;
        }

        private void initUpdateCommand()
        {
            mUpdateCmd = mDbConnection.CreateCommand();
            mUpdateCmd.Parameters.Add(mParameters[(int)Columns.UserId]);
            mUpdateCmd.Parameters.Add(mParameters[(int)Columns.WorksetGuid]);

            mUpdateCmd.CommandText = sUpdateCmdText;
        }

        private void initInsertCommand()
        {
            mInsertCmd = mDbConnection.CreateCommand();
            mInsertCmd.Parameters.Add(mParameters[(int)Columns.WorksetGuid]);
            mInsertCmd.Parameters.Add(mParameters[(int)Columns.UserId]);
            mInsertCmd.CommandText = sInsertCmdText;
        }

        private void initDeleteCommand()
        {
            mDeleteCmd = mDbConnection.CreateCommand();
            mDeleteCmd.Parameters.Add(mParameters[(int)Columns.WorksetGuid]);
            mDeleteCmd.CommandText = sDeleteCmdText;
        }

        private SQLiteDataReader executeQueryCommand(WorksetPermissionId id, SQLiteCommand cmd)
        {
            if (null != id)
            {
                // A null id leaves the GUID parameter untouched. readAll passes null because its
                // command has no parameter.
                mParameters[(int)Columns.WorksetGuid].Value = id.GUIDValue.GUID;
            }

            return cmd.ExecuteReaderWithRetry();
        }

        private void executeModificationCommand(WorksetPermissionId id, WorksetPermissionInfo permInfo, SQLiteCommand cmd)
        {
            // id must not be null. permInfo may be null for delete, whose command binds only the
            // GUID.
            mParameters[(int)Columns.WorksetGuid].Value = id.GUIDValue.GUID;
            if (null != permInfo)
            {
                // The owner is stored as a 16-bit value and read back with GetInt16, so both sides
                // must keep that width.
                mParameters[(int)Columns.UserId].Value = permInfo.Owner.asShort();
            }

            // Every modification must affect exactly one row. An update or delete on a missing id
            // affects 0 rows and raises corruption, which is why callers test
            // containPermissionRecord first. More than one affected row raises it too.
            if (cmd.ExecuteNonQueryWithRetry() != 1)
            {
                throw new PermissionSourceCorruptionException(
                        mDbConnection.DataSource, string.Format("There is {0} record in the source with workset id: {1}.",
                        (cmd.CommandText == sInsertCmdText) ? "already one" : "no", id.ToString()));
            }
        }

        /// <summary>
        /// Columns are read by enum ordinal. A value that cannot be converted is reported as
        /// corruption of the source rather than as a plain conversion error.
        /// </summary>
        private PermissionRecord readOneRecord(SQLiteDataReader reader)
        {
            try
            {
                WorksetPermissionId wsId = new WorksetPermissionId(new GUIDValue(reader.GetGuid((int)Columns.WorksetGuid)));
                WorksetPermissionInfo info = new WorksetPermissionInfo(new UserId(reader.GetInt16((int)Columns.UserId)));

                return new PermissionRecord(wsId, info);
            }
            catch (Exception ex) //ArgumentNullException or FormatException or OverflowException
            {
                throw new PermissionSourceCorruptionException(mDbConnection.Database, ex.Message);
            }
        }
    }
}
