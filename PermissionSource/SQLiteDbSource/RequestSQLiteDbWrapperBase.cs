/*
 * Declares the operations that a concrete request-database wrapper must supply: creating, indexing
 * and dropping its tables, existence checks for request ids and readable element permission ids,
 * counting and emptiness tests, clearing, reading everything into a RequestsPack, and inserting or
 * updating rows. It holds no state or SQL of its own, and every member is abstract.
 */
using System;
using System.Data.SQLite;
using Autodesk.RevitServer.Enterprise.Common.ClientServer.DataContract.Model;

namespace Autodesk.RevitServer.Enterprise.Common.ClientServer.PermissionSource.SQLiteDbSource
{
    /// <summary>
    /// Abstract Common wrapper class over the Request SQLite database.
    /// Declares the database schema and common DML methods for requests and workset readable records.
    /// </summary>
    internal abstract class RequestSQLiteDbWrapperBase : IDisposable
    {
        public abstract void createNewTables(bool bCreateIndex);
        public abstract void createIndexes();
        public abstract void dropTables();
        public abstract bool requestIdExists(PermissionRequestId requestId);
        public abstract bool readableElementPermissionIdExists(ElementPermissionId elemPermId);
        public abstract long getTotalRequestsCount();
        public abstract bool isEmpty();
        public abstract void clearRequests();
        public abstract int readAll(RequestsPack requestsPack);
        public abstract void insertOneRequest(ElementPermissionRequest request);
        public abstract void insertOneRequestReadableElementInfo(ElementPermissionId id, ReadableElementInfo info);
        public abstract void updateOneRequestReadableElementInfo(ElementPermissionId id, ReadableElementInfo info, bool bAddedIfNotExist);

        /// <summary>
        /// Both halves of the dispose pattern are abstract, so each subclass must implement the
        /// public Dispose as well as the protected overload.
        /// </summary>
        public abstract void Dispose();
        protected abstract void Dispose(bool disposing);
    }
}
