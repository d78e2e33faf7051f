/*
 * Converts the permission-update data model to and from GZip-compressed byte arrays, and
 * compresses or decompresses whole files. Each compress method wraps a MemoryStream in a
 * GZipStream and a BinaryWriter using ENCODING, lets the model objects serialize themselves, and
 * returns the bytes; each decompress method reverses that chain with a BinaryReader. Collections
 * are written back to back with no count, so readers loop until EndOfStreamException, while
 * RequestsPack carries two leading counts. compressPermissionsUpdates and
 * decompressPermissionsUpdates drive the per-field methods, and the caller of the decompress side
 * must pass the format version matching the record types that were written.
 */
using Autodesk.RevitServer.Enterprise.Common.ClientServer.DataContract.Model;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace Autodesk.RevitServer.Enterprise.Common.ClientServer.Helper.Utils
{
    /// <summary>
    /// Holds no state apart from ENCODING; every method builds and disposes its own streams.
    /// </summary>
    public static class CompressionUtil
    {
        /// <summary>
        /// Text encoding handed to every BinaryWriter and BinaryReader built over model data.
        /// Strings written with one encoding only read back correctly with the same one, so both
        /// ends of a transfer must use the same value. The file methods use Encoding.Unicode
        /// directly and copy raw bytes, so they do not depend on it.
        /// </summary>
        public static Encoding ENCODING = System.Text.Encoding.Unicode;

        #region Compression

        /// <summary>
        /// Returns null for a null table; otherwise returns the table's own serialization,
        /// gzip-compressed, which decompressUserTable reads back.
        /// </summary>
        public static byte[] compressUserTable(UserTable userTable)
        {
            if (null == userTable)
            {
                return null;
            }
            byte[] compressedData = null;
            using (MemoryStream memOut = new MemoryStream())
            {
                using (GZipStream zipOut = new GZipStream(memOut, CompressionMode.Compress))
                {
                    using (BinaryWriter writer = new BinaryWriter(zipOut, ENCODING))
                    {
                        userTable.serialize(writer);
                        // Closing the writer also closes the GZipStream, which writes its final
                        // block and trailer into memOut; reading memOut before this would give an
                        // incomplete gzip stream. MemoryStream.ToArray still works after the
                        // stream is closed.
                        writer.Close();
                        compressedData = memOut.ToArray();
                    }
                }
            }
            return compressedData;
        }

        /// <summary>
        /// Writes each name in list order with no count in front, so decompressUserNameList has to
        /// read until the stream ends. An empty list yields a valid gzip stream holding no names,
        /// not null.
        /// </summary>
        public static byte[] compressUserNameList(IList<UserName> usernames)
        {
            if (null == usernames)
            {
                return null;
            }
            byte[] compressedData = null;
            using (MemoryStream memOut = new MemoryStream())
            {
                using (GZipStream zipOut = new GZipStream(memOut, CompressionMode.Compress))
                {
                    using (BinaryWriter writer = new BinaryWriter(zipOut, ENCODING))
                    {
                        for (int i = 0; i < usernames.Count; i++)
                        {
                            usernames[i].serialize(writer);
                        }
                        writer.Close();
                        compressedData = memOut.ToArray();
                    }
                }
            }
            return compressedData;
        }

        /// <summary>
        /// Same layout as compressUserNameList: items back to back in enumeration order with no
        /// count, read back by decompressElementPermissionIdCollection.
        /// </summary>
        public static byte[] compressElementPermissionIdCollection(ICollection<ElementPermissionId> elementPermIds)
        {
            if (null == elementPermIds)
            {
                return null;
            }
            byte[] compressedData = null;
            using (MemoryStream memOut = new MemoryStream())
            {
                using (GZipStream zipOut = new GZipStream(memOut, CompressionMode.Compress))
                {
                    using (BinaryWriter writer = new BinaryWriter(zipOut, ENCODING))
                    {
                        foreach (ElementPermissionId permId in elementPermIds)
                        {
                            permId.serialize(writer);
                        }
                        writer.Close();
                        compressedData = memOut.ToArray();
                    }
                }
            }
            return compressedData;
        }

        /// <summary>
        /// Same count-free layout, read back by decompressWorksetPermissionIdCollection.
        /// </summary>
        public static byte[] compressWorksetPermissionIdCollection(ICollection<WorksetPermissionId> worksetPermIds)
        {
            if (null == worksetPermIds)
            {
                return null;
            }
            byte[] compressedData = null;
            using (MemoryStream memOut = new MemoryStream())
            {
                using (GZipStream zipOut = new GZipStream(memOut, CompressionMode.Compress))
                {
                    using (BinaryWriter writer = new BinaryWriter(zipOut, ENCODING))
                    {
                        foreach (WorksetPermissionId permId in worksetPermIds)
                        {
                            permId.serialize(writer);
                        }
                        writer.Close();
                        compressedData = memOut.ToArray();
                    }
                }
            }
            return compressedData;
        }

        /// <summary>
        /// Same count-free layout, read back by decompressKingElementSnapshotCollection.
        /// </summary>
        public static byte[] compressKingElementSnapshotCollection(ICollection<KingElementSnapshot> kingElementSnapshots)
        {
            if (null == kingElementSnapshots)
            {
                return null;
            }
            byte[] compressedData = null;
            using (MemoryStream memOut = new MemoryStream())
            {
                using (GZipStream zipOut = new GZipStream(memOut, CompressionMode.Compress))
                {
                    using (BinaryWriter writer = new BinaryWriter(zipOut, ENCODING))
                    {
                        foreach (KingElementSnapshot kingElemSnapshot in kingElementSnapshots)
                        {
                             kingElemSnapshot.serialize(writer);
                        }
                        writer.Close();
                        compressedData = memOut.ToArray();
                    }
                }
            }
            return compressedData;
        }

        /// <summary>
        /// Shared by the element and workset record wrappers; each record writes its own id and
        /// info. The bytes carry no marker of which kind of record they hold, so the reader must
        /// know whether to build element or workset id and info objects.
        /// </summary>
        private static byte[] compressPermissionRecordCollection<PermRecord>(ICollection<PermRecord> permissionRecords) where PermRecord : PermissionRecord
        {
            if (null == permissionRecords)
            {
                return null;
            }
            byte[] compressedData = null;
            using (MemoryStream memOut = new MemoryStream())
            {
                using (GZipStream zipOut = new GZipStream(memOut, CompressionMode.Compress))
                {
                    using (BinaryWriter writer = new BinaryWriter(zipOut, ENCODING))
                    {
                        foreach (PermRecord permRecord in permissionRecords)
                        {
                            permRecord.serialize(writer);
                        }
                        writer.Close();
                        compressedData = memOut.ToArray();
                    }
                }
            }
            return compressedData;
        }

        /// <summary>
        /// PermRecord is inferred as PermissionRecord here; the element and workset distinction
        /// only matters when decompressing.
        /// </summary>
        public static byte[] compressElementPermissionRecordCollection(ICollection<PermissionRecord> elemPermissionRecords)
        {
            return compressPermissionRecordCollection(elemPermissionRecords);
        }

        public static byte[] compressWorksetPermissionRecordCollection(ICollection<PermissionRecord> worksetPermissionRecords)
        {
            return compressPermissionRecordCollection(worksetPermissionRecords);
        }

        public static byte[] compressElementPermissionRequest(ElementPermissionRequest elemPermRequest)
        {
            if (null == elemPermRequest)
            {
                return null;
            }
            byte[] compressedData = null;
            using (MemoryStream memOut = new MemoryStream())
            {
                using (GZipStream zipOut = new GZipStream(memOut, CompressionMode.Compress))
                {
                    using (BinaryWriter writer = new BinaryWriter(zipOut, ENCODING))
                    {
                        elemPermRequest.serialize(writer);
                        writer.Close();
                        compressedData = memOut.ToArray();
                    }
                }
            }
            return compressedData;
        }

        /// <summary>
        /// Layout: Int32 request count, Int32 map entry count, each request, then each map key
        /// followed by its value. With 2 requests and 3 entries the 8-byte header is followed by 2
        /// request records and 3 key/value pairs. decompressRequestsPack uses the counts to detect
        /// data that ends early.
        /// </summary>
        public static byte[] compressRequestsPack(RequestsPack requestsPack)
        {
            if (null == requestsPack)
            {
                return null;
            }
            byte[] compressedData = null;
            using (MemoryStream memOut = new MemoryStream())
            {
                using (GZipStream zipOut = new GZipStream(memOut, CompressionMode.Compress))
                {
                    using (BinaryWriter writer = new BinaryWriter(zipOut, ENCODING))
                    {
                        int numRequests = requestsPack.Requests.Count;
                        int numReadableInfos = requestsPack.ReadableElementInfoMap.Keys.Count;
                        writer.Write(numRequests);
                        writer.Write(numReadableInfos);
                        foreach (ElementPermissionRequest req in requestsPack.Requests)
                        {
                            req.serialize(writer);
                        }
                        // Keys and values are written in the map's enumeration order, which is the
                        // order they are added back on read.
                        foreach (ElementPermissionId elemPermId in requestsPack.ReadableElementInfoMap.Keys)
                        {
                            elemPermId.serialize(writer);
                            requestsPack.ReadableElementInfoMap[elemPermId].serialize(writer);
                        }
                        writer.Close();
                        compressedData = memOut.ToArray();
                    }
                }
            }
            return compressedData;
        }

        /// <summary>
        /// Compresses each field independently into its own byte array, so a null field becomes
        /// null data and decompression restores it by leaving that field unset. The result is the
        /// Ext variant exactly when the input is PermissionsUpdatesExt, but no format version is
        /// stored in the bytes.
        /// </summary>
        public static CompressedPermissionsUpdates compressPermissionsUpdates(PermissionsUpdates permsUpdates)
        {
            if (null == permsUpdates)
            {
                return null;
            }
            CompressedPermissionsUpdates compressedPermsUpdates = null;
            if (permsUpdates is PermissionsUpdatesExt)
            {
                compressedPermsUpdates = new CompressedPermissionsUpdatesExt();
            } else
            {
                compressedPermsUpdates = new CompressedPermissionsUpdates();
            }

            compressedPermsUpdates.UpdatedElementPermissionRecordsData = compressElementPermissionRecordCollection(permsUpdates.UpdatedElementPermissionRecords);
            compressedPermsUpdates.DeletedElementPermissionRecordsData = compressElementPermissionRecordCollection(permsUpdates.DeletedElementPermissionRecords);
            compressedPermsUpdates.NonexistentElementIdsData = compressElementPermissionIdCollection(permsUpdates.NonexistentElementIds);
            compressedPermsUpdates.UpdatedWorksetPermissionRecordsData = compressWorksetPermissionRecordCollection(permsUpdates.UpdatedWorksetPermissionRecords);
            compressedPermsUpdates.NonexistentWorksetElementIdsData = compressWorksetPermissionIdCollection(permsUpdates.NonexistentWorksetElementIds);
            compressedPermsUpdates.RequestsPackData = compressRequestsPack(permsUpdates.RequestsPack);
            compressedPermsUpdates.UserTableData = compressUserTable(permsUpdates.UserTable);
            compressedPermsUpdates.NewUsersData = compressUserNameList(permsUpdates.NewUsers);
            // Copied as is; the flag is not compressed.
            compressedPermsUpdates.HasRemovedAll = permsUpdates.HasRemovedAll;

            return compressedPermsUpdates;
        }

        /// <summary>
        /// Compresses of the file passed in as the first argument and
        /// saves the compressed data into the destination file also passed in as the second argument
        /// Returns true if the call to this method was a success
        /// and false if something went wrong (for example, the file could not be read).
        /// </summary>
        /// <param name="srcFilePath"></param>
        /// <param name="destFilePath"></param>
        /// <returns></returns>
        public static bool compressFile(string srcFilePath, string destFilePath)
        {
            // Null or empty paths are rejected before any file is opened.
            if (String.IsNullOrEmpty(srcFilePath) || String.IsNullOrEmpty(destFilePath))
            {
                return false;
            }
            try
            {
                // The source is opened before the destination, so a missing or unreadable source
                // returns false without creating or truncating the destination file.
                using (FileStream srcFileRead = new FileStream(srcFilePath, FileMode.Open, FileAccess.Read))
                {
                    // FileMode.Create overwrites any existing file; if a later step throws, the
                    // destination can be left partly written.
                    using (FileStream destFileWrite = new FileStream(destFilePath, FileMode.Create, FileAccess.Write))
                    {

                        using (GZipStream destFileCompWrite = new GZipStream(destFileWrite, CompressionMode.Compress))
                        {
                            using (BinaryReader r = new BinaryReader(srcFileRead, System.Text.Encoding.Unicode))
                            {
                                using (BinaryWriter w = new BinaryWriter(destFileCompWrite, System.Text.Encoding.Unicode))
                                {
                                    while (true)
                                    {
                                        // ReadBytes returns up to 4096 bytes, fewer at the end of
                                        // the file, and an empty array once the file is exhausted,
                                        // which ends the loop. A 10,000-byte file is copied as
                                        // 4096, 4096 and 1808 bytes.
                                        byte[] bytesRead = r.ReadBytes(4096);
                                        if (bytesRead.Length <= 0)
                                            break;
                                        // Write(byte[]) writes the raw bytes with no length
                                        // prefix, so the output is a plain gzip of the source and
                                        // the chosen encoding has no effect.
                                        w.Write(bytesRead);
                                    }
                                    w.Flush();
                                    // Closing the writer closes the GZipStream and the destination
                                    // file, writing the gzip trailer; the enclosing using blocks
                                    // then dispose streams that are already closed.
                                    w.Close();
                                    r.Close();
                                }
                            }
                        }
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                // Any exception, such as a missing source or denied access, is turned into false,
                // and the exception itself is discarded.
                return false;
            }
        }
        #endregion

        #region Decompression

        /// <summary>
        /// Returns null for null data. Reads exactly one table with no end-of-stream handling, so
        /// truncated or non-gzip data makes the exception from deserialize or GZipStream reach the
        /// caller.
        /// </summary>
        public static UserTable decompressUserTable(byte[] userTableData)
        {
            if (null == userTableData)
            {
                return null;
            }
            UserTable userTable = new UserTable();
            // The second argument makes the MemoryStream read-only over the caller's array.
            using (MemoryStream memIn = new MemoryStream(userTableData, false))
            {
                using (GZipStream zipIn = new GZipStream(memIn, CompressionMode.Decompress))
                {
                    using (BinaryReader reader = new BinaryReader(zipIn, ENCODING))
                    {
                        userTable.deserialize(reader);
                        return userTable;
                    }
                }
            }
        }

        /// <summary>
        /// Appends names to the caller's list without clearing it and returns true even when none
        /// were read; false means only that the data was null, and the list is then left untouched.
        /// </summary>
        public static bool decompressUserNameList(byte[] usernamesData, IList<UserName> usernames)
        {
            if (null == usernamesData)
            {
                return false;
            }
            using (MemoryStream memIn = new MemoryStream(usernamesData, false))
            {
                using (GZipStream zipIn = new GZipStream(memIn, CompressionMode.Decompress))
                {
                    using (BinaryReader reader = new BinaryReader(zipIn, ENCODING))
                    {
                        while (true)
                        {
                            UserName username = new UserName();
                            try
                            {
                                // The data holds no count, so reaching the end of the stream is
                                // the only stop signal. The EndOfStreamException from deserialize
                                // ends the loop and the half-built name is not added; a name cut
                                // off partway through is dropped the same way. Other exceptions
                                // are not caught.
                                username.deserialize(reader);
                            }
                            catch (System.IO.EndOfStreamException)
                            {
                                break;
                            }
                            usernames.Add(username);
                        }
                        return true;
                    }
                }
            }
        }

        /// <summary>
        /// Same end-of-stream loop as decompressUserNameList, appending ElementPermissionId items
        /// to the caller's collection.
        /// </summary>
        public static bool decompressElementPermissionIdCollection(byte[] elementPermIdsData, ICollection<ElementPermissionId> elementPermIds)
        {
            if (null == elementPermIdsData)
            {
                return false;
            }
            using (MemoryStream memIn = new MemoryStream(elementPermIdsData, false))
            {
                using (GZipStream zipIn = new GZipStream(memIn, CompressionMode.Decompress))
                {
                    using (BinaryReader reader = new BinaryReader(zipIn, ENCODING))
                    {
                        while (true)
                        {
                            ElementPermissionId permId = new ElementPermissionId();
                            try
                            {
                                permId.deserialize(reader);
                            }
                            catch (System.IO.EndOfStreamException)
                            {
                                break;
                            }
                            elementPermIds.Add(permId);
                        }
                        return true;
                    }
                }
            }
        }

        /// <summary>
        /// Same end-of-stream loop, appending WorksetPermissionId items to the caller's collection.
        /// </summary>
        public static bool decompressWorksetPermissionIdCollection(byte[] worksetPermIdsData, ICollection<WorksetPermissionId> worksetPermIds)
        {
            if (null == worksetPermIdsData)
            {
                return false;
            }
            using (MemoryStream memIn = new MemoryStream(worksetPermIdsData, false))
            {
                using (GZipStream zipIn = new GZipStream(memIn, CompressionMode.Decompress))
                {
                    using (BinaryReader reader = new BinaryReader(zipIn, ENCODING))
                    {
                        while (true)
                        {
                            WorksetPermissionId permId = new WorksetPermissionId();
                            try
                            {
                                permId.deserialize(reader);
                            }
                            catch (System.IO.EndOfStreamException)
                            {
                                break;
                            }
                            worksetPermIds.Add(permId);
                        }
                        return true;
                    }
                }
            }
        }

        /// <summary>
        /// Same end-of-stream loop, appending KingElementSnapshot items to the caller's collection.
        /// </summary>
        public static bool decompressKingElementSnapshotCollection(byte[] kingElementSnapshotsData, ICollection<KingElementSnapshot> kingElementSnapshots)
        {
            if (null == kingElementSnapshotsData)
            {
                return false;
            }
            using (MemoryStream memIn = new MemoryStream(kingElementSnapshotsData, false))
            {
                using (GZipStream zipIn = new GZipStream(memIn, CompressionMode.Decompress))
                {
                    using (BinaryReader reader = new BinaryReader(zipIn, ENCODING))
                    {
                        while (true)
                        {
                            KingElementSnapshot kingElemSnapshot = new KingElementSnapshot();
                            try
                            {
                                kingElemSnapshot.deserialize(reader);
                            }
                            catch (System.IO.EndOfStreamException)
                            {
                                break;
                            }
                            kingElementSnapshots.Add(kingElemSnapshot);
                        }
                        return true;
                    }
                }
            }
        }

        /// <summary>
        /// permsVersion picks the info type each record is read into: Version1 gives
        /// ElementPermissionInfo, any other value gives ElementPermissionInfoExt. It has to match
        /// the info type that wrote the records, since the bytes carry no marker.
        /// </summary>
        public static bool decompressElementPermissionRecordCollection(byte[] elementPermissionRecordsData, ICollection<PermissionRecord> elementPermissionRecords, PermissionsFormatVersion permsVersion)
        {
            if (null == elementPermissionRecordsData)
            {
                return false;
            }
            using (MemoryStream memIn = new MemoryStream(elementPermissionRecordsData, false))
            {
                using (GZipStream zipIn = new GZipStream(memIn, CompressionMode.Decompress))
                {
                    using (BinaryReader reader = new BinaryReader(zipIn, ENCODING))
                    {
                        while (true)
                        {
                            PermissionInfo permInfo = null;
                            if (permsVersion == PermissionsFormatVersion.Version1)
                            {
                                permInfo = new ElementPermissionInfo();
                            } else
                            {
                                permInfo = new ElementPermissionInfoExt();
                            }
                            // A new id and info are created for every record, so records added to
                            // the collection do not share objects.
                            PermissionRecord permRecord = new PermissionRecord(new ElementPermissionId(), permInfo);
                            try
                            {
                                permRecord.deserialize(reader);
                            }
                            catch (System.IO.EndOfStreamException)
                            {
                                break;
                            }
                            elementPermissionRecords.Add(permRecord);
                        }
                        return true;
                    }
                }
            }
        }

        /// <summary>
        /// Workset records have a single info type, so no version is needed; each record is read
        /// into a new WorksetPermissionId and WorksetPermissionInfo.
        /// </summary>
        public static bool decompressWorksetPermissionRecordCollection(byte[] worksetPermissionRecordsData, ICollection<PermissionRecord> worksetPermissionRecords)
        {
            if (null == worksetPermissionRecordsData)
            {
                return false;
            }
            using (MemoryStream memIn = new MemoryStream(worksetPermissionRecordsData, false))
            {
                using (GZipStream zipIn = new GZipStream(memIn, CompressionMode.Decompress))
                {
                    using (BinaryReader reader = new BinaryReader(zipIn, ENCODING))
                    {
                        while (true)
                        {
                            PermissionRecord permRecord = new PermissionRecord(new WorksetPermissionId(), new WorksetPermissionInfo());
                            try
                            {
                                permRecord.deserialize(reader);
                            }
                            catch (System.IO.EndOfStreamException)
                            {
                                break;
                            }
                            worksetPermissionRecords.Add(permRecord);
                        }
                        return true;
                    }
                }
            }
        }

        /// <summary>
        /// Returns null for null data; reads exactly one request, and any read error reaches the
        /// caller.
        /// </summary>
        public static ElementPermissionRequest decompressElementPermissionRequest(byte[] elemPermRequestData)
        {
            if (null == elemPermRequestData)
            {
                return null;
            }
            using (MemoryStream memIn = new MemoryStream(elemPermRequestData, false))
            {
                using (GZipStream zipIn = new GZipStream(memIn, CompressionMode.Decompress))
                {
                    using (BinaryReader reader = new BinaryReader(zipIn, ENCODING))
                    {
                        ElementPermissionRequest permRequest = new ElementPermissionRequest();
                        permRequest.deserialize(reader);
                        return permRequest;
                    }
                }
            }
        }

        /// <summary>
        /// Fills the caller's RequestsPack and returns true when the declared number of requests
        /// and map entries were read. Returns false for null data, for any exception, or when the
        /// data ends before the header counts are met; in that last case the pack keeps whatever
        /// was read before the stop.
        /// </summary>
        public static bool decompressRequestsPack(byte[] requestsPackData, RequestsPack requestsPack)
        {
            if (null == requestsPackData)
            {
                return false;
            }
            try
            {
                using (MemoryStream memIn = new MemoryStream(requestsPackData, false))
                {
                    using (GZipStream zipIn = new GZipStream(memIn, CompressionMode.Decompress))
                    {
                        // The whole payload is inflated into a seekable MemoryStream first because
                        // GZipStream does not support Length or Position, which the count checks
                        // below rely on.
                        using (MemoryStream plainIn = new MemoryStream())
                        {
                            zipIn.CopyTo(plainIn);
                            plainIn.Position = 0;
                            using (BinaryReader reader = new BinaryReader(plainIn, ENCODING))
                            {
                                int numRequests = -1, numReadableInfos = -1;
                                numRequests = reader.ReadInt32();
                                if (reader.BaseStream.Length == 0)
                                {
                                    numRequests = 0;
                                    numReadableInfos = 0;
                                }
                                else if (reader.BaseStream.Position < reader.BaseStream.Length)
                                {
                                    numReadableInfos = reader.ReadInt32();
                                }
                                else
                                {
                                    // Data holding only the 4-byte request count is read as having
                                    // no map entries.
                                    numReadableInfos = 0;
                                }
                                // The loop also stops when the stream runs out, so a header
                                // claiming more requests than are present does not read past the
                                // end.
                                for (int i = 0; i < numRequests && reader.BaseStream.Position < reader.BaseStream.Length; ++i)
                                {
                                    ElementPermissionRequest req = new ElementPermissionRequest();
                                    req.deserialize(reader);
                                    requestsPack.Requests.Add(req);
                                }
                                // Example: a header of 3 requests with data for only 2 leaves 2 in
                                // the pack and returns false before the map is read. The
                                // comparison uses the pack's total Requests count.
                                if (requestsPack.Requests.Count < numRequests)
                                {
                                    return false;
                                }
                                for (int i = 0; i < numReadableInfos && reader.BaseStream.Position < reader.BaseStream.Length; ++i)
                                {
                                    ElementPermissionId permId = new ElementPermissionId();
                                    ReadableElementInfo readableInfo = new ReadableElementInfo();
                                    permId.deserialize(reader);
                                    readableInfo.deserialize(reader);
                                    // An exception thrown while reading or adding an entry goes to
                                    // the catch below and yields false.
                                    requestsPack.ReadableElementInfoMap.Add(permId, readableInfo);
                                }
                                if (requestsPack.ReadableElementInfoMap.Count < numReadableInfos)
                                {
                                    return false;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Every exception, including InvalidDataException from data that is not gzip,
                // becomes false; the other decompress methods let such errors reach the caller.
                return false;
            }

            return true;
        }

        /// <summary>
        /// Mirrors compressPermissionsUpdates. permsVersion picks PermissionsUpdates for Version1
        /// and PermissionsUpdatesExt otherwise, and is also passed to the element record readers.
        /// Each field is decoded into a new list and assigned only when its decoder returns true,
        /// so a field whose data was null keeps the value the constructor gave it.
        /// </summary>
        public static PermissionsUpdates decompressPermissionsUpdates(CompressedPermissionsUpdates compressedPermsUpdates,
                                                                       PermissionsFormatVersion permsVersion)
        {
            if (null == compressedPermsUpdates)
            {
                return null;
            }
            PermissionsUpdates permsUpdates = null;
            if (permsVersion == PermissionsFormatVersion.Version1)
            {
                permsUpdates = new PermissionsUpdates();
            }
            else
            {
                permsUpdates = new PermissionsUpdatesExt();
            }

            List<PermissionRecord> updatedElementPermissionRecords = new List<PermissionRecord>();
            if (decompressElementPermissionRecordCollection(compressedPermsUpdates.UpdatedElementPermissionRecordsData, updatedElementPermissionRecords, permsVersion))
            {
                permsUpdates.UpdatedElementPermissionRecords = updatedElementPermissionRecords;
            }
            List<PermissionRecord> deletedElementPermissionRecords = new List<PermissionRecord>();
            if (decompressElementPermissionRecordCollection(compressedPermsUpdates.DeletedElementPermissionRecordsData, deletedElementPermissionRecords, permsVersion))
            {
                permsUpdates.DeletedElementPermissionRecords = deletedElementPermissionRecords;
            }
            List<ElementPermissionId> nonexistentElementIds = new List<ElementPermissionId>();
            if (decompressElementPermissionIdCollection(compressedPermsUpdates.NonexistentElementIdsData, nonexistentElementIds))
            {
                permsUpdates.NonexistentElementIds = nonexistentElementIds;
            }
            List<PermissionRecord> updatedWorksetPermissionRecords = new List<PermissionRecord>();
            if (decompressWorksetPermissionRecordCollection(compressedPermsUpdates.UpdatedWorksetPermissionRecordsData, updatedWorksetPermissionRecords))
            {
                permsUpdates.UpdatedWorksetPermissionRecords = updatedWorksetPermissionRecords;
            }
            List<WorksetPermissionId> nonexistentWorksetElementIds = new List<WorksetPermissionId>();
            if (decompressWorksetPermissionIdCollection(compressedPermsUpdates.NonexistentWorksetElementIdsData, nonexistentWorksetElementIds))
            {
                permsUpdates.NonexistentWorksetElementIds = nonexistentWorksetElementIds;
            }
            RequestsPack requestsPack = new RequestsPack();
            // The pack is assigned only on success, so a partly filled pack from data that ends
            // early is discarded.
            if (decompressRequestsPack(compressedPermsUpdates.RequestsPackData, requestsPack))
            {
                permsUpdates.RequestsPack = requestsPack;
            }
            // Assigned without a check, so null data sets UserTable to null, and corrupt data
            // throws out of this method.
            UserTable userTable = decompressUserTable(compressedPermsUpdates.UserTableData);
            permsUpdates.UserTable = userTable;

            List<UserName> newUserNames = new List<UserName>();
            if (decompressUserNameList(compressedPermsUpdates.NewUsersData, newUserNames))
            {
                permsUpdates.NewUsers = newUserNames;
            }
            // Copied as is, matching the compress side.
            permsUpdates.HasRemovedAll = compressedPermsUpdates.HasRemovedAll;

            return permsUpdates;
        }

        /// <summary>
        /// Decompresses of the file passed in as the first argument and
        /// saves the decompressed data into the destination file also passed in as the second argument
        /// Returns true if the call to this method was a success
        /// and false if something went wrong (for example, the file could not be read).
        /// </summary>
        /// <param name="srcFilePath"></param>
        /// <param name="destFilePath"></param>
        /// <returns></returns>
        public static bool decompressFile(string srcFilePath, string destFilePath)
        {
            // Same structure as compressFile with the gzip layer on the read side: the source is
            // inflated in 4096-byte chunks and written out unchanged.
            if (String.IsNullOrEmpty(srcFilePath) || String.IsNullOrEmpty(destFilePath))
            {
                return false;
            }
            try
            {
                using (FileStream srcFileRead = new FileStream(srcFilePath, FileMode.Open, FileAccess.Read))
                {
                    using (GZipStream srcFileDecompRead = new GZipStream(srcFileRead, CompressionMode.Decompress))
                    {
                        // The destination is created before any compressed data is read, so a
                        // source that is not valid gzip still creates or truncates the destination
                        // before the read fails and false is returned.
                        using (FileStream destFileWrite = new FileStream(destFilePath, FileMode.Create, FileAccess.Write))
                        {
                            using (BinaryReader r = new BinaryReader(srcFileDecompRead, System.Text.Encoding.Unicode))
                            {
                                using (BinaryWriter w = new BinaryWriter(destFileWrite, System.Text.Encoding.Unicode))
                                {
                                    while (true)
                                    {
                                        byte[] bytesRead = r.ReadBytes(4096);
                                        if (bytesRead.Length <= 0)
                                            break;
                                        w.Write(bytesRead);
                                    }
                                    w.Flush();
                                    w.Close();
                                    r.Close();
                                }
                            }
                        }
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                // Any exception becomes false, and the exception itself is discarded.
                return false;
            }
        }
        #endregion

    }
}
