/*
 * Abstract base for permission records that holds the owning user and exposes it as Owner.
 * Validity, binary serialization, ordering, equality and hashing all depend on that owner alone,
 * while GrantDate and cloning are left to subclasses.
 */
namespace Autodesk.RevitServer.Enterprise.Common.ClientServer.DataContract.Model
{
    [System.Runtime.Serialization.DataContract(Name = "PermissionInfo", Namespace = "http://Autodesk.RevitServer.Enterprise.DataContract.Model")]
    public abstract class PermissionInfo : ISerializableData, System.IComparable<PermissionInfo>, System.ICloneable
    {
        [System.Runtime.Serialization.DataMember(Name = "UserId")]
        protected UserId mUserId = null;

        public abstract EpisodeId GrantDate { get; set; }

        public abstract object Clone();

        protected PermissionInfo(UserId owner)
        {
            mUserId = owner;
        }
        /// <summary>
        /// Copies the source's UserId reference, so the new record and the old one share a single
        /// owner object.
        /// </summary>
        protected PermissionInfo(PermissionInfo permInfo) : this(permInfo.mUserId) { }
        protected PermissionInfo()
            : this(UserId.Unassigned)
        {
        }
        public UserId Owner
        {
            get
            {
                return mUserId;
            }
            set
            {
                mUserId = value;
            }
        }

        public virtual bool isValid()
        {
            return mUserId.isValid();
        }

        public virtual void serialize(System.IO.BinaryWriter writer)
        {
            mUserId.serialize(writer);
        }

        /// <summary>
        /// Reads into the existing owner object rather than creating a new one, so the owner must
        /// already be non-null.
        /// </summary>
        public virtual void deserialize(System.IO.BinaryReader reader)
        {
            mUserId.deserialize(reader);
        }

        /// <summary>
        /// A null other sorts first, so x.CompareTo(null) returns 1. Records with equal owners
        /// compare as 0 even when their GrantDate differs.
        /// </summary>
        public virtual int CompareTo(PermissionInfo other)
        {
            if (object.ReferenceEquals(other, null))
                return 1;

            return this.mUserId.CompareTo(other.mUserId);
        }

        /// <summary>
        /// Two records with the same owner are equal whatever their subclass or GrantDate, which
        /// matches GetHashCode below.
        /// </summary>
        public override bool Equals(System.Object obj)
        {
            PermissionInfo other = obj as PermissionInfo;
            if (object.ReferenceEquals(other, null))
                return false;

            return mUserId.Equals(other.mUserId);
        }

        public override int GetHashCode()
        {
            return mUserId.GetHashCode();
        }
    }
}
