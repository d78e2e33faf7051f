/*
 * Writes and reads the element, workset, user and request permission files and the permissions
 * data snapshot, using files in a per-test temporary folder. Most cases write through one opened
 * source, close it, then reopen it read-only to check what persisted. Open wraps
 * openPermissionSource so that a source can be opened and used in one using statement. Writes need
 * a source opened with bReadOnly false, and a source can be reopened after closePermissionSource.
 * Theories run the element and request cases for both V1 and Version_0_2, where the stored fields
 * differ.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Autodesk.RevitServer.Enterprise.Common.ClientServer.DataContract.Model;
using Autodesk.RevitServer.Enterprise.Common.ClientServer.PermissionSource;
using Autodesk.RevitServer.Enterprise.Common.ClientServer.PermissionSource.Exceptions;
using Autodesk.RevitServer.Enterprise.Common.ClientServer.PermissionSource.FileSource;
using Xunit;

namespace RS.Enterprise.Common.ClientServer.Tests
{
    public class PermissionFileSourceTests : IDisposable
    {
        /// <summary>
        /// Static, so every Elem(id) shares one episode GUID and ids built in different places
        /// compare equal.
        /// </summary>
        private static readonly GUIDValue sEpisode = new GUIDValue(Guid.NewGuid());
        private readonly string mFolder = Path.Combine(Path.GetTempPath(), "rs-permfile-" + Guid.NewGuid().ToString("N"));

        public PermissionFileSourceTests()
        {
            Directory.CreateDirectory(mFolder);
        }

        public void Dispose()
        {
            Directory.Delete(mFolder, true);
        }

        private static ElementPermissionId Elem(int id)
        {
            return new ElementPermissionId(sEpisode, new OriginalElementId(id));
        }

        /// <summary>
        /// V1 stores an owner and a grant episode; other formats use the extended info, with the
        /// episode first and a fixed third user 7.
        /// </summary>
        private static PermissionRecord ElemRecord(PermissionsFormatVersion version, int id, short owner, int grantDate)
        {
            PermissionInfo info = version == PermissionsFormatVersion.V1
                ? new ElementPermissionInfo(new UserId(owner), new EpisodeId(grantDate))
                : new ElementPermissionInfoExt(new EpisodeId(grantDate), new UserId(owner), new UserId(7));
            return new PermissionRecord(Elem(id), info);
        }

        private static PermissionRecord WorksetRecord(WorksetPermissionId id, short owner)
        {
            return new PermissionRecord(id, new WorksetPermissionInfo(new UserId(owner)));
        }

        /// <summary>
        /// Generic, so the caller keeps the concrete source type; it returns the same instance, now
        /// open.
        /// </summary>
        private static T Open<T>(T source, string path, PermissionsFormatVersion version, SourceOption option, bool bReadOnly) where T : PermissionFileSource
        {
            source.openPermissionSource(path, version, option, bReadOnly);
            return source;
        }

        [Theory]
        [InlineData(PermissionsFormatVersion.V1)]
        [InlineData(PermissionsFormatVersion.Version_0_2)]
        public void ElementPermissionFileKeepsRecordsAcrossReopen(PermissionsFormatVersion version)
        {
            string path = Path.Combine(mFolder, "elements.per");
            PermissionRecord kept = ElemRecord(version, 1, 2, 10);
            PermissionRecord added = ElemRecord(version, 2, 3, 11);
            // Its grant date is the deleted-from-central episode, which readRecord reports through
            // bDeleted.
            PermissionRecord deleted = ElemRecord(version, 3, 2, EpisodeId.DeletedFromCentralEpisodeId.asInteger());
            using (ElementPermissionFileSource source = Open(new ElementPermissionFileSource(), path, version, SourceOption.CreateNew, false))
            {
                source.writeAllRecords(new TransactionId(1), new List<PermissionRecord> { ElemRecord(version, 9, 1, 1) });
                // writeAllRecords replaces the whole content, so element 9 from transaction 1 is
                // gone after this call.
                source.writeAllRecords(new TransactionId(2), new List<PermissionRecord> { kept, deleted });
                // writeRecords with only its second list set adds a record beside the existing
                // ones.
                source.writeRecords(new TransactionId(3), null, new List<PermissionRecord> { added }, null);
            }

            using (ElementPermissionFileSource source = Open(new ElementPermissionFileSource(), path, version, SourceOption.Open, true))
            {
                List<PermissionRecord> all = new List<PermissionRecord>();
                // readAll fills the list and returns the record count.
                Assert.Equal(3, source.readAll(all));
                // Records come back ordered by element id 1, 2, 3, not in the order they were
                // written.
                Assert.Equal(new[] { kept, added, deleted }, all);

                bool bDeleted;
                Assert.Equal(added, source.readRecord(Elem(2), out bDeleted));
                Assert.False(bDeleted);
                Assert.Equal(deleted, source.readRecord(Elem(3), out bDeleted));
                Assert.True(bDeleted);

                List<PermissionRecord> read = new List<PermissionRecord>();
                List<PermissionRecord> gone = new List<PermissionRecord>();
                // Element 1 is live, element 3 is deleted, and element 4 was never written.
                source.readRecords(new[] { Elem(1), Elem(3), Elem(4) }, read, gone);
                Assert.Equal(new[] { kept }, read);
                // the 2012 format (V1) reports an element missing from the file as deleted; later formats leave it out
                if (version == PermissionsFormatVersion.V1)
                {
                    Assert.Equal(new[] { Elem(3), Elem(4) }, gone.Select(r => r.PermElementId));
                    Assert.True(source.readRecord(Elem(4), out bDeleted).PermInfo.Owner.isNoOne());
                    Assert.True(bDeleted);
                }
                else
                {
                    Assert.Equal(new[] { Elem(3) }, gone.Select(r => r.PermElementId));
                    Assert.Null(source.readRecord(Elem(4), out bDeleted));
                }
            }

            using (ElementPermissionFileSource source = Open(new ElementPermissionFileSource(), path, version, SourceOption.Open, false))
            {
                // An empty full write under transaction 4 clears the file, as the count of 0 below
                // shows.
                source.writeAllRecords(new TransactionId(4), new List<PermissionRecord>());
            }

            using (ElementPermissionFileSource source = Open(new ElementPermissionFileSource(), path, version, SourceOption.Open, true))
            {
                Assert.Equal(0, source.readAll(new List<PermissionRecord>()));
            }
        }

        [Fact]
        public void WorksetPermissionFileWritesMergesDeletesAndReadsBack()
        {
            string path = Path.Combine(mFolder, "worksets.per");
            WorksetPermissionId w1 = new WorksetPermissionId(new GUIDValue(Guid.NewGuid()));
            WorksetPermissionId w2 = new WorksetPermissionId(new GUIDValue(Guid.NewGuid()));
            WorksetPermissionId w3 = new WorksetPermissionId(new GUIDValue(Guid.NewGuid()));
            WorksetPermissionId w4 = new WorksetPermissionId(new GUIDValue(Guid.NewGuid()));
            // OpenOrCreate creates the file here, since it does not exist yet.
            using (WorksetPermissionFileSource source = Open(new WorksetPermissionFileSource(), path, PermissionsFormatVersion.Version_0_2, SourceOption.OpenOrCreate, false))
            {
                // a record owned by no one is not kept
                source.writeAllRecords(new List<PermissionRecord> { WorksetRecord(w1, 1), WorksetRecord(w2, 2), WorksetRecord(w3, UserId.NoOne.asShort()) });
                // Merges by id: w2's owner changes from 2 to 3 and w4 is added, while w1 stays
                // until the delete below.
                source.writeRecords(new List<PermissionRecord> { WorksetRecord(w2, 3), WorksetRecord(w4, 4) });
                source.deleteRecords(new List<WorksetPermissionId> { w1 });
            }

            using (WorksetPermissionFileSource source = Open(new WorksetPermissionFileSource(), path, PermissionsFormatVersion.Version_0_2, SourceOption.Open, true))
            {
                List<PermissionRecord> all = new List<PermissionRecord>();
                Assert.Equal(2, source.readAll(all));
                // The expected content is w2 and w4 sorted by workset id, which is the order
                // readAll returns.
                Assert.Equal(new[] { WorksetRecord(w2, 3), WorksetRecord(w4, 4) }.OrderBy(r => (WorksetPermissionId)r.PermElementId), all);

                List<PermissionRecord> read = new List<PermissionRecord>();
                List<WorksetPermissionId> unread = new List<WorksetPermissionId>();
                // The return value counts only found records; w1 (deleted) and w3 (never kept) go
                // to unread in request order.
                Assert.Equal(1, source.readRecords(new[] { w4, w1, w3 }, read, unread));
                Assert.Equal(new[] { WorksetRecord(w4, 4) }, read);
                Assert.Equal(new[] { w1, w3 }, unread);
                // readRecord returns null for the deleted workset.
                Assert.Null(source.readRecord(w1));
            }
        }

        [Fact]
        public void UserFileAppendsOnlyNewNames()
        {
            string path = Path.Combine(mFolder, "users.per");
            UserTable table = new UserTable();
            table.addName(new UserName("alice"));
            table.addName(new UserName("bob"));
            using (UserFileSource source = Open(new UserFileSource(), path, PermissionsFormatVersion.Version_0_2, SourceOption.CreateNew, false))
            {
                source.writeUserTable(table);
                Assert.True(source.appendUserName(new UserName("carol")));
                // A name already in the file returns false and is not added again.
                Assert.False(source.appendUserName(new UserName("bob")));
            }

            using (UserFileSource source = Open(new UserFileSource(), path, PermissionsFormatVersion.Version_0_2, SourceOption.Open, false))
            {
                // Appending also works on a reopened file that already holds names.
                Assert.True(source.appendUserName(new UserName("dave")));
            }

            using (UserFileSource source = Open(new UserFileSource(), path, PermissionsFormatVersion.Version_0_2, SourceOption.Open, true))
            {
                UserTable read;
                source.readUserTable(out read);
                // Names come back in the order they were written and appended.
                Assert.Equal(new[] { "alice", "bob", "carol", "dave" }, read.getAllNames().Select(n => n.asString()));
                // addName on a name the table already holds returns its existing id, 2 for the
                // third name, so ids count from 0 by position.
                Assert.Equal(2, read.addName(new UserName("carol")).asShort());
            }
        }

        /// <summary>
        /// Builds a request with a fixed time stamp of 42 and the given elements as its id set.
        /// </summary>
        private static ElementPermissionRequest Request(Guid id, short user, params ElementPermissionId[] elements)
        {
            ElementPermissionIdSet set = new ElementPermissionIdSet();
            set.AddRange(elements);
            return new ElementPermissionRequest(new PermissionRequestId(new GUIDValue(id)), new UserId(user), new TimeStamp(42), set);
        }

        [Theory]
        [InlineData(PermissionsFormatVersion.V1)]
        [InlineData(PermissionsFormatVersion.Version_0_2)]
        public void RequestFileKeepsRequestsAndRefusesDuplicates(PermissionsFormatVersion version)
        {
            string path = Path.Combine(mFolder, "requests.per");
            Guid first = Guid.NewGuid();
            RequestsPack pack = new RequestsPack();
            pack.Requests.Add(Request(first, 1, Elem(1), Elem(2)));
            pack.Requests.Add(Request(Guid.NewGuid(), 2, Elem(3)));
            pack.ReadableElementInfoMap.Add(Elem(3), new ReadableElementInfo(new ElementId(30), new WorksetId(5), new UserId(2)));
            using (RequestFileSource source = Open(new RequestFileSource(), path, version, SourceOption.CreateNew, false))
            {
                source.writeAll(pack);
                RequestsPack again = new RequestsPack();
                // A pack whose request reuses the first id is refused with false, whatever its
                // user or elements.
                again.Requests.Add(Request(first, 3));
                Assert.False(source.appendRequests(again));

                RequestsPack invalid = new RequestsPack();
                invalid.Requests.Add(Request(first, 1));
                invalid.Requests.Add(Request(first, 2));
                // Two requests sharing an id in one pack make writeAll throw ArgumentException;
                // the read below shows the file still holds the original two requests.
                Assert.Throws<ArgumentException>(() => source.writeAll(invalid));
            }

            using (RequestFileSource source = Open(new RequestFileSource(), path, version, SourceOption.Open, true))
            {
                RequestsPack read = new RequestsPack();
                Assert.Equal(2, source.readAll(read));
                // Requests compare equal to the written ones and keep their element order.
                Assert.Equal(pack.Requests, read.Requests);
                Assert.Equal(new[] { Elem(1), Elem(2) }, read.Requests[0].ElementIdSet);
                Assert.Equal(2, read.Requests[1].UserId.asShort());
                // readable element info is kept from the 2013 format on
                if (version == PermissionsFormatVersion.V1)
                {
                    Assert.Empty(read.ReadableElementInfoMap);
                }
                else
                {
                    ReadableElementInfo info = read.ReadableElementInfoMap[Elem(3)];
                    Assert.Equal(new[] { 30, 5, 2 }, new[] { info.ElementId.asInteger(), info.WorksetId.asInteger(), (int)info.UserId.asShort() });
                }
            }
        }

        /// <summary>
        /// Frames a list as its Int32 count, then each item's own serialization, then the count
        /// again, which is the layout the snapshot reader is expected to parse.
        /// </summary>
        private static void WriteItems<T>(BinaryWriter writer, params T[] items) where T : ISerializableData
        {
            writer.Write(items.Length);
            foreach (T item in items)
            {
                item.serialize(writer);
            }
            writer.Write(items.Length);
        }

        [Fact]
        public void PermissionsDataSnapshotIsReadIntoRecords()
        {
            string path = Path.Combine(mFolder, "snapshot.psd");
            UserTable users = new UserTable();
            users.addName(new UserName("alice"));
            users.addName(new UserName("bob"));
            WorksetPermissionId ws = new WorksetPermissionId(new GUIDValue(Guid.NewGuid()));
            // The workset record carries workset id 8, last modification episode 4 and the deleted
            // flag true, each checked on read.
            WorksetPermissionRecord wsRecord = new WorksetPermissionRecord(ws, new WorksetPermissionInfo(new UserId(1)), new WorksetId(8), new EpisodeId(4), true);
            // The element record carries its workset's id and creation date 2, which the read must
            // keep.
            ElementPermissionRecord elemRecord = new ElementPermissionRecord(Elem(5), new ElementPermissionInfoExt(new EpisodeId(3), new UserId(0), new UserId(1)), ws, new EpisodeId(2));
            // Unicode (UTF-16) matches the writer the user table is serialized with below.
            using (BinaryWriter writer = new BinaryWriter(File.Create(path), Encoding.Unicode))
            {
                MemoryStream userBytes = new MemoryStream();
                users.serialize(new BinaryWriter(userBytes, Encoding.Unicode));
                // The user table's byte length is written as a long both before and after its
                // bytes.
                writer.Write(userBytes.Length);
                writer.Write(userBytes.ToArray());
                writer.Write(userBytes.Length);
                // Eight lists follow: workset added, updated, deleted and erased ids, then element
                // added, updated, deleted and erased ids, which is the order the assertions below
                // read them back in.
                WriteItems(writer, wsRecord);
                WriteItems<WorksetPermissionRecord>(writer);
                WriteItems<WorksetPermissionRecord>(writer);
                WriteItems(writer, ws);
                WriteItems<ElementPermissionRecord>(writer);
                // The element record sits in the second element list, so it comes back as updated.
                WriteItems(writer, elemRecord);
                WriteItems<ElementPermissionRecord>(writer);
                WriteItems(writer, Elem(6), Elem(7));
            }

            using (PermissionsDataFileStream source = Open(new PermissionsDataFileStream(), path, PermissionsFormatVersion.Version_0_2, SourceOption.Open, true))
            {
                List<ElementPermissionRecord> addedElems = new List<ElementPermissionRecord>(), updatedElems = new List<ElementPermissionRecord>(), deletedElems = new List<ElementPermissionRecord>();
                List<ElementPermissionId> erasedElems = new List<ElementPermissionId>();
                // Each of the four lists is filled from the matching element section of the file.
                source.readAllElementPermissionRecords(addedElems, updatedElems, deletedElems, erasedElems);
                Assert.Empty(addedElems);
                Assert.Empty(deletedElems);
                ElementPermissionRecord elem = Assert.Single(updatedElems);
                Assert.Equal(elemRecord.PermissionRecord, elem.PermissionRecord);
                Assert.Equal(new object[] { ws, 2 }, new object[] { elem.WorksetPermissionId, elem.CreationDate.asInteger() });
                Assert.Equal(new[] { Elem(6), Elem(7) }, erasedElems);

                List<WorksetPermissionRecord> addedWs = new List<WorksetPermissionRecord>(), updatedWs = new List<WorksetPermissionRecord>(), deletedWs = new List<WorksetPermissionRecord>();
                List<WorksetPermissionId> erasedWs = new List<WorksetPermissionId>();
                source.readAllWorksetPermissionRecords(addedWs, updatedWs, deletedWs, erasedWs);
                WorksetPermissionRecord wsRead = Assert.Single(addedWs);
                Assert.Equal(wsRecord.PermissionRecord, wsRead.PermissionRecord);
                // The record lands in the added list because of its position in the file, even
                // though its IsDeleted flag is true.
                Assert.Equal(new object[] { 8, 4, true }, new object[] { wsRead.WorksetId.asInteger(), wsRead.LastDataModificationDate.asInteger(), wsRead.IsDeleted });
                Assert.Empty(updatedWs);
                Assert.Empty(deletedWs);
                Assert.Equal(new[] { ws }, erasedWs);

                UserTable readUsers;
                // The user names come from the length-framed block at the start of the file.
                source.readAllUsers(out readUsers);
                Assert.Equal(new[] { "alice", "bob" }, readUsers.getAllNames().Select(n => n.asString()));
            }
        }

        [Fact]
        public void OpenAndAccessErrorsAreReported()
        {
            string path = Path.Combine(mFolder, "errors.per");
            ElementPermissionFileSource source = new ElementPermissionFileSource();
            // Opening a missing file throws and leaves the source closed.
            Assert.Throws<PermissionSourceNotFoundException>(() => source.openPermissionSource(path, PermissionsFormatVersion.Version_0_2, SourceOption.Open, false));
            Assert.False(source.IsOpened);

            // OpenOrCreate makes the missing file, so this open succeeds.
            source.openPermissionSource(path, PermissionsFormatVersion.Version_0_2, SourceOption.OpenOrCreate, false);
            // Opening again before closing throws.
            Assert.Throws<PermissionSourceHasOpenedException>(() => source.openPermissionSource(path, PermissionsFormatVersion.Version_0_2, SourceOption.Open, false));
            source.writeAllRecords(new TransactionId(1), new List<PermissionRecord> { ElemRecord(PermissionsFormatVersion.Version_0_2, 1, 1, 1) });
            source.closePermissionSource();

            // The same instance is reopened, read-only this time, after closing.
            source.openPermissionSource(path, PermissionsFormatVersion.Version_0_2, SourceOption.Open, true);
            // A source opened read-only refuses writes with the out-of-lock exception.
            Assert.Throws<PermissionSourceOutOfLockException>(() => source.writeAllRecords(new TransactionId(2), new List<PermissionRecord>()));
            source.closePermissionSource();

            // break the header's magic number (after the 16 bytes of its GUID)
            byte[] bytes = File.ReadAllBytes(path);
            bytes[16] ^= 0xFF;
            File.WriteAllBytes(path, bytes);
            source.openPermissionSource(path, PermissionsFormatVersion.Version_0_2, SourceOption.Open, true);
            List<PermissionRecord> all = new List<PermissionRecord>();
            // Opening the damaged file succeeds; the corruption is only detected on the read.
            Assert.Throws<PermissionSourceCorruptionException>(() => source.readAll(all));
            source.closePermissionSource();
        }
    }
}
