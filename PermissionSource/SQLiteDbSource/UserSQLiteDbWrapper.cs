/*
 * Builds and runs the SQL for a table of user names, with an autoincrement integer ID and a text
 * UserName column, on a connection the caller supplies. The static constructor derives column
 * names and every command text from the Columns enum. Each instance creates its lookup, insert,
 * count and emptiness commands lazily on first use, then reuses them until Dispose; table, index,
 * drop and read-all commands are created and disposed per call. The lookup and insert commands
 * hold the same parameter object, so each call sets its Value just before executing. The
 * connection itself is never disposed here and stays owned by the caller.
 */
using System;
using System.Diagnostics.Contracts;
using Autodesk.RevitServer.Enterprise.Common.ClientServer.DataContract.Model;
using Autodesk.RevitServer.Enterprise.Common.ClientServer.Exceptions;
using System.Data.SQLite;
using Autodesk.RevitServer.Enterprise.Common.ClientServer.PermissionSource.Exceptions;
using System.Data;
using System.Data.Common;
using Autodesk.RevitServer.Enterprise.Common.ClientServer.Helper.SQLite;

namespace Autodesk.RevitServer.Enterprise.Common.ClientServer.PermissionSource.SQLiteDbSource
{
    class UserSQLiteDbWrapper : IDisposable
    {
        /// <summary>
        /// Each value serves three roles: the column name via ToString, the index into sColNames
        /// and mParameters, and the column ordinal read from SELECT * results, so values must stay
        /// 0, 1, ... in column order.
        /// </summary>
        private enum Columns
        {
            ID = 0,
            UserName = 1
        }

        private static readonly string sTableName;
        private static readonly string[] sColNames;
        private static readonly string sCreateTableCmdText;
        private static readonly string sCreateIndexCmdText;

        private static readonly string sContainCmdText;
        private static readonly string sInsertCmdText;
        private static readonly string sCountAllCmdText;
        private static readonly string sIsEmptyCmdText;
        private static readonly string sReadAllcmdText;
        private static readonly string sDropTableCmdText;

        private SQLiteParameter[] mParameters;
        private SQLiteConnection mDbConnection;
        private SQLiteCommand mContainCmd;
        private SQLiteCommand mInsertCmd;
        private SQLiteCommand mCountAllCmd;
        private SQLiteCommand mIsEmptyCmd;


        static UserSQLiteDbWrapper()
        {
            sTableName = "Users";

            // The array is sized by the number of enum values and filled by each value's integer,
            // which only works while the values run from zero without gaps.
            sColNames = new string[Enum.GetValues(typeof(Columns)).Length];
            foreach (Columns item in Enum.GetValues(typeof(Columns)))
            {
                sColNames[(int)item] = item.ToString();
            }

            sCreateTableCmdText = string.Format("CREATE TABLE IF NOT EXISTS {0} ({1} INTEGER PRIMARY KEY AUTOINCREMENT, {2} TEXT)",
                sTableName, sColNames[(int)Columns.ID], sColNames[(int)Columns.UserName]);

            // The index takes the column's own name, giving "CREATE UNIQUE INDEX IF NOT EXISTS
            // UserName ON Users(UserName)".
            sCreateIndexCmdText = string.Format("CREATE UNIQUE INDEX IF NOT EXISTS {0} ON {1}({0})",
                sColNames[(int)Columns.UserName], sTableName);

            sContainCmdText = string.Format("SELECT 1 FROM {0} WHERE {1}=? LIMIT 1",
                sTableName, sColNames[(int)Columns.UserName]);
            sInsertCmdText = string.Format("INSERT INTO {0} ({1}) VALUES (?)",
                sTableName, sColNames[(int)Columns.UserName]);
            sCountAllCmdText = string.Format("SELECT COUNT(*) FROM {0}", sTableName);
            sIsEmptyCmdText = string.Format("SELECT 1 FROM {0} LIMIT 1", sTableName);
            // Ordering by ID returns names in insertion order, which the increasing-id check in
            // readAllUserNames depends on.
            sReadAllcmdText = string.Format("SELECT * FROM {0} ORDER BY {1} ASC", sTableName, sColNames[(int)Columns.ID]);
            sDropTableCmdText = string.Format("DROP TABLE IF EXISTS {0}", sTableName);
        }

        public UserSQLiteDbWrapper(SQLiteConnection dbConnection)
        {
            mDbConnection = dbConnection;
            // One parameter is created per column, named "@" plus the column name; only the
            // UserName entry is bound to any command.
            mParameters = new SQLiteParameter[Enum.GetValues(typeof(Columns)).Length];
            foreach (Columns item in Enum.GetValues(typeof(Columns)))
            {
                mParameters[(int)item] = new SQLiteParameter("@" + item.ToString());
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only the cached commands need disposing here; the per-call commands are already disposed
        /// by their using blocks, and the connection is left open.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                mContainCmd?.Dispose();
                mInsertCmd?.Dispose();
                mCountAllCmd?.Dispose();
                mIsEmptyCmd?.Dispose();
            }
        }

        /// <summary>
        /// The table is created with IF NOT EXISTS, so calling this on an existing table changes
        /// nothing; bCreateIndex is false when rows will be bulk-inserted before indexing.
        /// </summary>
        public void createTable(bool bCreateIndex)
        {
            using (SQLiteCommand cmd = mDbConnection.CreateCommand())
            {
                cmd.CommandText = sCreateTableCmdText;
                cmd.ExecuteNonQueryWithRetry();
            }
            if (bCreateIndex)
            {
                createIndex();
            }
        }

        public void createIndex()
        {
            using (SQLiteCommand cmd = mDbConnection.CreateCommand())
            {
                cmd.CommandText = sCreateIndexCmdText;
                cmd.ExecuteNonQueryWithRetry();
            }
        }
        
        public void dropTable()
        {
            using (SQLiteCommand cmd = mDbConnection.CreateCommand())
            {
                cmd.CommandText = sDropTableCmdText;
                cmd.ExecuteNonQueryWithRetry();
            }
        }

        public long getSize()
        {
            if (mCountAllCmd == null)
            {
                initCountAllCommand();
            }

            // SQLite returns COUNT(*) as a 64-bit integer, hence the cast to Int64.
            Int64 size = (Int64)mCountAllCmd.ExecuteScalar();
            return size;
        }

        /// <summary>
        /// The probe returns at most one row, so HasRows tells whether the table has any row; a
        /// null reader is also treated as empty.
        /// </summary>
        public bool isEmpty()
        {
            if (mIsEmptyCmd == null)
            {
                initIsEmptyCmd();
            }

            // execute the query with SQLiteDataReader
            using (SQLiteDataReader reader = mIsEmptyCmd.ExecuteReaderWithRetry(CommandBehavior.SingleRow))
            {
                if (reader == null || !reader.HasRows)
                {
                    return true;
                }
            }
            return false;
        }
        
        public UserTable readAllUserNames()
        {
            UserTable userTable = new UserTable();
            using (SQLiteCommand cmd = mDbConnection.CreateCommand())
            {
                cmd.CommandText = sReadAllcmdText;
                using (SQLiteDataReader reader = cmd.ExecuteReaderWithRetry())
                {
                    // Starts at Int16.MinValue so that the first id returned by addName compares
                    // as greater.
                    UserId curId = new UserId(Int16.MinValue);
                    while (reader.Read())
                    {
                        // read and insert them to the usertable
                        UserName readUserName = readOneUserName(reader);

                        // inserted the read userName into the userTable and get the corresponding userId
                        UserId userId = userTable.addName(readUserName);
                        // An id that is not strictly greater than the previous one is treated as a
                        // repeated name and reported as corruption of the source rather than
                        // merged.
                        if (userId.CompareTo(curId) <= 0)
                        {
                            throw new PermissionSourceCorruptionException(mDbConnection.DataSource, "Duplicated UserName exists in the db source: " + readUserName.asString());
                        }
                        curId = userId;
                    }
                }
            }
            return userTable;
        }

        public bool containUserName(UserName userName)
        {
            if (mContainCmd == null)
            {
                initContainCommand();
            }
            // The reader is disposed right after HasRows is checked, since only the existence of a
            // row matters.
            using (SQLiteDataReader reader = executeQueryCommand(userName, mContainCmd))
            {
                return (reader != null) && reader.HasRows;
            }
        }

        public void addUserName(UserName userName)
        {
            if (mInsertCmd == null)
            {
                initInsertCommand();
            }

            executeModificationCommand(userName, mInsertCmd);
        }
        
        private void initContainCommand()
        {
            mContainCmd = mDbConnection.CreateCommand();
            // This parameter object is the same one added to the insert command, so whichever
            // command runs next sees the Value last assigned.
            mContainCmd.Parameters.Add(mParameters[(int)Columns.UserName]);
            this.mContainCmd.CommandText = sContainCmdText;
        }

        private void initInsertCommand()
        {
            mInsertCmd = mDbConnection.CreateCommand();
            mInsertCmd.Parameters.Add(mParameters[(int)Columns.UserName]);
            mInsertCmd.CommandText = sInsertCmdText;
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
        /// <summary>
        /// return the SQLiteDataReader which must be disposed
        /// </summary>
        private SQLiteDataReader executeQueryCommand(UserName userName, SQLiteCommand cmd)
        {
            // Assigning here updates the shared parameter that the lookup command is bound to.
            mParameters[(int)Columns.UserName].Value = userName.asString();

            return cmd.ExecuteReaderWithRetry();
        }

        /// <summary>
        /// Expects exactly one row to change; any other count raises
        /// PermissionSourceCorruptionException, whose message says "already one" when the insert
        /// command was used and "no" otherwise.
        /// </summary>
        private void executeModificationCommand(UserName userName, SQLiteCommand cmd)
        {
            mParameters[(int)Columns.UserName].Value = userName.asString();

            int nChanges = cmd.ExecuteNonQueryWithRetry();
            
            if (nChanges != 1)
            {
                throw new PermissionSourceCorruptionException(mDbConnection.DataSource, 
                    string.Format("There is {0} record in the source with user name: {1}.", 
                    (cmd.CommandText == sInsertCmdText) ? "already one" : "no", userName.ToString()));
            }
        }

        /// <summary>
        /// Reads the UserName column by its ordinal; any exception from reading the value or
        /// constructing the UserName is turned into PermissionSourceCorruptionException with the
        /// original message.
        /// </summary>
        private UserName readOneUserName(SQLiteDataReader reader)
        {
            try
            {
                UserName userName = new UserName(reader.GetString((int)Columns.UserName));
                return userName;
            }
            catch (Exception e)
            {
                throw new PermissionSourceCorruptionException(mDbConnection.DataSource, e.Message);
            }
        }
    }
}
