/*
 * Stores element permission requests in two SQLite tables over a connection that the caller
 * supplies. Requests holds one row per request, and RequestedElements holds one row per requested
 * element, linked to its request by the request GUID. Commands are built on first use and then
 * kept, and they share a few parameter objects, so setting one parameter's value is seen by every
 * command that holds it. The tables must exist (createNewTables) before any insert or read;
 * readAll rebuilds request objects from one joined, ordered query. The readable-element methods do
 * nothing here, and Dispose releases only the cached commands.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Data.SQLite;
using Autodesk.RevitServer.Enterprise.Common.ClientServer.DataContract.Model;
using Autodesk.RevitServer.Enterprise.Common.ClientServer.Helper.SQLite;

namespace Autodesk.RevitServer.Enterprise.Common.ClientServer.PermissionSource.SQLiteDbSource
{
   /// <summary>
   /// Stores requests and their elements in two tables keyed by an AUTOINCREMENT ID, whose
   /// insertion order readAll relies on.
   /// </summary>
   class RequestSQLiteDbWrapper2012 : RequestSQLiteDbWrapperBase
   {
      const string sTableNameRequests = "Requests";
      const string sTableNameRequestedElements = "RequestedElements";

      /// <summary>
      /// These names are used both as SQL column names and, with an "@" prefix, as parameter names.
      /// </summary>
      const string colRequestId = "PermissionRequestId";
      const string colTimeStamp = "TimeStamp";
      const string colUserId = "UserId";
      const string colOriginalElementId = "OriginalElementId";
      const string colElementGuid = "ElementGuid";

      #region Members
      /// <summary>
      /// Owned by the caller: Dispose below releases the cached commands but never this connection.
      /// </summary>
      SQLiteConnection mDbConnection;

      /// <summary>
      /// Each command is null until its init method first runs. It is then reused for the lifetime
      /// of this object.
      /// </summary>
      SQLiteCommand mCountRequestCmd;
      SQLiteCommand mCountAllCmd;
      SQLiteCommand mIsEmptyCmd;
      SQLiteCommand mClearRequestsCmd;
      SQLiteCommand mClearElementsCmd;
      SQLiteCommand mReadAllCmd;
      SQLiteCommand mInsertRequestCmd;
      SQLiteCommand mInsertElementCmd;
      #endregion
      

      #region Members

      /// <summary>
      /// One instance of each parameter is shared by several commands. paramRequestId, for example,
      /// sits in the lookup command, the request insert and the element insert.
      /// </summary>
      SQLiteParameter paramRequestId = new SQLiteParameter("@" + colRequestId);
      SQLiteParameter paramTimeStamp = new SQLiteParameter("@" + colTimeStamp);
      SQLiteParameter paramUserId = new SQLiteParameter("@" + colUserId);
      SQLiteParameter paramOriginalElementId = new SQLiteParameter("@" + colOriginalElementId);
      SQLiteParameter paramElementGuid = new SQLiteParameter("@" + colElementGuid);
      #endregion

      public RequestSQLiteDbWrapper2012(SQLiteConnection dbConnection)
      {
         mDbConnection = dbConnection;
      }
      public override void createNewTables(bool bCreateIndex)
      {
         using (SQLiteCommand c = mDbConnection.CreateCommand())
         {
            // The request GUID is stored in both tables so that elements can be joined back to
            // their request; neither table declares a unique constraint on it.
            c.CommandText = String.Format("" +
               "CREATE TABLE IF NOT EXISTS {0} (" +
               "ID INTEGER PRIMARY KEY AUTOINCREMENT, " +
               "{1} GUID," +
               "{2} INTEGER," +
               "{3} INTEGER)",
               sTableNameRequests, colRequestId, colTimeStamp, colUserId);
            c.ExecuteNonQueryWithRetry();

            c.CommandText = String.Format("" +
               "CREATE TABLE IF NOT EXISTS {0} (" +
               "ID INTEGER PRIMARY KEY AUTOINCREMENT, " +
               "{1} GUID," +
               "{2} INTEGER," +
               "{3} GUID)",
               sTableNameRequestedElements, colRequestId, colOriginalElementId, colElementGuid);
            c.ExecuteNonQueryWithRetry();
         }

         // Index creation is optional here, so a caller can create the tables first and call
         // createIndexes later.
         if(bCreateIndex)
         {
            createIndexes();
         }
      }
      public override void createIndexes()
      {
         using (SQLiteCommand c = mDbConnection.CreateCommand())
         {
            // The index takes the column's own name, so a second run with IF NOT EXISTS finds it
            // and does nothing.
            c.CommandText = String.Format("CREATE INDEX IF NOT EXISTS {0} ON {1}({0})",
               colRequestId, sTableNameRequests);
            c.ExecuteNonQueryWithRetry();

            c.CommandText = String.Format("CREATE INDEX IF NOT EXISTS {0} ON {1}({2})",
               "PermissionRequestIdForElements", sTableNameRequestedElements, colRequestId);
            c.ExecuteNonQueryWithRetry();

            // Composite index over element id and element GUID, named by joining the two column
            // names with an underscore.
            c.CommandText = String.Format("CREATE INDEX IF NOT EXISTS {0}_{1} ON {2}({0}, {1})",
               colOriginalElementId, colElementGuid, sTableNameRequestedElements);
            c.ExecuteNonQueryWithRetry();
         }
      }

      public override void dropTables()
      {
         using (SQLiteCommand c = mDbConnection.CreateCommand())
         {
            // Each table is dropped separately; IF EXISTS keeps a missing table from raising an
            // error.
            c.CommandText = String.Format("DROP TABLE IF EXISTS {0}", sTableNameRequests);
            c.ExecuteNonQueryWithRetry();
            c.CommandText = String.Format("DROP TABLE IF EXISTS {0}", sTableNameRequestedElements);
            c.ExecuteNonQueryWithRetry();
         }
      }
      public override bool requestIdExists(PermissionRequestId requestId)
      {
         initCountRequestCmd();
         // The GUID is bound as its string form, the same form insertOneRequest writes.
         paramRequestId.Value = requestId.GUID.GUID.ToString();
         // The query is SELECT 1 ... LIMIT 1, so a request exists exactly when the reader returns
         // a row; a null reader counts as not found.
         using (SQLiteDataReader r = mCountRequestCmd.ExecuteReaderWithRetry())
            return r != null && r.HasRows;
      }
      public override bool readableElementPermissionIdExists(ElementPermissionId elemPermId)
      {
         return false;//nothing to do
      }
      public override long getTotalRequestsCount()
      {
         initCountAllCmd();
         // COUNT(*) counts request rows only, so elements never add to the total.
         return (long)mCountAllCmd.ExecuteScalar();
      }

      public override bool isEmpty()
      {
         initIsEmptyCmd();
         // Empty means no row at all in Requests, even if RequestedElements still holds rows.
         using (SQLiteDataReader r = mIsEmptyCmd.ExecuteReaderWithRetry(CommandBehavior.SingleRow))
         {
            if ((r == null) || (!r.HasRows))
               return true;
         }
         return false;
      }
      public override void clearRequests()
      {
         // Requests is cleared before RequestedElements; both commands are built together on first
         // use.
         initClearCmd();
         mClearRequestsCmd.ExecuteNonQueryWithRetry();
         mClearElementsCmd.ExecuteNonQueryWithRetry();
      }
      public override int readAll(RequestsPack requestsPack)
      {
         // Each request is added to requestsPack.Requests, and the return value counts requests,
         // not elements.
         initReadAllCmd();
         int iReadCount = 0;
         try
         {
            // The LEFT JOIN yields one row per element, or one row with NULL element columns when
            // a request has no elements. The ORDER BY keeps each request's rows together.
            using (SQLiteDataReader r = mReadAllCmd.ExecuteReaderWithRetry())
            {
               // Tracks which request the current row group belongs to; a change of GUID starts a
               // new request object.
               Guid currentRequestGUID = Guid.Empty;
               ElementPermissionRequest currentRequest = new ElementPermissionRequest();
               PermissionRequestId currentRequestId = new PermissionRequestId();
               UserId currentRequestUserId = new UserId();
               TimeStamp currentRequestTimeStamp = new TimeStamp();
               ElementPermissionIdSet currentElementIdSet = new ElementPermissionIdSet();
               while (r.Read())
               {
                  //
                  // PermissionRequest
                  //
                  Guid requestGuid = r.GetGuid(0);
                  // Example: rows (A,e1), (A,e2), (B,NULL) create request A once with two
                  // elements, then request B with none, and the method returns 2.
                  if (!requestGuid.Equals(currentRequestGUID))
                  {
                     GUIDValue requestGuidValue = new GUIDValue(requestGuid);
                     currentRequestId = new PermissionRequestId(requestGuidValue);

                     // Column order follows the SELECT: 0 request GUID, 1 timestamp, 2 user id, 3
                     // element id, 4 element GUID.
                     currentRequestTimeStamp = new TimeStamp((ulong)r.GetInt64(1));

                     currentRequestUserId = new UserId(r.GetInt16(2));

                     currentElementIdSet = new ElementPermissionIdSet();
                     currentRequest = new ElementPermissionRequest(currentRequestId, currentRequestUserId, currentRequestTimeStamp, currentElementIdSet);
                     requestsPack.Requests.Add(currentRequest);

                     iReadCount++;
                     currentRequestGUID = requestGuid;
                  }
                  //
                  // PermissionRequestedElement
                  //
                  if (r.IsDBNull(3))
                     continue;
                  // Rows reaching here carry an element of currentRequest. A NULL element id was
                  // skipped above, which happens for requests without elements.
                  OriginalElementId originalElementId = new OriginalElementId(r.GetInt32(3));
                  GUIDValue elementGuid = new GUIDValue(r.GetGuid(4));
                  ElementPermissionId requestedElement = new ElementPermissionId(elementGuid, originalElementId);
                  currentRequest.ElementIdSet.Add(requestedElement);
               }
            }
         }
         catch (Exception e)
         {
            // Any failure while reading or converting rows is rethrown as a corruption exception
            // carrying the database name and the original message.
            throw new Exceptions.PermissionSourceCorruptionException(mDbConnection.Database, e.Message);
         }
         return iReadCount;
      }
      public override void insertOneRequest(ElementPermissionRequest request)
      {
         initInsertCmds();
         // This value stays in the shared parameter, so every element row inserted below gets the
         // same request GUID.
         paramRequestId.Value = request.RequestId.GUID.GUID.ToString();
         paramTimeStamp.Value = request.CreationTimeStamp.asUlong();
         paramUserId.Value = request.UserId.asShort();
         mInsertRequestCmd.ExecuteNonQueryWithRetry();
         // Each element in the set becomes its own INSERT. An empty set leaves only the request
         // row.
         foreach (ElementPermissionId requestedElement in request.ElementIdSet)
         {
            paramOriginalElementId.Value = requestedElement.OriginalElementId.asInteger();
            // The element GUID is bound as a Guid value, while the request GUID above is bound as
            // a string.
            paramElementGuid.Value = requestedElement.GUIDValue.GUID;
            mInsertElementCmd.ExecuteNonQueryWithRetry();
         }
      }
      /// <summary>
      /// No readable-element info is stored in this layout, so both info methods ignore their
      /// arguments.
      /// </summary>
      public override void insertOneRequestReadableElementInfo(ElementPermissionId id, ReadableElementInfo info)
      {
         //nothing to do
      }
      public override void updateOneRequestReadableElementInfo(ElementPermissionId id, ReadableElementInfo info, bool bAddedIfNotExist)
      {
         //nothing to do
      }

      void initCountRequestCmd()
      {
         if (mCountRequestCmd != null)
            return;
         mCountRequestCmd = mDbConnection.CreateCommand();
         // The "?" placeholders take the parameters in the order they were added to the command.
         mCountRequestCmd.CommandText = String.Format("SELECT 1 FROM {0} WHERE {1} = ? LIMIT 1", sTableNameRequests, colRequestId);
         mCountRequestCmd.Parameters.Add(paramRequestId);
      }
      void initCountAllCmd()
      {
         if (mCountAllCmd != null)
            return;
         mCountAllCmd = mDbConnection.CreateCommand();
         // This command takes no parameters.
         mCountAllCmd.CommandText = String.Format("SELECT COUNT(*) FROM {0}", sTableNameRequests);
      }
      void initIsEmptyCmd()
      {
         if (mIsEmptyCmd != null)
            return;
         mIsEmptyCmd = mDbConnection.CreateCommand();
         mIsEmptyCmd.CommandText = String.Format("SELECT 1 FROM {0} LIMIT 1", sTableNameRequests);
      }
      void initClearCmd()
      {
         // Both delete commands are rebuilt unless both already exist.
         if ((mClearRequestsCmd != null) && (mClearElementsCmd != null))
            return;
         mClearRequestsCmd = mDbConnection.CreateCommand();
         mClearRequestsCmd.CommandText = String.Format("DELETE FROM {0}", sTableNameRequests);
         mClearElementsCmd = mDbConnection.CreateCommand();
         mClearElementsCmd.CommandText = String.Format("DELETE FROM {0}", sTableNameRequestedElements);
      }
      void initReadAllCmd()
      {
         if (mReadAllCmd != null)
            return;
         mReadAllCmd = mDbConnection.CreateCommand();
         // Column positions here must match the indexes that readAll reads, 0 through 4.
         mReadAllCmd.CommandText = String.Format(@""+
                                                 "SELECT {0}.{2}, {0}.{3}, {0}.{4}, {1}.{5}, {1}.{6}\r\n" +
                                                 "FROM {0} LEFT JOIN {1} ON {0}.{2}={1}.{2}" +
                                                 "\r\nORDER BY {0}.ID, {1}.ID",
            sTableNameRequests, sTableNameRequestedElements, colRequestId, colTimeStamp, colUserId, colOriginalElementId, colElementGuid);
      }
      void initInsertCmds()
      {
         if ((mInsertRequestCmd != null) && (mInsertRequestCmd != null))
            return;
         mInsertRequestCmd = mDbConnection.CreateCommand();
         mInsertRequestCmd.CommandText = String.Format("INSERT INTO {0}({1}, {2}, {3}) VALUES(?, ?, ?)",
            sTableNameRequests, colRequestId, colTimeStamp, colUserId);
         // Added in the order of the "?" placeholders: request id, then timestamp, then user id.
         mInsertRequestCmd.Parameters.Add(paramRequestId);
         mInsertRequestCmd.Parameters.Add(paramTimeStamp);
         mInsertRequestCmd.Parameters.Add(paramUserId);

         mInsertElementCmd = mDbConnection.CreateCommand();
         mInsertElementCmd.CommandText = String.Format("INSERT INTO {0}({1}, {2}, {3}) VALUES(?, ?, ?)",
            sTableNameRequestedElements, colRequestId, colOriginalElementId, colElementGuid);
         // The element insert reuses paramRequestId, which is why insertOneRequest sets it only
         // once per request.
         mInsertElementCmd.Parameters.Add(paramRequestId);
         mInsertElementCmd.Parameters.Add(paramOriginalElementId);
         mInsertElementCmd.Parameters.Add(paramElementGuid);
      }
      #region IDisposable Members

      /// <summary>
      /// Releases the cached commands and suppresses finalization, following the standard dispose
      /// pattern.
      /// </summary>
      public override void Dispose()
      {
         Dispose(true);
         GC.SuppressFinalize(this);
      }

      protected override void Dispose(bool disposing)
      {
         // Only commands that were built are disposed; the connection stays open and remains the
         // caller's to close.
         if (disposing)
         {
            if (mCountRequestCmd != null)
               mCountRequestCmd.Dispose();
            if (mCountAllCmd != null)
               mCountAllCmd.Dispose();
            if (mIsEmptyCmd != null)
               mIsEmptyCmd.Dispose();
            if (mClearRequestsCmd != null)
               mClearRequestsCmd.Dispose();
            if (mClearElementsCmd != null)
               mClearElementsCmd.Dispose();
            if (mReadAllCmd != null)
               mReadAllCmd.Dispose();
            if (mInsertRequestCmd != null)
               mInsertRequestCmd.Dispose();
            if (mInsertElementCmd != null)
               mInsertElementCmd.Dispose();
         }
      }

      #endregion

   }
}
