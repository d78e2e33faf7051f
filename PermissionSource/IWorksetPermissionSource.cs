using System.Collections.Generic;
using Autodesk.RevitServer.Enterprise.Common.ClientServer.DataContract.Model;

namespace Autodesk.RevitServer.Enterprise.Common.ClientServer.PermissionSource
{
    /// <summary>
    /// An interface to control the reading and writing actions to the workset permission related tables.
    /// </summary>
    public interface IWorksetPermissionSource : IPermissionSource
    {
        /// <summary>
        /// Read all permission records from the opened source.
        /// </summary>
        /// <param name="readPermRecords">The read out workset permission records.</param>
        /// <returns>The number of all workset records in the source.</returns>
        int readAll(ICollection<PermissionRecord> readPermRecords);

        /// <summary>
        /// Read one permission record from the given workset permission id.
        /// </summary>
        /// <param name="toReadId">The given WorksetPermissionId.</param>
        /// <returns>One Permission record of the given workset permission id if successed, otherwise return null.</returns>
        PermissionRecord readRecord(WorksetPermissionId toReadId);

        /// <summary>
        /// Read a list of records by the specified workset permission ids.
        /// </summary>
        /// <param name="toReadIds">To read WorksetPermissionIds.</param>
        /// <param name="readPermRecords">The read out permission records.</param>
        /// <param name="unReadIds">The permission ids that can't be read.</param>
        int readRecords(ICollection<WorksetPermissionId> toReadIds, ICollection<PermissionRecord> readPermRecords, ICollection<WorksetPermissionId> unReadIds);

        /// <summary>
        /// Write permission records into the specified storage.
        /// </summary>
        /// <param name="toWritePermRecords">The to write Permission records.</param>
        void writeRecords(ICollection<PermissionRecord> toWritePermRecords);

        /// <summary>
        /// Write all permission records back into the empty source.
        /// </summary>
        /// <param name="toWritePermRecords">To Write Records.</param>
        void writeAllRecords(ICollection<PermissionRecord> toWritePermRecords);

        /// <summary>
        /// Delete records by the specified workset permission ids.
        /// </summary>
        /// <param name="toDeleteIds">The to delete workset permission ids.</param>
        void deleteRecords(ICollection<WorksetPermissionId> toDeleteIds);
    }
}
