using System.Collections.Generic;
using Autodesk.RevitServer.Enterprise.Common.ClientServer.DataContract.Model;

namespace Autodesk.RevitServer.Enterprise.Common.ClientServer.PermissionSource
{
    /// <summary>
    /// An interface to control the reading and writing actions to the permission related tables.
    /// </summary>
    public interface IPermissionDataSource : IPermissionSource
    {
        /// <summary>
        /// Read all element permission records.
        /// </summary>
        /// <param name="addedElementPermissionRecords">The element permission records to be added or modified.</param>
        /// <param name="deletedElementPermissionRecords">The element permissions to be deleted.</param>
        /// <param name="erasedElementPermissionIds">The element permission Ids to be erased.</param>
        void readAllElementPermissionRecords(ICollection<ElementPermissionRecord> addedElementPermissionRecords, ICollection<ElementPermissionRecord> updatedElementPermissionRecords,
            ICollection<ElementPermissionRecord> deletedElementPermissionRecords, ICollection<ElementPermissionId> erasedElementPermissionIds);

        /// <summary>
        /// Read all workset permission records.
        /// </summary>
        /// <param name="addedWorksetPermissionRecords">The workset permission records to be added or modified.</param>
        /// <param name="deletedWorksetPermissionRecords">The workset permissions to be deleted.</param>
        /// <param name="erasedWorksetPermissionIds">The workset permission Ids to be erased.</param>
        void readAllWorksetPermissionRecords(ICollection<WorksetPermissionRecord> addedWorksetPermissionRecords, ICollection<WorksetPermissionRecord> updatedWorksetPermissionRecords,
            ICollection<WorksetPermissionRecord> deletedWorksetPermissionRecords, ICollection<WorksetPermissionId> erasedWorksetPermissionIds);

        /// <summary>
        /// Read the user table.
        /// </summary>
        void readAllUsers(out UserTable userTable);
    }
}
