/*
 * Reads a binary permissions file into memory and hands out copies of its user table, its workset
 * permission records and its element permission records. Each read method calls checkAccess(true)
 * and then loadFileIntoMemory, which parses the file on first use and caches nine collections
 * until closePermissionSource clears them. The file is read in a fixed order: a length-framed user
 * table, then four count-framed workset sections, then four count-framed element sections. Only
 * element items are validated. A parse failure drops the whole cache, so the next read parses the
 * file again from the start.
 */
namespace Autodesk.RevitServer.Enterprise.Common.ClientServer.PermissionSource.FileSource
{
    using Autodesk.RevitServer.Enterprise.Common.ClientServer.DataContract.Model;
    using Autodesk.RevitServer.Enterprise.Common.ClientServer.PermissionSource.Exceptions;
    using System.Collections.Generic;
    using System.IO;

    public class PermissionsDataFileStream : PermissionFileSource, IPermissionDataSource, IPermissionSource
    {
        /// <summary>
        /// Set only after every section has parsed, and cleared on close; while it is false, the
        /// next read parses the file again.
        /// </summary>
        private bool mHaveLoaded;

        /// <summary>
        /// These eight lists and the user table are null before the first load, after close and
        /// after a failed load, so the read methods rely on loadFileIntoMemory filling them first.
        /// </summary>
        private List<ElementPermissionRecord> mAddedElementPermissionRecords;
        private List<ElementPermissionRecord> mUpdatedElementPermissionRecords;
        private List<ElementPermissionRecord> mDeletedElementPermissionRecords;
        private List<ElementPermissionId> mErasedElementPermissionIds;
        private List<WorksetPermissionRecord> mAddedWorksetPermissionRecords;
        private List<WorksetPermissionRecord> mUpdatedWorksetPermissionRecords;
        private List<WorksetPermissionRecord> mDeletedWorksetPermissionRecords;
        private List<WorksetPermissionId> mErasedWorksetPermissionIds;
        private UserTable mUserTable;

        public PermissionsDataFileStream() { }

        /// <summary>
        /// Only delegates to the base class; nothing is read until the first read call.
        /// </summary>
        public override void openPermissionSource(string sourcePath, PermissionsFormatVersion formatVersion, SourceOption sourceOption, bool bReadOnly)
        {
            base.openPermissionSource(sourcePath, formatVersion, sourceOption, bReadOnly);
        }

        public override void closePermissionSource()
        {
            // The flag is cleared together with the cache so that a reopened source reads its new
            // file instead of serving data cached from the previous one.
            mHaveLoaded = false;

            mAddedElementPermissionRecords = null;
            mUpdatedElementPermissionRecords = null;
            mDeletedElementPermissionRecords = null;
            mErasedElementPermissionIds = null;
            mAddedWorksetPermissionRecords = null;
            mUpdatedWorksetPermissionRecords = null;
            mDeletedWorksetPermissionRecords = null;
            mErasedWorksetPermissionIds = null;
            mUserTable = null;

            base.closePermissionSource();
        }

        public void readAllElementPermissionRecords(ICollection<ElementPermissionRecord> addedElementPermissionRecords, ICollection<ElementPermissionRecord> updatedElementPermissionRecords, ICollection<ElementPermissionRecord> deletedElementPermissionRecords, ICollection<ElementPermissionId> erasedElementPermissionIds)
        {
            checkAccess(true);
            loadFileIntoMemory(false);

            // Each item is cloned, so callers can change what they receive without altering the
            // cache; items are added to the caller's collections, which are not cleared first.
            mAddedElementPermissionRecords.ForEach(x => addedElementPermissionRecords.Add(x.Clone() as ElementPermissionRecord));
            mUpdatedElementPermissionRecords.ForEach(x => updatedElementPermissionRecords.Add(x.Clone() as ElementPermissionRecord));
            mDeletedElementPermissionRecords.ForEach(x => deletedElementPermissionRecords.Add(x.Clone() as ElementPermissionRecord));
            mErasedElementPermissionIds.ForEach(x => erasedElementPermissionIds.Add(x.Clone() as ElementPermissionId));
        }

        public void readAllWorksetPermissionRecords(ICollection<WorksetPermissionRecord> addedWorksetPermissionRecords, ICollection<WorksetPermissionRecord> updatedWorksetPermissionRecords, ICollection<WorksetPermissionRecord> deletedWorksetPermissionRecords, ICollection<WorksetPermissionId> erasedWorksetPermissionIds)
        {
            checkAccess(true);
            loadFileIntoMemory(false);

            // Workset items are copied the same way, by clone, and appended to whatever the
            // caller's collections already hold.
            mAddedWorksetPermissionRecords.ForEach(x => addedWorksetPermissionRecords.Add(x.Clone() as WorksetPermissionRecord));
            mUpdatedWorksetPermissionRecords.ForEach(x => updatedWorksetPermissionRecords.Add(x.Clone() as WorksetPermissionRecord));
            mDeletedWorksetPermissionRecords.ForEach(x => deletedWorksetPermissionRecords.Add(x.Clone() as WorksetPermissionRecord));
            mErasedWorksetPermissionIds.ForEach(x => erasedWorksetPermissionIds.Add(x.Clone() as WorksetPermissionId));
        }

        public void readAllUsers(out UserTable userTable)
        {
            checkAccess(true);
            loadFileIntoMemory(false);

            // A new table is built and filled name by name, so the caller never holds the cached
            // table itself.
            userTable = new UserTable();
            foreach (var name in mUserTable.getAllNames())
            {
                userTable.addName(name);
            }
        }

        private void loadFileIntoMemory(bool bForce)
        {
            // bForce makes the file be parsed again even when a cache exists; the read methods
            // here all pass false.
            if (mHaveLoaded && !bForce)
            {
                return;
            }

            // Empty lists are created before the empty check, so an empty source still yields
            // empty, non-null results.
            mAddedElementPermissionRecords = new List<ElementPermissionRecord>();
            mUpdatedElementPermissionRecords = new List<ElementPermissionRecord>();
            mDeletedElementPermissionRecords = new List<ElementPermissionRecord>();
            mErasedElementPermissionIds = new List<ElementPermissionId>();
            mAddedWorksetPermissionRecords = new List<WorksetPermissionRecord>();
            mUpdatedWorksetPermissionRecords = new List<WorksetPermissionRecord>();
            mDeletedWorksetPermissionRecords = new List<WorksetPermissionRecord>();
            mErasedWorksetPermissionIds = new List<WorksetPermissionId>();
            mUserTable = new UserTable();

            // Returning here skips setting mHaveLoaded, so an empty source rebuilds its empty
            // lists on every read.
            if (IsEmpty)
            {
                return;
            }

            // Parsing always starts at offset zero, whatever position the shared stream was left
            // at.
            mFileStream.Seek(0, SeekOrigin.Begin);
            var reader = new BinaryReader(mFileStream, sPermissionFileEncoding);
            try
            {
                mUserTable = loadUsers(reader);

                // The workset sections come in the order added, updated, deleted, erased, followed
                // by the same four sections for elements; reordering these calls would misread
                // every section that follows. Only the element sections pass true to validate each
                // item.
                mAddedWorksetPermissionRecords.AddRange(this.loadPermissionsDataItems<WorksetPermissionRecord>(reader, new WorksetPermissionRecord(), false));
                mUpdatedWorksetPermissionRecords.AddRange(this.loadPermissionsDataItems<WorksetPermissionRecord>(reader, new WorksetPermissionRecord(), false));
                mDeletedWorksetPermissionRecords.AddRange(this.loadPermissionsDataItems<WorksetPermissionRecord>(reader, new WorksetPermissionRecord(), false));
                mErasedWorksetPermissionIds.AddRange(this.loadPermissionsDataItems<WorksetPermissionId>(reader, new WorksetPermissionId(), false));

                mAddedElementPermissionRecords.AddRange(this.loadPermissionsDataItems<ElementPermissionRecord>(reader, new ElementPermissionRecord(), true));
                mUpdatedElementPermissionRecords.AddRange(this.loadPermissionsDataItems<ElementPermissionRecord>(reader, new ElementPermissionRecord(), true));
                mDeletedElementPermissionRecords.AddRange(this.loadPermissionsDataItems<ElementPermissionRecord>(reader, new ElementPermissionRecord(), true));
                mErasedElementPermissionIds.AddRange(this.loadPermissionsDataItems<ElementPermissionId>(reader, new ElementPermissionId(), true));
            }
            catch (System.Exception e)
            {
                // Nulling every collection ensures that no partly filled cache survives a failed
                // load.
                mAddedElementPermissionRecords = null;
                mUpdatedElementPermissionRecords = null;
                mDeletedElementPermissionRecords = null;
                mErasedElementPermissionIds = null;
                mAddedWorksetPermissionRecords = null;
                mUpdatedWorksetPermissionRecords = null;
                mDeletedWorksetPermissionRecords = null;
                mErasedWorksetPermissionIds = null;
                mUserTable = null;

                // Corruption exceptions propagate unchanged; any other failure, such as reading
                // past the end of a truncated file, is wrapped together with the file path.
                if (e is PermissionSourceCorruptionException)
                {
                    throw;
                }
                throw new PermissionSourceReadFailedException(mFilePath, e);
            }

            mHaveLoaded = true;
        }

        /// <summary>
        /// Each section is an Int32 count, that many serialized items, then the same count repeated
        /// as a trailer. For example, 3, three items, 3 passes, while 3, three items, 2 throws a
        /// corruption error.
        /// </summary>
        private ICollection<T> loadPermissionsDataItems<T>(BinaryReader reader, T itemObj, bool checkItemValid)
            where T : ISerializableData, IValidationCheck, System.ICloneable
        {
            int recordCount = -1;
            int checkCount = -1;

            recordCount = reader.ReadInt32();
            ICollection<T> records = new List<T>();
            // A negative count reads no items, and its trailer must then repeat that negative
            // value.
            for (var ix = 0; ix < recordCount; ix++)
            {
                // itemObj is only a prototype; cloning it gives a fresh instance of the concrete
                // type for each item to deserialize into.
                var item = (T)itemObj.Clone();
                item.deserialize(reader);
                if (item == null)
                {
                    throw new PermissionSourceCorruptionException(mFilePath, "null record");
                }

                if (checkItemValid && !item.isValid())
                {
                    throw new PermissionSourceCorruptionException(mFilePath, "invalid record");
                }
                records.Add(item);
            }

            checkCount = reader.ReadInt32();
            if (recordCount != checkCount)
            {
                throw new PermissionSourceCorruptionException("Position check failed for permissions data item: Expected:" + recordCount +
                                                              " Actual: " + checkCount);
            }

            return records;
        }

        /// <summary>
        /// The user table is framed by its byte length as an Int64 before and after it. For
        /// example, a header of 120, a table that consumes 120 bytes and a trailer of 120 passes;
        /// if the table consumes 118 bytes, the check fails.
        /// </summary>
        private UserTable loadUsers(BinaryReader reader)
        {
            long initialPosition = -1;
            long checkPosition = -1;
            long actualPosition = -1;

            initialPosition = reader.ReadInt64();
            actualPosition = reader.BaseStream.Position;

            var userTable = new UserTable();
            userTable.deserialize(reader);

            // actualPosition is reused here to hold the number of bytes the table consumed.
            actualPosition = reader.BaseStream.Position - actualPosition;

            checkPosition = reader.ReadInt64();
            if (initialPosition != checkPosition || initialPosition != actualPosition)
            {
                throw new PermissionSourceCorruptionException("Position check failed for UserTable: Expected:" + initialPosition +
                                                              " Actual: " + actualPosition +
                                                              " ExpectedCheck: " + checkPosition);
            }

            return userTable;
        }
    }
}
