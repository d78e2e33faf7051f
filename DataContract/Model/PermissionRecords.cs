/*
 * Pairs a permission id with its info and wraps that pair in records for elements and for
 * worksets, which carry extra workset and episode data. Every record writes the pair first and
 * then its own fields. Deserialize reads into the objects the record already holds, so a record
 * must be built with the right concrete id and info types before reading; the parameterless
 * constructors do that. isValid checks only the id and the info, and Clone copies every part into
 * new objects.
 */
using System;
using System.IO;

namespace Autodesk.RevitServer.Enterprise.Common.ClientServer.DataContract.Model
{
    /// <summary>
    /// A permission on an element or a workset. Binary form: the id, then the info.
    /// </summary>
    public class PermissionRecord : ISerializableData
    {
        /// <summary>
        /// Set once by the constructor; the concrete type chosen there decides how many bytes
        /// deserialize reads.
        /// </summary>
        private PermissionElementId mPermElementId;

        private PermissionInfo mPermInfo;

        public PermissionRecord(PermissionElementId permElementId, PermissionInfo permInfo)
        {
            mPermElementId = permElementId;
            mPermInfo = permInfo;
        }

        public PermissionElementId PermElementId
        {
            get { return mPermElementId; }
        }

        public PermissionInfo PermInfo
        {
            get { return mPermInfo; }
        }

        public void serialize(BinaryWriter writer)
        {
            mPermElementId.serialize(writer);
            mPermInfo.serialize(writer);
        }

        // reads into the id and the info this record holds
        public void deserialize(BinaryReader reader)
        {
            // Reads into the held objects, so the bytes consumed depend on their concrete types;
            // for example, an ElementPermissionInfoExt also reads the modifier, which a plain
            // ElementPermissionInfo does not.
            mPermElementId.deserialize(reader);
            mPermInfo.deserialize(reader);
        }

        public override bool Equals(object obj)
        {
            PermissionRecord other = obj as PermissionRecord;
            return !object.ReferenceEquals(other, null) && mPermElementId.Equals(other.mPermElementId) && mPermInfo.Equals(other.mPermInfo);
        }

        public override int GetHashCode()
        {
            // Hashes the id only: records with the same id and different infos share a hash but
            // are unequal, which stays consistent with Equals.
            return mPermElementId.GetHashCode();
        }

        public override string ToString()
        {
            return string.Format("{0}: {1}", mPermElementId, mPermInfo);
        }
    }

    /// <summary>
    /// An element permission with the element's workset and creation episode.
    /// Binary form: the permission record, the workset id, the creation date.
    /// </summary>
    public class ElementPermissionRecord : ISerializableData, IValidationCheck, ICloneable
    {
        private PermissionRecord mPermissionRecord;
        private WorksetPermissionId mWorksetPermissionId;
        private EpisodeId mCreationDate;

        /// <summary>
        /// Builds an element id, a 2013 info with modifier and a workset id, all invalid, so
        /// deserialize can read the full element record format.
        /// </summary>
        public ElementPermissionRecord()
            : this(new ElementPermissionId(), new ElementPermissionInfoExt(), new WorksetPermissionId(), EpisodeId.Invalid)
        {
        }

        public ElementPermissionRecord(ElementPermissionId elementPermissionId, ElementPermissionInfoExt permInfo,
            WorksetPermissionId worksetPermissionId, EpisodeId creationDate)
        {
            mPermissionRecord = new PermissionRecord(elementPermissionId, permInfo);
            mWorksetPermissionId = worksetPermissionId;
            mCreationDate = creationDate;
        }

        public ElementPermissionId ElementPermissionId
        {
            // The constructor only accepts an ElementPermissionId, so this cast succeeds for every
            // record built by this class.
            get { return mPermissionRecord.PermElementId as ElementPermissionId; }
        }

        public PermissionRecord PermissionRecord
        {
            get { return mPermissionRecord; }
        }

        public WorksetPermissionId WorksetPermissionId
        {
            get { return mWorksetPermissionId; }
        }

        public EpisodeId CreationDate
        {
            get { return mCreationDate; }
        }

        public void serialize(BinaryWriter writer)
        {
            mPermissionRecord.serialize(writer);
            mWorksetPermissionId.serialize(writer);
            mCreationDate.serialize(writer);
        }

        public void deserialize(BinaryReader reader)
        {
            mPermissionRecord.deserialize(reader);
            mWorksetPermissionId.deserialize(reader);
            // The creation date is rebuilt from one 32-bit integer, the last field of the record.
            mCreationDate = new EpisodeId(reader.ReadInt32());
        }

        public bool isValid()
        {
            // The workset id and the creation date are not checked.
            return ElementPermissionId.isValid() && mPermissionRecord.PermInfo.isValid();
        }

        public object Clone()
        {
            return new ElementPermissionRecord(ElementPermissionId.Clone() as ElementPermissionId,
                mPermissionRecord.PermInfo.Clone() as ElementPermissionInfoExt,
                mWorksetPermissionId.Clone() as WorksetPermissionId,
                new EpisodeId(mCreationDate.asInteger()));
        }
    }

    /// <summary>
    /// A workset permission with the workset's id, last data modification and deleted mark.
    /// Binary form: the permission record, the workset id, the last modification date, the deleted mark.
    /// </summary>
    public class WorksetPermissionRecord : ISerializableData, IValidationCheck, ICloneable
    {
        private PermissionRecord mPermissionRecord;
        private WorksetId mWorksetId;
        private EpisodeId mLastDataModificationDate;
        private bool mIsDeleted;

        /// <summary>
        /// Defaults are an invalid workset GUID, an owner-only info, workset id -1, an invalid
        /// episode and not deleted, ready for deserialize to fill.
        /// </summary>
        public WorksetPermissionRecord()
            : this(new WorksetPermissionId(), new WorksetPermissionInfo(), new WorksetId(-1), EpisodeId.Invalid, false)
        {
        }

        public WorksetPermissionRecord(WorksetPermissionId worksetPermissionId, WorksetPermissionInfo permInfo, WorksetId worksetId,
            EpisodeId lastDataModificationDate, bool isDeleted)
        {
            mPermissionRecord = new PermissionRecord(worksetPermissionId, permInfo);
            mWorksetId = worksetId;
            mLastDataModificationDate = lastDataModificationDate;
            mIsDeleted = isDeleted;
        }

        public WorksetPermissionId WorksetPermissionId
        {
            get { return mPermissionRecord.PermElementId as WorksetPermissionId; }
        }

        public PermissionRecord PermissionRecord
        {
            get { return mPermissionRecord; }
        }

        public WorksetId WorksetId
        {
            get { return mWorksetId; }
        }

        public EpisodeId LastDataModificationDate
        {
            get { return mLastDataModificationDate; }
        }

        public bool IsDeleted
        {
            get { return mIsDeleted; }
        }

        public void serialize(BinaryWriter writer)
        {
            mPermissionRecord.serialize(writer);
            mWorksetId.serialize(writer);
            mLastDataModificationDate.serialize(writer);
            // BinaryWriter writes the bool as one byte, which deserialize reads back with
            // ReadBoolean as the last field.
            writer.Write(mIsDeleted);
        }

        public void deserialize(BinaryReader reader)
        {
            mPermissionRecord.deserialize(reader);
            // The workset id and the modification date each come back as one 32-bit integer, in
            // the order serialize wrote them.
            mWorksetId = new WorksetId(reader.ReadInt32());
            mLastDataModificationDate = new EpisodeId(reader.ReadInt32());
            mIsDeleted = reader.ReadBoolean();
        }

        public bool isValid()
        {
            // Validity needs a valid workset GUID and a valid info; the deleted mark does not
            // affect it.
            return WorksetPermissionId.isValid() && mPermissionRecord.PermInfo.isValid();
        }

        public object Clone()
        {
            return new WorksetPermissionRecord(WorksetPermissionId.Clone() as WorksetPermissionId,
                mPermissionRecord.PermInfo.Clone() as WorksetPermissionInfo,
                new WorksetId(mWorksetId.asInteger()),
                new EpisodeId(mLastDataModificationDate.asInteger()),
                mIsDeleted);
        }
    }
}
