using System.Collections.Generic;
using Autodesk.RevitServer.Enterprise.Common.ClientServer.DataContract.Model;

namespace Autodesk.RevitServer.Enterprise.Common.ClientServer.PermissionSource
{
    /// <summary>
    /// An interface to control the reading and writing actions to the element permission related tables.
    /// </summary>
    public interface IElementPermissionDataSource : IPermissionSource
    {
        /// <summary>
        /// Read all element permission records from the opened source.
        /// </summary>
        /// <param name="readPermRecords">The read element permission records.</param>
        /// <returns>The number of all element records in the source.</returns>
        int readAllElements(ICollection<ElementPermissionRecord> readPermRecords);

        /// <summary>
        /// Read a element record from the opened source and by a given element id.
        /// </summary>
        /// <param name="toReadId">The given element permission id.</param>
        /// <returns>An element record if succeeded, otherwise return null.</returns>
        ElementPermissionRecord readElementRecord(ElementPermissionId toReadId);

        /// <summary>
        /// Read a list of element records by the specified element ids.
        /// </summary>
        /// <param name="toReadIds">The to read element ids.</param>
        /// <param name="readPermRecords">The element permission records.</param>
        void readElementRecords(ICollection<ElementPermissionId> toReadIds, ICollection<ElementPermissionRecord> readPermRecords);

        /// <summary>
        /// Read element records by the specified workset id.
        /// </summary>
        /// <param name="worksetPermissionId">The workset id.</param>
        /// <param name="readPermRecords">The result element records.</param>
        void readElementRecords(WorksetPermissionId worksetPermissionId, ICollection<ElementPermissionRecord> readPermRecords);

        /// <summary>
        /// Read element records by the specified owner id.
        /// </summary>
        /// <param name="userId">The owner id which the read permission record should have.</param>
        /// <param name="readPermRecords">The read element permission records</param>
        void readElementRecordsByOwner(UserId userId, ICollection<ElementPermissionRecord> readPermRecords);

        /// <summary>
        /// Save element records by the specified epi.
        /// </summary>
        /// <param name="transactionId">The transaction id.</param>
        /// <param name="toAddeRecords">The element records for new added elements.</param>
        /// <param name="toUpdateRecords">The element records for updated elements.</param>
        /// <param name="toDeleteIds">The element ids for erased elements.</param>
        void writeElementRecords(TransactionId transactionId, ICollection<ElementPermissionRecord> toAddeRecords, ICollection<ElementPermissionRecord> toUpdateRecords, ICollection<ElementPermissionId> toDeleteIds);

        /// <summary>
        /// Save element records by the specified update permission epi event.
        /// </summary>
        /// <param name="transactionId">The transaction id.</param>
        /// <param name="toUpdateRecords">The element records for updated elements.</param>
        void updateElementRecords(TransactionId transactionId, ICollection<ElementPermissionRecord> toUpdateRecords);
    }
}
