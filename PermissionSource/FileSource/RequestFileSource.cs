/*
 * Keeps a pack of element permission requests in a binary file and caches it in mRequestsPack.
 * readAll and appendRequests load the file on first use through loadFromFile, while writeAll
 * replaces the whole file with a clone of the given pack and caches that clone. The layout is a
 * request count, then a readable element info count from Version_0_2 on, then the requests, then
 * the readable info entries as id and info pairs. When loading or writing fails, the cache is set
 * to null so the next access reads the file again.
 */
namespace Autodesk.RevitServer.Enterprise.Common.ClientServer.PermissionSource.FileSource {
    using Autodesk.RevitServer.Enterprise.Common.ClientServer.DataContract.Model;
    using Autodesk.RevitServer.Enterprise.Common.ClientServer.PermissionSource.Exceptions;
    using System;
    using System.IO;

    public class RequestFileSource : PermissionFileSource, IRequestPermissionSource, IPermissionSource {
        /// <summary>
        /// Null means not loaded yet; loadFromFile treats null as the signal to read the file.
        /// </summary>
        private RequestsPack mRequestsPack;

        public RequestFileSource() { }

        public override void closePermissionSource() {
            mRequestsPack = null;

            base.closePermissionSource();
        }

        /// <summary>
        /// Cached requests are appended to the caller's pack. The return value is the cached count,
        /// not the caller's resulting total.
        /// </summary>
        public int readAll(RequestsPack requestsPack) {
            if (requestsPack == null) {
                throw new ArgumentNullException("requestsPack");
            }
            checkAccess(true);
            loadFromFile(false);

            requestsPack.append(mRequestsPack);
            return mRequestsPack.Requests.Count;
        }

        public void writeAll(RequestsPack toWriteRequestsPack) {
            if (toWriteRequestsPack == null) {
                throw new ArgumentNullException("toWriteRequestsPack");
            }
            // Write access is checked before validating the pack or touching the file.
            checkAccess(false);

            if (!RequestPermissionSourceUtility.checkRequestsPack(toWriteRequestsPack)) {
                throw new ArgumentException("requestsPack is not a valid requests pack");
            }
            // A clone is cached, so later changes to the caller's pack do not alter the cache or
            // what was written.
            mRequestsPack = toWriteRequestsPack.Clone() as RequestsPack;

            try {
                mFileStream.beginAtomWrite();
                // The file is truncated and rewritten in full between beginAtomWrite and
                // endAtomWrite.
                mFileStream.SetLength(0);
                // leaveOpen is true, so disposing the writer leaves mFileStream open for later
                // reads and writes.
                using (BinaryWriter writer = new BinaryWriter(mFileStream, sPermissionFileEncoding, true)) {
                    int requestCount = mRequestsPack.Requests.Count;
                    writer.Write(requestCount);
                    // Both counts precede the records; loadFromFile reads the same header, gated
                    // by the same version check.
                    if (hasReadableElementInfo()) {
                        int readableCount = mRequestsPack.ReadableElementInfoMap.Keys.Count;
                        writer.Write(readableCount);
                    }

                    foreach (ElementPermissionRequest item in mRequestsPack.Requests) {
                        item.serialize(writer);
                    }
                    if (hasReadableElementInfo()) {
                        foreach (var keyValuePair in mRequestsPack.ReadableElementInfoMap) {
                            keyValuePair.Key.serialize(writer);
                            keyValuePair.Value.serialize(writer);
                        }
                    }

                    writer.Close();
                }
                mFileStream.endAtomWrite();
            }
            catch (PermissionSourceException) {
                mRequestsPack = null;
                throw;
            }
            catch (Exception e) {
                mRequestsPack = null;
                throw new PermissionSourceWriteFailedException(mFilePath, e);
            }
        }

        /// <summary>
        /// Returns false and writes nothing if any incoming request is already cached, so a pack is
        /// appended whole or not at all. For example, if the cache holds A and B, appending B and C
        /// changes nothing.
        /// </summary>
        public bool appendRequests(RequestsPack toAppendRequestsPack) {
            if (toAppendRequestsPack == null) {
                throw new ArgumentNullException("toAppendRequestsPack");
            }

            checkAccess(false);
            loadFromFile(false);

            foreach (ElementPermissionRequest item in toAppendRequestsPack.Requests) {
                if (mRequestsPack.Requests.Contains(item)) {
                    return false;
                }
            }

            // The cache is changed before writing; if the write fails, the cache is dropped so
            // that unwritten requests are not kept.
            mRequestsPack.append(toAppendRequestsPack);
            try {
                writeAll(mRequestsPack);
            }
            catch (PermissionSourceException) {
                mRequestsPack = null;
                throw;
            }
            catch (Exception e) {
                mRequestsPack = null;
                throw new PermissionSourceWriteFailedException(mFilePath, e);
            }

            return true;
        }

        private void loadFromFile(bool bForce) {
            // bForce makes the file be reloaded over an existing cache; the methods here always
            // pass false.
            if (mRequestsPack != null && !bForce) {
                return;
            }
            mRequestsPack = new RequestsPack();
            // An empty source caches an empty pack, and later calls do not read the file again.
            if (IsEmpty) {
                return;
            }

            try {
                var reader = new BinaryReader(mFileStream, sPermissionFileEncoding);
                mFileStream.Seek(0, SeekOrigin.Begin);
                var requestCount = -1;
                var readableCount = -1;
                // A zero-length stream is read as zero requests and zero readable entries.
                if (mFileStream.Length == 0) {
                    requestCount = 0;
                    readableCount = 0;
                }
                else if (!hasReadableElementInfo()) {
                    requestCount = reader.ReadInt32();
                    readableCount = 0;
                }
                else {
                    requestCount = reader.ReadInt32();
                    readableCount = reader.ReadInt32();
                }
                if (requestCount < 0) {
                    throw new PermissionSourceCorruptionException(mFilePath, "request count is negative or missing");
                }
                if (readableCount < 0) {
                    throw new PermissionSourceCorruptionException(mFilePath, "readable count is negative or missing");
                }

                // The loop also stops at the end of the stream, so a file that ends between
                // records fails the count check below as corruption.
                for (int i = 0; i < requestCount && mFileStream.Position < mFileStream.Length; ++i) {
                    var permissionRequest = new ElementPermissionRequest();
                    permissionRequest.deserialize(reader);
                    mRequestsPack.Requests.Add(permissionRequest);
                }

                if (mRequestsPack.Requests.Count < requestCount) {
                    throw new PermissionSourceCorruptionException(mFilePath, "more or less requests");
                }

                for (int i = 0; i < readableCount && mFileStream.Position < mFileStream.Length; ++i) {
                    var permissionId = new ElementPermissionId();
                    var readableInfo = new ReadableElementInfo();
                    permissionId.deserialize(reader);
                    readableInfo.deserialize(reader);
                    // A repeated id in the readable info section marks the file as corrupt rather
                    // than overwriting the earlier entry.
                    if (!mRequestsPack.ReadableElementInfoMap.ContainsKey(permissionId)) {
                        mRequestsPack.ReadableElementInfoMap.Add(permissionId, readableInfo);
                    } else {
                        throw new PermissionSourceCorruptionException(mFilePath, "Two same ElementPermissionId for readableElementInfoMap.");
                    }
                }

                if (!RequestPermissionSourceUtility.checkRequestsPack(mRequestsPack)) {
                    throw new PermissionSourceCorruptionException(mFilePath, "Invalid requests pack");
                }

                // Reading stops at the end of the stream, so fewer entries than the header count
                // signals a truncated file.
                if (mRequestsPack.ReadableElementInfoMap.Count < readableCount) {
                    throw new PermissionSourceCorruptionException(mFilePath, "more or less readable element info");
                }
            }
            catch (PermissionSourceException) {
                mRequestsPack = null;
                throw;
            }
            catch (Exception e) {
                mRequestsPack = null;
                throw new PermissionSourceReadFailedException(mFilePath, e);
            }
        }

        /// <summary>
        /// Files older than Version_0_2 have neither the readable count nor the readable info
        /// entries.
        /// </summary>
        private bool hasReadableElementInfo() {
            return mFormatVersion >= PermissionsFormatVersion.Version_0_2;
        }
    }
}
