/*
 * Data carriers for the permission changes a client receives. PermissionsUpdates holds the changed
 * records, the ids found not to exist, the requests pack, the user table and the new user names as
 * objects. CompressedPermissionsUpdates holds the same parts as byte arrays. The Ext subclasses
 * add nothing to their bases.
 */
using System.Collections.Generic;

namespace Autodesk.RevitServer.Enterprise.Common.ClientServer.DataContract.Model
{
    /// <summary>
    /// The changes of permissions a client receives.
    /// </summary>
    public class PermissionsUpdates
    {
        public ICollection<PermissionRecord> UpdatedElementPermissionRecords { get; set; }
        public ICollection<PermissionRecord> DeletedElementPermissionRecords { get; set; }
        /// <summary>
        /// Ids of elements the permission records named but that do not exist, as distinct from the
        /// deleted records above.
        /// </summary>
        public ICollection<ElementPermissionId> NonexistentElementIds { get; set; }
        public ICollection<PermissionRecord> UpdatedWorksetPermissionRecords { get; set; }
        public ICollection<WorksetPermissionId> NonexistentWorksetElementIds { get; set; }
        public RequestsPack RequestsPack { get; set; }
        public UserTable UserTable { get; set; }
        public IList<UserName> NewUsers { get; set; }
        public bool HasRemovedAll { get; set; }
    }

    /// <summary>
    /// Permissions updates of the 2013 format (element permissions with modifier).
    /// </summary>
    public class PermissionsUpdatesExt : PermissionsUpdates
    {
    }

    /// <summary>
    /// PermissionsUpdates with each part compressed (see CompressionUtil).
    /// </summary>
    public class CompressedPermissionsUpdates
    {
        public byte[] UpdatedElementPermissionRecordsData { get; set; }
        public byte[] DeletedElementPermissionRecordsData { get; set; }
        public byte[] NonexistentElementIdsData { get; set; }
        public byte[] UpdatedWorksetPermissionRecordsData { get; set; }
        public byte[] NonexistentWorksetElementIdsData { get; set; }
        public byte[] RequestsPackData { get; set; }
        public byte[] UserTableData { get; set; }
        public byte[] NewUsersData { get; set; }
        /// <summary>
        /// The only member kept as a plain value rather than a byte array, so it can be read
        /// without decompressing anything.
        /// </summary>
        public bool HasRemovedAll { get; set; }
    }

    /// <summary>
    /// Adds no members, so only the type itself marks an update set as the extended form.
    /// </summary>
    public class CompressedPermissionsUpdatesExt : CompressedPermissionsUpdates
    {
    }
}
