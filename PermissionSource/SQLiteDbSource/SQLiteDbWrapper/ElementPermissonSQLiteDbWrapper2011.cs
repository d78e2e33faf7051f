/*
 * Stores element permission records in one SQLite table and supplies the cached commands that read
 * and write them. The static constructor builds every SQL text once, with column names taken from
 * the Columns enum. Each instance creates its commands lazily on the connection it is given and
 * reuses them. All commands share one parameter object per column, so each getter fills in values
 * just before returning the command. The Status column drives behaviour: 0 marks a row as deleted,
 * 1 means no owner, and 2 means checked out. Rows are never physically removed by a delete.
 */
using System;

using System.Collections.Generic;

using System.Data.SQLite;

using Autodesk.RevitServer.Enterprise.Common.ClientServer.Helper.SQLite;

using Autodesk.RevitServer.Enterprise.Common.ClientServer.DataContract.Model;

using Autodesk.RevitServer.Enterprise.Common.ClientServer.PermissionSource.Exceptions;

namespace Autodesk.RevitServer.Enterprise.Common.ClientServer.PermissionSource.SQLiteDbSource.SQLiteDbWrapper
{
    /// <summary>
    /// Each command and parameter is cached per instance and rebound on every call. Because of
    /// that, a command must be executed before another getter on the same instance overwrites the
    /// shared parameter values.
    /// </summary>
    internal class ElementPermissonSQLiteDbWrapper2011 : ElementPermissonSQLiteDbWrapperBase
    {
        // Col names
        private enum Columns
        {
            /// <summary>
            /// The order of these members must match the column order in the CREATE TABLE text. The
            /// readers index SELECT * results by these ordinals, for example ID at 0 and Status at
            /// 5.
            /// </summary>
            ID,
            OriginalElementId,
            ElementGuid,
            GrantDate,
            UserId,
            Status,

            /// <summary>
            /// FirstCol and LastCol bound the loops that build the name and parameter arrays. A new
            /// column added after Status needs LastCol moved, or it is left out of both arrays.
            /// </summary>
            FirstCol = ID,
            LastCol = Status
        }

        private static readonly string sTableName;
        /// <summary>
        /// Indexed by the Columns ordinal, and each entry is the enum member's own name, so
        /// renaming a member renames the SQL column too.
        /// </summary>
        private static readonly string[] sColNames;

        private static readonly string sCreateTableCmdText;
        private static readonly string sCreateIndexCmdText;
        private static readonly string sContainCmdText;
        private static readonly string sGetSizeCmdText;
        private static readonly string sIsEmptyCmdText;
        private static readonly string sReadOneCmdText;
        private static readonly string sReadGroupCmdText;
        private static readonly string sReadAllCmdText;
        private static readonly string sInsertCmdText;
        private static readonly string sUpdateCmdText;
        private static readonly string sReadUpdatedRecordsSinceThisEpisodeCmdText;
        private static readonly string sReadCheckedOutRecordsCmdText;
        private static readonly string sDropTableCmdText;

        /// <summary>
        /// One parameter per column, shared by every command that uses that column. Setting a value
        /// for one command changes it for all of them.
        /// </summary>
        private SQLiteParameter[] mParameters;
        private SQLiteConnection mDbConnection;
        private SQLiteCommand mCreateTableCmd;
        private SQLiteCommand[] mCreateIndexCmds;
        private SQLiteCommand mDropTableCmd;
        private SQLiteCommand mContainCmd;
        private SQLiteCommand mGetSizeCmd;
        private SQLiteCommand mIsEmptyCmd;
        private SQLiteCommand mReadOneCmd;
        private SQLiteCommand mReadGroupCmd;
        private SQLiteCommand mReadAllCmd;
        private SQLiteCommand mInsertCmd;
        private SQLiteCommand mUpdateCmd;
        private SQLiteCommand mReadUpdatedRecordsSinceThisEpisodeCmd;
        private SQLiteCommand mReadCheckedOutRecordsCmd;

        // Static constructor
        static ElementPermissonSQLiteDbWrapper2011()
        {
            sTableName = "ElementPermissions";

            // Sized LastCol + 1, which is six entries for ID through Status.
            sColNames = new string[(int)Columns.LastCol + 1];
            for (Columns i = Columns.FirstCol; i <= Columns.LastCol; ++i)
            {
                sColNames[(int)i] = System.Enum.GetName(typeof(Columns), i);
            }

            // ID is an autoincrementing key. Rows are identified by the pair OriginalElementId and
            // ElementGuid, which the later WHERE clauses use, and not by ID.
            sCreateTableCmdText = string.Format(
                "CREATE TABLE IF NOT EXISTS {0} ({1} INTEGER PRIMARY KEY AUTOINCREMENT, {2} INTEGER,{3} GUID,{4} INTEGER,{5} INTEGER, {6} INTEGER)",
                sTableName,
                sColNames[(int)Columns.ID],
                sColNames[(int)Columns.OriginalElementId],
                sColNames[(int)Columns.ElementGuid],
                sColNames[(int)Columns.GrantDate],
                sColNames[(int)Columns.UserId],
                sColNames[(int)Columns.Status]);

            // The composite index covers the (OriginalElementId, ElementGuid) lookups done by the
            // contain, read-one and update commands. Its name is built from the two column names,
            // giving OriginalElementId_ElementGuid.
            sCreateIndexCmdText = string.Format(
                "CREATE INDEX IF NOT EXISTS {0}_{1} ON {2}({0},{1})",
                sColNames[(int)Columns.OriginalElementId],
                sColNames[(int)Columns.ElementGuid],
                sTableName);

            // LIMIT 1 lets an existence check stop at the first match instead of scanning every
            // duplicate pair.
            sContainCmdText = string.Format(
                "SELECT 1 FROM {0} WHERE {1} = ? AND {2} = ? LIMIT 1",
                sTableName,
                sColNames[(int)Columns.OriginalElementId],
                sColNames[(int)Columns.ElementGuid]);

            sGetSizeCmdText = string.Format(
                "SELECT COUNT(*) FROM {0}",
                sTableName);

            sIsEmptyCmdText = string.Format(
                "SELECT 1 FROM {0} LIMIT 1",
                sTableName);

            // Returns every row for the pair, including rows whose Status is 0.
            sReadOneCmdText = string.Format(
                "SELECT * FROM {0} WHERE {1} = ? AND {2} = ?",
                sTableName,
                sColNames[(int)Columns.OriginalElementId],
                sColNames[(int)Columns.ElementGuid]);

            // Has no filter, so rows marked deleted (Status 0) are returned as well, in insertion
            // order by ID.
            sReadGroupCmdText = string.Format(
                "SELECT * FROM {0} ORDER BY {1} ASC",
                sTableName,
                sColNames[(int)Columns.ID]);

            // Status > 0 leaves out rows marked deleted and keeps both unowned (1) and checked-out
            // (2) rows.
            sReadAllCmdText = string.Format(
                "SELECT * FROM {0} WHERE {1} > 0 ORDER BY {2} ASC",
                sTableName,
                sColNames[(int)Columns.Status],
                sColNames[(int)Columns.ID]);

            // ID is left out so that SQLite assigns it. The five '?' placeholders are positional,
            // so parameters must be added in this exact column order.
            sInsertCmdText = string.Format(
                "INSERT INTO {0} ({1}, {2}, {3}, {4}, {5}) VALUES (?,?,?,?,?)",
                sTableName,
                sColNames[(int)Columns.OriginalElementId],
                sColNames[(int)Columns.ElementGuid],
                sColNames[(int)Columns.GrantDate],
                sColNames[(int)Columns.UserId],
                sColNames[(int)Columns.Status]);

            // The placeholder order is GrantDate, UserId, Status, then the two key columns.
            // getUpdateCmd adds its parameters in that same order.
            sUpdateCmdText = string.Format(
                "UPDATE {0} SET {1}=?, {2}=?, {3}=? WHERE {4}=? AND {5}=?",
                sTableName,
                sColNames[(int)Columns.GrantDate],
                sColNames[(int)Columns.UserId],
                sColNames[(int)Columns.Status],
                sColNames[(int)Columns.OriginalElementId],
                sColNames[(int)Columns.ElementGuid]);

            // Status < 2 keeps only deleted (0) and unowned (1) rows that have a GrantDate later
            // than the given episode. Checked-out rows are read separately.
            sReadUpdatedRecordsSinceThisEpisodeCmdText = string.Format(
                "SELECT * FROM {0} WHERE {1} > ? AND {2} < 2",
                sTableName,
                sColNames[(int)Columns.GrantDate],
                sColNames[(int)Columns.Status]);

            // Status 2 is written by the insert and update getters when the owner is a real user.
            sReadCheckedOutRecordsCmdText = string.Format(
                "SELECT * FROM {0} WHERE {1} = 2",
                sTableName,
                sColNames[(int)Columns.Status]);

            sDropTableCmdText = string.Format(
                "DROP TABLE IF EXISTS {0}",
                sTableName);
        }

        public ElementPermissonSQLiteDbWrapper2011(SQLiteConnection dbConnection)
        {
            // The connection is kept as is, and every command is created on it later. Commands
            // cannot be built before the caller has a usable connection.
            mDbConnection = dbConnection;

            mParameters = new SQLiteParameter[(int)Columns.LastCol + 1];

            for (Columns i = Columns.FirstCol; i <= Columns.LastCol; ++i)
            {
                // Names take the form '@' + column name, such as @Status. The SQL uses positional
                // '?' placeholders, so binding depends on the order parameters are added, not on
                // these names.
                mParameters[(int)i] = new SQLiteParameter("@" + sColNames[(int)i]);
            }
        }

        protected override void Dispose(bool disposing)
        {
            // Only the commands created on first use are disposed. A getter that was never called
            // leaves its field null, which is why each one is checked.
            if (disposing)
            {
                // free managed objects

                // Free all SQLiteCommand we created
                if (null != mCreateTableCmd)
                {
                    mCreateTableCmd.Dispose();
                }

                if (mCreateIndexCmds != null)
                {
                    for (int i = 0; i < mCreateIndexCmds.Length; ++i)
                    {
                        mCreateIndexCmds[i].Dispose();
                    }

                    // Only the index array is cleared after disposal. The other fields keep their
                    // references to the disposed commands.
                    mCreateIndexCmds = null;
                }

                if (null != mDropTableCmd)
                {
                    mDropTableCmd.Dispose();
                }

                if (null != mContainCmd)
                {
                    mContainCmd.Dispose();
                }

                if (null != mGetSizeCmd)
                {
                    mGetSizeCmd.Dispose();
                }

                if (null != mIsEmptyCmd)
                {
                    mIsEmptyCmd.Dispose();
                }

                if (null != mReadOneCmd)
                {
                    mReadOneCmd.Dispose();
                }

                if (null != mReadGroupCmd)
                {
                    mReadGroupCmd.Dispose();
                }

                if (null != mReadAllCmd)
                {
                    mReadAllCmd.Dispose();
                }

                if (null != mInsertCmd)
                {
                    mInsertCmd.Dispose();
                }

                if (null != mUpdateCmd)
                {
                    mUpdateCmd.Dispose();
                }

                if (null != mReadUpdatedRecordsSinceThisEpisodeCmd)
                {
                    mReadUpdatedRecordsSinceThisEpisodeCmd.Dispose();
                }

                if (null != mReadCheckedOutRecordsCmd)
                {
                    mReadCheckedOutRecordsCmd.Dispose();
                }
            }

            // Call the base class implementation.
            base.Dispose(disposing);
        }

        /// <summary>
        /// Get all the checked out elements from the underline ElementPermission database table.
        /// </summary>
        /// <param name="checkedOutElements">On return has the checked out elements.</param>
        public void readCheckedOutRecords(ICollection<PermissionRecord> checkedOutElements)
        {
            // The command is built once and reused by every later call.
            if (null == mReadCheckedOutRecordsCmd)
            {
                mReadCheckedOutRecordsCmd = mDbConnection.CreateCommand();
                mReadCheckedOutRecordsCmd.CommandText = sReadCheckedOutRecordsCmdText;
                mReadCheckedOutRecordsCmd.Parameters.Add(mParameters[(int)Columns.Status]);
            }

            using (var reader = mReadCheckedOutRecordsCmd.ExecuteReaderWithRetry())
            {
                while (reader.Read())
                {
                    bool isMarkedDelete = false;
                    // A row can only have Status 2 here, so isMarkedDelete is expected to be
                    // false. The check still keeps any row marked deleted out of the result.
                    PermissionRecord record = readOneRecord(reader, out isMarkedDelete);
                    if (!isMarkedDelete)
                    {
                        checkedOutElements.Add(record);
                    }
                }
            }
        }

        /// <summary>
        /// Sorts changed rows after an episode into two groups. Status 0 rows go to deletedElements
        /// as their ids, and Status 1 rows go to updatedElements as full records. Both collections
        /// are appended to and not cleared.
        /// </summary>
        public void readUpdatedRecords(EpisodeId id,
            ICollection<PermissionRecord> updatedElements,
            ICollection<ElementPermissionId> deletedElements)
        {
            if (null == mReadUpdatedRecordsSinceThisEpisodeCmd)
            {
                mReadUpdatedRecordsSinceThisEpisodeCmd = mDbConnection.CreateCommand();
                mReadUpdatedRecordsSinceThisEpisodeCmd.CommandText = sReadUpdatedRecordsSinceThisEpisodeCmdText;
                mReadUpdatedRecordsSinceThisEpisodeCmd.Parameters.Add(mParameters[(int)Columns.GrantDate]);
            }

            // An invalid id is replaced with the integer of EpisodeId.Invalid, so the query always
            // gets a bound value. It then returns rows with a GrantDate greater than that value.
            if (id.isValid())
            {
                mParameters[(int)Columns.GrantDate].Value = id.asInteger();
            }
            else
            {
                mParameters[(int)Columns.GrantDate].Value = EpisodeId.Invalid.asInteger();
            }

            using (SQLiteDataReader reader = mReadUpdatedRecordsSinceThisEpisodeCmd.ExecuteReaderWithRetry())
            {
                // If the reader is null or has no rows, the method returns early and leaves both
                // collections unchanged.
                if ((null == reader) || (!reader.HasRows))
                    return;

                while (reader.Read())
                {
                    try
                    {
                        bool isMarkedDelete = false;
                        PermissionRecord record = readOneRecord(reader, out isMarkedDelete);
                        // Status is read directly because readOneRecord only reports whether it is
                        // 0. Any other value from the query filter, which is only 1, decides
                        // between the two groups.
                        int status = reader.GetInt16((int)Columns.Status);
                        if (0 == status)
                        {
                            // The 'as' cast gives null if the id is of another type, and that null
                            // is added as is.
                            deletedElements.Add(record.PermElementId as ElementPermissionId);
                        }
                        else if (1 == status)
                        {
                            updatedElements.Add(record);
                        }
                    }
                    catch (Exception e)
                    {
                        // Any failure while reading or converting a row is reported as corruption
                        // of the named database file, with the original message kept.
                        throw new PermissionSourceCorruptionException(mDbConnection.Database, e.Message);
                    }
                }
            }
        }

        protected override SQLiteConnection getDbConnection()
        {
            return mDbConnection;
        }

        protected override SQLiteCommand getCreateTableCmd()
        {
            if (null == mCreateTableCmd)
            {
                mCreateTableCmd = mDbConnection.CreateCommand();
                mCreateTableCmd.CommandText = sCreateTableCmdText;
            }

            return mCreateTableCmd;
        }

        protected override SQLiteCommand[] getCreateIndexCmds()
        {
            if (null == mCreateIndexCmds)
            {
                // The schema has one index, so the array always holds one command.
                mCreateIndexCmds = new SQLiteCommand[1];
                mCreateIndexCmds[0] = mDbConnection.CreateCommand();
                mCreateIndexCmds[0].CommandText = sCreateIndexCmdText;
            }

            return mCreateIndexCmds;
        }

        protected override SQLiteCommand getDropTableCmd()
        {
            if (null == mDropTableCmd)
            {
                mDropTableCmd = mDbConnection.CreateCommand();
                mDropTableCmd.CommandText = sDropTableCmdText;
            }

            return mDropTableCmd;
        }

        protected override SQLiteCommand getGetSizeCmd()
        {
            if (null == mGetSizeCmd)
            {
                mGetSizeCmd = mDbConnection.CreateCommand();
                mGetSizeCmd.CommandText = sGetSizeCmdText;
            }

            return mGetSizeCmd;
        }

        protected override SQLiteCommand getIsEmptyCmd()
        {
            if (null == mIsEmptyCmd)
            {
                mIsEmptyCmd = mDbConnection.CreateCommand();
                mIsEmptyCmd.CommandText = sIsEmptyCmdText;
            }

            return mIsEmptyCmd;
        }

        protected override SQLiteCommand getReadAllCmd()
        {
            if (null == mReadAllCmd)
            {
                mReadAllCmd = mDbConnection.CreateCommand();
                mReadAllCmd.CommandText = sReadAllCmdText;
            }

            return mReadAllCmd;
        }

        protected override SQLiteCommand getContainCmd(ElementPermissionId eId)
        {
            if (null == mContainCmd)
            {
                mContainCmd = mDbConnection.CreateCommand();
                mContainCmd.CommandText = sContainCmdText;
                mContainCmd.Parameters.Add(mParameters[(int)Columns.OriginalElementId]);
                mContainCmd.Parameters.Add(mParameters[(int)Columns.ElementGuid]);
            }

            // The value is rebound on every call, even when the command was already cached,
            // because other commands may have changed these shared parameters.
            mParameters[(int)Columns.OriginalElementId].Value = eId.OriginalElementId.asInteger();
            mParameters[(int)Columns.ElementGuid].Value = eId.GUIDValue.GUID;

            return mContainCmd;
        }

        protected override SQLiteCommand getReadOneCmd(ElementPermissionId eId)
        {
            if (null == mReadOneCmd)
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
        /// transactionId is not used. The command always reads the whole table.
        /// </summary>
        protected override SQLiteCommand getReadGroupCmd(TransactionId transactionId)
        {
            if (null == mReadGroupCmd)
            {
                mReadGroupCmd = mDbConnection.CreateCommand();
                mReadGroupCmd.CommandText = sReadGroupCmdText;
            }

            return mReadGroupCmd;
        }

        /// <summary>
        /// Binds all five inserted columns from the record. Status is 1 when the owner is no one or
        /// unassigned, and 2 otherwise. For example, a record owned by a real user is stored with
        /// Status 2, and a later checked-out read returns it.
        /// </summary>
        protected override SQLiteCommand getInsertCmd(TransactionId transactionId, PermissionRecord record)
        {
            if (null == mInsertCmd)
            {
                mInsertCmd = mDbConnection.CreateCommand();
                mInsertCmd.CommandText = sInsertCmdText;
                mInsertCmd.Parameters.Add(mParameters[(int)Columns.OriginalElementId]);
                mInsertCmd.Parameters.Add(mParameters[(int)Columns.ElementGuid]);
                mInsertCmd.Parameters.Add(mParameters[(int)Columns.GrantDate]);
                mInsertCmd.Parameters.Add(mParameters[(int)Columns.UserId]);
                mInsertCmd.Parameters.Add(mParameters[(int)Columns.Status]);
            }

            // If the id or the info is not of the expected type, the 'as' cast yields null and the
            // next dereference throws.
            ElementPermissionId eId = record.PermElementId as ElementPermissionId;
            ElementPermissionInfo info = record.PermInfo as ElementPermissionInfo;

            mParameters[(int)Columns.OriginalElementId].Value = eId.OriginalElementId.asInteger();
            mParameters[(int)Columns.ElementGuid].Value = eId.GUIDValue.GUID;
            mParameters[(int)Columns.GrantDate].Value = info.GrantDate.asInteger();
            // The owner is stored as a short and read back with GetInt16 in readOneRecord, so the
            // two conversions must stay in step.
            mParameters[(int)Columns.UserId].Value = info.Owner.asShort();

            if (info.Owner.isNoOne() || info.Owner.isUnassigned())
            {
                mParameters[(int)Columns.Status].Value = 1; // empty, new
            }
            else
            {
                mParameters[(int)Columns.Status].Value = 2; // checked out
            }

            return mInsertCmd;
        }

        /// <summary>
        /// Overwrites GrantDate, owner and Status on every row matching the key pair. The Status is
        /// worked out the same way as in getInsertCmd.
        /// </summary>
        protected override SQLiteCommand getUpdateCmd(TransactionId transactionId, PermissionRecord record)
        {
            if (null == mUpdateCmd)
            {
                mUpdateCmd = mDbConnection.CreateCommand();
                mUpdateCmd.CommandText = sUpdateCmdText;
                // The add order matches the SET columns followed by the WHERE columns in
                // sUpdateCmdText.
                mUpdateCmd.Parameters.Add(mParameters[(int)Columns.GrantDate]);
                mUpdateCmd.Parameters.Add(mParameters[(int)Columns.UserId]);
                mUpdateCmd.Parameters.Add(mParameters[(int)Columns.Status]);
                mUpdateCmd.Parameters.Add(mParameters[(int)Columns.OriginalElementId]);
                mUpdateCmd.Parameters.Add(mParameters[(int)Columns.ElementGuid]);
            }

            ElementPermissionId eId = record.PermElementId as ElementPermissionId;
            ElementPermissionInfo info = record.PermInfo as ElementPermissionInfo;

            mParameters[(int)Columns.OriginalElementId].Value = eId.OriginalElementId.asInteger();
            mParameters[(int)Columns.ElementGuid].Value = eId.GUIDValue.GUID;
            mParameters[(int)Columns.GrantDate].Value = info.GrantDate.asInteger();
            mParameters[(int)Columns.UserId].Value = info.Owner.asShort();

            if (info.Owner.isNoOne() || info.Owner.isUnassigned())
            {
                mParameters[(int)Columns.Status].Value = 1; // empty, new
            }
            else
            {
                mParameters[(int)Columns.Status].Value = 2; // checked out
            }

            return mUpdateCmd;
        }

        /// <summary>
        /// A delete is an update that sets Status to 0, so the row stays in the table. The new
        /// GrantDate and owner are still written, which lets readUpdatedRecords find the deletion
        /// after a later episode.
        /// </summary>
        protected override SQLiteCommand getDeleteCmd(TransactionId transactionId, PermissionRecord record)
        {
            getUpdateCmd(transactionId, record);

            // This overrides the Status of 1 or 2 that getUpdateCmd just bound, so the order of
            // these two steps matters.
            mParameters[(int)Columns.Status].Value = 0;
            return mUpdateCmd;
        }

        /// <summary>
        /// Reads the current row by column ordinal, so it depends on SELECT * returning columns in
        /// the table's declared order. The out flag is true only when Status is 0, and the record
        /// is still built and returned in that case.
        /// </summary>
        protected override PermissionRecord readOneRecord(SQLiteDataReader reader, out bool isMarkedDelete)
        {
            try
            {
                OriginalElementId oid = new OriginalElementId(reader.GetInt32((int)Columns.OriginalElementId));
                GUIDValue gv = new GUIDValue(reader.GetGuid((int)Columns.ElementGuid));
                EpisodeId grantDate = new EpisodeId(reader.GetInt32((int)Columns.GrantDate));
                UserId ownerId = new UserId(reader.GetInt16((int)Columns.UserId));
                // The caller decides whether to skip a deleted row, so the row is built either
                // way.
                isMarkedDelete = (reader.GetInt16((int)Columns.Status) == 0);

                return new PermissionRecord(
                        new ElementPermissionId(gv, oid),
                        new ElementPermissionInfo(ownerId, grantDate));
            }
            catch (Exception e)
            {
                // Any read or conversion failure, such as a NULL or a value that does not fit its
                // column type, becomes a PermissionSourceCorruptionException naming the database.
                throw new PermissionSourceCorruptionException(mDbConnection.Database, e.Message);
            }
        }

        /// <summary>
        /// Acts as an upsert. If the key pair already exists it goes through the base update path,
        /// otherwise it inserts a new row.
        /// </summary>
        public override void updateRecord(
            TransactionId transactionId,
            PermissionRecord permRecord)
        {
            // containRecord matches on the key pair only, so a row marked deleted (Status 0) still
            // counts. It is then updated in place rather than inserted again.
            if (containRecord(permRecord.PermElementId as ElementPermissionId))
            {
                base.updateRecord(transactionId, permRecord);
                return;
            }

            insertRecord(transactionId, permRecord);
        }
    }
}
