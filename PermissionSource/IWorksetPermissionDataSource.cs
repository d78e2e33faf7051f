using System.Collections.Generic;
using Autodesk.RevitServer.Enterprise.Common.ClientServer.DataContract.Model;

namespace Autodesk.RevitServer.Enterprise.Common.ClientServer.PermissionSource
{
    /// <summary>
    /// An interface to control the reading and writing actions to the workset permission related tables.
    /// </summary>
    public interface IWorksetPermissionDataSource : IPermissionSource
    {
        /// <summary>
        /// Read all workset permission records from the opened source.
        /// </summary>
        /// <param name="readPermRecords">The read workset permission records.</param>
        /// <returns>The number of all workset records in the source.</returns>
        int readAllWorksets(ICollection<WorksetPermissionRecord> readPermRecords);

        /// <summary>
        /// Read a workset record from the opened source and by a given workset id.
        /// </summary>
        /// <param name="toReadId">The given workset permission id.</param>
        /// <returns>A workset record if succeeded, otherwise return null.</returns>
        WorksetPermissionRecord readWorksetRecord(WorksetPermissionId toReadId);

        /// <summary>
        /// Read a list of workset records by the specified owner id.
        /// </summary>
        /// <param name="userId">The given owner id.</param>
        /// <param name="readPermRecords">The read out workset records.</param>
        void readWorksetRecordsByOwner(UserId userId, ICollection<WorksetPermissionRecord> readPermRecords);

        /// <summary>
        /// Read records by the specified workset ids.
        /// </summary>
        /// <param name="toReadIds">The to read worksets ids.</param>
        /// <param name="readPermRecords">The result worksets records.</param>
        void readWorksetRecords(ICollection<WorksetPermissionId> toReadIds, ICollection<WorksetPermissionRecord> readPermRecords);

        /// <summary>
        /// Save records of deleted workset permissions by the specified wpi's.
        /// </summary>
        /// <param name="toUpdateRecords">The updated worksets records.</param>
        void updateWorksetRecords(ICollection<WorksetPermissionRecord> toUpdateRecords);

        /// <summary>
        /// Save worksets information by the specified record information.
        /// </summary>
        /// <param name="toAddRecords">The to added wirkset records.</param>
        /// <param name="toUpdateRecords">The to updates workset records.</param>
        /// <param name="toDeleteRecordIds">The to delete workset ids.</param>
        void writeWorksetRecords(ICollection<WorksetPermissionRecord> toAddRecords, ICollection<WorksetPermissionRecord> toUpdateRecords, ICollection<WorksetPermissionId> toDeleteRecordIds);
    }
}
