using System;
using System.IO;
using System.Text;
using Autodesk.RevitServer.Enterprise.Common.ClientServer.DataContract.Model;
using Autodesk.RevitServer.Enterprise.Common.ClientServer.Helper.Utils;
using Autodesk.RevitServer.Enterprise.Common.ClientServer.PermissionSource.Exceptions;

namespace Autodesk.RevitServer.Enterprise.Common.ClientServer.PermissionSource.FileSource
{
    /// <summary>
    /// This class is the base class of all file-based source (e.g., XML and JSON).
    /// </summary>
    public abstract class PermissionFileSource : IPermissionSource, IDisposable
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public PermissionFileSource()
        {
        }

        /// <summary>
        /// Open the file as permission data source
        /// </summary>
        /// <param name="sourcePath">the file path</param>
        /// <param name="formatVersion">the format version of the permission file</param>
        /// <param name="sourceOption">the option of open, create or open_or_create the file</param>
        /// <param name="bReadOnly">true: open as read-only, false: open in read-write mode</param>
        public virtual void openPermissionSource(string sourcePath, PermissionsFormatVersion formatVersion, SourceOption sourceOption, bool bReadOnly)
        {
            // Opening twice is refused so the stream and fields stay tied to the first file; call
            // closePermissionSource before opening another.
            if(null != mFileStream)
            {
                throw new PermissionSourceHasOpenedException(mFilePath, "the file has been opened");
            }

            // These fields are set before the helpers run because createPermissionSourceIfNeeded
            // and openPermissionFileStream read them rather than taking parameters.
            mFilePath = sourcePath;
            mFormatVersion = formatVersion;
            mSourceOption = sourceOption; 
            mIsReadOnly = bReadOnly;

            try
            {
                createPermissionSourceIfNeeded();
                openPermissionFileStream();
            }
            catch(Exception)
            {
                // On failure the path is cleared and IsOpened stays false, but format version,
                // source option and read-only flag keep the values of the failed call.
                mFilePath = String.Empty;
                mFileStream = null;
                throw;
            }
        }

        /// <summary>
        /// Open the permission source. Do nothing except throw exception: FileSource doesn't support transaction access
        /// </summary>
        /// <param name="sourcePath">source's path</param>
        /// <param name="formatVersion">the format version of the permission file</param>
        /// <param name="sourceOption">create or open the source</param>
        /// <param name="bReadOnly">read-only, true means open it as read-only</param>
        /// <param name="transaction">transaction for the Permission Source</param>
        public virtual void openPermissionSource(string sourcePath, PermissionsFormatVersion formatVersion, SourceOption sourceOption, bool bReadOnly, System.Transactions.Transaction transaction)
        {
            // This overload always throws; file sources have only the non-transactional open.
            throw new NotSupportedException("There is no transaction for file source");
        }

        /// <summary>
        /// Close the file.
        /// </summary>
        public virtual void closePermissionSource()
        {
            // Can be called when nothing is open; the path is cleared either way, so the call can
            // be repeated.
            mFilePath = String.Empty;
            if(null != mFileStream)
            {
                mFileStream.Close();
                mFileStream = null;
            }
        }

        /// <summary>
        /// To see whether this object has been opened
        /// </summary>
        public bool IsOpened
        {
            get
            {
                return null != mFileStream;
            }
        }

        /// <summary>
        /// Whether or not the source is opened as read-only
        /// </summary>
        public bool IsReadOnly
        {
            get
            {
                return mIsReadOnly;
            }
        }

        /// <summary>
        /// The source's path
        /// </summary>
        public string SourcePath
        {
            get
            {
                return mFilePath;
            }
        }

        /// <summary>
        /// The encoding of the data source
        /// </summary>
        public Encoding Encoding
        {
            get
            {
                return sPermissionFileEncoding;
            }
        }

        /// <summary>
        /// Get whether or not the source is empty.
        /// </summary>
        public virtual bool IsEmpty
        {
            get
            {
                if (null == mFileStream)
                {
                    throw new PermissionSourceNotOpenedException(mFilePath, "the file is not opened");
                }
                // A zero-length file counts as empty, e.g. one just created by CreateNew or
                // OpenOrCreate.
                return 0 == mFileStream.Length;
            }
        }

        /// <summary>
        /// the format version of the perssion file
        /// </summary>
        public PermissionsFormatVersion FormatVersion 
        {  
            get
            {
                return mFormatVersion; 
            }
        }

        #region Implementation of IDisposable

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        // protected virtual methods so that sub-class can refer it when implementing its own Dispose
        protected virtual void Dispose(bool disposing)
        {
            // Only the managed stream is released, so nothing is done when called with false.
            if (disposing)
            {
                closePermissionSource();
            }
        }
        #endregion

        #region Protected methods & Members

        /// <summary>
        /// Create the permission-source or not
        /// </summary>
        protected void createPermissionSourceIfNeeded()
        {
            // mFilePath starts as String.Empty, so this is null only when openPermissionSource was
            // given a null path.
            if(null == mFilePath)
            {
                throw new ArgumentNullException("mFilePath is null", (Exception)null);
            }

            bool bCreateEmptyFile = false;

            switch(mSourceOption)
            {
                case SourceOption.Open:
                    if (!File.Exists(mFilePath))
                    {
                        throw new PermissionSourceNotFoundException(mFilePath, "the file does not exist");
                    }
                    break;
                // CreateNew does not check for an existing file; createEmptyPermissionSource uses
                // FileMode.Create, which truncates an existing file to zero length.
                case SourceOption.CreateNew:
                    bCreateEmptyFile = true;
                    break;
                case SourceOption.OpenOrCreate:
                    if (!File.Exists(mFilePath))
                    {
                        bCreateEmptyFile = true;
                    }
                    break;
                default:    // this shouldn't happen
                    throw new ArgumentException("Unknown SourceOption");
            }

            // Create an empty file if needed
            if(bCreateEmptyFile)
            {
                try
                {
                    // The full path is taken first so a relative name is resolved against the
                    // current directory before its folder is looked up.
                    string parentFolder = Path.GetDirectoryName(Path.GetFullPath(mFilePath));
                    if (!Directory.Exists(parentFolder))
                    {
                        Directory.CreateDirectory(parentFolder);
                    }
                }
                catch (Exception)
                {
                    // The original exception is not passed on; only this message reaches the
                    // caller.
                    throw new PermissionSourceCreateFailedException(mFilePath, "failed to create parent's folder");
                }               

                createEmptyPermissionSource();
            }
        }

        /// <summary>
        /// open the file stream of the file for permission data source
        /// </summary>
        protected virtual void openPermissionFileStream()
        {
            FileAccess accessMode;
            FileShare shareMode;

            // Read-only opens let other readers share the file but refuse writers; read-write
            // opens lock out every other open.
            if (mIsReadOnly)
            {
                accessMode = FileAccess.Read;
                shareMode = FileShare.Read;
            }
            else
            {
                accessMode = FileAccess.ReadWrite;
                shareMode = FileShare.None;
            }

            try
            {
                // FileMode.Open fails on a missing file, so the file must already exist or have
                // been created by createPermissionSourceIfNeeded.
                mFileStream = new AtomFileStream(mFilePath, FileMode.Open, accessMode, shareMode);
            }
            catch (Exception e)
            {
                mFileStream = null;
                throw new PermissionSourceOpenFailedException(mFilePath, e.Message);
            }
        }

        /// <summary>
        /// Check the file stream and throw exceptions if the file has not been opened or open as read-only whiling writing.
        /// The derived class can use this function before reading/writing data.
        /// </summary>
        /// <param name="bToReadOnly">check read-only if true otherwise check writable</param>
        protected void checkAccess(bool bToReadOnly)
        {
            if (null == mFileStream)
            {
                throw new PermissionSourceNotOpenedException(mFilePath, "the permission file is not opened");
            }

            // A read check only needs the file open; a write check also needs read-write mode.
            if (!bToReadOnly && mIsReadOnly)
            {
                throw new PermissionSourceOutOfLockException(mFilePath, "the permission file is opened ONLY with readOnly");
            }
        }

        /// <summary>
        /// Create an empty file source
        /// </summary>
        protected virtual void createEmptyPermissionSource()
        {
            try
            {
                // The stream is closed straight away, so the new file has zero length.
                using (FileStream fs = new FileStream(mFilePath, FileMode.Create, FileAccess.Write))
                {
                    fs.Close();
                }
            }
            catch (Exception e)
            {
                throw new PermissionSourceCreateFailedException(mFilePath, e.Message);
            }
        }

        /// <summary>
        /// The file stream of the data source
        /// </summary>
        protected AtomFileStream mFileStream;

        /// <summary>
        /// class member of the format version
        /// </summary>
        protected PermissionsFormatVersion mFormatVersion;

        /// <summary>
        /// the file path
        /// </summary>
        protected String mFilePath = String.Empty;

        /// <summary>
        /// indicate whether the open mode: read-only or read-write
        /// </summary>
        protected bool mIsReadOnly;

        /// <summary>
        /// the member to remember the source-option
        /// </summary>
        protected SourceOption mSourceOption;

        /// <summary>
        /// the encoding of the permission file
        /// </summary>
        protected static Encoding sPermissionFileEncoding = Encoding.Unicode;
        #endregion
    }
}
