/*
 * Keeps one row per workset in the SQLite table WorksetPermissions, keyed by workset GUID, holding
 * the owner user id, workset id, last modification episode and a deleted flag. The static
 * constructor builds every SQL text from the Columns enum names. Each instance builds one
 * parameter per column and shares those parameter objects among commands that are created lazily
 * and then cached. Reads map rows to WorksetPermissionRecord through readOneRecord. Writes go only
 * through the workset-specific insert, update and delete methods, which require exactly one
 * affected row; createTable first upgrades an existing table in place.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Autodesk.RevitServer.Enterprise.Common.ClientServer.DataContract.Model;
using Autodesk.RevitServer.Enterprise.Common.ClientServer.Helper.SQLite;
using Autodesk.RevitServer.Enterprise.Common.ClientServer.PermissionSource.Exceptions;
using System.Data.SQLite;

namespace Autodesk.RevitServer.Enterprise.Common.ClientServer.PermissionSource.SQLiteDbSource
{
   /// <summary>
   ///  SQLite db data source
   ///       Table:  WorksetPermissions
   ///         ________   ___________   _________   ________________
   ///         |ID    |  |WorksetGuid|  |UserId   |  |WorksetId     |
   ///         ¨------¨  ¨-----------¨  ¨---------¨  ¨--------------¨
   ///       ID is unique index is row
   ///       WorksetGuid is unique workset online id and made as index 
   ///       UserId is unique user codename made as number
   /// </summary>
   internal class WorksetPermissionDataSQLiteDbWrapper : WorksetPermissionSQLiteDbWrapper
   {
      /// <summary>
      /// The ordinal of each member is the column's position in the table, both as created and as
      /// upgraded, so it is also the index for reader.GetXxx in readOneRecord and for mParameters.
      /// Reordering the members would shift both.
      /// </summary>
      enum Columns { ID, WorksetGuid, UserId, WorksetId, LastDataModificationDate, MarkDeleted };

      static readonly string sTableName;
      /// <summary>
      /// Indexed by (int)Columns; each entry is the enum member name, used verbatim as the SQL
      /// column name, e.g. sColNames[2] is "UserId".
      /// </summary>
      static readonly string[] sColNames;
      static readonly string sCreateTableCmdText;
      static readonly string sCreateIndexCmdText;
      static readonly string sReadCmdText;
      static readonly string sReadByUserIdCmdText;
      static readonly string sReadAllcmdText;
      static readonly string sCountAllCmdText;
      static readonly string sIsEmptyCmdText;
      static readonly string sUpdateCmdText;
      static readonly string sInsertCmdText;
      static readonly string sDeleteCmdText;
      static readonly string sDropTableCmdText;
      static readonly string sAddColumnWorksetIdCmdText;
      static readonly string sAddColumnDeleteFlagCmdText;
      static readonly string sAddColumnLastDataModificationDateCmdText;
      static readonly string sListColumnsCmdText;
      static readonly string sReadAllPermissionsCmdText;

      /// <summary>
      /// Builds all SQL texts once per process, so every instance shares identical statements.
      /// </summary>
      static WorksetPermissionDataSQLiteDbWrapper()
      {
         sTableName = "WorksetPermissions";

         // Sized from the enum, six entries, so adding a member automatically adds a name slot.
         sColNames = new string[Enum.GetValues(typeof(Columns)).Length];
         foreach (Columns col in Enum.GetValues(typeof(Columns)))
         {
            sColNames[(int)col] = col.ToString();
         }
         // ID is an autoincrement primary key, so inserts leave it out and SQLite assigns rising
         // values; the ORDER BY ID queries rely on this to return rows in insertion order.
         sCreateTableCmdText = String.Format("CREATE TABLE IF NOT EXISTS {0} " +
                                              "({1} INTEGER PRIMARY KEY AUTOINCREMENT, " +
                                              "{2} GUID, " +
                                              "{3} INTEGER, " +
                                              "{4} INTEGER, " +
                                              "{5} INTEGER, " +
                                              "{6} BOOLEAN)",
                                              sTableName,
                                              sColNames[(int)Columns.ID],
                                              sColNames[(int)Columns.WorksetGuid],
                                              sColNames[(int)Columns.UserId],
                                              sColNames[(int)Columns.WorksetId],
                                              sColNames[(int)Columns.LastDataModificationDate],
                                              sColNames[(int)Columns.MarkDeleted]);
         // The index is named after the column it covers. Being UNIQUE, it makes SQLite reject a
         // second row with the same WorksetGuid once the index exists.
         sCreateIndexCmdText = String.Format("CREATE UNIQUE INDEX IF NOT EXISTS {0} ON {1}({0})",
                                              sColNames[(int)Columns.WorksetGuid],
                                              sTableName);
         // The single ? placeholder is filled from the shared WorksetGuid parameter.
         sReadCmdText = String.Format("SELECT * FROM {0} WHERE {1}=?",
                                              sTableName,
                                              sColNames[(int)Columns.WorksetGuid]);
         sReadByUserIdCmdText = String.Format("SELECT * FROM {0} WHERE {1}=?",
                                              sTableName,
                                              sColNames[(int)Columns.UserId]);
         sReadAllcmdText = String.Format("SELECT * FROM {0} ORDER BY {1} ASC",
                                              sTableName,
                                              sColNames[(int)Columns.ID]);
         sCountAllCmdText = String.Format("SELECT COUNT(*) FROM {0}",
                                              sTableName);
         // Stops at the first row, so emptiness is known without counting the whole table.
         sIsEmptyCmdText = String.Format("SELECT 1 FROM {0} LIMIT 1",
                                              sTableName);
         // The placeholders run UserId, WorksetId, LastDataModificationDate, MarkDeleted, then
         // WorksetGuid in WHERE; initUpdateCommand adds parameters in that same order.
         sUpdateCmdText = String.Format("UPDATE {0} " +
                                        "SET {1}=?," +
                                        "{2}=?," +
                                        "{3}=?," +
                                        "{4}=? " +
                                        "WHERE {5}=?",
                                        sTableName,
                                        sColNames[(int)Columns.UserId],
                                        sColNames[(int)Columns.WorksetId],
                                        sColNames[(int)Columns.LastDataModificationDate],
                                        sColNames[(int)Columns.MarkDeleted],
                                        sColNames[(int)Columns.WorksetGuid]);
         // ID is omitted so SQLite generates it; the five placeholders match the order in
         // initInsertCommand.
         sInsertCmdText = String.Format("INSERT INTO {0} " +
                                                "({1}, {2}, {3}, {4}, {5}) " +
                                                "VALUES " +
                                                "(?,?,?,?,?)",
                                                sTableName,
                                                sColNames[(int)Columns.WorksetGuid],
                                                sColNames[(int)Columns.UserId],
                                                sColNames[(int)Columns.WorksetId],
                                                sColNames[(int)Columns.LastDataModificationDate],
                                                sColNames[(int)Columns.MarkDeleted]);
         sDeleteCmdText = String.Format("DELETE FROM {0} WHERE {1}=?", sTableName, sColNames[(int)Columns.WorksetGuid]);
         sDropTableCmdText = String.Format("DROP TABLE IF EXISTS {0}", sTableName);
         // The defaults decide what rows that existed before the upgrade read back as: WorksetId
         // -1, LastDataModificationDate 0, MarkDeleted 0, i.e. false.
         sAddColumnWorksetIdCmdText = String.Format("ALTER TABLE {0} ADD COLUMN {1} INTEGER default {2}",
                                        sTableName, sColNames[(int)Columns.WorksetId], -1);
         sAddColumnLastDataModificationDateCmdText = String.Format("ALTER TABLE {0} ADD COLUMN {1} INTEGER default {2}",
                                                    sTableName, sColNames[(int)Columns.LastDataModificationDate], 0);
         sAddColumnDeleteFlagCmdText = String.Format("ALTER TABLE {0} ADD COLUMN {1} BOOLEAN default {2}",
                                                    sTableName, sColNames[(int)Columns.MarkDeleted], 0);
         // Returns one row per column with the column name at index 1, and no rows when the table
         // does not exist.
         sListColumnsCmdText = String.Format("PRAGMA table_info({0})", sTableName);
                              
         // Only rows not marked deleted and with a non-negative UserId are returned; rows upgraded
         // with default values have MarkDeleted 0, so they are included.
         sReadAllPermissionsCmdText = String.Format("SELECT * FROM {0} WHERE {1}=0 AND {2}>=0 ORDER BY {3} ASC",
                                              sTableName,
                                              sColNames[(int)Columns.MarkDeleted],
                                              sColNames[(int)Columns.UserId],
                                              sColNames[(int)Columns.ID]);

      }

      /// <summary>
      /// The connection on which every command in this class is created.
      /// </summary>
      SQLiteConnection mDbConnection;
      /// <summary>
      /// One parameter object per column. The same object is added to several commands, so a Value
      /// set before one call is seen by every command holding it, and it stays set until the next
      /// assignment.
      /// </summary>
      SQLiteParameter[] mParameters;

      /// <summary>
      /// Command fields stay null until their init method first runs; Dispose skips the null ones.
      /// </summary>
      SQLiteCommand mReadCmd;
      SQLiteCommand mReadByUserIdCmd;
      SQLiteCommand mReadAllCmd;
      SQLiteCommand mCountAllCmd;
      SQLiteCommand mIsEmptyCmd;
      SQLiteCommand mDeleteCmd;

      SQLiteCommand mUpdateCmd;
      SQLiteCommand mInsertCmd;
      SQLiteCommand mAddNewColumnWorksetIdCmd;
      SQLiteCommand mAddNewColumnDeleteFlagCmd;
      SQLiteCommand mAddNewColumnLastDataModificationDateCmd;
      SQLiteCommand mListColumnsCmd;
      SQLiteCommand mReadAllPermissionsCmd;


      public WorksetPermissionDataSQLiteDbWrapper(SQLiteConnection dbConnection) :
         base(dbConnection)
      {
         mDbConnection = dbConnection;
         mParameters = new SQLiteParameter[Enum.GetValues(typeof(Columns)).Length];
         foreach (Columns col in Enum.GetValues(typeof(Columns)))
         {
            mParameters[(int)col] = new SQLiteParameter("@" + col.ToString());
         }
      }

      /// <summary>
      /// Disposes only the cached commands that were ever created, then lets the base class finish.
      /// </summary>
      protected override void Dispose(bool disposing)
      {
         if (disposing)
         {
            if (mReadCmd != null)
            {
               mReadCmd.Dispose();
            }
            if (mReadByUserIdCmd != null)
            {
               mReadByUserIdCmd.Dispose();
            }
            if (mReadAllCmd != null)
            {
               mReadAllCmd.Dispose();
            }
            if (mCountAllCmd != null)
            {
               mCountAllCmd.Dispose();
            }
            if (mDeleteCmd != null)
            {
               mDeleteCmd.Dispose();
            }
            if (mUpdateCmd != null)
            {
               mUpdateCmd.Dispose();
            }
            if (mInsertCmd != null)
            {
               mInsertCmd.Dispose();
            }
            if (mAddNewColumnWorksetIdCmd != null)
            {
               mAddNewColumnWorksetIdCmd.Dispose();
            }
            if (mAddNewColumnDeleteFlagCmd != null)
            {
               mAddNewColumnDeleteFlagCmd.Dispose();
            }
            if (mListColumnsCmd != null)
            {
               mListColumnsCmd.Dispose();
            }
            if (mIsEmptyCmd != null)
            {
               mIsEmptyCmd.Dispose();
            }
            if (mAddNewColumnLastDataModificationDateCmd != null)
            {
               mAddNewColumnLastDataModificationDateCmd.Dispose();
            }
            if (mReadAllPermissionsCmd != null)
            {
               mReadAllPermissionsCmd.Dispose();
            }
         }
         base.Dispose(disposing);
      }

      /// <summary>
      /// If the table already exists it is only upgraded, and neither CREATE TABLE nor the index is
      /// run. Otherwise the table is created and, on request, the unique index as well.
      /// </summary>
      public override void createTable(bool bCreateIndex)
      {
         bool bTableUpgraded = upgradeTableIfnecessary();

         if (bTableUpgraded == false)
         {
            using (var cmd = mDbConnection.CreateCommand())
            {
               cmd.CommandText = sCreateTableCmdText;
               SQLiteExtensions.ExecuteNonQueryWithRetry(cmd);
            }
            if (bCreateIndex == true)
            {
               createIndex();
            }
         }
      }

      /// <summary>
      /// IF NOT EXISTS makes repeated calls harmless.
      /// </summary>
      public override void createIndex()
      {
         using (var cmd = mDbConnection.CreateCommand())
         {
            cmd.CommandText = sCreateIndexCmdText;
            SQLiteExtensions.ExecuteNonQueryWithRetry(cmd);
         }
      }

      public override void dropTable()
      {
         using (var cmd = mDbConnection.CreateCommand())
         {
            cmd.CommandText = sDropTableCmdText;
            SQLiteExtensions.ExecuteNonQueryWithRetry(cmd);
         }
      }

      /// <summary>
      /// SQLite returns COUNT(*) as a 64-bit integer, hence the direct cast to long. The scalar is
      /// run directly, not through the retry helper.
      /// </summary>
      public override long getSize()
      {
         initCountAllCommand();
         return (long)mCountAllCmd.ExecuteScalar();
      }

      /// <summary>
      /// True when the reader is null or has no row; one row from SELECT 1 is enough to return
      /// false.
      /// </summary>
      public override bool isEmpty()
      {
         initIsEmptyCommand();
         using (var reader = SQLiteExtensions.ExecuteReaderWithRetry(mIsEmptyCmd, CommandBehavior.SingleRow))
         {
            if (reader == null || reader.HasRows == false)
            {
               return true;
            }
         }
         return false;
      }

      /// <summary>
      /// Appends to the caller's collection without clearing it and returns how many were added.
      /// Only the filtered rows of sReadAllPermissionsCmdText are read, and each is reduced to its
      /// PermissionRecord.
      /// </summary>
      public override int readAllPermissionRecords(ICollection<PermissionRecord> records)
      {
         initReadAllPermissionsCommand();
         int recordsReadCount = 0;
         // A null id leaves the GUID parameter untouched, which is fine because this query has no
         // placeholders.
         using (var reader = executeQueryCommand((WorksetPermissionId)null, mReadAllPermissionsCmd))
         {
            while (reader.Read())
            {
               var rec = readOneRecord(reader);
               records.Add(rec.PermissionRecord);
               recordsReadCount++;
            }
         }
         return recordsReadCount;
      }

      /// <summary>
      /// Forwards to the base class implementation unchanged.
      /// </summary>
      public override PermissionRecord readPermissionRecord(WorksetPermissionId id)
      {
         return base.readPermissionRecord(id);
      }

      /// <summary>
      /// Forwards to the base class implementation unchanged.
      /// </summary>
      public override bool containPermissionRecord(WorksetPermissionId id)
      {
         return base.containPermissionRecord(id);
      }

      /// <summary>
      /// Forwards to the base class implementation unchanged; the workset-specific update is
      /// updateWorksetRecord.
      /// </summary>
      public override void updatePermissionRecord(WorksetPermissionId id, WorksetPermissionInfo permInfo)
      {
         base.updatePermissionRecord(id, permInfo);
      }

      /// <summary>
      /// Always throws. Rows enter this table only through insertWorksetRecord, which also needs a
      /// workset id, a modification episode and a deleted flag.
      /// </summary>
      public override void insertPermissionRecord(WorksetPermissionId id, WorksetPermissionInfo permInfo)
      {
         throw new PermissionSourceWriteFailedException(
            string.Format("Attempt to insert new permission record for: {0}", id.ToString()));
      }

      /// <summary>
      /// Always throws; removal goes through deleteWorksetRecord.
      /// </summary>
      public override void deletePermissionRecord(WorksetPermissionId id)
      {
         throw new PermissionSourceWriteFailedException(
            string.Format("Attempt to delete permission record for: {0}", id.ToString()));
      }

      /// <summary>
      /// Unlike readAllPermissionRecords this reads every row, including deleted ones and those
      /// with negative UserId, ordered by ID. It appends to recCol and returns the count added.
      /// </summary>
      public int readAllWorksetRecords(ICollection<WorksetPermissionRecord> recCol)
      {
         initReadAllCommand();
         int recordsReadCount = 0;
         using (var reader = executeQueryCommand((WorksetPermissionId)null, mReadAllCmd))
         {
            while (reader.Read())
            {
               var wRec = readOneRecord(reader);
               recCol.Add(wRec);
               recordsReadCount++;
            }
         }
         return recordsReadCount;
      }

      /// <summary>
      /// Returns null when no row has this GUID. It reads the single match and treats a second
      /// match as corruption.
      /// </summary>
      public WorksetPermissionRecord readWorksetRecord(WorksetPermissionId id)
      {
         initReadCommand();

         using (var reader = executeQueryCommand(id, mReadCmd))
         {
            if (reader == null || reader.HasRows == false)
            {
               return null;
            }
            // HasRows was already checked, so this first Read lands on the matching row.
            reader.Read();
            var wRecord = readOneRecord(reader);
            // A second row means two rows share the GUID, which the unique index is meant to
            // prevent, so it is reported as source corruption.
            if (reader.Read())
            {
               throw new PermissionSourceCorruptionException(mDbConnection.DataSource,
                                                "there are multiple records in the source with the same workset id: "
                                                             + id.ToString());
            }
            return wRecord;
         }

      }

      /// <summary>
      /// Matches on the owner's short user id and appends every match, deleted or not, without
      /// returning a count.
      /// </summary>
      public void readWorksetRecords(UserId userId, ICollection<WorksetPermissionRecord> readPermRecords)
      {
         initReadByUserIdCommand();
         using (var reader = executeQueryCommand(userId, mReadByUserIdCmd))
         {
            while (reader.Read())
            {
               var wRecord = readOneRecord(reader);
               readPermRecords.Add(wRecord);
            }
         }
      }

      /// <summary>
      /// The three reference arguments are checked before any parameter is touched, so a rejected
      /// call leaves the shared parameter values unchanged.
      /// </summary>
      public void insertWorksetRecord(WorksetPermissionId id, WorksetPermissionInfo permInfo, WorksetId worksetId,
                                          EpisodeId lastModificationDate, bool isDeleted)
      {
         if (id == null)
         {
            throw new ArgumentNullException("id should not be null");
         }
         if (permInfo == null)
         {
            throw new ArgumentNullException("permInfo should not be null");
         }
         if (worksetId == null)
         {
            throw new ArgumentNullException("worksetId should not be null");
         }

         initInsertCommand();
         // All five values are written into the shared parameters that initInsertCommand attached,
         // so they must be set after the command exists and before it runs.
         mParameters[(int)Columns.WorksetGuid].Value = id.GUIDValue.GUID;
         mParameters[(int)Columns.UserId].Value = permInfo.Owner.asShort();
         mParameters[(int)Columns.WorksetId].Value = worksetId.asInteger();
         mParameters[(int)Columns.LastDataModificationDate].Value = lastModificationDate.asInteger();
         mParameters[(int)Columns.MarkDeleted].Value = isDeleted;
         // Any result other than exactly one inserted row is reported as an existing record with
         // that workset id.
         if (SQLiteExtensions.ExecuteNonQueryWithRetry(mInsertCmd) != 1)
         {
            throw new PermissionSourceCorruptionException(mDbConnection.DataSource,
                                                String.Format("There is {0} record in the source with workset id: {1}.", "already one", id.ToString()));
         }
      }

      /// <summary>
      /// Overwrites owner, workset id, modification episode and deleted flag of the row with this
      /// GUID; the GUID itself never changes.
      /// </summary>
      public void updateWorksetRecord(WorksetPermissionId id, WorksetPermissionInfo permInfo, WorksetId worksetId,
                                          EpisodeId lastModificationDate, bool isDeleted)
      {
         if (id == null)
         {
            throw new ArgumentNullException("id should not be null");
         }
         if (permInfo == null)
         {
            throw new ArgumentNullException("permInfo should not be null");
         }

         initUpdateCommand();
         // The GUID parameter feeds the WHERE clause, while the other four feed SET, matching the
         // order in initUpdateCommand.
         mParameters[(int)Columns.WorksetGuid].Value = id.GUIDValue.GUID;
         mParameters[(int)Columns.UserId].Value = permInfo.Owner.asShort();
         mParameters[(int)Columns.WorksetId].Value = worksetId.asInteger();
         mParameters[(int)Columns.LastDataModificationDate].Value = lastModificationDate.asInteger();
         mParameters[(int)Columns.MarkDeleted].Value = isDeleted;

         // Zero affected rows means no row has this GUID; more than one would mean duplicates.
         // Both cases raise a corruption exception.
         if (SQLiteExtensions.ExecuteNonQueryWithRetry(mUpdateCmd) != 1)
         {
            throw new PermissionSourceCorruptionException(mDbConnection.DataSource,
                                                String.Format("There is {0} record in the source with workset id: {1}.", "no", id.ToString()));
         }
      }

      /// <summary>
      /// Physically removes the row. This differs from setting MarkDeleted through
      /// updateWorksetRecord, which keeps the row visible to readAllWorksetRecords.
      /// </summary>
      public void deleteWorksetRecord(WorksetPermissionId id)
      {
         if (id == null)
         {
            throw new ArgumentNullException("id should not be null");
         }

         initDeleteCommand();
         mParameters[(int)Columns.WorksetGuid].Value = id.GUIDValue.GUID;
         // Exactly one row must be removed, otherwise the GUID was not found and a corruption
         // exception is raised.
         if (SQLiteExtensions.ExecuteNonQueryWithRetry(mDeleteCmd) != 1)
         {
            throw new PermissionSourceCorruptionException(mDbConnection.DataSource,
                                                String.Format("There is {0} record in the source with workset id: {1}.", "no", id.ToString()));
         }
      }

      /// <summary>
      /// Each init method creates its command on the first call and reuses it afterwards. Commands
      /// with placeholders get the shared parameters added once, in placeholder order.
      /// </summary>
      void initReadCommand()
      {
         if (mReadCmd == null)
         {
            mReadCmd = mDbConnection.CreateCommand();
            mReadCmd.Parameters.Add(mParameters[(int)Columns.WorksetGuid]);
            mReadCmd.CommandText = sReadCmdText;
         }
      }

      void initReadByUserIdCommand()
      {
         if (mReadByUserIdCmd == null)
         {
            mReadByUserIdCmd = mDbConnection.CreateCommand();
            mReadByUserIdCmd.Parameters.Add(mParameters[(int)Columns.UserId]);
            mReadByUserIdCmd.CommandText = sReadByUserIdCmdText;
         }
      }

      void initReadAllCommand()
      {
         if (mReadAllCmd == null)
         {
            mReadAllCmd = mDbConnection.CreateCommand();
            mReadAllCmd.CommandText = sReadAllcmdText;
         }
      }

      void initCountAllCommand()
      {
         if (mCountAllCmd == null)
         {
            mCountAllCmd = mDbConnection.CreateCommand();
            mCountAllCmd.CommandText = sCountAllCmdText;
         }
      }

      void initIsEmptyCommand()
      {
         if (mIsEmptyCmd == null)
         {
            mIsEmptyCmd = mDbConnection.CreateCommand();
            mIsEmptyCmd.CommandText = sIsEmptyCmdText;
         }
      }

      /// <summary>
      /// Parameter order must follow the ? order in sUpdateCmdText: four SET values, then the WHERE
      /// GUID.
      /// </summary>
      void initUpdateCommand()
      {
         if (mUpdateCmd == null)
         {
            mUpdateCmd = mDbConnection.CreateCommand();
            mUpdateCmd.Parameters.Add(mParameters[(int)Columns.UserId]);
            mUpdateCmd.Parameters.Add(mParameters[(int)Columns.WorksetId]);
            mUpdateCmd.Parameters.Add(mParameters[(int)Columns.LastDataModificationDate]);
            mUpdateCmd.Parameters.Add(mParameters[(int)Columns.MarkDeleted]);
            mUpdateCmd.Parameters.Add(mParameters[(int)Columns.WorksetGuid]);
            mUpdateCmd.CommandText = sUpdateCmdText;
         }
      }

      /// <summary>
      /// Parameter order must follow the column list in sInsertCmdText.
      /// </summary>
      void initInsertCommand()
      {
         if (mInsertCmd == null)
         {
            mInsertCmd = mDbConnection.CreateCommand();
            mInsertCmd.Parameters.Add(mParameters[(int)Columns.WorksetGuid]);
            mInsertCmd.Parameters.Add(mParameters[(int)Columns.UserId]);
            mInsertCmd.Parameters.Add(mParameters[(int)Columns.WorksetId]);
            mInsertCmd.Parameters.Add(mParameters[(int)Columns.LastDataModificationDate]);
            mInsertCmd.Parameters.Add(mParameters[(int)Columns.MarkDeleted]);
            mInsertCmd.CommandText = sInsertCmdText;
         }
      }

      void initListColumnsCommand()
      {
         if (mListColumnsCmd == null)
         {
            mListColumnsCmd = mDbConnection.CreateCommand();
            mListColumnsCmd.CommandText = sListColumnsCmdText;
         }
      }

      void initAddColumnWorksetIdCommand()
      {
         if (mAddNewColumnWorksetIdCmd == null)
         {
            mAddNewColumnWorksetIdCmd = mDbConnection.CreateCommand();
            mAddNewColumnWorksetIdCmd.CommandText = sAddColumnWorksetIdCmdText;
         }
      }

      void initAddNewColumnLastDataModificationDateCommand()
      {
         if (mAddNewColumnLastDataModificationDateCmd == null)
         {
            mAddNewColumnLastDataModificationDateCmd = mDbConnection.CreateCommand();
            mAddNewColumnLastDataModificationDateCmd.CommandText = sAddColumnLastDataModificationDateCmdText;
         }
      }

      void initAddColumnDeleteFlagCommand()
      {
         if (mAddNewColumnDeleteFlagCmd == null)
         {
            mAddNewColumnDeleteFlagCmd = mDbConnection.CreateCommand();
            mAddNewColumnDeleteFlagCmd.CommandText = sAddColumnDeleteFlagCmdText;
         }
      }

      /// <summary>
      /// Shares the WorksetGuid parameter with the read and update commands; deleteWorksetRecord
      /// sets it just before running this.
      /// </summary>
      void initDeleteCommand()
      {
         if (mDeleteCmd == null)
         {
            mDeleteCmd = mDbConnection.CreateCommand();
            mDeleteCmd.Parameters.Add(mParameters[(int)Columns.WorksetGuid]);
            mDeleteCmd.CommandText = sDeleteCmdText;
         }
      }

      void initReadAllPermissionsCommand()
      {
         if (mReadAllPermissionsCmd == null)
         {
            mReadAllPermissionsCmd = mDbConnection.CreateCommand();
            mReadAllPermissionsCmd.CommandText = sReadAllPermissionsCmdText;
         }
      }

      /// <summary>
      /// Sets the GUID parameter only when an id is given, then runs the command through the retry
      /// helper. The caller disposes the returned reader.
      /// </summary>
      SQLiteDataReader executeQueryCommand(WorksetPermissionId id, SQLiteCommand cmd)
      {
         if (id != null)
         {
            mParameters[(int)Columns.WorksetGuid].Value = id.GUIDValue.GUID;
         }
         return SQLiteExtensions.ExecuteReaderWithRetry(cmd);
      }

      /// <summary>
      /// Writes the user id as a short into the shared UserId parameter before running the command.
      /// </summary>
      SQLiteDataReader executeQueryCommand(UserId userId, SQLiteCommand cmd)
      {
         mParameters[(int)Columns.UserId].Value = userId.asShort();
         return SQLiteExtensions.ExecuteReaderWithRetry(cmd);
      }

      /// <summary>
      /// Reads fields by the Columns ordinals, e.g. UserId at index 2 as Int16 and WorksetId at
      /// index 3 as Int32, so the physical column order must match the enum.
      /// </summary>
      WorksetPermissionRecord readOneRecord(SQLiteDataReader reader)
      {
         try
         {
            WorksetPermissionId id = new WorksetPermissionId(new GUIDValue(reader.GetGuid((int)Columns.WorksetGuid)));
            var wPermInfo = new WorksetPermissionInfo(new UserId(reader.GetInt16((int)Columns.UserId)));
            var worksetId = new WorksetId(reader.GetInt32((int)Columns.WorksetId));
            var lastDataModified = new EpisodeId(reader.GetInt32((int)Columns.LastDataModificationDate));
            var isDeleted = reader.GetBoolean((int)Columns.MarkDeleted);
            return new WorksetPermissionRecord(id, wPermInfo, worksetId, lastDataModified, isDeleted);
         }
         catch (Exception e)
         {
            // Any conversion failure, such as a wrong type or a NULL in a column, is rethrown as
            // corruption of the source, keeping only the inner message.
            throw new PermissionSourceCorruptionException(mDbConnection.Database, e.Message);
         }
      }

      /// <summary>
      /// Returns false when the table is missing, so createTable then creates it. Otherwise it adds
      /// any of the three later columns that are absent and returns true. For example, a table with
      /// only ID, WorksetGuid and UserId gets WorksetId, LastDataModificationDate and MarkDeleted
      /// appended in that order.
      /// </summary>
      bool upgradeTableIfnecessary()
      {
         initAddColumnDeleteFlagCommand();
         initAddColumnWorksetIdCommand();
         initAddNewColumnLastDataModificationDateCommand();
         initListColumnsCommand();
         using (var dbReader = SQLiteExtensions.ExecuteReaderWithRetry(mListColumnsCmd))
         {
            if (dbReader != null && dbReader.HasRows == true)
            {
               bool bWorksetIdExists = false;
               bool bLastDataModificationExists = false;
               bool bDeleteFlagExists = false;
               while (dbReader.Read())
               {
                  string colName = dbReader.GetString(1).ToLower();
                  if (colName.Equals(Columns.WorksetId.ToString().ToLower(),
                                                StringComparison.InvariantCultureIgnoreCase))
                  {
                     bWorksetIdExists = true;
                  }
                  if (colName.Equals(Columns.LastDataModificationDate.ToString().ToLower(),
                                                   StringComparison.InvariantCultureIgnoreCase))
                  {
                     bLastDataModificationExists = true;
                  }
                  if (colName.Equals(Columns.MarkDeleted.ToString().ToLower(),
                                                   StringComparison.InvariantCultureIgnoreCase))
                  {
                     bDeleteFlagExists = true;
                  }
               }
               // The ALTERs run in enum order, so when all three are missing the appended columns
               // land at the ordinals readOneRecord expects.
               if (bWorksetIdExists == false)
               {
                  SQLiteExtensions.ExecuteNonQueryWithRetry(mAddNewColumnWorksetIdCmd);
               }
               if (bLastDataModificationExists == false)
               {
                  SQLiteExtensions.ExecuteNonQueryWithRetry(mAddNewColumnLastDataModificationDateCmd);
               }
               if (bDeleteFlagExists == false)
               {
                  SQLiteExtensions.ExecuteNonQueryWithRetry(mAddNewColumnDeleteFlagCmd);
               }
               // Reaching here means the table existed, whether or not any column had to be added.
               return true;
            }
         }
         return false;
      }
   }
}
