using System;
using System.Data;
using System.Data.SQLite;
using System.Text;
using System.Transactions;
using System.IO;

using Autodesk.RevitServer.Enterprise.Common.ClientServer.DataContract.Model;
using Autodesk.RevitServer.Enterprise.Common.ClientServer.DataContract.Service;
using Autodesk.RevitServer.Enterprise.Common.ClientServer.DataContract.Session;
using Autodesk.RevitServer.Enterprise.Common.ClientServer.PermissionSource.Exceptions;
using Autodesk.RevitServer.Enterprise.Common.ClientServer.PermissionSource.FileSource;
using Autodesk.RevitServer.Enterprise.Common.ClientServer.PermissionSource.Helper;
using Autodesk.RevitServer.Enterprise.Common.ClientServer.Helper.Logging;

namespace Autodesk.RevitServer.Enterprise.Common.ClientServer.PermissionSource.SQLiteDbSource
{
    /// <summary>
    /// This is a base class for file source classes which use SQLite Db.
    /// It handles the actions initialzing a session, and closing.
    /// </summary>
    public abstract class PermissionSQLiteDbSource : IPermissionSource
    {
        protected PermissionSQLiteDbSource() : base() { }

        public abstract bool IsEmpty { get; }

        #region Member methods of IPermissionSource intf
        /// <summary>
        /// open a permission db file per format version
        /// </summary>
        /// <param name="sourcePath">full path location of the permission DB </param>
        /// <param name="formatVersion">version of the db</param>
        /// <param name="sourceOption">sourceOption(CreateNew | Open | OpenOrCreate)</param>
        /// <param name="bReadOnly">whether to open DB with read only attribute</param>
        /// <see cref="PermissionFileSource"/>
        /// <exception cref="PermissionSourceOpenFailedException">Fail to open DB</exception>
        /// <exception cref="PermissionSourceHasOpenedException">The permission file has already been opened</exception>
        public void openPermissionSource(string sourcePath, PermissionsFormatVersion formatVersion, SourceOption sourceOption, bool bReadOnly)
        {
            openPermissionSource(sourcePath, formatVersion, sourceOption, bReadOnly, null);
        }

        /// <summary>
        /// This method is used to open a permission source with a sequel transaction supported
        /// </summary>
        /// <param name="sourcePath">source path</param>
        /// <param name="formatVersion">format version</param>
        /// <param name="sourceOption">sourse option</param>
        /// <param name="bReadOnly">readonly attribute</param>
        /// <param name="transaction">sequel transaction</param>
        /// <exception cref="PermissionSourceOpenFailedException">Fail to open DB</exception>
        /// <exception cref="PermissionSourceHasOpenedException">The permission file has already been opened</exception>
        public void openPermissionSource(string sourcePath, PermissionsFormatVersion formatVersion, SourceOption sourceOption, bool bReadOnly, Transaction transaction)
        {
            // Opening twice is an error. The source must be closed before it is reopened with
            // another path or option.
            if (null != mDbConnection)
            {
                throw new PermissionSourceHasOpenedException(sourcePath);
            }

            // These are stored before anything can fail, so the exceptions below and SourcePath
            // report the requested path.
            mDbPath = sourcePath;
            mFormatVersion = formatVersion;
            mDatabaseOpenOptions = sourceOption;
            mIsReadOnly = bReadOnly;
            try
            {
                bool bNewDb = false;
                // For Open on a missing file this throws PermissionSourceNotFoundException, which
                // the first catch rethrows unchanged.
                if (this.checkIfNeedToCreateDatabase(mDbPath, mDatabaseOpenOptions))
                {
                    // CreateFile only makes the file. Tables are added by createNewTable further
                    // down.
                    SQLiteConnection.CreateFile(mDbPath);
                    bNewDb = true;
                    LogUtils.logComment("Create database: " + mDbPath);
                }

                // makeConnectionString reads mDbPath and mIsReadOnly, so both must be set before
                // this line.
                this.mDbConnection = new SQLiteConnection(this.makeConnectionString());
                this.mDbConnection.Open();
                // The connection string sets Enlist to false, so an ambient transaction is joined
                // only through this explicit call.
                if (transaction != null)
                {
                    this.mDbConnection.EnlistTransaction(transaction);
                }

                // Tables are created only for writable sources, and only for a new file or a
                // format version below 3. For those versions this runs on every open, so
                // createNewTable must leave existing tables in place.
                if ((!bReadOnly) && (bNewDb || ((int)formatVersion < 3)))
                {
                    this.createNewTable();
                }
            }
            catch (PermissionSourceException)
            {
                // Any failure drops the half-open connection, so IsOpened stays false and another
                // open attempt is allowed.
                closePermissionSource();
                throw;
            }
            catch (Exception e)
            {
                closePermissionSource();
                // Exceptions that are not permission-source exceptions are wrapped into
                // PermissionSourceOpenFailedException, keeping only their message.
                throw new PermissionSourceOpenFailedException(mDbPath, e.Message);
            }
        }

        /// <summary>
        /// close the permission db, comforming to IPermissionSource interfaces
        /// </summary>
        public virtual void closePermissionSource()
        {
            // Closing an already closed source does nothing.
            if (null == mDbConnection)
            {
                /// mDbConnection has been closed already
                return;
            }
            if (mDbConnection.State == ConnectionState.Open)
            {
                mDbConnection.Close();
            }
            // The field is cleared even when the connection was not in the Open state, because
            // IsOpened and openPermissionSource test only the field.
            this.mDbConnection = null;
        }

        public bool IsOpened
        {
            // Reports whether a connection object exists. The connection state is not checked.
            get { return null != mDbConnection; }
        }

        public bool IsReadOnly
        {
            get { return mIsReadOnly; }
        }

        /// <summary>
        /// The setter changes only the stored path. An open connection stays on the old file.
        /// </summary>
        public string SourcePath {
            get { return this.mDbPath; }
            set { this.mDbPath = value; }
        }

        public Encoding Encoding
        {
            // The encoding is static and shared by every instance and derived class.
            get { return PermissionSQLiteDbSource.sPermissionFileEncoding; }
        }

        /// <summary>
        /// the format version of the file source. updated when db is opened.
        /// </summary>
        public PermissionsFormatVersion FormatVersion
        {
            get { return mFormatVersion; }
        }

        #endregion

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

         /// <summary>
         /// Only the connection is released, and only when called from Dispose().
         /// </summary>
         protected virtual void Dispose(bool disposing)
         {
             if (disposing)
             {
                 this.closePermissionSource();
             }
        }

        #region protected methods

        /// <summary>
        /// check if a db file needs to be created
        /// </summary>
        /// <param name="dbPath">The db path</param>
        /// <param name="sourceOption">the file source option</param>
        /// <returns>return true if the db with the same should be created</returns>
        protected virtual bool checkIfNeedToCreateDatabase(string dbPath, SourceOption sourceOption)
        {
            /// create the new DB file according to create mode and fileDb open mode
            bool bFileDbExists = File.Exists(dbPath);
            // CreateNew returns true even when the file exists. Open requires the file to exist.
            // OpenOrCreate creates it only when it is missing. Any other option opens without
            // creating.
            switch (sourceOption)
            {
                case SourceOption.CreateNew:
                    {
                        /// for create new mode, we will always create a new DB file
                        return true;
                    }
                case SourceOption.Open:
                    {
                        /// open permission file mode
                        if (bFileDbExists)
                        {
                            return false;
                        }
                        else
                        {
                            // This is thrown inside the try of openPermissionSource and passes
                            // through its first catch.
                            throw new PermissionSourceNotFoundException(dbPath);
                        }
                    }
                case SourceOption.OpenOrCreate:
                    {
                        /// if DB doesn't exist, create a new one
                        if (!bFileDbExists)
                        {
                            return true;
                        }
                        else
                        {
                            return false;
                        }
                    }
                default:
                    return false;
            }
        }

        /// <summary>
        /// check if the DB is ready for access or not
        /// </summary>
        /// <param name="bNeedToWrite">whether needs write access or not</param>
        protected void checkAccess(bool bNeedToWrite)
        {
            // Precondition for every data access: the source must be open. For writes, it must
            // also not have been opened read-only.
            if (null == mDbConnection)
            {
                throw new PermissionSourceNotOpenedException(mDbPath, "the permission file is not opened");
            }
            if (bNeedToWrite && (true == mIsReadOnly))
            {
                throw new PermissionSourceOutOfLockException(mDbPath, "the permission file is opened with readOnly.");
            }
        }
        #endregion

        #region private methods

        /// <summary>
        /// Creates the connection string used to open the DB
        /// </summary>
        private string makeConnectionString()
        {
            // ReadOnly follows bReadOnly, so SQLite itself refuses writes on a read-only source,
            // not only checkAccess. PageSize takes effect only when a database file is first
            // written.
            var connectionStringBuilder = new SQLiteConnectionStringBuilder
            {
                DataSource = mDbPath,
                /// BinaryGUID is 16 bytes binary blob, Boost aligns to Big-endian byte order on any platform
                /// read/write as bytes and compare as bytes. like MD5, SHA1
                BinaryGUID = true,
                /// tweak: change cache size to 4MB from 2MB
                CacheSize = 4000,
                /// tweak: change page size to 4k to match meta data. This has to be performed before create the database. Afterwards, VACUUM cmd must be performed.
                PageSize = 4096,
                /// tweak: no rollback journal
                JournalMode = SQLiteJournalModeEnum.Off,
                /// session state
                ReadOnly = this.mIsReadOnly,
                /// normal synchronization with the disk
                SyncMode = SynchronizationModes.Normal,
                Enlist = false
            };

            return connectionStringBuilder.ToString();
        }
        #endregion

        #region private abstract methods

        /// <summary>
        /// create tables per format version
        /// </summary>
        protected abstract void createNewTable();

        #endregion

        #region protected data members

        /// <summary>
        /// fully qualified path to the database
        /// </summary>
        protected string mDbPath = null;

        /// <summary>
        /// format version of the db
        /// </summary>
        protected PermissionsFormatVersion mFormatVersion;

        /// <summary>
        /// table for which the inserts and queries should work on.
        /// </summary>
        protected string mTableName = null;

        /// <summary>
        /// Table open options. can be one of CreateNew|Open|OpenOrCreate
        /// </summary>
        protected SourceOption mDatabaseOpenOptions;

        /// <summary>
        /// whether the db should be opened read-only or not.
        /// </summary>
        protected bool mIsReadOnly = false;
     
        /// <summary>
        /// connection for RW access from the DB
        /// </summary>
        protected SQLiteConnection mDbConnection = null;

        /// <summary>
        /// File source file encoding.  Shared with derived classes.
        /// </summary>
        protected static Encoding sPermissionFileEncoding = Encoding.Unicode;

        #endregion
    }
}
