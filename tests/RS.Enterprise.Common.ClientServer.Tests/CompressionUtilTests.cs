/*
 * Round-trips data through CompressionUtil. A PermissionsUpdatesExt with every list, the requests
 * pack, the user table and the flag set must come back equal after compressPermissionsUpdates and
 * decompressPermissionsUpdates. A file must survive compressFile and then decompressFile byte for
 * byte, and a source that does not exist must yield false.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.RevitServer.Enterprise.Common.ClientServer.DataContract.Model;
using Autodesk.RevitServer.Enterprise.Common.ClientServer.Helper.Utils;
using Xunit;

namespace RS.Enterprise.Common.ClientServer.Tests
{
    public class CompressionUtilTests
    {
        [Fact]
        public void PermissionsUpdatesSurviveCompression()
        {
            // Both element ids share one episode GUID and differ only by original element id, 1
            // and 2.
            GUIDValue episode = new GUIDValue(Guid.NewGuid());
            ElementPermissionId e1 = new ElementPermissionId(episode, new OriginalElementId(1));
            ElementPermissionId e2 = new ElementPermissionId(episode, new OriginalElementId(2));
            WorksetPermissionId ws = new WorksetPermissionId(new GUIDValue(Guid.NewGuid()));
            ElementPermissionIdSet requested = new ElementPermissionIdSet();
            requested.Add(e2);
            PermissionsUpdatesExt updates = new PermissionsUpdatesExt();
            updates.UpdatedElementPermissionRecords = new List<PermissionRecord> { new PermissionRecord(e1, new ElementPermissionInfoExt(new EpisodeId(3), new UserId(1), new UserId(0))) };
            // The deleted record uses the special DeletedFromCentralEpisodeId and UserId.NoOne
            // values, so these must survive compression too.
            updates.DeletedElementPermissionRecords = new List<PermissionRecord> { new PermissionRecord(e2, new ElementPermissionInfoExt(EpisodeId.DeletedFromCentralEpisodeId, UserId.NoOne, new UserId(1))) };
            // Listed as e2 then e1. Assert.Equal compares lists in order, so the round trip must
            // keep this order and not sort the ids.
            updates.NonexistentElementIds = new List<ElementPermissionId> { e2, e1 };
            updates.UpdatedWorksetPermissionRecords = new List<PermissionRecord> { new PermissionRecord(ws, new WorksetPermissionInfo(new UserId(1))) };
            updates.NonexistentWorksetElementIds = new List<WorksetPermissionId> { ws };
            updates.RequestsPack = new RequestsPack();
            updates.RequestsPack.Requests.Add(new ElementPermissionRequest(new PermissionRequestId(new GUIDValue(Guid.NewGuid())), new UserId(1), new TimeStamp(9), requested));
            updates.RequestsPack.ReadableElementInfoMap.Add(e2, new ReadableElementInfo(new ElementId(20), new WorksetId(4), new UserId(0)));
            updates.UserTable = new UserTable();
            updates.UserTable.addName(new UserName("alice"));
            updates.UserTable.addName(new UserName("bob"));
            // The table holds alice and bob, while only bob is new. The read table must list alice
            // and bob in that order.
            updates.NewUsers = new List<UserName> { new UserName("bob") };
            // Set to true, the non-default value, so that a flag lost in compression would show up
            // in the final assertion.
            updates.HasRemovedAll = true;

            CompressedPermissionsUpdates compressed = CompressionUtil.compressPermissionsUpdates(updates);
            // An Ext input is expected to give the Ext compressed type. Reading it with
            // Version_0_2 must give back a PermissionsUpdatesExt.
            Assert.IsType<CompressedPermissionsUpdatesExt>(compressed);
            PermissionsUpdates read = CompressionUtil.decompressPermissionsUpdates(compressed, PermissionsFormatVersion.Version_0_2);

            Assert.IsType<PermissionsUpdatesExt>(read);
            Assert.Equal(updates.UpdatedElementPermissionRecords, read.UpdatedElementPermissionRecords);
            Assert.Equal(updates.DeletedElementPermissionRecords, read.DeletedElementPermissionRecords);
            Assert.Equal(updates.NonexistentElementIds, read.NonexistentElementIds);
            Assert.Equal(updates.UpdatedWorksetPermissionRecords, read.UpdatedWorksetPermissionRecords);
            Assert.Equal(updates.NonexistentWorksetElementIds, read.NonexistentWorksetElementIds);
            ElementPermissionRequest request = Assert.Single(read.RequestsPack.Requests);
            Assert.Equal(updates.RequestsPack.Requests[0], request);
            // The request's element set must still hold just e2, and e2's readable info must keep
            // element id 20.
            Assert.Equal(new[] { e2 }, request.ElementIdSet);
            Assert.Equal(20, read.RequestsPack.ReadableElementInfoMap[e2].ElementId.asInteger());
            Assert.Equal(new[] { "alice", "bob" }, read.UserTable.getAllNames().Select(n => n.asString()));
            Assert.Equal(updates.NewUsers, read.NewUsers);
            Assert.True(read.HasRemovedAll);
        }

        [Fact]
        public void FilesSurviveCompression()
        {
            string folder = Path.Combine(Path.GetTempPath(), "rs-compress-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            try
            {
                byte[] content = new byte[20000];
                // 20000 bytes from a Random seeded with 4 give the same content on every run.
                new Random(4).NextBytes(content);
                string source = Path.Combine(folder, "source.bin");
                string packed = Path.Combine(folder, "source.gz");
                string unpacked = Path.Combine(folder, "unpacked.bin");
                File.WriteAllBytes(source, content);

                Assert.True(CompressionUtil.compressFile(source, packed));
                Assert.True(CompressionUtil.decompressFile(packed, unpacked));
                Assert.Equal(content, File.ReadAllBytes(unpacked));
                // A source that does not exist gives false instead of an exception.
                Assert.False(CompressionUtil.compressFile(Path.Combine(folder, "missing.bin"), packed));
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }
    }
}
