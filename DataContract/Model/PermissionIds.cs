/*
 * Defines the ids that permissions are keyed by: an element, given by the GUID of its creating
 * episode plus its id within that episode, or a workset, given by its GUID. Both concrete ids
 * write a fixed binary layout through serialize and read it back into an existing object through
 * deserialize. Both compare, equate and hash on exactly the fields they write, so they work as
 * sorted or hashed keys.
 */
using System;
using System.IO;
using System.Runtime.Serialization;

namespace Autodesk.RevitServer.Enterprise.Common.ClientServer.DataContract.Model
{
    /// <summary>
    /// The id of what a permission is held on: an element or a workset.
    /// </summary>
    [DataContract(Name = "PermissionElementId", Namespace = "http://Autodesk.RevitServer.Enterprise.DataContract.Model")]
    public abstract class PermissionElementId : ISerializableData, IValidationCheck, ICloneable
    {
        /// <summary>
        /// Each override returns a new instance of its own concrete type; callers cast the result
        /// back with as.
        /// </summary>
        public abstract object Clone();
        public abstract void serialize(BinaryWriter writer);
        // reads into this object; EndOfStreamException when the stream ends before the first read
        public abstract void deserialize(BinaryReader reader);
        public abstract bool isValid();
    }

    /// <summary>
    /// An element: the GUID of the episode that created it and its id in that episode.
    /// </summary>
    [DataContract(Name = "ElementPermissionId", Namespace = "http://Autodesk.RevitServer.Enterprise.DataContract.Model")]
    public class ElementPermissionId : PermissionElementId, IComparable<ElementPermissionId>, IComparable
    {
        [DataMember(Name = "GUIDValue")]
        private GUIDValue mGUIDValue;

        [DataMember(Name = "OriginalElementId")]
        private OriginalElementId mOriginalElementId;

        /// <summary>
        /// The parameterless form exists so deserialize has an object to read into; its original
        /// element id is InvalidValue, so isValid is false until real data is read.
        /// </summary>
        public ElementPermissionId()
            : this(new GUIDValue(), new OriginalElementId(OriginalElementId.InvalidValue))
        {
        }

        public ElementPermissionId(GUIDValue guidValue, OriginalElementId originalElementId)
        {
            mGUIDValue = guidValue;
            mOriginalElementId = originalElementId;
        }

        public GUIDValue GUIDValue
        {
            get { return mGUIDValue; }
        }

        public OriginalElementId OriginalElementId
        {
            get { return mOriginalElementId; }
        }

        public override object Clone()
        {
            // Rebuilds both parts from their raw GUID and integer, so the clone shares no field
            // object with this id.
            return new ElementPermissionId(new GUIDValue(mGUIDValue.GUID), new OriginalElementId(mOriginalElementId.asInteger()));
        }

        public override void serialize(BinaryWriter writer)
        {
            mGUIDValue.serialize(writer);
            mOriginalElementId.serialize(writer);
        }

        /// <summary>
        /// Reads in the order serialize writes: the GUID, then the element id as one 32-bit
        /// integer; swapping either side misreads every stored record.
        /// </summary>
        public override void deserialize(BinaryReader reader)
        {
            mGUIDValue = GUIDValue.read(reader);
            mOriginalElementId = new OriginalElementId(reader.ReadInt32());
        }

        public override bool isValid()
        {
            // Only the element id decides validity; a default or unset GUID does not make the id
            // invalid.
            return mOriginalElementId.isValid();
        }

        public int CompareTo(ElementPermissionId other)
        {
            if (object.ReferenceEquals(other, null))
            {
                return 1;
            }
            // Orders by GUID first and falls back to the element id only on a tie, so ids from one
            // episode sort together; a null other sorts before this id.
            int result = mGUIDValue.CompareTo(other.mGUIDValue);
            return result != 0 ? result : mOriginalElementId.CompareTo(other.mOriginalElementId);
        }

        public int CompareTo(object obj)
        {
            // Any argument that is not an ElementPermissionId becomes null through as, and so
            // compares as smaller, returning 1.
            return CompareTo(obj as ElementPermissionId);
        }

        public override bool Equals(object obj)
        {
            ElementPermissionId other = obj as ElementPermissionId;
            // Equality is defined as CompareTo returning 0, so it matches the sort order exactly;
            // GetHashCode below mixes the same two fields.
            return !object.ReferenceEquals(other, null) && CompareTo(other) == 0;
        }

        public override int GetHashCode()
        {
            return mGUIDValue.GetHashCode() ^ mOriginalElementId.GetHashCode();
        }

        public override string ToString()
        {
            return string.Format("({0}, {1})", mGUIDValue, mOriginalElementId);
        }
    }

    /// <summary>
    /// A workset, by its GUID (Guid.Empty: invalid).
    /// </summary>
    [DataContract(Name = "WorksetPermissionId", Namespace = "http://Autodesk.RevitServer.Enterprise.DataContract.Model")]
    public class WorksetPermissionId : PermissionElementId, IComparable<WorksetPermissionId>, IComparable
    {
        [DataMember(Name = "GUIDValue")]
        private GUIDValue mGUIDValue;

        public WorksetPermissionId()
            : this(GUIDValue.Invalid)
        {
        }

        public WorksetPermissionId(GUIDValue guidValue)
        {
            mGUIDValue = guidValue;
        }

        public GUIDValue GUIDValue
        {
            get { return mGUIDValue; }
        }

        public override object Clone()
        {
            return new WorksetPermissionId(new GUIDValue(mGUIDValue.GUID));
        }

        public override void serialize(BinaryWriter writer)
        {
            mGUIDValue.serialize(writer);
        }

        public override void deserialize(BinaryReader reader)
        {
            mGUIDValue = GUIDValue.read(reader);
        }

        public override bool isValid()
        {
            // A workset id is valid only when its GUID differs from GUIDValue.Invalid, which is
            // what the parameterless constructor sets.
            return !mGUIDValue.Equals(GUIDValue.Invalid);
        }

        public int CompareTo(WorksetPermissionId other)
        {
            return object.ReferenceEquals(other, null) ? 1 : mGUIDValue.CompareTo(other.mGUIDValue);
        }

        public int CompareTo(object obj)
        {
            return CompareTo(obj as WorksetPermissionId);
        }

        public override bool Equals(object obj)
        {
            WorksetPermissionId other = obj as WorksetPermissionId;
            return !object.ReferenceEquals(other, null) && mGUIDValue.Equals(other.mGUIDValue);
        }

        public override int GetHashCode()
        {
            return mGUIDValue.GetHashCode();
        }

        public override string ToString()
        {
            return mGUIDValue.ToString();
        }
    }
}
