using System;
using System.IO;

using System.Runtime.Versioning;
using Autodesk.RevitServer.Enterprise.Common.ClientServer.PermissionSource.Exceptions;
using Autodesk.RevitServer.Enterprise.Common.ClientServer.DataContract.Model;
using Autodesk.RevitServer.Enterprise.Common.ClientServer.PermissionSource.Helper;
using Autodesk.RevitServer.Enterprise.Common.ClientServer.Helper.Logging;
using Autodesk.RevitServer.Enterprise.Common.ClientServer.Helper;

namespace Autodesk.RevitServer.Enterprise.Common.ClientServer.PermissionSource.FileSource
{
    /// <summary>
    /// This class implements IUserPermissionSource interface, handling read/write operations on UserNames
    /// to the user permission file. The UserNames will be serialized into this file in sequential order.
    /// </summary>
    /// <remarks>
    /// The user permission file data layout:
    /// User Name record 1 
    /// User Name record 2
    /// ..................
    /// User Name record N
    /// Sentinel user record 
    /// The end sentinel user record is a special record serving as the stop flag for
    /// de-serialize user record from the file.
    /// </remarks>
    public class UserFileSource : PermissionFileSource, IUserPermissionSource
    {
        public UserFileSource() : base() { }

        /// <summary>
        /// close the UserFileSource, release the cached MapTable
        /// </summary>
        public override void closePermissionSource()
        {
            // Dropping the cache first means a source reopened later reloads from its own file
            // instead of reusing this table.
            mMapTable = null;
            base.closePermissionSource();
        }

        /// <summary>
        /// Read all UserNames from user permission file, using first comes first serve manner
        /// </summary>
        /// <param name="userTable">the returned UserTable contains all UserNames in file</param>
        /// <exception cref="InvalidPermissionSourceException">the file is not a valid permission source</exception>
        /// <exception cref="PermissionSourceNotOpenedException">the permission file is not opened yet</exception>
        /// <exception cref="PermissionSourceReadFailedException">fail to read from the permission file</exception>
        public void readUserTable(out UserTable userTable)
        {
            // Read access is enough here. The table is loaded from the file only when nothing is
            // cached, so repeated reads do not touch the file.
            checkAccess(true);
            loadFileIntoMap(false);
            // The returned table is built from the cache rather than handing the cache itself to
            // the caller.
            userTable = new UserTable(mMapTable);
        }

        /// <summary>
        /// Write the UserTable into the user permission file
        /// </summary>
        /// <param name="toWriteUserTable">The UserTable to be written</param>
        /// <exception cref="PermissionSourceNotOpenedException">the permission file is not opened yet</exception>
        /// <exception cref="PermissionSourceWriteFailedException">fail to write to permission file</exception>
        public void writeUserTable(UserTable toWriteUserTable)
        {
            if (null == toWriteUserTable)
            {
                throw new ArgumentNullException("toWriteUserTable");
            }

            checkAccess(false);
            // The cache is replaced before the file is written. Every failure path below therefore
            // resets it to null, so the next read reloads from disk.
            mMapTable = new UserTable(toWriteUserTable);
            
            try
            {
                mFileStream.beginAtomWrite();
                // The file is truncated first so that no bytes of a longer previous table remain
                // after the new records and sentinel.
                mFileStream.SetLength(0);
                // The writer is created with leaveOpen set to true, so disposing it does not close
                // mFileStream.
                using (BinaryWriter binWriter = new BinaryWriter(mFileStream, sPermissionFileEncoding, true))
                {
                    toWriteUserTable.serialize(binWriter);
                    binWriter.Close();
                }
                mFileStream.endAtomWrite();
            }
            catch (PermissionSourceException)
            {
                // The file may now hold a partial write that no longer matches the cache.
                // Permission exceptions pass through unchanged, and any other exception is wrapped
                // as a write failure.
                mMapTable = null;
                throw;
            }
            catch (Exception e)
            {
                mMapTable = null;
                throw new PermissionSourceWriteFailedException(mFilePath, e);
            }
        }

        /// <summary>
        /// Append new UserName to the user permission file
        /// </summary>
        /// <param name="toWriteUserName">the UserName to be written</param>
        /// <return>whether the UserName is appended as a new one.</return>
        /// <exception cref="PermissionSourceReadFailedException">fail to read the file</exception>
        /// <exception cref="PermissionSourceNotOpenedException">the permission file is not opened yet</exception>
        /// <exception cref="PermissionSourceOutOfLockException">the permission file is opened with readOnly</exception>
        /// <exception cref="PermissionSourceWriteFailedException">fail to write to permission file</exception>
        /// <exception cref="PermissionSourceCorruptionException">the permission file is corrupted</exception>
        /// <exception cref="InvalidPermissionSourceException">the file is not a valid permission source</exception>
        public bool appendUserName(UserName toWriteUserName)
        {
            if (null == toWriteUserName)
            {
                throw new ArgumentNullException("toWriteUserName");
            }

            // A no-one name is refused, so only real names are placed ahead of the sentinel.
            if (toWriteUserName.isNoOne())
            {
                throw new ArgumentException("toWriteUserName is null or empty");
            }
            
            checkAccess(false);
            loadFileIntoMap(false);
            // A name that is already present returns false and leaves the file untouched.
            if (mMapTable.has(toWriteUserName))
            {
                return false;
            }

            // The cache is updated before the file. If the write fails, the catch blocks drop the
            // cache.
            mMapTable.addName(toWriteUserName);

            try
            {
                mFileStream.beginAtomWrite();

                using (BinaryWriter binWriter = new BinaryWriter(mFileStream, sPermissionFileEncoding, true))
                {
                    // Appending relies on the file ending with exactly one sentinel of
                    // sSentinelBytes bytes, which loading checks. For example, in a 100-byte file
                    // with a 10-byte sentinel, writing starts at byte 90, overwrites the sentinel,
                    // and a fresh sentinel follows the new name. An empty file simply receives the
                    // name and then the sentinel.
                    if (mFileStream.Length > 0)
                    {
                        mFileStream.Seek(-sSentinelBytes, SeekOrigin.End);
                    }
                    toWriteUserName.serialize(binWriter);
                    sSentinel.serialize(binWriter);
                    binWriter.Close();
                }
                mFileStream.endAtomWrite();
            }
            catch (PermissionSourceException)
            {
                mMapTable = null;
                throw;
            }
            catch (Exception e)
            {
                mMapTable = null;
                throw new PermissionSourceWriteFailedException(mFilePath, e);
            }
            
            /// this new UserName is written to file successfully
            return true;
        }

        /// <summary>
        /// Load the UserFileSource into mMapTable
        /// </summary>
        /// <param name="bForce">force to load the file into mMapTable even if mMapTable already has been created</param>
        /// <exception cref="PermissionSourceNotOpenedException">the permission file is not opened yet</exception>
        /// <exception cref="PermissionSourceReadFailedException">fail to read the file</exception>
        /// <exception cref="InvalidPermissionSourceException">the file is not a valid permission source</exception>
        private void loadFileIntoMap(bool bForce)
        {
            // A cached table is reused unless bForce is set. Writers keep the cache in step with
            // the file, or null it on failure.
            if (null != mMapTable && !bForce)
            {
                return;
            }

            mMapTable = new UserTable();

            // An empty file is a valid source with no names and needs no sentinel.
            if (IsEmpty)
            {
                return;
            }

            try
            {
                // The reader is not disposed, because disposing it would also close mFileStream.
                BinaryReader binReader = new BinaryReader(mFileStream, sPermissionFileEncoding);

                /// At first, start reading from the very beginning of the file.
                mFileStream.Seek(0, SeekOrigin.Begin);

                mMapTable.deserialize(binReader);
                /// at last, the position of file stream should point to the end of file.
                if (mFileStream.Position < mFileStream.Length)
                {
                    throw new PermissionSourceCorruptionException(mFilePath, "sentinel username is not at the end of file");
                }
            }
            catch (PermissionSourceException)
            {
                // Clearing the cache keeps a failed load from being treated as cached.
                // Non-permission exceptions are wrapped as read failures.
                mMapTable = null;
                throw;
            }
            catch (Exception e)
            {
                mMapTable = null;
                throw new PermissionSourceReadFailedException(mFilePath, e);
            }
        }

        #region Class Data Members
        /// <summary>
        /// Each UserFileSource will maintain a UserTable in order to avoid file reading any time
        /// </summary>
        private UserTable mMapTable;

        /// <summary>
        /// A static and immutable object to serve as the stop flag in user permission file.
        /// </summary>
        private static readonly UserName sSentinel = new UserName();
        
        /// <summary>
        /// A static variable to indicate how many bytes a sentinel record contains
        /// </summary>
        private static int sSentinelBytes = sSentinel.serializationByteCount(sPermissionFileEncoding);
        #endregion
    }
}
