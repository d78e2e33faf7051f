using System.Collections.Generic;
using Autodesk.RevitServer.Enterprise.Common.ClientServer.DataContract.Model;

namespace Autodesk.RevitServer.Enterprise.Common.ClientServer.PermissionSource
{
    /// <summary>
    /// An interface to control the reading and writing actions to the element permission related tables.
    /// </summary>
    public interface IElementPermissionSource : IPermissionSource
    {
        /// <summary>
        /// Read all Permission Records from the opened source.
        /// </summary>
        /// <param name="readPermRecords">All the read Permission Records.</param>
        /// <returns>The number of all Permission Records in the source.</returns>
        int readAll(ICollection<PermissionRecord> readPermRecords);

        /// <summary>
        /// Read a record from the opened source and by a given Element Permission Id.
        /// </summary>
        /// <param name="toReadId">The given Element Permission Id.</param>
        /// <param name="bDeleted">
        ///     Whether the record is deleted or not, 
        ///     only format version V1 has marked deleted records.
        /// </param>
        /// <returns>An Element Permission Record if succeeded, otherwise return null.</returns>
        PermissionRecord readRecord(ElementPermissionId toReadId, out bool bDeleted);

        /// <summary>
        /// Read a list of records by the specified element ids.
        /// </summary>
        /// <param name="toReadIds">The to read element ids.</param>
        /// <param name="readPermRecords">The read out permission records.</param>
        /// <param name="deletedPermRecords">The read out deleted permission records.</param>
        void readRecords(ICollection<ElementPermissionId> toReadIds, ICollection<PermissionRecord> readPermRecords, ICollection<PermissionRecord> deletedPermRecords);

        /// <summary>
        /// Read permission records by the specified workset id.
        /// </summary>
        /// <param name="worksetPermissionId">The workset permission id.</param>
        /// <param name="elements">The read out records.</param>
        void readRecords(WorksetPermissionId worksetPermissionId, ICollection<PermissionRecord> elements);

        /// <summary>
        /// Read records which contains information need to be updated between lastCommonEpisodeId and the last EpisodeId.
        /// </summary>
        /// <param name="lastCommonEpisodeId">The last common episode id.</param>
        /// <param name="checkedOutElements">Already updated element records.</param>
        /// <param name="updatedElements">Read out element records which need to be updated.</param>
        /// <param name="deletedElements">Read out element ids which need to be deleted.</param>
        void readUpdatedRecords(EpisodeId lastCommonEpisodeId, ICollection<PermissionRecord> checkedOutElements, ICollection<PermissionRecord> updatedElements, ICollection<ElementPermissionId> deletedElements);

        /// <summary>
        /// Read permission records when user updates the permissions.
        /// </summary>
        /// <param name="transactionId">The transaction id.</param>
        /// <param name="updatedRecords">All the records which has been updated during the last transaction.</param>
        /// <param name="deletedRecords">All the records which has been deleted during the last transaction.</param>
        void readRecords(TransactionId transactionId, ICollection<PermissionRecord> updatedRecords, ICollection<PermissionRecord> deletedRecords);

        /// <summary>
        /// Write to update/addition/deletion of permission records into the source.
        /// </summary>
        /// <param name="transactionId">The transaction id.</param>
        /// <param name="updatedRecords">The toUpdate element records.</param>
        /// <param name="addedRecords">The toAdd element records.</param>
        /// <param name="deletedRecords">The toDelete element records.</param>
        void writeRecords(TransactionId transactionId, ICollection<PermissionRecord> updatedRecords, ICollection<PermissionRecord> addedRecords, ICollection<PermissionRecord> deletedRecords);

        /// <summary>
        /// Write all permission records back into the empty source.
        /// </summary>
        /// <param name="transactionId">The transaction id.</param>
        /// <param name="toWritePermRecords">To Write Records.</param>
        void writeAllRecords(TransactionId transactionId, ICollection<PermissionRecord> toWritePermRecords);
    }
}
