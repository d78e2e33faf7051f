/*
 * Checks that a second connection to the same SQLite file waits for a first connection's open
 * write transaction instead of failing, then gets its own transaction once that one commits. Both
 * managers share a throwaway database in a fresh temp folder. Trace output is captured so the test
 * can also confirm that a lock retry was logged.
 */
using System;
using System.Data.SQLite;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.RevitServer.Enterprise.Common.ClientServer.Helper.SQLite;
using Xunit;

namespace RS.Enterprise.Common.ClientServer.Tests
{
    public class SQLiteRetryTests
    {
        [Fact]
        public async Task BlockedConnectionGetsItsTransactionOnceTheWriterCommits()
        {
            string folder = Path.Combine(Path.GetTempPath(), "sqlretry_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            string connectionString = "Data Source=" + Path.Combine(folder, "retry.db");
            try
            {
                using (TraceCapture capture = new TraceCapture())
                using (SQLiteConnectionManager first = new SQLiteConnectionManager(connectionString))
                using (SQLiteConnectionManager second = new SQLiteConnectionManager(connectionString))
                {
                    SQLiteTransaction writing = first.BeginTransactionWithRetry();
                    using (SQLiteCommand command = new SQLiteCommand("CREATE TABLE T (Id INTEGER)", first.Connection, writing))
                    {
                        // Creating the table inside this transaction keeps a write lock held until
                        // the commit below.
                        command.ExecuteNonQueryWithRetry();
                    }

                    // This runs on another thread because the call is expected to block, and the
                    // test thread must stay free to commit the writer.
                    Task<SQLiteTransaction> waiting = Task.Run(() => second.BeginTransactionWithRetry());
                    Thread.Sleep(2500); // longer than the connection's 1 second busy timeout
                    // A call still pending here has retried past its busy timeout rather than
                    // throwing.
                    Assert.False(waiting.IsCompleted);
                    writing.CommitWithRetry();

                    using (SQLiteTransaction got = await waiting)
                    using (SQLiteCommand command = new SQLiteCommand("INSERT INTO T VALUES (1)", second.Connection, got))
                    {
                        Assert.Equal(1, command.ExecuteNonQueryWithRetry());
                        got.CommitWithRetry();
                    }
                    Assert.NotNull(capture.LineWith("SQLite: Cannot acquire lock."));
                }
            }
            finally
            {
                // Pooled connections can keep the database file open, so the pools are cleared
                // before the folder is deleted.
                SQLiteConnection.ClearAllPools();
                Directory.Delete(folder, true);
            }
        }
    }
}
