namespace Autodesk.RevitServer.Enterprise.Common.ClientServer.Helper.Utils
{
    using System;
    using System.IO;

    ///
    /// <summary>
    ///   This class wraps a FileStream that implements a quasi-atomic way of doing de-serialization / serialization of the target structure.
    ///   It offers the methods "beginAtomWrite", "endAtomWrite" and "FlushForTest" that can be used in conjunction with FileStream
    ///   API to achieve a quasi-transaction semantic. The idea is that by simulating transaction behavior we prevent the underlying
    ///    files from being corrupted due to maliciously thrown exceptions.
    ///   
    ///   Usage:
    ///    stream.beginAtomWrite();
    ///
    ///    ... some serialization / de-serialization code that writes to the file based stream ...
    ///
    ///    try {
    ///       stream.Flush(); // flush everything
    ///       stream.endAtomWrite(); // this prevents the backup file from getting restoring onto the original one
    ///    } catch (IOException e) {
    ///     // handle the error
    ///    }
    ///
    ///   To test the implementation you can do the following:
    ///    try {
    ///       stream.FlushForTest()
    ///      } catch (IOException e) {
    ///      // fake exception that triggered a rollback
    ///    }
    ///
    ///    at this point the original content of the file is sort of rolled back based on the backup file.
    ///
    /// </summary>
    public class AtomFileStream : FileStream
    {
        //
        // Constants
        //

        // Prefix and suffix of backup file name
        //
        private const string BACKUP_PREFIX = "~";
        /// <summary>
        /// For "C:\m\data.xml" the backup is "C:\m\~data.xml.bak", in the same folder as the
        /// target.
        /// </summary>
        private const string BACKUP_EXTENSION = ".bak";

        // Length of buffer used for archial the original file content.
        //
        private const int READBUFFER_LENGTH = 4096;


        //
        // Instance Fields
        //

        // Full path of the backup file of this target file.
        //
        private string mBackupFilePath;

        // Current atom status associated with the target file
        private AtomFileStatus mStatus;

        // FileStream for the backup file.
        //
        private FileStream mBackupFileStream;

        // Original file position before calling beginAtomWrite.
        //
        private long mOriginalPosition;

        // Static function pointer to stream-constructing method. 
        //
        /// <summary>
        /// Atomic stream-constructing method to be used in place of FileStream
        /// constructor.
        /// </summary>
        public static Func<string,
            FileMode, FileAccess,
            FileShare, AtomFileStream> StreamConstructingFunc =
            (fileName, fileMode, fileAccess, fileShare) =>
            {
                // A settable static field: assigning another function changes what every caller of
                // this delegate gets, for the whole process.
                return new AtomFileStream(fileName, fileMode, fileAccess, fileShare);
            };

        /// <summary>
        /// Create a new instance of atom file stream.
        /// </summary>
        /// <param name="filePath">Path of the target file.</param>
        /// <param name="fileMode"></param>
        /// <param name="fileAccess"></param>
        /// <param name="fileShare"></param>
        public AtomFileStream(string filePath, FileMode fileMode,
                              FileAccess fileAccess,
                              FileShare fileShare) :
            base(filePath, fileMode, fileAccess, fileShare)
        {
            // Prepend a leading '~' to the basic name of the target file and append
            // '.bak' as extension to make the file name of the backup file.
            //
            string fileName = Path.GetFileName(filePath);
            mBackupFilePath = Path.Combine(Path.GetDirectoryName(filePath),
                BACKUP_PREFIX + fileName + BACKUP_EXTENSION);
            mStatus = AtomFileStatus.Success;

            // -1 means no position has been saved, so restoreFromBackup leaves the cursor where
            // the rewrite ended.
            mOriginalPosition = -1;
        }
        //
        // Instance methods
        //

        /// <summary>
        /// Overload FileStream::Write in order to handling rollback on exceptions.
        /// </summary>
        /// <param name="array">Buffer that holds the writing bytes.</param>
        /// <param name="offset">Offset in the buffer of the first writing byte.</param>
        /// <param name="count">Count of bytes to be written.</param>
        public override void Write(byte[] array, int offset, int count)
        {
            // Any exception rolls the file back before it propagates, not only IOException. With
            // no backup taken, the rollback does nothing.
            try
            {
                base.Write(array, offset, count);
            }
            catch (Exception)
            {
                // Rollback file data from backup stream.
                restoreFromBackup();
                throw; // throws exception in a way that retains the stack and error info.
            }
        }

        /// <summary>
        /// Overload FileStream::WriteByte in order to handling rollback on exceptions.
        /// </summary>
        /// <param name="value">The byte to be written to the stream.</param>
        public override void WriteByte(byte value)
        {
            try
            {
                base.WriteByte(value);
            }
            catch (Exception)
            {
                // Rollback file data from backup stream.
                restoreFromBackup();
                throw; // Throws exception in a way that retains the stack and error info.
            }
        }

        /// <summary>
        /// Overload FileStream::Flush in order to handling rollback on exceptions.
        /// </summary>
        public override void Flush()
        {
            try
            {
                base.Flush();
            }
            catch (Exception)
            {
                // Rollback file data from backup stream.
                restoreFromBackup();
                throw; // Throws exception in a way that retains the stack and error info.
            }
        }

        /// <summary>
        /// This method simulates an IO exception and restoring behavior.
        /// </summary>
        public void FlushForTest()
        {
            try
            {
                base.Flush();

                // Always throws after a successful flush, so the caller goes through the same
                // rollback path as a real write failure.
                throw new IOException();

            }
            catch (Exception)
            {
                // Rollback file data from backup stream.
                restoreFromBackup();
                throw; // Throws exception in a way that retains the stack and error info.
            }
        }

        /// <summary>
        /// Overload FileStream::Seek in order to handling rollback on exceptions.
        /// </summary>
        /// <param name="offset">A byte offset relative to the "origin"" parameter.</param>
        /// <param name="origin">A value of type SeekOrigin indicating the reference point used to obtain the new position.</param>
        public override long Seek(long offset, SeekOrigin origin)
        {
            // Even a failed seek restores the file content from the backup.
            try
            {
                return base.Seek(offset, origin);
            }
            catch (Exception)
            {
                // Rollback file data from backup stream.
                restoreFromBackup();
                throw; // Throws exception in a way that retains the stack and error info.
            }
        }

        /// <summary>
        /// Overload FileStream::Position in order to handling rollback on exceptions.
        /// </summary>
        public override long Position
        {
            get
            {
                try
                {
                    return base.Position;
                }
                catch (Exception)
                {
                    // Rollback file data from backup stream.
                    restoreFromBackup();
                    throw; // Throws exception in a way that retains the stack and error info.
                }
            }

            set
            {
                try
                {
                    base.Position = value;
                }
                catch (Exception)
                {
                    // Rollback file data from backup stream.
                    restoreFromBackup();
                    throw; // Throws exception in a way that retains the stack and error info.
                }
            }
        }

        /// <summary>
        /// Overload FileStream::Close in order to handling endAtomWrite.
        /// </summary>
        public override void Close()
        {
            // Closing commits the atom write: it flushes and deletes the backup, so a rollback can
            // only happen before Close. base.Close still runs if that throws.
            try
            {
                // A stream closed before can neither be read nor written: nothing is left to end.
                if (CanRead || CanWrite)
                {
                    endAtomWrite();
                }
            }
            finally
            {
                base.Close();
            }
        }

        /// <summary>
        /// Mark starting point of serializing / deserializing to the file. The
        /// current content of the file gets archived to the backup file in case an exception
        /// is thrown during following serializing process.
        /// </summary>
        /// <exception cref="IOException">The backup file could not be made.</exception>
        public void beginAtomWrite()
        {
            // A second call replaces the earlier backup with the file's current content, because
            // createBackup deletes the old one first.
            if (!createBackup())
            {
                throw new IOException("Failed to create the backup file " + mBackupFilePath);
            }
        }

        /// <summary>
        /// Mark the end of serializing / deserializing to the file. The previous archived original content
        /// gets removed from the backup file.
        /// </summary>
        public void endAtomWrite()
        {
            // Flush runs before the delete. If Flush fails, it restores from the backup and
            // rethrows, so the backup is removed only after the data is in the file.
            Flush();
            deleteBackupIfExists();
        }

        /// <summary>
        /// Create a backup file for the target file in current folder.
        /// </summary>
        /// <remarks>
        /// <para>
        ///  The backup file represents the content of the
        ///  target file when serialization or recovery is started.
        /// </para>
        /// </remarks>
        ///
        /// <returns>
        /// True if success; false otherwise.
        /// </returns>
        private bool createBackup()
        {
            // Kill backup file if exists
            //
            deleteBackupIfExists();
            // Flush before copying so bytes still buffered in this stream become part of the
            // backup.
            Flush();

            // Keep original position
            //
            mOriginalPosition = base.Position;

            // Copy file from offset 0 for serialization
            //
            try
            {
                // Go to beginning of file
                //
                base.Position = 0;

                // Create backup stream
                //
                mBackupFileStream =
                    new FileStream(mBackupFilePath,
                                   FileMode.Create, FileAccess.ReadWrite,
                                   FileShare.None);
                // Copy source file to backup file
                //
                byte[] dataBuffer = new byte[READBUFFER_LENGTH];
                // The copy ends when Read returns 0 at end of file. An empty target gives an empty
                // backup.
                int numRead = 0;
                while ((numRead = base.Read(dataBuffer, 0, READBUFFER_LENGTH)) > 0)
                {
                    mBackupFileStream.Write(dataBuffer, 0, numRead);
                }

                // The copy leaves the backup stream positioned at its end; restoreFromBackup
                // rewinds it.
                mBackupFileStream.Flush();

                // Restore original position of file
                //
                base.Position = mOriginalPosition;

                // The backup stream stays open with FileShare.None until deleteBackupIfExists, so
                // no other opener can change or remove it during the atom write. base.Position and
                // base.Read here bypass this class's rollback wrappers.
                return true;
            }
            catch (Exception)
            {
                // Put the cursor back before discarding the partial backup, so a failed begin
                // leaves the stream as it was.
                base.Position = mOriginalPosition;

                // Bail if error occurs during file creation
                //
                deleteBackupIfExists();
                return false;
            }
        }

        /// <summary>
        /// Delete the current backup file in current folder.
        /// </summary>
        private void deleteBackupIfExists()
        {
            // No need to delete the file if has never been created before.
            if (mBackupFileStream == null)
            {
                // With no open backup stream, any file on disk is left alone. A stale one is
                // truncated by FileMode.Create on the next begin.
                return;
            }

            // Reset file pointer to original position
            //
            mOriginalPosition = -1;

            // Delete backup file
            //
            try
            {
                mBackupFileStream.Close();
                // Cleared before File.Delete: if the delete fails, the file stays on disk but this
                // stream no longer rolls back to it.
                mBackupFileStream = null;

                // The handle is closed first because, opened with FileShare.None, it would keep
                // the delete from succeeding.
                File.Delete(mBackupFilePath);
            }
            catch (Exception)
            {
                // We don't really care, if we can't delete it we can't delete it
                //
            }
        }

        /// <summary>
        /// This methods attempts to restore the target file from its backup file.
        /// </summary>
        private void restoreFromBackup()
        {

            // can't restore file if doesn't exist
            //
            if (mBackupFileStream == null)
            {
                // No backup is open, either never begun or already committed, so the caller's
                // exception propagates with the file as it is.
                return;
            }

            // Copy the backup file content to the file.
            //
            try
            {
                // Overwrite with contents of backup file
                //
                base.SetLength(0);
                // Truncate first so a longer new content leaves no tail past the restored bytes.
                // If the copy fails midway, the file may be truncated or partial, and only
                // RestoreFailed reports it.
                mBackupFileStream.Position = 0;

                byte[] dataBuffer = new byte[READBUFFER_LENGTH];
                int numRead = 0;
                while ((numRead = mBackupFileStream.Read(dataBuffer, 0, READBUFFER_LENGTH)) > 0)
                {
                    // base.Write rather than Write: a failure here must not re-enter
                    // restoreFromBackup.
                    base.Write(dataBuffer, 0, numRead);
                }

                // Restore cursor if needed and set restore succssful flag
                //
                if (mOriginalPosition >= 0)
                {
                    // Returns to the position saved at beginAtomWrite, so the caller resumes where
                    // the atom write began.
                    base.Position = mOriginalPosition;
                }

                // The status is never reset to Success after construction; it keeps the outcome of
                // the latest restore.
                mStatus = AtomFileStatus.RestoreSuccess;
            }
            catch (Exception)
            {
                // Something very bad went wrong, we can't recover the data
                //
                mStatus = AtomFileStatus.RestoreFailed;
            }
        }

        //
        // Properties
        // ----------

        /// <summary>
        /// Getter for the private file stream associated with this atom file stream.
        /// </summary>
        public FileStream BasicFileStream
        {
            // This is the same object, so closing the result still runs the Close override and
            // ends the atom write.
            get { return this; }
        }

        /// <summary>
        /// Readonly getter of the status of this atom file stream.
        /// </summary>
        public AtomFileStatus AtomStatus
        {
            get { return mStatus; }
        }
    }
}
