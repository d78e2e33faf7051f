/*
 * Models who holds a permission: an element permission adds the episode when it was granted, its
 * 2013 extension adds the user who last modified the element, and a workset permission keeps only
 * the owner from PermissionInfo. Each subclass calls the base serialize and deserialize first and
 * then appends its own fields, so the binary layout grows by suffix and read order must mirror
 * write order.
 */
using System.IO;
using System.Runtime.Serialization;

namespace Autodesk.RevitServer.Enterprise.Common.ClientServer.DataContract.Model
{
    /// <summary>
    /// Permission on an element: its owner and the episode when it was granted.
    /// </summary>
    [DataContract(Name = "ElementPermissionInfo", Namespace = "http://Autodesk.RevitServer.Enterprise.DataContract.Model")]
    public class ElementPermissionInfo : PermissionInfo
    {
        [DataMember(Name = "GrantDate")]
        private EpisodeId mGrantDate;

        public ElementPermissionInfo()
        {
            // The parameterless form gives deserialize an object to fill; the grant date stays
            // EpisodeId.Invalid until it is read.
            mGrantDate = EpisodeId.Invalid;
        }

        public ElementPermissionInfo(UserId owner, EpisodeId grantDate)
            : base(owner)
        {
            mGrantDate = grantDate;
        }

        public override EpisodeId GrantDate
        {
            get { return mGrantDate; }
            set { mGrantDate = value; }
        }

        public override object Clone()
        {
            return new ElementPermissionInfo(new UserId(Owner.asShort()), new EpisodeId(mGrantDate.asInteger()));
        }

        public override void serialize(BinaryWriter writer)
        {
            base.serialize(writer);
            mGrantDate.serialize(writer);
        }

        public override void deserialize(BinaryReader reader)
        {
            base.deserialize(reader);
            // The grant date is read back as one 32-bit integer right after the base fields.
            mGrantDate = new EpisodeId(reader.ReadInt32());
        }

        public override bool Equals(object obj)
        {
            ElementPermissionInfo other = obj as ElementPermissionInfo;
            // The base part is compared by PermissionInfo.Equals; this class adds only the grant
            // date.
            return base.Equals(obj) && other != null && mGrantDate.Equals(other.mGrantDate);
        }

        public override int GetHashCode()
        {
            return base.GetHashCode() ^ mGrantDate.GetHashCode();
        }

        public override string ToString()
        {
            return string.Format("Owner={0}, GrantDate={1}", Owner, mGrantDate);
        }
    }

    /// <summary>
    /// Element permission of the 2013 format: also the user who last modified the element.
    /// </summary>
    [DataContract(Name = "ElementPermissionInfoExt", Namespace = "http://Autodesk.RevitServer.Enterprise.DataContract.Model")]
    public class ElementPermissionInfoExt : ElementPermissionInfo
    {
        [DataMember(Name = "Modifier")]
        private UserId mModifier;

        public ElementPermissionInfoExt()
        {
            mModifier = UserId.Unassigned;
        }

        /// <summary>
        /// Arguments come in grant date, owner, modifier order, unlike the base constructor, which
        /// takes owner then grant date.
        /// </summary>
        public ElementPermissionInfoExt(EpisodeId grantDate, UserId owner, UserId modifier)
            : base(owner, grantDate)
        {
            mModifier = modifier;
        }

        public UserId Modifier
        {
            get { return mModifier; }
        }

        public override object Clone()
        {
            return new ElementPermissionInfoExt(new EpisodeId(GrantDate.asInteger()), new UserId(Owner.asShort()), new UserId(mModifier.asShort()));
        }

        public override void serialize(BinaryWriter writer)
        {
            base.serialize(writer);
            mModifier.serialize(writer);
        }

        public override void deserialize(BinaryReader reader)
        {
            base.deserialize(reader);
            // Unlike the grant date, the modifier is read into the existing UserId object rather
            // than rebuilt.
            mModifier.deserialize(reader);
        }

        public override bool Equals(object obj)
        {
            ElementPermissionInfoExt other = obj as ElementPermissionInfoExt;
            return base.Equals(obj) && other != null && mModifier.Equals(other.mModifier);
        }

        public override int GetHashCode()
        {
            // Leaves the modifier out of the hash: infos differing only by modifier hash alike but
            // still compare unequal, which keeps the hash consistent with Equals.
            return base.GetHashCode();
        }

        public override string ToString()
        {
            return string.Format("{0}, Modifier={1}", base.ToString(), mModifier);
        }
    }

    /// <summary>
    /// Permission on a workset: its owner. A workset permission has no grant date.
    /// </summary>
    [DataContract(Name = "WorksetPermissionInfo", Namespace = "http://Autodesk.RevitServer.Enterprise.DataContract.Model")]
    public class WorksetPermissionInfo : PermissionInfo
    {
        public WorksetPermissionInfo()
        {
        }

        public WorksetPermissionInfo(UserId owner)
            : base(owner)
        {
        }

        public override EpisodeId GrantDate
        {
            get { return EpisodeId.Invalid; }
            // GrantDate always reads as EpisodeId.Invalid and any assignment throws, so code that
            // sets grant dates must handle element infos only.
            set { throw new System.NotSupportedException("A workset permission has no grant date."); }
        }

        /// <summary>
        /// WorksetPermissionInfo overrides neither serialize nor Equals, so its binary form and its
        /// equality are exactly those of PermissionInfo.
        /// </summary>
        public override object Clone()
        {
            return new WorksetPermissionInfo(new UserId(Owner.asShort()));
        }

        public override string ToString()
        {
            return string.Format("Owner={0}", Owner);
        }
    }
}
