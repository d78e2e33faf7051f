/*
 * Stores permission requests in a SQLite database across three tables: request headers, the
 * elements each request names, and readable element infos keyed by element GUID plus original
 * element id. Callers create the schema with createNewTables (with or without indexes). They write
 * through insertOneRequest, insertOneRequestReadableElementInfo and
 * updateOneRequestReadableElementInfo, and load everything back with readAll into a RequestsPack.
 * Query, insert, update and delete commands are built lazily on first use and cached for the life
 * of the object. The parameterised ones bind shared SQLiteParameter instances, so each method sets
 * parameter values and then executes. Dispose releases the cached commands and does not touch the
 * connection.
 */
using System;
using System.Data;
using System.Data.SQLite;
using Autodesk.RevitServer.Enterprise.Common.ClientServer.DataContract.Model;
using Autodesk.RevitServer.Enterprise.Common.ClientServer.Helper.SQLite;
using Autodesk.RevitServer.Enterprise.Common.ClientServer.PermissionSource.Exceptions;

namespace Autodesk.RevitServer.Enterprise.Common.ClientServer.PermissionSource.SQLiteDbSource
{
    /// <summary>
    /// Works only through the connection given to the constructor. Commands are created from it on
    /// first use, so it must be open by the time any data method runs.
    /// </summary>
    internal class RequestSQLiteDbWrapper2013 : RequestSQLiteDbWrapperBase
    {
        #region Table, Column Name

        // Table
        private const string sTableNameRequests                 = "Requests";
        /// <summary>
        /// Each row holds one element of a request and points back to its Requests row by the
        /// PermissionRequestId value, not by the ID column; readAllRequests joins on that column.
        /// </summary>
        private const string sTableNameRequestedElements        = "RequestedElements";
        /// <summary>
        /// Rows are identified by the pair ElementGuid plus OriginalElementId; the existence check
        /// and the update both match on these two columns together.
        /// </summary>
        private const string sTableNameRequestReadableElementInfos = "RequestReadableElementInfos";

        // Column
        private const string colRequestId       = "PermissionRequestId";
        private const string colTimeStamp       = "TimeStamp";
        private const string colUserId          = "UserId";
        private const string colOriginalElementId = "OriginalElementId";
        private const string colElementGuid     = "ElementGuid";
        private const string colElementId       = "ElementId";
        private const string colWorksetId       = "WorksetId";

        #endregion
        #region Fields

        /// <summary>
        /// Supplied by the caller; nothing in this class closes or disposes it.
        /// </summary>
        private SQLiteConnection            mDbConnection;

        /// <summary>
        /// Each cached command stays null until its init method builds it on first use, and is
        /// disposed in Dispose(bool) if it was ever built.
        /// </summary>
        private SQLiteCommand mCountRequestCmd;
        private SQLiteCommand mCountReadableEInfoCmd;
        private SQLiteCommand mCountAllCmd;
        private SQLiteCommand mIsRequestEmptyCmd;
        private SQLiteCommand mIsReadableEInfoEmptyCmd;

        /// <summary>
        /// The three DELETE commands are built together by initClearCmds and run together by
        /// clearRequests.
        /// </summary>
        private SQLiteCommand mClearRequestsCmd;
        private SQLiteCommand mClearElementsCmd;
        private SQLiteCommand mClearReadableElementInfosCmd;

        private SQLiteCommand mReadAllRequestsCmd;
        private SQLiteCommand mReadAllRequestReadableElementInfosCmd;

        /// <summary>
        /// mInsertRequestCmd and mInsertElementCmd are built together by initInsertRequestCmds
        /// because insertOneRequest runs them back to back.
        /// </summary>
        private SQLiteCommand mInsertRequestCmd;
        private SQLiteCommand mInsertElementCmd;
        private SQLiteCommand mInsertElementInfoCmd;
        private SQLiteCommand mUpdateElementInfoCmd;

        // Sharing parameters across queries
        private SQLiteParameter paramRequestId       = new SQLiteParameter("@PermissionRequestId");
        private SQLiteParameter paramTimeStamp       = new SQLiteParameter("@TimeStamp");
        private SQLiteParameter paramUserId          = new SQLiteParameter("@UserId");
        private SQLiteParameter paramOriginalElementId = new SQLiteParameter("@OriginalElementId");
        private SQLiteParameter paramElementGuid     = new SQLiteParameter("@ElementGuid");
        private SQLiteParameter paramElementId       = new SQLiteParameter("@ElementId");
        private SQLiteParameter paramWorksetId       = new SQLiteParameter("@WorksetId");

        #endregion
        #region C'tors

        /// <summary>
        /// c'tor
        /// </summary>
        public RequestSQLiteDbWrapper2013(SQLiteConnection dbConnection)
        {
            // No command is created here; each is built on the first call that needs it.
            mDbConnection = dbConnection;
        }

        #endregion
        #region Methods

        /// <summary>
        /// Each CREATE uses IF NOT EXISTS, so calling this on an existing database leaves its
        /// tables and rows untouched. One command object is reused for all three statements by
        /// replacing its text before each run.
        /// </summary>
        public override void createNewTables(bool bCreateIndex)
        {
            using (SQLiteCommand command = mDbConnection.CreateCommand())
            {
                // Create tables
                command.CommandText = string.Format("CREATE TABLE IF NOT EXISTS {0} (ID INTEGER PRIMARY KEY AUTOINCREMENT, {1} GUID,{2} INTEGER,{3} INTEGER)"
                    , sTableNameRequests
                    , colRequestId, colTimeStamp, colUserId
                    );
                command.ExecuteNonQueryWithRetry();

                command.CommandText = string.Format("CREATE TABLE IF NOT EXISTS {0} (ID INTEGER PRIMARY KEY AUTOINCREMENT, {1} GUID,{2} INTEGER,{3} GUID)"
                    , sTableNameRequestedElements
                    , colRequestId, colOriginalElementId, colElementGuid
                    );
                command.ExecuteNonQueryWithRetry();

                command.CommandText = string.Format("CREATE TABLE IF NOT EXISTS {0} (ID INTEGER PRIMARY KEY AUTOINCREMENT, {1} INTEGER, {2} GUID,{3} INTEGER, {4} INTEGER, {5} INTEGER)"
                    , sTableNameRequestReadableElementInfos
                    , colOriginalElementId, colElementGuid, colElementId, colWorksetId, colUserId
                    );
                command.ExecuteNonQueryWithRetry();



            }
            // Indexes are optional at creation; createIndexes can also be called later on its own,
            // and its IF NOT EXISTS clauses let a repeated call pass without error.
            if (bCreateIndex)
            {
                createIndexes();
            }
        }

        public override void createIndexes()
        {
            using (SQLiteCommand command = mDbConnection.CreateCommand())
            {
                // The index takes the name of the column it covers, so Requests gets an index
                // called PermissionRequestId.
                command.CommandText = string.Format("CREATE INDEX IF NOT EXISTS {0} ON {1}({0})",
                                                    colRequestId, sTableNameRequests);
                // SQLite index names share one namespace per database, so the next index on the
                // same column of RequestedElements needs a different name.
                command.ExecuteNonQueryWithRetry();

                // To ease the lookup of ElementId's from requests
                command.CommandText = string.Format("CREATE INDEX IF NOT EXISTS {0} ON {1}({2})",
                                                    "PermissionRequestIdForElements", sTableNameRequestedElements, colRequestId);
                command.ExecuteNonQueryWithRetry();

                // Composite index on OriginalElementId and ElementGuid of RequestedElements, named
                // OriginalElementId_ElementGuid.
                command.CommandText = string.Format("CREATE INDEX IF NOT EXISTS {0}_{1} ON {2}({0}, {1})",
                                                    colOriginalElementId, colElementGuid, sTableNameRequestedElements);
                command.ExecuteNonQueryWithRetry();

                // To ease look up readable element infos
                command.CommandText = string.Format("CREATE INDEX IF NOT EXISTS {0}_{1}_ForReadableEInfoMap ON {2}({0}, {1})",
                                                    colOriginalElementId, colElementGuid, sTableNameRequestReadableElementInfos);
                // The _ForReadableEInfoMap suffix keeps this name apart from the index on the same
                // column pair of RequestedElements. It covers the two-column WHERE used by the
                // existence check and the update on RequestReadableElementInfos.
                command.ExecuteNonQueryWithRetry();
            }
        }

        /// <summary>
        /// IF EXISTS lets this run on a database where some or all of the tables are missing.
        /// </summary>
        public override void dropTables()
        {
            using (SQLiteCommand command = mDbConnection.CreateCommand())
            {
                command.CommandText = string.Format("DROP TABLE IF EXISTS {0}", sTableNameRequests);
                command.ExecuteNonQueryWithRetry();

                command.CommandText = string.Format("DROP TABLE IF EXISTS {0}", sTableNameRequestedElements);
                command.ExecuteNonQueryWithRetry();

                command.CommandText = string.Format("DROP TABLE IF EXISTS {0}", sTableNameRequestReadableElementInfos);
                command.ExecuteNonQueryWithRetry();
            }
        }

        /// <summary>
        /// Returns true when at least one Requests row has this id. The id is bound as its string
        /// form, the same form insertOneRequest writes.
        /// </summary>
        public override bool requestIdExists(PermissionRequestId requestId)
        {
            initCountRequestCmd();
            paramRequestId.Value = requestId.GUID.GUID.ToString();
            using (SQLiteDataReader dataReader = mCountRequestCmd.ExecuteReaderWithRetry())
            {
                // if the query result has any row, exists
                return dataReader != null && dataReader.HasRows;
            }
        }

        /// <summary>
        /// Matches on both ElementGuid and OriginalElementId, so a row with the same GUID but
        /// another original id does not count. Here the GUID is bound as a Guid value, as in the
        /// insert and update commands for this table.
        /// </summary>
        public override bool readableElementPermissionIdExists(ElementPermissionId elemPermId)
        {
            initCountReadableEInfoCmd();
            paramElementGuid.Value = elemPermId.GUIDValue.GUID;
            paramOriginalElementId.Value = elemPermId.OriginalElementId.asInteger();
            using (SQLiteDataReader dataReader = mCountReadableEInfoCmd.ExecuteReaderWithRetry())
            {
                // if the query result has any row, exists
                return dataReader != null && dataReader.HasRows;
            }
        }

        /// <summary>
        /// Counts rows in Requests only; element rows and readable infos are not included. SQLite
        /// returns COUNT(*) as a 64-bit integer, so the boxed result is cast straight to long.
        /// </summary>
        public override long getTotalRequestsCount()
        {
            initCountAllCmd();
            return (long)mCountAllCmd.ExecuteScalar();
        }

        /// <summary>
        /// Reports empty only when both Requests and RequestReadableElementInfos have no rows;
        /// RequestedElements is not queried. The second query runs only when the first finds
        /// nothing.
        /// </summary>
        public override bool isEmpty()
        {
            initIsRequestEmptyCmd();
            // SingleRow suits a query that already stops after one row, and HasRows answers the
            // question without calling Read.
            using (SQLiteDataReader dataReader = mIsRequestEmptyCmd.ExecuteReaderWithRetry(CommandBehavior.SingleRow))
            {
                // if the query result has any row, not empty
                if (dataReader != null && dataReader.HasRows)
                {
                    return false;
                }
            }

            initIsReadableEInfoEmptyCmd();
            using (SQLiteDataReader dataReader = mIsReadableEInfoEmptyCmd.ExecuteReaderWithRetry(CommandBehavior.SingleRow))
            {
                // if the query result has any row, not empty
                return dataReader == null || !dataReader.HasRows;
            }
        }

        /// <summary>
        /// Deletes every row from all three tables but keeps the tables and indexes. The DELETEs
        /// run as separate statements in this order, so a failure part way leaves the earlier
        /// tables already emptied.
        /// </summary>
        public override void clearRequests()
        {
            initClearCmds();

            mClearRequestsCmd.ExecuteNonQueryWithRetry();
            mClearElementsCmd.ExecuteNonQueryWithRetry();
            mClearReadableElementInfosCmd.ExecuteNonQueryWithRetry();
        }

        /// <summary>
        /// Reads all requests and the infos of the elements requested.
        /// </summary>
        public override int readAll(RequestsPack requestsPack)
        {
            // Both reads run in turn, and any exception from either is rethrown as
            // PermissionSourceCorruptionException carrying the database name and the original
            // message. If the second read fails, requestsPack.Requests has already been replaced.
            try
            {
                requestsPack.Requests = readAllRequests();
                requestsPack.ReadableElementInfoMap = readAllRequestReadableElementInfos();
            }
            catch (System.Exception ex)
            {
                throw new PermissionSourceCorruptionException(mDbConnection.Database, ex.Message);
            }
            // The returned count covers requests only, not readable element infos.
            return requestsPack.Requests.Count;
        }

        /// <summary>
        /// Reads all requests.
        /// Requires that each requests has an unique id value.
        /// </summary>
        private ElementPermissionRequestList readAllRequests()
        {
            ElementPermissionRequestList requests = new ElementPermissionRequestList();
            initReadAllRequestsCmd();

            // The query orders rows by request ID, then element ID, so all rows of one request
            // arrive consecutively. The loop relies on that to attach each element to the request
            // it created last.
            using (SQLiteDataReader dataReader = mReadAllRequestsCmd.ExecuteReaderWithRetry())
            {
                // Object cache to use less memory
                Guid currReqDbId = System.Guid.Empty;
                ElementPermissionRequest request = new ElementPermissionRequest();
                PermissionRequestId requestId = new PermissionRequestId();
                UserId userId;
                TimeStamp timeStamp;
                ElementPermissionIdSet elemPIdSet = new ElementPermissionIdSet();

                // Example: rows (A, t1, u1, 5, g5), (A, t1, u1, 7, g7), (B, t2, u2, NULL, NULL)
                // produce request A with elements 5 and 7, then request B with an empty set. B's
                // single row comes from the LEFT JOIN, which still yields one row for a request
                // without elements.
                while (dataReader.Read())
                {
                    var rqId = dataReader.GetGuid(0);
                    GUIDValue rqIdGUIDValue;
                    // A GUID different from the previous row starts a new request. The timestamp
                    // and user id are read only from that first row, since the joined rows repeat
                    // them.
                    if (currReqDbId.Equals(rqId) == false)
                    {
                        rqIdGUIDValue = new GUIDValue(rqId);
                        requestId = new PermissionRequestId(rqIdGUIDValue);

                        // The column is read as a signed 64-bit integer and cast to ulong, the
                        // reverse of the asUlong value written by insertOneRequest.
                        timeStamp = new TimeStamp((ulong)dataReader.GetInt64(1));
                        // User ids are read as 16-bit values, matching asShort on insert.
                        userId = new UserId(dataReader.GetInt16(2));
                        elemPIdSet = new ElementPermissionIdSet();
                        request = new ElementPermissionRequest(requestId, userId, timeStamp, elemPIdSet);

                        // The request is listed before its elements are read; they are added
                        // afterwards through request.ElementIdSet, so the listed object is filled
                        // in place.
                        requests.Add(request);

                        // update cache info
                        currReqDbId = rqId;
                    }

                    // A NULL OriginalElementId marks the LEFT JOIN row of a request with no
                    // elements, so there is nothing to add.
                    if (dataReader.IsDBNull(3))
                        continue;

                    // Columns 3 and 4 are the element's OriginalElementId and ElementGuid, in the
                    // order of the SELECT list.
                    var origElemId = new OriginalElementId(dataReader.GetInt32(3));
                    var elementGuid = new GUIDValue(dataReader.GetGuid(4));
                    ElementPermissionId elemPId = new ElementPermissionId(elementGuid, origElemId);
                    request.ElementIdSet.Add(elemPId);
                }
            }
            return requests;
        }

        /// <summary>
        /// Reads all request readable element infos from the specified database.
        /// </summary>
        private ReadableElementInfoMap readAllRequestReadableElementInfos()
        {
            initReadAllRequestReadableElementInfosCmd();

            ReadableElementInfoMap readableEInfoMap = new ReadableElementInfoMap();

            using (SQLiteDataReader dataReader = mReadAllRequestReadableElementInfosCmd.ExecuteReaderWithRetry())
            {
                // Objects to reused for each record in DB.
                // They will create duplicate objects, which will help reducing the
                // peak memory needed at sending time.
                // When this function is used to read request for merging purpose, the caller should
                // discard the read results very soon.
                ElementPermissionId elemPId;
                ReadableElementInfo eInfo;

                // Rows come back in insertion order. Reader columns 0 to 4 are ElementGuid,
                // OriginalElementId, ElementId, WorksetId and UserId, as listed in
                // initReadAllRequestReadableElementInfosCmd.
                while (dataReader.Read())
                {
                    elemPId = new ElementPermissionId(
                        new GUIDValue(dataReader.GetGuid(0)),
                        new OriginalElementId(dataReader.GetInt32(1))
                        );
                    eInfo = new ReadableElementInfo(
                        new ElementId(dataReader.GetInt32(2)),
                        new WorksetId(dataReader.GetInt32(3)),
                        new UserId(dataReader.GetInt16(4))
                        );
                    readableEInfoMap.Add(elemPId, eInfo);
                }
            }
            return readableEInfoMap;
        }

        /// <summary>
        /// Writes one Requests row, then one RequestedElements row per element of
        /// request.ElementIdSet. An empty set writes only the request row, which readAllRequests
        /// later reads back as a request with no elements.
        /// </summary>
        public override void insertOneRequest(ElementPermissionRequest request)
        {
            initInsertRequestCmds();

            // The request id is bound as a string, the same form requestIdExists binds for its
            // lookup.
            paramRequestId.Value = request.RequestId.GUID.GUID.ToString();
            paramTimeStamp.Value = request.CreationTimeStamp.asUlong();
            paramUserId.Value = request.UserId.asShort();
            mInsertRequestCmd.ExecuteNonQueryWithRetry();

            // paramRequestId still holds this request's id here. Because mInsertElementCmd binds
            // the same parameter object, each element row is tagged with that id without setting
            // it again.
            foreach (var elemId in request.ElementIdSet)
            {
                paramOriginalElementId.Value = elemId.OriginalElementId.asInteger();
                paramElementGuid.Value = elemId.GUIDValue.GUID;
                mInsertElementCmd.ExecuteNonQueryWithRetry();
            }
        }

        /// <summary>
        /// One by one basis update for all requests
        /// </summary>
        public override void insertOneRequestReadableElementInfo(ElementPermissionId id, ReadableElementInfo info)
        {
            // Appends a new row without checking for an existing one;
            // updateOneRequestReadableElementInfo is the path that checks first.
            initInsertRequestReadableElementInfoCmds();

            // All five shared parameters are set here because earlier calls on other commands may
            // have left other values in them.
            paramElementGuid.Value = id.GUIDValue.GUID;
            paramOriginalElementId.Value = id.OriginalElementId.asInteger();
            paramElementId.Value = info.ElementId.asInteger();
            paramWorksetId.Value = info.WorksetId.asInteger();
            paramUserId.Value = info.UserId.asShort();

            mInsertElementInfoCmd.ExecuteNonQueryWithRetry();
        }

        /// <summary>
        /// Updates the row for this id if one exists. Otherwise it inserts only when
        /// bAddedIfNotExist is true, and does nothing when it is false. The existence query and the
        /// later write run as separate statements.
        /// </summary>
        public override void updateOneRequestReadableElementInfo(ElementPermissionId id, ReadableElementInfo info, bool bAddedIfNotExist)
        {
            // The existence check sets paramElementGuid and paramOriginalElementId itself; they
            // are set again below before the update runs.
            bool exist = readableElementPermissionIdExists(id);
            if (exist)
            {
                initUpdateReadableElementInfoCmds();

                paramElementGuid.Value = id.GUIDValue.GUID;
                paramOriginalElementId.Value = id.OriginalElementId.asInteger();
                paramElementId.Value = info.ElementId.asInteger();
                paramWorksetId.Value = info.WorksetId.asInteger();
                paramUserId.Value = info.UserId.asShort();

                // The UPDATE matches on both GUID and original element id and changes every row
                // with that pair.
                mUpdateElementInfoCmd.ExecuteNonQueryWithRetry();
                return;
            }
            if (bAddedIfNotExist)
            {
                insertOneRequestReadableElementInfo(id, info);
            }
        }
        #endregion

        #region SQLite command initialization
        /// <summary>
        /// Avoid instantiate a new command and rewrite its query string every time.
        /// </summary>
        private void initCountRequestCmd()
        {
            // Each init method returns early once its command exists, so the SQL text and
            // parameter list are set up only on the first call.
            if (mCountRequestCmd != null)
            {
                return;
            }

            // once (lazy initialized)
            mCountRequestCmd = mDbConnection.CreateCommand();
            // SELECT 1 with LIMIT 1 lets the caller decide existence from HasRows without counting
            // every match.
            mCountRequestCmd.CommandText  = string.Format("SELECT 1 FROM {0} WHERE {1} = ? LIMIT 1"
                                                          , sTableNameRequests, colRequestId);
            // This is the same paramRequestId object the insert commands use, so whatever value
            // the caller sets just before executing is the one bound.
            mCountRequestCmd.Parameters.Add(paramRequestId);
        }

        /// <summary>
        /// Avoid instantiate a new command and rewrite its query string every time.
        /// </summary>
        private void initCountReadableEInfoCmd()
        {
            if (mCountReadableEInfoCmd != null)
            {
                return;
            }

            // once (lazy initialized)
            mCountReadableEInfoCmd = mDbConnection.CreateCommand();
            // The '?' marks are positional, so parameters are added in WHERE order: ElementGuid
            // first, then OriginalElementId.
            mCountReadableEInfoCmd.CommandText = string.Format("SELECT 1 FROM {0} WHERE {1} = ? AND {2} = ? LIMIT 1"
                                                               , sTableNameRequestReadableElementInfos
                                                               , colElementGuid, colOriginalElementId
                                                               );
            mCountReadableEInfoCmd.Parameters.Add(paramElementGuid);
            mCountReadableEInfoCmd.Parameters.Add(paramOriginalElementId);
        }

        /// <summary>
        /// Avoid instantiate a new command and rewrite its query string every time.
        /// </summary>
        private void initCountAllCmd()
        {
            if (mCountAllCmd != null)
            {
                return;
            }

            // once (lazy initialized)
            mCountAllCmd = mDbConnection.CreateCommand();
            // No parameters; the result depends only on the table contents at execute time.
            mCountAllCmd.CommandText = string.Format("SELECT COUNT(*) FROM {0}", sTableNameRequests);
        }

        /// <summary>
        /// Avoid instantiate a new command and rewrite its query string every time.
        /// </summary>
        private void initIsRequestEmptyCmd()
        {
            if (mIsRequestEmptyCmd != null)
            {
                return;
            }

            // once (lazy initialized)
            mIsRequestEmptyCmd = mDbConnection.CreateCommand();
            mIsRequestEmptyCmd.CommandText = string.Format("SELECT 1 FROM {0} LIMIT 1",
                                                           sTableNameRequests);
        }

        /// <summary>
        /// Avoid instantiate a new command and rewrite its query string every time.
        /// </summary>
        private void initIsReadableEInfoEmptyCmd()
        {
            if (mIsReadableEInfoEmptyCmd != null)
            {
                return;
            }

            // once (lazy initialized)
            mIsReadableEInfoEmptyCmd = mDbConnection.CreateCommand();
            mIsReadableEInfoEmptyCmd.CommandText = string.Format("SELECT 1 FROM {0} LIMIT 1",
                                                           sTableNameRequestReadableElementInfos);
        }
        /// <summary>
        /// Avoid instantiate a new command and rewrite its query string every time.
        /// </summary>
        private void initClearCmds()
        {
            // Only this method assigns the three clear commands, and it builds all of them
            // together below.
            if (mClearRequestsCmd != null && mClearReadableElementInfosCmd != null)
            {
                // no need to initialize
                return;
            }

            // once (lazy initialized)
            mClearRequestsCmd = mDbConnection.CreateCommand();
            mClearRequestsCmd.CommandText = string.Format("DELETE FROM {0}", sTableNameRequests);

            mClearElementsCmd = mDbConnection.CreateCommand();
            mClearElementsCmd.CommandText = string.Format("DELETE FROM {0}", sTableNameRequestedElements);

            mClearReadableElementInfosCmd = mDbConnection.CreateCommand();
            mClearReadableElementInfosCmd.CommandText = string.Format("DELETE FROM {0}", sTableNameRequestReadableElementInfos);
        }

        /// <summary>
        /// Avoid instantiate a new command and rewrite its query string every time.
        /// </summary>
        private void initReadAllRequestsCmd()
        {
            if (mReadAllRequestsCmd != null)
            {
                return;
            }

            mReadAllRequestsCmd = mDbConnection.CreateCommand();
            // The LEFT JOIN keeps requests that have no element rows, yielding one row with NULL
            // element columns. The ORDER BY groups each request's rows together in insertion
            // order, which readAllRequests depends on. Reader indices 0 to 4 are request id,
            // timestamp, user id, original element id and element GUID.
            mReadAllRequestsCmd.CommandText =
                                    string.Format(@"SELECT {0}.{2}, {0}.{3}, {0}.{4}, {1}.{5}, {1}.{6}
                                                     FROM {0} LEFT JOIN {1} ON {0}.{2}={1}.{2}                                                        
                                                     ORDER BY {0}.ID, {1}.ID", sTableNameRequests, //0
                                                  sTableNameRequestedElements,                     //1
                                                  colRequestId,                                    //2
                                                  colTimeStamp, colUserId,                         //3, 4
                                                  colOriginalElementId, colElementGuid             //5, 6
                                                  );
        }

        /// <summary>
        /// Avoid instantiate a new command and rewrite its query string every time.
        /// </summary>
        private void initReadAllRequestReadableElementInfosCmd()
        {
            if (mReadAllRequestReadableElementInfosCmd != null)
            {
                return;
            }

            mReadAllRequestReadableElementInfosCmd = mDbConnection.CreateCommand();
            // Columns are selected in the order the reader in readAllRequestReadableElementInfos
            // expects: GUID first, then original element id, element id, workset id and user id.
            mReadAllRequestReadableElementInfosCmd.CommandText =
                                        string.Format(@"SELECT {0}.{1}, {0}.{2}, {0}.{3}, {0}.{4}, {0}.{5} 
                                                     FROM {0}
                                                     ORDER BY {0}.ID", sTableNameRequestReadableElementInfos,
                                                      colElementGuid, colOriginalElementId, colElementId, colWorksetId, colUserId);
        }

        /// <summary>
        /// Avoid instantiate a new command and rewrite its query string every time.
        /// </summary>
        private void initInsertRequestCmds()
        {
            // Both insert commands are built in one pass. mInsertElementCmd reuses paramRequestId,
            // so element rows take the id set for the request row.
            if (mInsertRequestCmd != null && mInsertRequestCmd != null)
            {
                return;
            }
            // once
            mInsertRequestCmd = mDbConnection.CreateCommand();
            // The three '?' marks are bound in Parameters.Add order: request id, timestamp, user
            // id.
            mInsertRequestCmd.CommandText = string.Format("INSERT INTO {0}({1}, {2}, {3}) VALUES(?, ?, ?)",
                                                          sTableNameRequests, colRequestId, colTimeStamp, colUserId);
            mInsertRequestCmd.Parameters.Add(paramRequestId);
            mInsertRequestCmd.Parameters.Add(paramTimeStamp);
            mInsertRequestCmd.Parameters.Add(paramUserId);

            // once
            mInsertElementCmd = mDbConnection.CreateCommand();
            mInsertElementCmd.CommandText = string.Format("INSERT INTO {0}({1}, {2}, {3}) VALUES(?, ?, ?)",
                                                          sTableNameRequestedElements, colRequestId, colOriginalElementId, colElementGuid);
            mInsertElementCmd.Parameters.Add(paramRequestId);
            mInsertElementCmd.Parameters.Add(paramOriginalElementId);
            mInsertElementCmd.Parameters.Add(paramElementGuid);
        }

        /// <summary>
        /// Avoid instantiate a new command and rewrite its query string every time.
        /// </summary>
        private void initInsertRequestReadableElementInfoCmds()
        {
            if (mInsertElementInfoCmd != null)
            {
                // already initialized
                return;
            }

            // once
            mInsertElementInfoCmd = mDbConnection.CreateCommand();
            // The column order in this INSERT matches the Parameters.Add order below, which is how
            // each '?' gets its value.
            mInsertElementInfoCmd.CommandText = string.Format("INSERT INTO {0}({1}, {2}, {3}, {4}, {5}) VALUES(?, ?, ?, ?, ?)",
                                                          sTableNameRequestReadableElementInfos, colElementGuid, colOriginalElementId, colElementId, colWorksetId, colUserId);
            mInsertElementInfoCmd.Parameters.Add(paramElementGuid);
            mInsertElementInfoCmd.Parameters.Add(paramOriginalElementId);
            mInsertElementInfoCmd.Parameters.Add(paramElementId);
            mInsertElementInfoCmd.Parameters.Add(paramWorksetId);
            mInsertElementInfoCmd.Parameters.Add(paramUserId);
        }
        /// <summary>
        /// Avoid instantiate a new command and rewrite its query string every time.
        /// </summary>
        private void initUpdateReadableElementInfoCmds()
        {
            if (mUpdateElementInfoCmd != null)
            {
                // already initialized
                return;
            }

            // once
            mUpdateElementInfoCmd = mDbConnection.CreateCommand();
            // The three SET values come before the two WHERE values, and the parameters are added
            // in that same order. Changing the SQL means reordering the Add calls too.
            mUpdateElementInfoCmd.CommandText = string.Format("UPDATE {0} SET {1} = ?, {2} = ?, {3} = ? WHERE {4} = ? AND {5} = ?",
                                                          sTableNameRequestReadableElementInfos, colElementId, colWorksetId, colUserId, colElementGuid, colOriginalElementId);
            mUpdateElementInfoCmd.Parameters.Add(paramElementId);
            mUpdateElementInfoCmd.Parameters.Add(paramWorksetId);
            mUpdateElementInfoCmd.Parameters.Add(paramUserId);
            mUpdateElementInfoCmd.Parameters.Add(paramElementGuid);
            mUpdateElementInfoCmd.Parameters.Add(paramOriginalElementId);
        }

        #endregion

        #region Dispose handling

        /// <summary>
        /// Dispose(bool) does nothing when disposing is false, so all cleanup happens on this
        /// explicit call.
        /// </summary>
        public override void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Disposes each cached command that was built; commands never used are still null and are
        /// skipped. The connection passed to the constructor is not touched.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (mCountRequestCmd != null)
                {
                    mCountRequestCmd.Dispose();
                }

                if (mCountReadableEInfoCmd != null)
                {
                    mCountReadableEInfoCmd.Dispose();
                }

                if (mCountAllCmd != null)
                {
                    mCountAllCmd.Dispose();
                }

                if (mIsRequestEmptyCmd != null)
                {
                    mIsRequestEmptyCmd.Dispose();
                }

                if (mIsReadableEInfoEmptyCmd != null)
                {
                    mIsReadableEInfoEmptyCmd.Dispose();
                }

                if (mClearRequestsCmd != null)
                {
                    mClearRequestsCmd.Dispose();
                }

                if (mClearElementsCmd != null)
                {
                    mClearElementsCmd.Dispose();
                }

                if (mClearReadableElementInfosCmd != null)
                {
                    mClearReadableElementInfosCmd.Dispose();
                }

                if (mReadAllRequestsCmd != null)
                {
                    mReadAllRequestsCmd.Dispose();
                }

                if (mReadAllRequestReadableElementInfosCmd != null)
                {
                    mReadAllRequestReadableElementInfosCmd.Dispose();
                }

                if (mInsertRequestCmd != null)
                {
                    mInsertRequestCmd.Dispose();
                }

                if (mInsertElementCmd != null)
                {
                    mInsertElementCmd.Dispose();
                }

                if (mInsertElementInfoCmd != null)
                {
                    mInsertElementInfoCmd.Dispose();
                }

                if (mUpdateElementInfoCmd != null)
                {
                    mUpdateElementInfoCmd.Dispose();
                }
            }
        }
        #endregion
    }
}
