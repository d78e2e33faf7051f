using System;
using System.Collections.Generic;
using System.Diagnostics.Contracts;
using Autodesk.RevitServer.Enterprise.Common.ClientServer.DataContract.Model;
using System.Data.SQLite;
using Autodesk.RevitServer.Enterprise.Common.ClientServer.PermissionSource.Exceptions;
using Autodesk.RevitServer.Enterprise.Common.ClientServer.Exceptions;
using System.Transactions;
using Autodesk.RevitServer.Enterprise.Common.ClientServer.Helper.SQLite;

namespace Autodesk.RevitServer.Enterprise.Common.ClientServer.PermissionSource.SQLiteDbSource
{
   /// <summary>
   /// Workset permission source stored in SQLite. Every member checks access first (true for
   /// writes, false for reads) and works through a fresh wrapper that is disposed afterwards. Any
   /// failure that is not already a PermissionSourceException becomes a create, read or write
   /// failure naming the data source.
   /// </summary>
   public class WorksetPermissionSQLiteDbSource : PermissionSQLiteDbSource, IWorksetPermissionSource
    {
        public WorksetPermissionSQLiteDbSource()
        {
        }

        protected override void createNewTable()
        {
            checkAccess(true);
            try
            {
                // Table and index are created in one transaction. If either step throws, the
                // transaction is disposed uncommitted and neither is kept.
                using (SQLiteTransaction tran = mDbConnection.BeginTransactionWithRetry())
                {
                    using (WorksetPermissionSQLiteDbWrapper worksetPermissionSQLiteDbWrapper = getWorksetPermissionSQLiteDbWrapper())
                    {
                        worksetPermissionSQLiteDbWrapper.createTable(true);
                    }

                    tran.CommitWithRetry();
                }
            }
            catch (PermissionSourceException)
            {
                // Source exceptions such as corruption pass through unchanged, so callers can tell
                // them apart from wrapped failures.
                throw;
            }
            catch (Exception e)
            {
                throw new PermissionSourceCreateFailedException(mDbConnection.DataSource, e.Message);
            }
        }

        public override bool IsEmpty
        {
            get
            {
                checkAccess(false);
                try
                {
                    using (WorksetPermissionSQLiteDbWrapper worksetPermissionSQLiteDbWrapper = getWorksetPermissionSQLiteDbWrapper())
                    {
                        return worksetPermissionSQLiteDbWrapper.isEmpty();
                    }
                }
                catch (PermissionSourceException)
                {
                    throw;
                }
                catch (Exception e)
                {
                    throw new PermissionSourceReadFailedException(mDbConnection.DataSource,e);
                }
            }
        }

        /// <summary>
        /// Appends to the caller's collection without clearing it. The return value counts only the
        /// records added by this call.
        /// </summary>
        public Int32 readAll(ICollection<PermissionRecord> readPermRecords)
        {
            if (readPermRecords == null)
            {
                throw new ArgumentNullException("readPermRecords");
            }
            checkAccess(false);
            try
            {
                using (WorksetPermissionSQLiteDbWrapper worksetPermissionSQLiteDbWrapper = getWorksetPermissionSQLiteDbWrapper())
                {
                    return worksetPermissionSQLiteDbWrapper.readAllPermissionRecords(readPermRecords);
                }
            }
            catch (PermissionSourceException)
            {
                throw;
            }
            catch (Exception e)
            {
                throw new PermissionSourceReadFailedException(mDbConnection.DataSource,e);
            }
        }

        /// <summary>
        /// Returns null when no record has this id. A second row for the same id raises a
        /// corruption exception from the wrapper.
        /// </summary>
        public PermissionRecord readRecord(WorksetPermissionId toReadId)
        {
            if (toReadId == null)
            {
                throw new ArgumentNullException("toReadId");
            }
            checkAccess(false);
            try
            {
                using (WorksetPermissionSQLiteDbWrapper worksetPermissionSQLiteDbWrapper = getWorksetPermissionSQLiteDbWrapper())
                {
                    return worksetPermissionSQLiteDbWrapper.readPermissionRecord(toReadId);
                }
            }
            catch (PermissionSourceException)
            {
                throw;
            }
            catch (Exception e)
            {
                throw new PermissionSourceReadFailedException(mDbConnection.DataSource,e);
            }
        }

        /// <summary>
        /// Looks up each id separately. Found records go to readPermRecords and missing ids go to
        /// unReadIds. With an empty toReadIds, both stay untouched and 0 is returned. A repeated id
        /// is looked up, and reported, once per occurrence.
        /// </summary>
        public Int32 readRecords(ICollection<WorksetPermissionId> toReadIds, ICollection<PermissionRecord> readPermRecords, ICollection<WorksetPermissionId> unReadIds)
        {
            if (toReadIds == null)
            {
                throw new ArgumentNullException("toReadIds");
            }
            if (readPermRecords == null)
            {
                throw new ArgumentNullException("readPermRecords");
            }
            if (unReadIds == null)
            {
                throw new ArgumentNullException("unReadIds");
            }

            checkAccess(false);

            try
            {
                int readCount = 0;
                using (WorksetPermissionSQLiteDbWrapper worksetPermissionSQLiteDbWrapper = getWorksetPermissionSQLiteDbWrapper())
                {
                    // read the PermRecords corresponding the toReadIds
                    foreach (WorksetPermissionId toReadId in toReadIds)
                    {
                        PermissionRecord readOne = worksetPermissionSQLiteDbWrapper.readPermissionRecord(toReadId);
                        if (readOne != null)
                        {
                            readPermRecords.Add(readOne);
                            readCount++;
                        }
                        else
                        {
                            // A clone is added, not the caller's instance from toReadIds.
                            unReadIds.Add((WorksetPermissionId)toReadId.Clone());
                        }
                    }
                }
                return readCount;
            }
            catch (PermissionSourceException)
            {
                throw;
            }
            catch (Exception e)
            {
                throw new PermissionSourceReadFailedException(mDbConnection.DataSource, e);
            }
        }

        /// <summary>
        /// Merges: existing ids are updated, new ids are inserted, and all other rows are left as
        /// they are.
        /// </summary>
        public void writeRecords(ICollection<PermissionRecord> toWritePermRecords)
        {
            writePermissionRecords(toWritePermRecords, false);
        }

        /// <summary>
        /// Replaces the whole table with the given records. An empty collection leaves the table
        /// empty.
        /// </summary>
        public void writeAllRecords(ICollection<PermissionRecord> toWritePermRecords)
        {
            writePermissionRecords(toWritePermRecords, true);
        }

        /// <summary>
        /// Ids not in the source are skipped, since the delete command fails unless it removes
        /// exactly one row. All deletes share one transaction, so a failure keeps none of them.
        /// </summary>
        public void deleteRecords(ICollection<WorksetPermissionId> toDeleteIds)
        {
            if (toDeleteIds == null)
            {
                throw new ArgumentNullException("toDeleteIds");
            }

            checkAccess(true);
            try
            {
                using (SQLiteTransaction tran = mDbConnection.BeginTransactionWithRetry())
                {
                    using (WorksetPermissionSQLiteDbWrapper worksetPermissionSQLiteDbWrapper = getWorksetPermissionSQLiteDbWrapper())
                    {
                        foreach (WorksetPermissionId toDeleteId in toDeleteIds)
                        {
                            if (worksetPermissionSQLiteDbWrapper.containPermissionRecord(toDeleteId))
                            {
                                worksetPermissionSQLiteDbWrapper.deletePermissionRecord(toDeleteId);
                            }
                        }
                    }

                    tran.CommitWithRetry();
                }
            }
            catch (PermissionSourceException)
            {
                throw;
            }
            catch (Exception e)
            {
                throw new PermissionSourceWriteFailedException(mDbConnection.DataSource, e);
            }
        }

        /// <summary>
        /// All writes run in one transaction, so any exception leaves the table as it was before
        /// the call.
        /// </summary>
        virtual protected void writePermissionRecords(ICollection<PermissionRecord> toWritePermRecords, bool bOverwrite)
        {
            if (toWritePermRecords == null)
            {
                throw new ArgumentNullException("toWritePermRecords");
            }
            checkAccess(true);

            try
            {
                using (SQLiteTransaction tran = mDbConnection.BeginTransactionWithRetry())
                {
                    using (WorksetPermissionSQLiteDbWrapper worksetPermissionSQLiteDbWrapper = getWorksetPermissionSQLiteDbWrapper())
                    {
                        if (bOverwrite)
                        {
                            // The table is recreated without its unique index, and rows are
                            // inserted in input order. The autoincrement ID, and so the readAll
                            // order, therefore follows the collection. The index is built only at
                            // the end; a GUID repeated in the input makes that step fail and rolls
                            // back the whole write.
                            worksetPermissionSQLiteDbWrapper.dropTable();
                            worksetPermissionSQLiteDbWrapper.createTable(false);
                            
                            // write the PermRecords.
                            foreach (PermissionRecord toWritePerm in toWritePermRecords)
                            {
                                // A record whose id is not a WorksetPermissionId yields null here
                                // and fails in the wrapper, aborting the batch as a write failure.
                                WorksetPermissionId worksetPermId = toWritePerm.PermElementId as WorksetPermissionId;
                                WorksetPermissionInfo worksetPermInfo = toWritePerm.PermInfo as WorksetPermissionInfo;
                                worksetPermissionSQLiteDbWrapper.insertPermissionRecord(worksetPermId, worksetPermInfo);
                            }

                            worksetPermissionSQLiteDbWrapper.createIndex();
                        }
                        else
                        {
                             // write the PermRecords.
                            foreach (PermissionRecord toWritePerm in toWritePermRecords)
                            {
                                WorksetPermissionId worksetPermId = toWritePerm.PermElementId as WorksetPermissionId;
                                WorksetPermissionInfo worksetPermInfo = toWritePerm.PermInfo as WorksetPermissionInfo;
                                // if the src db contains the PermId then update it
                                if (worksetPermissionSQLiteDbWrapper.containPermissionRecord(worksetPermId))
                                {
                                    // Update and insert must each touch exactly one row. Otherwise
                                    // a corruption exception passes through unwrapped and nothing
                                    // is committed.
                                    worksetPermissionSQLiteDbWrapper.updatePermissionRecord(worksetPermId, worksetPermInfo);
                                }
                                else
                                {
                                    worksetPermissionSQLiteDbWrapper.insertPermissionRecord(worksetPermId, worksetPermInfo);
                                }
                            }
                        }
                    }
                    
                    tran.CommitWithRetry();
                }
            }
            catch(PermissionSourceException)
            {
                throw;
            }
            catch (Exception e)
            {
                throw new PermissionSourceWriteFailedException(mDbConnection.DataSource, e);
            }
        }

        /// <summary>
        /// Overridable so a derived source can supply another wrapper. Each call yields a new
        /// wrapper bound to the shared connection, and its cached commands are disposed with it.
        /// </summary>
        virtual protected WorksetPermissionSQLiteDbWrapper getWorksetPermissionSQLiteDbWrapper()
        {
            return new WorksetPermissionSQLiteDbWrapper(mDbConnection);
        }
    }
}
