namespace Autodesk.RevitServer.Enterprise.Common.ClientServer.Helper.SQLite
{
    using System;
    using System.Data;
    using System.Data.SQLite;

    /// <summary>
    /// Provides data access for SQLite.
    /// </summary>
    public class SQLiteConnectionManager : IDisposable
    {
        private SQLiteConnection mSqliteConnection;

        private SQLiteTransaction mSqliteTransaction;

        public SQLiteConnection Connection
        {
            get
            {
                return mSqliteConnection;
            }
        }

        public SQLiteTransaction Transaction
        {
            get
            {
                return mSqliteTransaction;
            }
        }

        public SQLiteConnectionManager(string connectionString)
        {
            mSqliteConnection = new SQLiteConnection();
            mSqliteConnection.ConnectionString = connectionString;
            // The connection opens in the constructor, so a bad connection string or file throws
            // from here.
            mSqliteConnection.Open();

            // Set the default timeout to 1 second to force an exception when a deadlock is detected.
            mSqliteConnection.DefaultTimeout = 1;
        }

        /// <summary>
        /// Begins a new database transaction with the error retry mechanism.
        /// </summary>
        public SQLiteTransaction BeginTransactionWithRetry()
        {
            if (mSqliteConnection.State != ConnectionState.Open)
            {
                return null;
            }

            // Returns null instead of throwing when the connection is not open. The transaction is
            // kept for the Transaction property.
            return mSqliteTransaction = mSqliteConnection.BeginTransactionWithRetry();
        }

        #region IDisposable members

        /// <summary>
        /// Performs tasks associated with freeing, releasing, or resetting resources.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // Only closes the connection. The stored transaction and the connection object are not
            // disposed here.
            if (disposing && mSqliteConnection != null)
            {
                // Close the connection if it is still open.
                if (mSqliteConnection.State == ConnectionState.Open)
                {
                    mSqliteConnection.Close();
                }
            }
        }

        #endregion
    }
}
