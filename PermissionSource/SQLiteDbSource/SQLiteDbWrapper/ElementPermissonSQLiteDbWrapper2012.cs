/*
 * Maps permission records to rows of an ElementPermissions table in SQLite. The static constructor
 * builds every SQL text once from the Columns enum, and each instance keeps one SQLiteParameter
 * per column that its commands share. Each get...Cmd method creates its command on the connection
 * the first time it is asked for and attaches the shared parameters then. On every call it writes
 * the current values into those parameters and returns the cached command. A delete is an update
 * that stamps a marker grant date. readOneRecord turns a row back into a PermissionRecord and
 * reports that marker.
 */
using System;
using System.Linq;
using System.Data.SQLite;
using Autodesk.RevitServer.Enterprise.Common.ClientServer.DataContract.Model;
using Autodesk.RevitServer.Enterprise.Common.ClientServer.PermissionSource.Exceptions;

namespace Autodesk.RevitServer.Enterprise.Common.ClientServer.PermissionSource.SQLiteDbSource.SQLiteDbWrapper
{
    /// <summary>
    /// Wrapper class over the ElementPermissions table in the 2012 Generation SQLite database.
    /// Provides all the database schema information and the DML commands.
    /// </summary>
    internal class ElementPermissonSQLiteDbWrapper2012 : ElementPermissonSQLiteDbWrapperBase
    {
        /// <summary>
        /// Database schema
        /// </summary>
        private static readonly String sTableName;
        /// <summary>
        /// Member order must match the column order in the CREATE TABLE text, because readOneRecord
        /// reads SELECT * rows by the enum's integer value, so ID is ordinal 0 and
        /// UpdateTransactionId is ordinal 6. The same values index sColNames and mParameters.
        /// </summary>
        private enum Columns { ID, OriginalElementId, ElementGuid, GrantDate, BorrowerId, ModifierId, UpdateTransactionId };
        /// <summary>
        /// Sized to the number of Columns members, seven, and filled by the static constructor.
        /// </summary>
        private static readonly String[] sColNames = new String[Enum.GetValues(typeof(Columns)).Length];

        /// <summary>
        /// Database schema DDL commands
        /// </summary>
        private static readonly String sCreateTableCmdText;
        private static readonly String sCreateElementIdIndexCmdText;
        private static readonly String sCreateTransanctionIdIndexCmdText;

        /// <summary>
        /// DML command to check if a permission record exists
        /// </summary>
        private static readonly String sContainCmdText;

        /// <summary>
        /// DML command to read number of permission records.
        /// </summary>
        private static readonly String sGetSizeCmdText;

        /// <summary>
        /// DML command to check if the permission records table is empty.
        /// </summary>
        private static readonly String sIsEmptyCmdText;

        /// <summary>
        /// DML command to read one permission record.
        /// </summary>
        private static readonly String sReadOneCmdText;

        /// <summary>
        /// DML command to read all permission records greater than a certain transaction id.
        /// </summary>
        private static readonly String sReadGroupCmdText;

        /// <summary>
        /// DML command to read all permission records.
        /// </summary>
        private static readonly String sReadAllCmdText;

        /// <summary>
        /// DML command to insert a new row into the permission record table.
        /// </summary>
        private static readonly String sInsertCmdText;

        /// <summary>
        /// DML command to update a permission record.
        /// </summary>
        private static readonly String sUpdateCmdText;

        /// <summary>
        /// DDL command to drop the permission records table.
        /// </summary>
        private static readonly String sDropTableCmdText;

        /// <summary>
        /// SQLite statement parameters, initialized once and used by all commands.
        /// </summary>
        private SQLiteParameter[] mParameters;
        /// <summary>
        /// The connection supplied by the constructor; every command is created on it, and Dispose
        /// releases only the commands, not this connection.
        /// </summary>
        private SQLiteConnection mDbConnection;
        /// <summary>
        /// Each command field stays null until its getter first runs, which is why Dispose tests
        /// every one for null.
        /// </summary>
        private SQLiteCommand mCreateTableCmd = null;
        private SQLiteCommand[] mCreateIndexCmds = null;
        private SQLiteCommand mDropTableCmd = null;
        private SQLiteCommand mContainCmd = null;
        private SQLiteCommand mGetSizeCmd = null;
        private SQLiteCommand mIsEmptyCmd = null;
        private SQLiteCommand mReadOneCmd = null;
        private SQLiteCommand mReadGroupCmd = null;
        private SQLiteCommand mReadAllCmd = null;
        private SQLiteCommand mInsertCmd = null;
        private SQLiteCommand mUpdateCmd = null;

        /// <summary>
        /// Static constructor to initialize the SQLiteDB schema strings once.
        /// </summary>
        static ElementPermissonSQLiteDbWrapper2012()
        {
            sTableName = "ElementPermissions";
            // Column names are the enum member names themselves, for example Columns.GrantDate
            // becomes "GrantDate", so renaming a member renames the column in every SQL text and
            // would no longer match an existing table.
            foreach (Columns col in Enum.GetValues(typeof(Columns)))
            {
                sColNames[(int)col] = col.ToString();
            }

            // ID is INTEGER PRIMARY KEY AUTOINCREMENT, so SQLite assigns it and the insert text
            // leaves it out; IF NOT EXISTS lets this run against a database that already has the
            // table.
            sCreateTableCmdText = String.Format(
                "CREATE TABLE IF NOT EXISTS {0} ({1} INTEGER PRIMARY KEY AUTOINCREMENT, {2} INTEGER,{3} GUID,{4} INTEGER,{5} INTEGER, {6} INTEGER, {7} INTEGER)",
                sTableName, sColNames[(int)Columns.ID], sColNames[(int)Columns.OriginalElementId], sColNames[(int)Columns.ElementGuid], sColNames[(int)Columns.GrantDate], sColNames[(int)Columns.BorrowerId], sColNames[(int)Columns.ModifierId], sColNames[(int)Columns.UpdateTransactionId]);
            // Produces an index named OriginalElementId_ElementGuid over the pair used by the
            // contain, read-one and update WHERE clauses; it is not UNIQUE, so the schema itself
            // does not stop two rows from sharing a pair.
            sCreateElementIdIndexCmdText = String.Format("CREATE INDEX IF NOT EXISTS {0}_{1} ON {2}({0},{1})",
                sColNames[(int)Columns.OriginalElementId], sColNames[(int)Columns.ElementGuid], sTableName);
            // This index takes the UpdateTransactionId column's own name and serves the range
            // filter in sReadGroupCmdText.
            sCreateTransanctionIdIndexCmdText = String.Format("CREATE INDEX IF NOT EXISTS {0} ON {1}({0})",
                sColNames[(int)Columns.UpdateTransactionId], sTableName);
            // Yields one row if any record matches the id pair and none otherwise; LIMIT 1 stops
            // the scan at the first match.
            sContainCmdText = String.Format("SELECT 1 FROM {0} WHERE {1} = ? AND {2} = ? LIMIT 1", sTableName, sColNames[(int)Columns.OriginalElementId], sColNames[(int)Columns.ElementGuid]);
            sGetSizeCmdText = String.Format("SELECT COUNT(*) FROM {0}", sTableName);
            // Tests for emptiness by fetching at most one row instead of counting the whole table
            // as sGetSizeCmdText does.
            sIsEmptyCmdText = String.Format("SELECT 1 FROM {0} LIMIT 1", sTableName);
            // There is no LIMIT here, so if several rows share the pair, all of them come back.
            sReadOneCmdText = String.Format("SELECT * FROM {0} WHERE {1} = ? AND {2} = ?", sTableName, sColNames[(int)Columns.OriginalElementId], sColNames[(int)Columns.ElementGuid]);
            // The comparison is strictly greater: with a parameter of 5, rows stamped 6 and 7 are
            // returned but rows stamped 5 are not.
            sReadGroupCmdText = String.Format("SELECT * FROM {0} WHERE {1} > ?", sTableName, sColNames[(int)Columns.UpdateTransactionId]);
            // Ordering by the autoincrement ID returns rows in the order they were inserted.
            sReadAllCmdText = String.Format("SELECT * FROM {0} ORDER BY {1} ASC", sTableName, sColNames[(int)Columns.ID]);
            // The ? placeholders are unnamed, so values bind by their position in the command's
            // parameter list; getInsertCmd adds its six parameters in exactly this column order.
            sInsertCmdText = String.Format("INSERT INTO {0} ({1}, {2}, {3}, {4}, {5}, {6}) VALUES (?,?,?,?,?,?)",
                sTableName, sColNames[(int)Columns.OriginalElementId], sColNames[(int)Columns.ElementGuid], sColNames[(int)Columns.GrantDate], sColNames[(int)Columns.BorrowerId],
                sColNames[(int)Columns.ModifierId], sColNames[(int)Columns.UpdateTransactionId]);
            // SET fills the first four placeholders and WHERE the last two, which is the order
            // getUpdateCmd adds its parameters; every row with the matching pair is changed.
            sUpdateCmdText = String.Format("UPDATE {0} SET {1}=?, {2}=?, {3}=?, {4}=? WHERE {5}=? AND {6}=?",
                sTableName, sColNames[(int)Columns.GrantDate], sColNames[(int)Columns.BorrowerId],
                sColNames[(int)Columns.ModifierId], sColNames[(int)Columns.UpdateTransactionId], sColNames[(int)Columns.OriginalElementId], sColNames[(int)Columns.ElementGuid]);
            sDropTableCmdText = String.Format("DROP TABLE IF EXISTS {0}", sTableName);
        }

        public ElementPermissonSQLiteDbWrapper2012( SQLiteConnection dbConnection )
        {
            mDbConnection = dbConnection;
            // One parameter object per column, including ID. The same object is added to every
            // command that uses that column, so setting its Value changes what all of those
            // commands will bind.
            mParameters = new SQLiteParameter[Enum.GetValues(typeof(Columns)).Length];
            foreach (Columns col in Enum.GetValues(typeof(Columns)))
            {
                // Names come out as "@OriginalElementId" and so on, but the SQL texts use ?
                // placeholders rather than these names.
                mParameters[(int)col] = new SQLiteParameter("@" + col.ToString());
            }
        }
        
        protected override void Dispose(bool disposing)
        {
            // Commands are only released when disposing is true; the base implementation is called
            // in both cases.
            if (disposing)
            {
                if (mCreateTableCmd != null)
                {
                    mCreateTableCmd.Dispose();
                }
                // The index commands are created together, so when the array exists both elements
                // are set; each is disposed before the array is dropped.
                if (mCreateIndexCmds != null)
                {
                    for ( int i = 0; i < mCreateIndexCmds.Length; ++i )
                    {
                        mCreateIndexCmds[i].Dispose();
                    }
                    mCreateIndexCmds = null;
                }
                if (mDropTableCmd != null)
                {
                    mDropTableCmd.Dispose();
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
                if (mInsertCmd != null)
                {
                    mInsertCmd.Dispose();
                }
                if (mUpdateCmd != null)
                {
                    mUpdateCmd.Dispose();
                }
            }

            // Call base class implementation.
            base.Dispose(disposing);
        }
        
        protected override SQLiteConnection getDbConnection()
        {
            return mDbConnection;
        }
        
        /// <summary>
        /// Built on first request and reused afterwards; this command binds no parameters.
        /// </summary>
        protected override SQLiteCommand getCreateTableCmd()
        {
            if (mCreateTableCmd == null)
            {
                mCreateTableCmd = mDbConnection.CreateCommand();
                mCreateTableCmd.CommandText = sCreateTableCmdText;
            }
            return mCreateTableCmd;
        }

        /// <summary>
        /// Both index commands are created together on first request: element 0 builds the
        /// composite id index and element 1 the transaction id index.
        /// </summary>
        protected override SQLiteCommand[] getCreateIndexCmds()
        {
            if (mCreateIndexCmds == null)
            {
                mCreateIndexCmds = new SQLiteCommand[]{ mDbConnection.CreateCommand(), mDbConnection.CreateCommand() };
                mCreateIndexCmds[0].CommandText = sCreateElementIdIndexCmdText;
                mCreateIndexCmds[1].CommandText = sCreateTransanctionIdIndexCmdText;
            }
            return mCreateIndexCmds;
        }

        /// <summary>
        /// Gets the SQLite command for Dropping the permissions table.
        /// </summary>
        protected override SQLiteCommand getDropTableCmd()
        {
            if (mDropTableCmd == null)
            {
                mDropTableCmd = mDbConnection.CreateCommand();
                mDropTableCmd.CommandText = sDropTableCmdText;
            }
            return mDropTableCmd;
        }
        
        protected override SQLiteCommand getGetSizeCmd()
        {
            if (mGetSizeCmd == null)
            {
                mGetSizeCmd = mDbConnection.CreateCommand();
                mGetSizeCmd.CommandText = sGetSizeCmdText;
            }
            return mGetSizeCmd;
        }

        protected override SQLiteCommand getIsEmptyCmd()
        {
            if (mIsEmptyCmd == null)
            {
                mIsEmptyCmd = mDbConnection.CreateCommand();
                mIsEmptyCmd.CommandText = sIsEmptyCmdText;
            }
            return mIsEmptyCmd;
        }
                
        /// <summary>
        /// Reused for every full read; it binds no parameters, and its rows follow the ID ordering
        /// of sReadAllCmdText.
        /// </summary>
        protected override SQLiteCommand getReadAllCmd()
        {
            if (mReadAllCmd == null)
            {
                mReadAllCmd = mDbConnection.CreateCommand();
                mReadAllCmd.CommandText = sReadAllCmdText;
            }
            return mReadAllCmd;
        }

        /// <summary>
        /// The two parameters are attached only when the command is first built, but their values
        /// are rewritten on every call. The returned command must therefore run before another
        /// getter overwrites the shared parameters.
        /// </summary>
        protected override SQLiteCommand getContainCmd(ElementPermissionId eId)
        {
            if (mContainCmd == null)
            {
                mContainCmd = mDbConnection.CreateCommand();
                mContainCmd.CommandText = sContainCmdText;
                mContainCmd.Parameters.Add(mParameters[(int)Columns.OriginalElementId]);
                mContainCmd.Parameters.Add(mParameters[(int)Columns.ElementGuid]);
            }
            // eId supplies the integer element id and the GUID; a null eId throws
            // NullReferenceException here.
            mParameters[(int)Columns.OriginalElementId].Value = eId.OriginalElementId.asInteger();
            mParameters[(int)Columns.ElementGuid].Value = eId.GUIDValue.GUID;
            return mContainCmd;
        }

        /// <summary>
        /// Binds the same key pair as getContainCmd but returns full rows, whose columns follow the
        /// Columns order that readOneRecord reads by ordinal.
        /// </summary>
        protected override SQLiteCommand getReadOneCmd(ElementPermissionId eId)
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
        /// Only the UpdateTransactionId parameter is bound. Because that object is shared, the
        /// value written here stays in place only until getInsertCmd or getUpdateCmd next writes
        /// it.
        /// </summary>
        protected override SQLiteCommand getReadGroupCmd(TransactionId transactionId)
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
        /// Gets the SQLite command for inserting a new permission record.
        /// </summary>
        protected override SQLiteCommand getInsertCmd(TransactionId transactionId, PermissionRecord record)
        {
            // Parameters are added in the INSERT column order; ID is never bound because SQLite
            // generates it.
            if (mInsertCmd == null)
            {
                mInsertCmd = mDbConnection.CreateCommand();
                mInsertCmd.CommandText = sInsertCmdText;
                mInsertCmd.Parameters.Add(mParameters[(int)Columns.OriginalElementId]);
                mInsertCmd.Parameters.Add(mParameters[(int)Columns.ElementGuid]);
                mInsertCmd.Parameters.Add(mParameters[(int)Columns.GrantDate]);
                mInsertCmd.Parameters.Add(mParameters[(int)Columns.BorrowerId]);
                mInsertCmd.Parameters.Add(mParameters[(int)Columns.ModifierId]);
                mInsertCmd.Parameters.Add(mParameters[(int)Columns.UpdateTransactionId]);
            }

            // The as casts give null when the record holds other id or info types, and the member
            // accesses below then throw NullReferenceException.
            ElementPermissionId permElementId = record.PermElementId as ElementPermissionId;
            ElementPermissionInfoExt permInfo = record.PermInfo as ElementPermissionInfoExt;
            mParameters[(int)Columns.OriginalElementId].Value = permElementId.OriginalElementId.asInteger();
            mParameters[(int)Columns.ElementGuid].Value = permElementId.GUIDValue.GUID;
            // Grant date and transaction id go through asInteger, while owner and modifier go
            // through asShort, matching the GetInt32 and GetInt16 reads in readOneRecord.
            mParameters[(int)Columns.GrantDate].Value = permInfo.GrantDate.asInteger();
            mParameters[(int)Columns.BorrowerId].Value = permInfo.Owner.asShort();
            mParameters[(int)Columns.ModifierId].Value = permInfo.Modifier.asShort();
            mParameters[(int)Columns.UpdateTransactionId].Value = transactionId.asInteger();
            return mInsertCmd;
        }

        /// <summary>
        /// Gets the SQLite command for updating a permission record.
        /// </summary>
        protected override SQLiteCommand getUpdateCmd(TransactionId transactionId, PermissionRecord record)
        {
            // Parameters follow the UPDATE text: the four SET values first, then the two WHERE
            // keys.
            if (mUpdateCmd == null)
            {
                mUpdateCmd = mDbConnection.CreateCommand();
                mUpdateCmd.CommandText = sUpdateCmdText;
                mUpdateCmd.Parameters.Add(mParameters[(int)Columns.GrantDate]);
                mUpdateCmd.Parameters.Add(mParameters[(int)Columns.BorrowerId]);
                mUpdateCmd.Parameters.Add(mParameters[(int)Columns.ModifierId]);
                mUpdateCmd.Parameters.Add(mParameters[(int)Columns.UpdateTransactionId]);
                mUpdateCmd.Parameters.Add(mParameters[(int)Columns.OriginalElementId]);
                mUpdateCmd.Parameters.Add(mParameters[(int)Columns.ElementGuid]);
            }
            // All six values are rewritten on every call, including the key pair that selects
            // which rows change.
            ElementPermissionId permElementId = record.PermElementId as ElementPermissionId;
            ElementPermissionInfoExt permInfo = record.PermInfo as ElementPermissionInfoExt;
            mParameters[(int)Columns.OriginalElementId].Value = permElementId.OriginalElementId.asInteger();
            mParameters[(int)Columns.ElementGuid].Value = permElementId.GUIDValue.GUID;
            mParameters[(int)Columns.GrantDate].Value = permInfo.GrantDate.asInteger();
            mParameters[(int)Columns.BorrowerId].Value = permInfo.Owner.asShort();
            mParameters[(int)Columns.ModifierId].Value = permInfo.Modifier.asShort();
            mParameters[(int)Columns.UpdateTransactionId].Value = transactionId.asInteger();
            return mUpdateCmd;
        }

        /// <summary>
        /// Gets the SQLite command for deleting a permission record.
        /// </summary>
        protected override SQLiteCommand getDeleteCmd(TransactionId transactionId, PermissionRecord record)
        {
            // A delete reuses the update: getUpdateCmd builds the command and fills every value,
            // and only then is GrantDate overwritten with the deletion marker. In the other order,
            // the marker would be replaced by the record's real grant date.
            getUpdateCmd(transactionId, record);
            mParameters[(int)Columns.GrantDate].Value = EpisodeId.DeletedFromCentralEpisodeId.asInteger();
            // The returned object is the cached update command, so this path leaves the row in
            // place, stamped with the marker grant date.
            return mUpdateCmd;
        }

        /// <summary>
        /// Extracts values from the Permission Records table row into a PermissionRecord object.
        /// </summary>
        protected override PermissionRecord readOneRecord(SQLiteDataReader reader, out bool isMarkedDelete)
        {
            // Columns are read by ordinal from a SELECT * row, so the enum values must equal the
            // table's column positions.
            try
            {
                OriginalElementId orgElemId = new OriginalElementId(reader.GetInt32((int)Columns.OriginalElementId));
                GUIDValue guidValue = new GUIDValue(reader.GetGuid((int)Columns.ElementGuid));
                EpisodeId grantDate = new EpisodeId(reader.GetInt32((int)Columns.GrantDate));
                UserId owner = new UserId(reader.GetInt16((int)Columns.BorrowerId));
                UserId modifier = new UserId(reader.GetInt16((int)Columns.ModifierId));
                // A row counts as deleted exactly when its grant date equals the marker written by
                // getDeleteCmd; the record is still built and returned to the caller.
                isMarkedDelete = (grantDate.CompareTo(EpisodeId.DeletedFromCentralEpisodeId) == 0);
                return new PermissionRecord(new ElementPermissionId(guidValue, orgElemId), new ElementPermissionInfoExt(grantDate, owner, modifier));
            }
            catch (Exception ex)
            {
                // Any read or conversion error, such as a NULL or a value of the wrong type in a
                // column, is rethrown as a corruption exception carrying the database name and the
                // original message; the original exception object is not attached.
                throw new PermissionSourceCorruptionException(mDbConnection.Database, ex.Message);
            }
        }

    }
}
