/*
 * Exercises the SQLite-backed permission sources (element, element data, workset, workset data,
 * user and request) by creating each database in a temporary folder, writing records and reading
 * them back through each query method. Every test opens its source through Open, which always uses
 * SourceOption.CreateNew, and closes it in a finally block before Dispose deletes the folder.
 * xUnit builds a new instance for each test, so each test gets its own folder. The database file
 * name joins the source type and the format version, so different source types never share a file.
 * Two tests reopen an existing file by path with SourceOption.Open, to check a schema upgrade and
 * read-only behaviour.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.RevitServer.Enterprise.Common.ClientServer.DataContract.Model;
using Autodesk.RevitServer.Enterprise.Common.ClientServer.PermissionSource;
using Autodesk.RevitServer.Enterprise.Common.ClientServer.PermissionSource.Exceptions;
using Autodesk.RevitServer.Enterprise.Common.ClientServer.PermissionSource.SQLiteDbSource;
using Xunit;

namespace RS.Enterprise.Common.ClientServer.Tests
{
    public class PermissionSQLiteDbSourceTests : IDisposable
    {
        /// <summary>
        /// User ids 0 and 1 are shared by every test as two distinct owners; only their inequality
        /// and identity matter to the asserts.
        /// </summary>
        private static readonly UserId sAlice = new UserId(0);
        private static readonly UserId sBob = new UserId(1);
        /// <summary>
        /// A new GUID in "N" format (32 hex digits, no hyphens) gives each test instance a folder
        /// that no other test run can reuse.
        /// </summary>
        private readonly string mFolder = Path.Combine(Path.GetTempPath(), "sqlitesrc_" + Guid.NewGuid().ToString("N"));

        public PermissionSQLiteDbSourceTests()
        {
            // The folder must exist before any Open call, because Open only builds a file path
            // inside it.
            Directory.CreateDirectory(mFolder);
        }

        public void Dispose()
        {
            // The recursive delete removes the folder together with every database file the test
            // created.
            Directory.Delete(mFolder, true);
        }

        /// <summary>
        /// Builds the path as folder/&lt;type name&gt;&lt;version&gt;.db; for example,
        /// UserSQLiteDbSource with Version_0_2 gives UserSQLiteDbSourceVersion_0_2.db. The last
        /// test reopens that exact name. The final argument is false here and true in that test,
        /// where a write then throws.
        /// </summary>
        private T Open<T>(T source, PermissionsFormatVersion version) where T : IPermissionSource
        {
            source.openPermissionSource(Path.Combine(mFolder, typeof(T).Name + version + ".db"), version, SourceOption.CreateNew, false);
            return source;
        }

        private static ElementPermissionId ElemId(int id)
        {
            // A fresh GUID is made on each call, so ids from separate calls differ in their GUID
            // part even when the integer is the same.
            return new ElementPermissionId(new GUIDValue(Guid.NewGuid()), new OriginalElementId(id));
        }

        private static PermissionRecord Elem(ElementPermissionId id, UserId owner, int episode)
        {
            // The same user is passed in both user positions of the extended info.
            return new PermissionRecord(id, new ElementPermissionInfoExt(new EpisodeId(episode), owner, owner));
        }

        private static WorksetPermissionId WsId()
        {
            return new WorksetPermissionId(new GUIDValue(Guid.NewGuid()));
        }

        [Fact]
        public void ElementPermissions2012WriteUpdateAndReadBack()
        {
            ElementPermissionSQLiteDbSource source = Open(new ElementPermissionSQLiteDbSource(), PermissionsFormatVersion.Version_0_2);
            try
            {
                ElementPermissionId a = ElemId(1), b = ElemId(2), c = ElemId(3), d = ElemId(4);
                // Transaction 1 stores a and b owned by Alice and c owned by Bob, all at episode
                // 1.
                source.writeAllRecords(new TransactionId(1), new[] { Elem(a, sAlice, 1), Elem(b, sAlice, 1), Elem(c, sBob, 1) });
                PermissionRecord aByBob = Elem(a, sBob, 2);
                // Transaction 2 updates a to Bob at episode 2, adds d and deletes b. The argument
                // order is updated, then added, then deleted.
                source.writeRecords(new TransactionId(2), new[] { aByBob }, new[] { Elem(d, sBob, 2) }, new[] { Elem(b, sAlice, 1) });

                List<PermissionRecord> all = new List<PermissionRecord>();
                // Four ids were written, and the count is 4 even though b is deleted, so b is
                // still counted after deletion.
                Assert.Equal(4, source.readAll(all));
                // a comes first and is in its transaction-2 form, so an update replaces the record
                // rather than appending a second one.
                Assert.Equal(aByBob, all[0]);
                bool bDeleted;
                Assert.Equal(Elem(c, sBob, 1), source.readRecord(c, out bDeleted));
                Assert.False(bDeleted);

                List<PermissionRecord> read = new List<PermissionRecord>(), deleted = new List<PermissionRecord>();
                // ElemId(5) was never written, so it lands in neither list. a goes to read and b
                // goes to deleted.
                source.readRecords(new[] { a, b, ElemId(5) }, read, deleted);
                Assert.Equal(new[] { aByBob }, read);
                Assert.Equal(b, Assert.Single(deleted).PermElementId);

                List<PermissionRecord> updated = new List<PermissionRecord>(), deletedSince = new List<PermissionRecord>();
                // Asks for changes made after transaction 1. The update of a and the addition of d
                // (both in transaction 2) are returned, while c, written only in transaction 1, is
                // not.
                source.readRecords(new TransactionId(1), updated, deletedSince);
                Assert.Equal(new[] { aByBob, Elem(d, sBob, 2) }, updated);
                Assert.Equal(b, Assert.Single(deletedSince).PermElementId);
            }
            finally
            {
                source.closePermissionSource();
            }
        }

        [Fact]
        public void ElementPermissions2011ReadUpdatedSinceAnEpisode()
        {
            ElementPermissionSQLiteDbSource source = Open(new ElementPermissionSQLiteDbSource(), PermissionsFormatVersion.Revit2011);
            try
            {
                ElementPermissionId a = ElemId(1), b = ElemId(2), c = ElemId(3), old = ElemId(4);
                PermissionRecord checkedOut = new PermissionRecord(a, new ElementPermissionInfo(sAlice, new EpisodeId(2)));
                PermissionRecord returned = new PermissionRecord(b, new ElementPermissionInfo(UserId.NoOne, new EpisodeId(2)));
                source.writeAllRecords(new TransactionId(1), new[] { checkedOut, returned,
                    new PermissionRecord(c, new ElementPermissionInfo(UserId.NoOne, new EpisodeId(3))),
                    new PermissionRecord(old, new ElementPermissionInfo(UserId.NoOne, new EpisodeId(1))) });
                // Passing null for the updated and added arrays is accepted; only c is deleted
                // here.
                source.writeRecords(new TransactionId(2), null, null, new[] { new PermissionRecord(c, new ElementPermissionInfo(UserId.NoOne, new EpisodeId(3))) });

                List<PermissionRecord> checkedOutRead = new List<PermissionRecord>(), updated = new List<PermissionRecord>();
                List<ElementPermissionId> deleted = new List<ElementPermissionId>();
                // From episode 1: a is owned by Alice, so it goes to checkedOutRead. b has no
                // owner and episode 2 > 1, so it goes to updated. c was deleted, so only its id
                // goes to deleted. The episode test is strictly greater.
                source.readUpdatedRecords(new EpisodeId(1), checkedOutRead, updated, deleted);
                Assert.Equal(new[] { checkedOut }, checkedOutRead);
                Assert.Equal(new[] { returned }, updated);
                Assert.Equal(new[] { c }, deleted);
            }
            finally
            {
                source.closePermissionSource();
            }
        }

        [Fact]
        public void ElementDataReadByWorksetAndOwnerUpdateAndDelete()
        {
            ElementPermissionDataSQLiteDbSource source = Open(new ElementPermissionDataSQLiteDbSource(), PermissionsFormatVersion.Version_0_2);
            try
            {
                WorksetPermissionId ws1 = WsId(), ws2 = WsId();
                ElementPermissionId a = ElemId(1), b = ElemId(2), c = ElemId(3);
                // Every record is built at episode 1 for both the permission info and the trailing
                // episode, so only the id, owner and workset vary.
                Func<ElementPermissionId, UserId, WorksetPermissionId, ElementPermissionRecord> record = (id, owner, ws) =>
                    new ElementPermissionRecord(id, new ElementPermissionInfoExt(new EpisodeId(1), owner, owner), ws, new EpisodeId(1));
                source.writeElementRecords(new TransactionId(1), new[] { record(a, sAlice, ws1), record(b, sBob, ws1), record(c, sAlice, ws2) }, null, null);

                List<ElementPermissionRecord> inWs1 = new List<ElementPermissionRecord>(), byAlice = new List<ElementPermissionRecord>();
                source.readElementRecords(ws1, inWs1);
                source.readElementRecordsByOwner(sAlice, byAlice);
                // Results come back in insertion order: ws1 holds a and b, and Alice owns a and c.
                Assert.Equal(new[] { a, b }, inWs1.Select(r => r.ElementPermissionId));
                Assert.Equal(new[] { a, c }, byAlice.Select(r => r.ElementPermissionId));

                // The update changes both the owner (to Bob) and the workset (to ws2) of a.
                source.updateElementRecords(new TransactionId(2), new[] { record(a, sBob, ws2) });
                source.writeElementRecords(new TransactionId(3), null, null, new[] { b });
                List<ElementPermissionRecord> all = new List<ElementPermissionRecord>();
                // readAllElements counts only the live records a and c. b, deleted by id in
                // transaction 3, is not counted.
                Assert.Equal(2, source.readAllElements(all));
                Assert.Equal(new[] { a, c }, all.Select(r => r.ElementPermissionId));
                Assert.Equal(sBob, all[0].PermissionRecord.PermInfo.Owner);
                Assert.Equal(ws2, all[0].WorksetPermissionId);
                // A deleted element record reads back as null instead of being flagged.
                Assert.Null(source.readElementRecord(b));
            }
            finally
            {
                source.closePermissionSource();
            }

            // an element table of the 2012 schema gets the workset and creation date columns when the data source opens it
            ElementPermissionId old = ElemId(4);
            // The file is created by the plain element source in the 2012 schema; SourcePath later
            // returns that same path for reopening.
            ElementPermissionSQLiteDbSource oldSource = Open(new ElementPermissionSQLiteDbSource(), PermissionsFormatVersion.Version_0_2);
            oldSource.writeAllRecords(new TransactionId(1), new[] { Elem(old, sBob, 1) });
            oldSource.closePermissionSource();
            ElementPermissionDataSQLiteDbSource upgraded = new ElementPermissionDataSQLiteDbSource();
            // SourceOption.Open reuses the existing file instead of creating it anew.
            upgraded.openPermissionSource(oldSource.SourcePath, PermissionsFormatVersion.Version_0_2, SourceOption.Open, false);
            try
            {
                List<ElementPermissionRecord> upgradedRecords = new List<ElementPermissionRecord>();
                Assert.Equal(1, upgraded.readAllElements(upgradedRecords));
                // The upgrade keeps the permission part of the old row unchanged.
                Assert.Equal(Elem(old, sBob, 1), upgradedRecords[0].PermissionRecord);
            }
            finally
            {
                upgraded.closePermissionSource();
            }
        }

        [Fact]
        public void WorksetsWriteAllUpsertDeleteAndReadByIds()
        {
            WorksetPermissionSQLiteDbSource source = Open(new WorksetPermissionSQLiteDbSource(), PermissionsFormatVersion.Version_0_2);
            try
            {
                WorksetPermissionId w1 = WsId(), w2 = WsId(), w3 = WsId(), unknown = WsId();
                // Workset sources take no transaction ids; writeAllRecords stores w1 (Alice) and
                // w2 (Bob).
                source.writeAllRecords(new[] { new PermissionRecord(w1, new WorksetPermissionInfo(sAlice)), new PermissionRecord(w2, new WorksetPermissionInfo(sBob)) });
                // writeRecords inserts or replaces: w2 is overwritten with Alice as owner, and w3
                // is added.
                source.writeRecords(new[] { new PermissionRecord(w2, new WorksetPermissionInfo(sAlice)), new PermissionRecord(w3, new WorksetPermissionInfo(sBob)) });
                source.deleteRecords(new[] { w1 });

                List<PermissionRecord> read = new List<PermissionRecord>();
                List<WorksetPermissionId> unread = new List<WorksetPermissionId>();
                // The return value counts only found ids (2). The unknown id goes to the unread
                // list.
                Assert.Equal(2, source.readRecords(new[] { w2, w3, unknown }, read, unread));
                Assert.Equal(new[] { new PermissionRecord(w2, new WorksetPermissionInfo(sAlice)), new PermissionRecord(w3, new WorksetPermissionInfo(sBob)) }, read);
                Assert.Equal(new[] { unknown }, unread);
                // A deleted workset reads back as null.
                Assert.Null(source.readRecord(w1));
            }
            finally
            {
                source.closePermissionSource();
            }
        }

        [Fact]
        public void WorksetDataReadAllHidesDeletedAndUnowned()
        {
            WorksetPermissionDataSQLiteDbSource source = Open(new WorksetPermissionDataSQLiteDbSource(), PermissionsFormatVersion.Version_0_2);
            try
            {
                WorksetPermissionId owned = WsId(), deleted = WsId(), unowned = WsId(), removed = WsId();
                // The integer is used for both the workset id and the episode, so record(deleted,
                // sBob, 5, true) sets both to 5.
                Func<WorksetPermissionId, UserId, int, bool, WorksetPermissionRecord> record = (id, owner, ws, isDeleted) =>
                    new WorksetPermissionRecord(id, new WorksetPermissionInfo(owner), new WorksetId(ws), new EpisodeId(ws), isDeleted);
                source.writeWorksetRecords(new[] { record(owned, sAlice, 1, false), record(deleted, sBob, 2, false),
                    record(unowned, UserId.NoOne, 3, false), record(removed, sAlice, 4, false) }, null, null);
                // The update keeps the row but flags it deleted and moves it to workset and
                // episode 5.
                source.updateWorksetRecords(new[] { record(deleted, sBob, 5, true) });
                // Deleting by id removes the row entirely, unlike the deleted flag set above.
                source.writeWorksetRecords(null, null, new[] { removed });

                List<PermissionRecord> visible = new List<PermissionRecord>();
                // readAll keeps only owned. deleted is flagged, unowned belongs to UserId.NoOne,
                // and removed no longer exists.
                source.readAll(visible);
                Assert.Equal(owned, Assert.Single(visible).PermElementId);

                List<WorksetPermissionRecord> all = new List<WorksetPermissionRecord>();
                // readAllWorksets returns 3: owned, deleted and unowned. The flagged row is
                // included and only the removed one is absent.
                Assert.Equal(3, source.readAllWorksets(all));
                WorksetPermissionRecord read = source.readWorksetRecord(deleted);
                Assert.True(read.IsDeleted);
                Assert.Equal(5, read.WorksetId.asInteger());
                Assert.Equal(5, read.LastDataModificationDate.asInteger());
            }
            finally
            {
                source.closePermissionSource();
            }
        }

        [Fact]
        public void UserTableWriteReadAndAppend()
        {
            UserSQLiteDbSource source = Open(new UserSQLiteDbSource(), PermissionsFormatVersion.Version_0_2);
            try
            {
                UserTable table = new UserTable();
                // addName hands out the ids that are stored with the names.
                UserId alice = table.addName(new UserName("alice"));
                UserId bob = table.addName(new UserName("bob"));
                source.writeUserTable(table);

                UserTable read;
                source.readUserTable(out read);
                Assert.Equal(new[] { "alice", "bob" }, read.getAllNames().Select(n => n.asString()));
                // Adding an existing name to the table that was read back returns its stored id
                // rather than a new one, so ids survive a round trip.
                Assert.Equal(bob, read.addName(new UserName("bob")));

                // appendUserName returns true for a new name and false for a name already stored.
                Assert.True(source.appendUserName(new UserName("carol")));
                Assert.False(source.appendUserName(new UserName("alice")));
                source.readUserTable(out read);
                // An appended name goes after the existing ones.
                Assert.Equal(new[] { "alice", "bob", "carol" }, read.getAllNames().Select(n => n.asString()));
            }
            finally
            {
                source.closePermissionSource();
            }
        }

        [Theory]
        [InlineData(PermissionsFormatVersion.Revit2011)]
        [InlineData(PermissionsFormatVersion.Version_0_2)]
        public void RequestsWriteReadAndAppend(PermissionsFormatVersion version)
        {
            RequestSQLiteDbSource source = Open(new RequestSQLiteDbSource(), version);
            try
            {
                ElementPermissionId a = ElemId(1), b = ElemId(2);
                PermissionRequestId requestId = new PermissionRequestId(new GUIDValue(Guid.NewGuid()));
                RequestsPack pack = new RequestsPack();
                // One request by Bob, with timestamp 77, for elements a and b.
                pack.Requests.Add(new ElementPermissionRequest(requestId, sBob, new TimeStamp(77), new ElementPermissionIdSet { a, b }));
                pack.ReadableElementInfoMap.Add(a, new ReadableElementInfo(new ElementId(10), new WorksetId(3), sAlice));
                source.writeAll(pack);

                RequestsPack read = new RequestsPack();
                // The count is the number of requests (1), not the number of element ids.
                Assert.Equal(1, source.readAll(read));
                ElementPermissionRequest request = Assert.Single(read.Requests);
                Assert.Equal(requestId, request.RequestId);
                Assert.Equal(sBob, request.UserId);
                Assert.Equal(77UL, request.CreationTimeStamp.asUlong());
                Assert.Equal(new[] { a, b }, request.ElementIdSet);
                if (version >= PermissionsFormatVersion.Version_0_2)
                {
                    ReadableElementInfo info = read.ReadableElementInfoMap[a];
                    Assert.Equal(10, info.ElementId.asInteger());
                    Assert.Equal(3, info.WorksetId.asInteger());
                    Assert.Equal(sAlice, info.UserId);
                }
                else
                {
                    Assert.Empty(read.ReadableElementInfoMap);
                }

                RequestsPack again = new RequestsPack();
                again.Requests.Add(new ElementPermissionRequest(requestId, sAlice, new TimeStamp(78), new ElementPermissionIdSet { b }));
                Assert.False(source.appendRequests(again));

                PermissionRequestId appendedId = new PermissionRequestId(new GUIDValue(Guid.NewGuid()));
                RequestsPack appended = new RequestsPack();
                appended.Requests.Add(new ElementPermissionRequest(appendedId, sAlice, new TimeStamp(79), new ElementPermissionIdSet { b }));
                PermissionRequestId emptyId = new PermissionRequestId(new GUIDValue(Guid.NewGuid()));
                // A request with an empty element set is stored and read back with an empty set.
                appended.Requests.Add(new ElementPermissionRequest(emptyId, sAlice, new TimeStamp(80), new ElementPermissionIdSet()));
                appended.ReadableElementInfoMap.Add(b, new ReadableElementInfo(new ElementId(20), new WorksetId(4), sBob));
                Assert.True(source.appendRequests(appended));
                read = new RequestsPack();
                Assert.Equal(3, source.readAll(read));
                Assert.Equal(new[] { requestId, appendedId, emptyId }, read.Requests.Select(r => r.RequestId));
                Assert.Empty(read.Requests[2].ElementIdSet);
                // Under Version_0_2 the map holds a and b. Revit2011 stores none.
                Assert.Equal(version >= PermissionsFormatVersion.Version_0_2 ? 2 : 0, read.ReadableElementInfoMap.Count);
            }
            finally
            {
                source.closePermissionSource();
            }
        }

        [Fact]
        public void MissingDatabaseIsNotFoundAndReadOnlySourceRefusesWrites()
        {
            string path = Path.Combine(mFolder, "missing.db");
            // missing.db is never created, so opening with SourceOption.Open throws instead of
            // creating it.
            Assert.Throws<PermissionSourceNotFoundException>(() =>
                new ElementPermissionSQLiteDbSource().openPermissionSource(path, PermissionsFormatVersion.Version_0_2, SourceOption.Open, false));

            Open(new UserSQLiteDbSource(), PermissionsFormatVersion.Version_0_2).closePermissionSource();
            UserSQLiteDbSource source = new UserSQLiteDbSource();
            source.openPermissionSource(Path.Combine(mFolder, "UserSQLiteDbSourceVersion_0_2.db"), PermissionsFormatVersion.Version_0_2, SourceOption.Open, true);
            try
            {
                Assert.Throws<PermissionSourceOutOfLockException>(() => source.appendUserName(new UserName("dave")));
            }
            finally
            {
                source.closePermissionSource();
            }
        }
    }
}
