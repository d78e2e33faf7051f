namespace Autodesk.RevitServer.Enterprise.Common.ClientServer.Helper.SQLite
{
    using System;
    using System.Data;
    using System.Data.SQLite;
    using System.Threading;

    using Autodesk.RevitServer.Enterprise.Common.ClientServer.Helper.Logging;

    public static class SQLiteExtensions
    {
        /// <summary>
        /// Begins a new database transaction with the error retry mechanism.
        /// </summary>
        public static SQLiteTransaction BeginTransactionWithRetry(this SQLiteConnection connection)
        {
            // Binding to a delegate lets ExecuteRetry call any of these operations through
            // DynamicInvoke.
            delSQLiteTransaction delegateMethod = connection.BeginTransaction;
            return ((SQLiteTransaction)ExecuteRetry(delegateMethod));
        }

        /// <summary>
        /// Commit SQLiteTransaction with the error retry mechanism.
        /// </summary>
        public static void CommitWithRetry(this SQLiteTransaction transaction)
        {
            delVoid delegateMethod = transaction.Commit;
            ExecuteRetry(delegateMethod);
        }

        /// <summary>
        /// Rollback SQLiteTransaction with the error retry mechanism.
        /// </summary>
        public static void RollbackWithRetry(this SQLiteTransaction transaction)
        {
            delVoid delegateMethod = transaction.Rollback;
            ExecuteRetry(delegateMethod);
        }

        /// <summary>
        /// Executes SQLiteCommand with the error retry mechanism.
        /// </summary>
        public static Int32 ExecuteNonQueryWithRetry(this SQLiteCommand command)
        {
            delInt delegateMethod = command.ExecuteNonQuery;
            return (Int32)ExecuteRetry(delegateMethod);
        }

        /// <summary>
        /// Executes an SQL statement with the error retry mechanism.
        /// </summary>
        public static SQLiteDataReader ExecuteReaderWithRetry(this SQLiteCommand command)
        {
            delSQLiteDataReader delegateMethod = command.ExecuteReader;
            return ((SQLiteDataReader)ExecuteRetry(delegateMethod));
        }

        /// <summary>
        /// Executes an SQL statement with the error retry mechanism.
        /// </summary>
        public static SQLiteDataReader ExecuteReaderWithRetry(this SQLiteCommand command, CommandBehavior behavior)
        {
            // The generic delegate selects the ExecuteReader(CommandBehavior) overload. The
            // behavior is passed through argList.
            delSQLiteDataReaderS<CommandBehavior> delegateMethod = command.ExecuteReader;
            return ((SQLiteDataReader)ExecuteRetry(delegateMethod, behavior));
        }

        /// <summary>
        /// Executes the query, and returns the first column of the first row in the result set returned by the query. Extra columns or rows are ignored with the error retry mechanism.
        /// </summary>
        public static object ExecuteScalarWithRetry(this SQLiteCommand command)
        {
            delObject delegateMethod = command.ExecuteScalar;
            return ExecuteRetry(delegateMethod);
        }

        /// <summary>
        /// Each delegate type fixes a signature, so overloaded method groups such as ExecuteReader
        /// bind unambiguously.
        /// </summary>
        public delegate SQLiteTransaction delSQLiteTransaction();

        public delegate void delVoid();

        public delegate Int32 delInt();

        public delegate SQLiteDataReader delSQLiteDataReader();

        public delegate SQLiteDataReader delSQLiteDataReaderS<S>(S s);

        public delegate object delObject();


        /// <summary>
        /// Executes a specified operation withe the error retry mechanism.
        /// </summary>
        /// <param name="operationDelegate">Delegate of a target method to be executed with mechanism.</param>
        /// <param name="argList">List of the target method parameters.</param>
        private static object ExecuteRetry(MulticastDelegate operationDelegate, params object[] argList)
        {
            // The check is retryCount++ > maxRetry, so the 52nd consecutive Busy failure throws,
            // after 51 waits of 200 ms (about 10.2 s of sleep).
            int maxRetry = 50; // try executing up to 50 times (= up to 10 seconds)
            int retryCount = 0;

            object result;
            while (true)
            {
                try
                {
                    // DynamicInvoke wraps anything thrown by the target in a
                    // TargetInvocationException. That is why the handler inspects InnerException.
                    result = operationDelegate.DynamicInvoke(argList);
                    break; // execution successful, exit loop
                }
                catch (Exception ex)
                {
                    // Retrieve the inner exception.
                    Exception innerEx = ex.InnerException;
                    if (innerEx != null)
                    {
                        if (innerEx is SQLiteException)
                        {
                            SQLiteException sqLiteEx = innerEx as SQLiteException;
                            // Only Busy is retried. Every other error, SQLite or not, is thrown at
                            // once.
                            if (sqLiteEx.ResultCode == SQLiteErrorCode.Busy)
                            {
                                // Reached the maximum number of failed retry attempts.
                                if (retryCount++ > maxRetry)
                                {
                                    // Throwing the unwrapped exception lets callers catch
                                    // SQLiteException rather than TargetInvocationException. Its
                                    // original stack trace is replaced.
                                    throw innerEx;
                                }

                                // The sleep blocks the calling thread. An unnamed thread logs an
                                // empty name.
                                LogUtils.LogMessage("SQLite: Cannot acquire lock. Thread " + Thread.CurrentThread.Name + " busy. Retry:" + retryCount); Thread.Sleep(200); // wait 200 ms before next attempt
                            }
                            else
                            {
                                // This is not expected SQLiteException, throw it now.
                                throw innerEx;
                            }
                        }
                        else
                        {
                            // This is not SQLiteException, throw it now.
                            throw innerEx;
                        }
                    }
                    else
                    {
                        // InnerException is null, throw the original exception.
                        throw;
                    }
                }
            }

            // Holds the target's return value; for void delegates it is null.
            return result;
        }
    }
}
