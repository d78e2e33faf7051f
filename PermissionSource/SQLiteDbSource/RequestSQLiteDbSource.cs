/*
 * Stores and reads element permission requests in a SQLite database, building on the base source's
 * connection, path, format version and access checks. Each public operation calls checkAccess
 * first (false for reads, true for writes), then hands table work to a wrapper that getDbWrapper
 * creates on first use. Writes run inside one transaction, so a failure leaves the database
 * unchanged. Failures are rethrown as read, write or create exceptions that carry the database
 * path.
 */
using System;
using System.Data.SQLite;

using Autodesk.RevitServer.Enterprise.Common.ClientServer.DataContract.Model;
using Autodesk.RevitServer.Enterprise.Common.ClientServer.Helper.SQLite;
using Autodesk.RevitServer.Enterprise.Common.ClientServer.Helper.Util;
using Autodesk.RevitServer.Enterprise.Common.ClientServer.PermissionSource.Exceptions;

namespace Autodesk.RevitServer.Enterprise.Common.ClientServer.PermissionSource.SQLiteDbSource
{
   public class RequestSQLiteDbSource : PermissionSQLiteDbSource, IRequestPermissionSource
   {
      /// <summary>
      /// Created by getDbWrapper and cleared on close. Its concrete type depends on mFormatVersion
      /// at the moment it is created.
      /// </summary>
      private RequestSQLiteDbWrapperBase mSQLiteDbWrapper = null;

      public RequestSQLiteDbSource()
      {
      }

      public override void closePermissionSource()
      {
         // Setting the field to null after disposing lets getDbWrapper build a new wrapper if this
         // source is used again.
         if (mSQLiteDbWrapper != null)
         {
            mSQLiteDbWrapper.Dispose();
            mSQLiteDbWrapper = null;
         }

         base.closePermissionSource();
      }

      // This method will throw exception if it fails.
      public int readAll(RequestsPack requestsPack)
      {
         if (requestsPack == null)
         {
            throw new ArgumentNullException("requestsPack");
         }

         // checkAccess sits outside the try, so its exceptions pass through unwrapped. Everything
         // the wrapper throws becomes a PermissionSourceReadFailedException.
         checkAccess(false);

         try
         {
            return getDbWrapper().readAll(requestsPack);
         }
         catch (Exception ex)
         {
            throw new PermissionSourceReadFailedException(mDbPath, ex);
         }
      }

      public void writeAll(RequestsPack toWriteRequestsPack)
      {
         if (toWriteRequestsPack == null)
         {
            throw new ArgumentNullException("toWriteRequestsPack");
         }

         checkAccess(true);

         // The pack is checked before any transaction opens, so an invalid pack never touches the
         // database.
         if (!RequestPermissionSourceUtility.checkRequestsPack(toWriteRequestsPack))
         {
            throw new ArgumentException("toWriteRequestsPack is not a valid requests pack");
         }

         try
         {
            using (SQLiteTransaction trans = mDbConnection.BeginTransactionWithRetry())
            {
               // writeAll replaces the whole contents. It drops the tables and recreates them with
               // false, whereas createNewTable passes true. It then inserts every request and
               // creates the indexes only after the inserts.
               getDbWrapper().dropTables();
               getDbWrapper().createNewTables(false);

               // Write all Requests down.
               foreach (ElementPermissionRequest request in toWriteRequestsPack.Requests)
               {
                  getDbWrapper().insertOneRequest(request);
               }

               // Write all ReadableElementInfo, if met, down.
               if (toWriteRequestsPack.ReadableElementInfoMap != null)
               {
                  foreach (var readableEleMap in toWriteRequestsPack.ReadableElementInfoMap)
                  {
                     getDbWrapper().insertOneRequestReadableElementInfo(readableEleMap.Key, readableEleMap.Value);
                  }
               }

               getDbWrapper().createIndexes();
               trans.CommitWithRetry();
            }
         }
         catch (Exception ex)
         {
            throw new PermissionSourceWriteFailedException(mDbPath, ex);
         }

         return;
      }

      public bool appendRequests(RequestsPack toAppendRequestsPack)
      {
         if (toAppendRequestsPack == null)
         {
            throw new ArgumentNullException("toAppendRequestsPack");
         }

         checkAccess(true);

         try
         {
            using (SQLiteTransaction trans = mDbConnection.BeginTransactionWithRetry())
            {
               // Write all Requests down.
               foreach (ElementPermissionRequest request in toAppendRequestsPack.Requests)
               {
                  // A single existing id rolls back the whole pack. For example, with ids A and B
                  // where B already exists, A is inserted first, then the rollback removes it and
                  // the method returns false.
                  if (getDbWrapper().requestIdExists(request.RequestId))
                  {
                     trans.RollbackWithRetry();
                     return false;
                  }
                  else
                  {
                     getDbWrapper().insertOneRequest(request);
                  }
               }

               // Write all ReadableElementInfo, if met, down.
               if (toAppendRequestsPack.ReadableElementInfoMap != null)
               {
                  foreach (var readableEleMap in toAppendRequestsPack.ReadableElementInfoMap)
                  {
                     // Unlike writeAll, which inserts into fresh tables, appending calls update
                     // with true for each map entry.
                     getDbWrapper().updateOneRequestReadableElementInfo(readableEleMap.Key, readableEleMap.Value, true);
                  }
               }

               trans.CommitWithRetry();
            }
         }
         catch (Exception ex)
         {
            throw new PermissionSourceWriteFailedException(mDbPath, ex);
         }

         return true;
      }

      /// <summary>
      /// Reading emptiness needs only read access. Wrapper failures are reported as read failures.
      /// </summary>
      public override bool IsEmpty
      {
         get
         {
            checkAccess(false);

            try
            {
               return getDbWrapper().isEmpty();
            }
            catch (Exception ex)
            {
               throw new PermissionSourceReadFailedException(mDbPath, ex);
            }
         }
      }


      protected override void createNewTable()
      {
         checkAccess(true);
         try
         {
            using (SQLiteTransaction trans = mDbConnection.BeginTransactionWithRetry())
            {
               getDbWrapper().createNewTables(true);
               trans.CommitWithRetry();
            }
         }
         catch (Exception ex)
         {
            // Only the message of the caught exception is passed on, not the exception itself.
            throw new PermissionSourceCreateFailedException(mDbPath, ex.Message);
         }

         return;
      }

      private RequestSQLiteDbWrapperBase getDbWrapper()
      {
         if (mSQLiteDbWrapper == null)
         {
            // Formats older than Release2013 get the 2012 wrapper, and all others get the 2013
            // wrapper. This choice lasts until closePermissionSource clears the field.
            if (mFormatVersion < ColumnsFormatVersion.Release2013)
            {
               mSQLiteDbWrapper = new RequestSQLiteDbWrapper2012(mDbConnection);
            }
            else
            {
               mSQLiteDbWrapper = new RequestSQLiteDbWrapper2013(mDbConnection);
            }
         }

         return mSQLiteDbWrapper;
      }
   }
}
