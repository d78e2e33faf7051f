/*
 * Value-style ids used in data contracts and in binary streams. GUIDValue wraps a Guid, IntegerId
 * an int, UserId-like subclasses below add only their type and, for two of them, rules on which
 * negative values are invalid. Each id compares, hashes and prints by its wrapped value and writes
 * that value alone to a BinaryWriter. TimeStamp wraps a ulong and offers equality only.
 */
using System;
using System.IO;
using System.Runtime.Serialization;

namespace Autodesk.RevitServer.Enterprise.Common.ClientServer.DataContract.Model
{
    [DataContract(Name = "GUIDValue", Namespace = "http://Autodesk.RevitServer.Enterprise.DataContract.Model")]
    public class GUIDValue : IComparable<GUIDValue>
    {
        /// <summary>
        /// DataContractSerializer serializes fields at any access level, and the explicit name
        /// fixes the wire name apart from the field name.
        /// </summary>
        [DataMember(Name = "GUID")]
        private Guid mGuid;

        /// <summary>
        /// The default instance holds the empty Guid, the same value Invalid returns.
        /// </summary>
        public GUIDValue()
            : this(Guid.Empty)
        {
        }

        public GUIDValue(Guid guid)
        {
            mGuid = guid;
        }

        public static GUIDValue Invalid
        {
            // Each get builds a new instance, so test against it with Equals; == on this class
            // compares references.
            get { return new GUIDValue(Guid.Empty); }
        }

        public Guid GUID
        {
            get { return mGuid; }
        }

        public void serialize(BinaryWriter writer)
        {
            // ToByteArray gives 16 bytes in the Guid's own byte layout, which the Guid(byte[])
            // constructor in read turns back into the same value.
            writer.Write(mGuid.ToByteArray());
        }

        public static GUIDValue read(BinaryReader reader)
        {
            // ReadBytes returns a shorter array at stream end instead of throwing, so a short read
            // becomes EndOfStreamException here rather than an ArgumentException from the Guid
            // constructor.
            byte[] bytes = reader.ReadBytes(16);
            if (bytes.Length < 16)
            {
                throw new EndOfStreamException();
            }
            return new GUIDValue(new Guid(bytes));
        }

        public int CompareTo(GUIDValue other)
        {
            // A null other sorts before this instance, so the result is 1.
            return object.ReferenceEquals(other, null) ? 1 : mGuid.CompareTo(other.mGuid);
        }

        public override bool Equals(object obj)
        {
            GUIDValue other = obj as GUIDValue;
            // as gives null for any other type, so a GUIDValue never equals a bare Guid.
            return !object.ReferenceEquals(other, null) && mGuid.Equals(other.mGuid);
        }

        public override int GetHashCode()
        {
            return mGuid.GetHashCode();
        }

        public override string ToString()
        {
            return mGuid.ToString();
        }
    }

    /// <summary>
    /// Base of the integer ids: value equality, ordering, binary form.
    /// </summary>
    [DataContract(Name = "IntegerId", Namespace = "http://Autodesk.RevitServer.Enterprise.DataContract.Model")]
    public abstract class IntegerId : IComparable<IntegerId>
    {
        /// <summary>
        /// Protected so the subclasses' validity checks can read it directly.
        /// </summary>
        [DataMember(Name = "Value")]
        protected int mValue;

        protected IntegerId(int value)
        {
            mValue = value;
        }

        public int asInteger()
        {
            return mValue;
        }

        public void serialize(BinaryWriter writer)
        {
            // Writes the four bytes of the value with no type tag, so a reader must know which
            // kind of id comes next.
            writer.Write(mValue);
        }

        public int CompareTo(IntegerId other)
        {
            // Looks only at values, so ElementId 5 compared with WorksetId 5 gives 0, while Equals
            // below returns false for the same pair.
            return object.ReferenceEquals(other, null) ? 1 : mValue.CompareTo(other.mValue);
        }

        public override bool Equals(object obj)
        {
            IntegerId other = obj as IntegerId;
            // The exact type check keeps kinds apart: new ElementId(7).Equals(new WorksetId(7)) is
            // false, and so is a comparison with a subclass instance.
            return !object.ReferenceEquals(other, null) && other.GetType() == GetType() && mValue == other.mValue;
        }

        public override int GetHashCode()
        {
            // The value itself is the hash; ids of different kinds with equal values share a hash
            // but not equality.
            return mValue;
        }

        public override string ToString()
        {
            return mValue.ToString();
        }
    }

    /// <summary>
    /// Id of an element in the episode that created it (-1: invalid).
    /// </summary>
    [DataContract(Name = "OriginalElementId", Namespace = "http://Autodesk.RevitServer.Enterprise.DataContract.Model")]
    public class OriginalElementId : IntegerId
    {
        public const int InvalidValue = -1;

        public OriginalElementId(int value)
            : base(value)
        {
        }

        public bool isValid()
        {
            // Only -1 is invalid here; any other negative value, such as -2, counts as valid.
            return mValue != InvalidValue;
        }
    }

    [DataContract(Name = "ElementId", Namespace = "http://Autodesk.RevitServer.Enterprise.DataContract.Model")]
    public class ElementId : IntegerId
    {
        public ElementId(int value)
            : base(value)
        {
        }
    }

    [DataContract(Name = "WorksetId", Namespace = "http://Autodesk.RevitServer.Enterprise.DataContract.Model")]
    public class WorksetId : IntegerId
    {
        public WorksetId(int value)
            : base(value)
        {
        }
    }

    [DataContract(Name = "TransactionId", Namespace = "http://Autodesk.RevitServer.Enterprise.DataContract.Model")]
    public class TransactionId : IntegerId
    {
        public TransactionId(int value)
            : base(value)
        {
        }
    }

    /// <summary>
    /// An episode (a synchronization with central); negative values are the invalid and the deleted marks.
    /// </summary>
    [DataContract(Name = "EpisodeId", Namespace = "http://Autodesk.RevitServer.Enterprise.DataContract.Model")]
    public class EpisodeId : IntegerId
    {
        private const int InvalidValue = -1;
        /// <summary>
        /// Marks an element deleted from central; isValid is false for it, as for -1.
        /// </summary>
        private const int DeletedFromCentralValue = -2;

        public EpisodeId(int value)
            : base(value)
        {
        }

        public static EpisodeId Invalid
        {
            get { return new EpisodeId(InvalidValue); }
        }

        public static EpisodeId DeletedFromCentralEpisodeId
        {
            get { return new EpisodeId(DeletedFromCentralValue); }
        }

        public bool isValid()
        {
            // Every negative value fails, including values other than the two named marks, such as
            // -5.
            return mValue >= 0;
        }
    }

    [DataContract(Name = "TimeStamp", Namespace = "http://Autodesk.RevitServer.Enterprise.DataContract.Model")]
    public class TimeStamp
    {
        /// <summary>
        /// Serialized under the name Value; the default constructor sets it to 0.
        /// </summary>
        [DataMember(Name = "Value")]
        private ulong mValue;

        public TimeStamp()
            : this(0)
        {
        }

        public TimeStamp(ulong value)
        {
            mValue = value;
        }

        public ulong asUlong()
        {
            return mValue;
        }

        public override bool Equals(object obj)
        {
            TimeStamp other = obj as TimeStamp;
            // Equality and hashing go by the ulong alone; there is no ordering or string form.
            return !object.ReferenceEquals(other, null) && mValue == other.mValue;
        }

        public override int GetHashCode()
        {
            return mValue.GetHashCode();
        }
    }
}
