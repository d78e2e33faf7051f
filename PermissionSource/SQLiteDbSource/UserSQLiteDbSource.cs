/*
 * Stores and reads user names in an SQLite permission source, opening a UserSQLiteDbWrapper per
 * call over the connection held in mDbConnection. Every public member calls checkAccess first,
 * passing true before writes and false before reads. Writes run inside a transaction that is
 * committed only as the last step, so an exception thrown earlier leaves it to be disposed
 * uncommitted. PermissionSourceException is rethrown unchanged; any other exception is wrapped in
 * a create, read or write failure that names the connection's data source.
 */
using System;
using System.Diagnostics.Contracts;
using Autodesk.RevitServer.Enterprise.Common.ClientServer.DataContract.Model;
using Autodesk.RevitServer.Enterprise.Common.ClientServer.PermissionSource.Exceptions;
using System.Data.SQLite;
using Autodesk.RevitServer.Enterprise.Common.ClientServer.Exceptions;
using System.Data.Common;
using System.Transactions;
using System.Reflection;
using Autodesk.RevitServer.Enterprise.Common.ClientServer.Helper;
using Autodesk.RevitServer.Enterprise.Common.ClientServer.Helper.SQLite;

namespace Autodesk.RevitServer.Enterprise.Common.ClientServer.PermissionSource.SQLiteDbSource
{
    public class UserSQLiteDbSource : PermissionSQLiteDbSource, IUserPermissionSource
    {
        public UserSQLiteDbSource()
        {
        }

        /// <summary>
        /// Creates the user table together with its unique index on user names, in one transaction;
        /// a failure other than PermissionSourceException surfaces as
        /// PermissionSourceCreateFailedException carrying only the original message.
        /// </summary>
        protected override void createNewTable()
        {
            checkAccess(true);
            try
            {
                using (SQLiteTransaction tran = mDbConnection.BeginTransactionWithRetry())
                {
                    using (UserSQLiteDbWrapper userSQLiteDbWrapper = new UserSQLiteDbWrapper(mDbConnection))
                    {
                        userSQLiteDbWrapper.createTable(true);
                    }

                    tran.CommitWithRetry();
                }
            }
            catch (PermissionSourceException)
            {
                // Rethrown as is so that exceptions the wrapper raises, such as corruption
                // reports, are not wrapped a second time as a create failure.
                throw;
            }
            catch (Exception e)
            {
                throw new PermissionSourceCreateFailedException(mDbConnection.DataSource, e.Message);
            }
        }

        /// <summary>
        /// Reports emptiness through the wrapper's single-row probe rather than a full count; no
        /// transaction is opened because nothing is written.
        /// </summary>
        public override bool IsEmpty
        {
            get
            {
                checkAccess(false);
                try
                {
                    using (UserSQLiteDbWrapper userSQLiteDbWrapper = new UserSQLiteDbWrapper(mDbConnection))
                    {
                        return userSQLiteDbWrapper.isEmpty();
                    }
                }
                catch (PermissionSourceException)
                {
                    throw;
                }
                catch (Exception e)
                {
                    throw new PermissionSourceReadFailedException(mDbConnection.DataSource,e);
                }
            }
        }

        /// <summary>
        /// Fills userTable with every stored name in ascending ID order; duplicate names found
        /// while reading reach the caller as PermissionSourceCorruptionException.
        /// </summary>
        public void readUserTable(out UserTable userTable)
        {
            checkAccess(false);
            try
            {
                using (UserSQLiteDbWrapper userSQLiteDbWrapper = new UserSQLiteDbWrapper(mDbConnection))
                {
                    userTable = userSQLiteDbWrapper.readAllUserNames();
                }
            }
            catch (PermissionSourceException)
            {
                throw;
            }
            catch (Exception e)
            {
                throw new PermissionSourceReadFailedException(mDbConnection.DataSource,e);
            }
        }

        /// <summary>
        /// Replaces the whole table: the old table is dropped, recreated without an index, refilled
        /// name by name, and only then given its unique index, all before one commit.
        /// </summary>
        public void writeUserTable(UserTable toWriteUserTable)
        {
            if (toWriteUserTable == null)
            {
                throw new ArgumentNullException("toWriteUserTable");
            }
            checkAccess(true);
            try
            {
                using (SQLiteTransaction tran = mDbConnection.BeginTransactionWithRetry())
                {
                    using (UserSQLiteDbWrapper userSQLiteDbWrapper = new UserSQLiteDbWrapper(mDbConnection))
                    {
                        userSQLiteDbWrapper.dropTable();
                        userSQLiteDbWrapper.createTable(false);

                        // insert the user names
                        UserName[] userNames = toWriteUserTable.getAllNames();
                        foreach (UserName userName in userNames)
                        {
                            userSQLiteDbWrapper.addUserName(userName);
                        }

                        // Building the unique index after the inserts means duplicate names in
                        // toWriteUserTable make this call fail, so the commit is skipped and the
                        // drop and inserts are not kept.
                        userSQLiteDbWrapper.createIndex();
                    }

                    // BlockTimer wraps only the commit, labelled with the current method's
                    // signature.
                    using (new BlockTimer(MethodBase.GetCurrentMethod() + " calling SQLiteTransaction.Commit()"))
                    {
                        tran.CommitWithRetry();
                    }
                }
            }
            catch (PermissionSourceException)
            {
                throw;
            }
            catch (Exception e)
            {
                throw new PermissionSourceWriteFailedException(mDbConnection.DataSource,e);
            }
        }

        /// <summary>
        /// Adds one name if it is not already stored and returns whether it did; for example,
        /// appending the same name twice returns true and then false.
        /// </summary>
        public bool appendUserName(UserName toWriteUserName)
        {
            if (toWriteUserName == null)
            {
                throw new ArgumentNullException("toWriteUserName");
            }

            // Names for which isNoOne is true are rejected before any database access.
            if (toWriteUserName.isNoOne())
            {
                throw new ArgumentException("toWriteUserName is null or empty");
            }
            
            checkAccess(true);
            try
            {
                using (SQLiteTransaction tran = mDbConnection.BeginTransactionWithRetry())
                {
                    bool userNameAppended = false;
                    using (UserSQLiteDbWrapper userSQLiteDbWrapper = new UserSQLiteDbWrapper(mDbConnection))
                    {
                        // The lookup and the insert share one transaction, so they are committed
                        // together.
                        if (!userSQLiteDbWrapper.containUserName(toWriteUserName))
                        {
                            userSQLiteDbWrapper.addUserName(toWriteUserName);
                            userNameAppended = true;
                        }
                    }
                    // Committed even when nothing was inserted, so the transaction ends the same
                    // way on both paths.
                    tran.CommitWithRetry();
                    return userNameAppended;
                }
            }
            catch (PermissionSourceException)
            {
                throw;
            }
            catch (Exception e)
            {
                throw new PermissionSourceWriteFailedException(mDbConnection.DataSource,e);
            }
        }
    }
}
