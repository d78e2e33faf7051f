using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace Autodesk.RevitServer.Enterprise.Common.ClientServer.Helper
{
    /// <summary>
    /// XML trace listener that writes to numbered files name.N.ext, starts a new file once the
    /// current one reaches MaxFileSize and keeps at most MaxFileCount of them, deleting the lowest
    /// numbers first.
    /// </summary>
    public class DataStorageMultipleXmlWritersTraceListener : XmlWriterTraceListener
    {
        private const string sFileCountQuotaAttribute = "maxFileCount";
        private const string sFileSizeQuotaAttribute = "maxFileSizeInKB";
        private const string sDefaultLogFileName = "defaultLogFile";
        private const string sDefaultLogFileExtention = ".svclog";
        private const int sDefaultMaxFileCount = 4;
        /// <summary>
        /// In bytes; a configured maxFileSizeInKB is multiplied by 1024 before it replaces this.
        /// </summary>
        private const int sDefaultMaxFileSize = 268435456; // 256MB

        private string mDirectoryPath = string.Empty;
        private string mFileNameWithoutExt = string.Empty;
        private string mFileExtention = string.Empty;

        private int mMaxFileCount = -1;
        private int mMaxFileSize = -1;
        private Queue<string> mExistingNumberedFilePathQueue;
        private int mExistingGreatestFileNum = -1;
        private FileStream mCurrentFileStream;

        /// <summary>
        /// The base writes into memory until the first trace call, which calls createNewFileStream
        /// and swaps in a file writer.
        /// </summary>
        public DataStorageMultipleXmlWritersTraceListener(string filePath)
            : base(new MemoryStream())
        {
            mDirectoryPath = Path.GetDirectoryName(filePath);
            mFileNameWithoutExt = Path.GetFileNameWithoutExtension(filePath);
            mFileExtention = Path.GetExtension(filePath);
        }

        /// <summary>
        /// A new Guid per listener keeps the default files of different listeners apart, e.g.
        /// defaultLogFile.&lt;guid&gt;.0.svclog.
        /// </summary>
        public DataStorageMultipleXmlWritersTraceListener()
            : this(string.Format("{0}.{1}{2}", sDefaultLogFileName, Guid.NewGuid(), sDefaultLogFileExtention))
        {
        }

        protected override string[] GetSupportedAttributes()
        {
            var inheritedArray = base.GetSupportedAttributes();
            var len = (null != inheritedArray ? inheritedArray.Length : 0) + 2;
            var array = new string[len];
            if (null != inheritedArray)
            {
                Array.Copy(inheritedArray, array, inheritedArray.Length);
            }

            // the configuration system keeps a listener's attribute names in lower case and checks them case-sensitively
            array[len - 2] = sFileCountQuotaAttribute.ToLowerInvariant();
            array[len - 1] = sFileSizeQuotaAttribute.ToLowerInvariant();
            return array;
        }

        public override void TraceData(TraceEventCache eventCache, string source, TraceEventType eventType, int id, object data)
        {
            // The size is checked before the record is written, so a file can pass MaxFileSize by
            // the last record written to it.
            checkQuota();
            base.TraceData(eventCache, source, eventType, id, data);
        }

        public override void TraceEvent(TraceEventCache eventCache, string source, TraceEventType eventType, int id)
        {
            checkQuota();
            base.TraceEvent(eventCache, source, eventType, id);
        }

        public override void TraceData(TraceEventCache eventCache, string source, TraceEventType eventType, int id, params object[] data)
        {
            checkQuota();
            base.TraceData(eventCache, source, eventType, id, data);
        }

        public override void TraceEvent(TraceEventCache eventCache, string source, TraceEventType eventType, int id, string format, params object[] args)
        {
            checkQuota();
            base.TraceEvent(eventCache, source, eventType, id, format, args);
        }

        public override void TraceEvent(TraceEventCache eventCache, string source, TraceEventType eventType, int id, string message)
        {
            checkQuota();
            base.TraceEvent(eventCache, source, eventType, id, message);
        }

        public override void TraceTransfer(TraceEventCache eventCache, string source, int id, string message, Guid relatedActivityId)
        {
            checkQuota();
            base.TraceTransfer(eventCache, source, id, message, relatedActivityId);
        }

        private void checkQuota()
        {
            if (mCurrentFileStream == null || mCurrentFileStream.Length >= MaxFileSize)
            {
                createNewFileStream();
            }
        }

        private void createNewFileStream()
        {
            // For the first time to create new file, create the FileNumQueue
            if (mExistingNumberedFilePathQueue == null)
            {
                retrieveExistingNumberedFilePaths();
            }

            // Increment number for newly creation file. 
            // If there is no existing file and the increment result is 0,
            // the new file shall be named as DefaultFileName.DefaultFileExt even though 0 is not the default max file num
            // Return 0 once Int32.MaxValue is reached. (That's not a good practice to keep that number.)
            int incrementedNumber = 0;
            // File names always carry the number: a path of trace.svclog yields trace.0.svclog,
            // trace.1.svclog and so on. Past int.MaxValue the number restarts at 0.
            if (mExistingGreatestFileNum < int.MaxValue)
            {
                incrementedNumber = mExistingGreatestFileNum + 1;
            }

            // If previous file exists, copy the value of writer to a temporary writer, close the writter, then dispose.
            var crtWriter = this.Writer;
            var newFilePath = compileNumberedFilePath(incrementedNumber);

            var oldFileStream = mCurrentFileStream;

            // FileMode.Create truncates a file of the same name left over from before.
            mCurrentFileStream = new FileStream(newFilePath, FileMode.Create);
            mExistingNumberedFilePathQueue.Enqueue(newFilePath);
            mExistingGreatestFileNum = incrementedNumber;
            // The new writer is installed before the old one is closed and keeps its encoding;
            // closing the old writer also closes the stream under it.
            this.Writer = new StreamWriter(mCurrentFileStream, crtWriter.Encoding);
            crtWriter.Close();
            if (null != oldFileStream)
            {
                oldFileStream.Close();
            }

            // Do the file deletion
            while (mExistingNumberedFilePathQueue.Count > MaxFileCount ||
                // This condition assures, when a non-existing fixed number file (e.g. svclog.svclog) is created 
                // in a fresh new trace process (when mExistingGreatestFileNumber < 0, the queued value comes only from retrieval), 
                // all the existing files are deleted.
                 ((incrementedNumber == 0) && (mExistingNumberedFilePathQueue.Count > 1)))
            {
                try
                {
                    // The queue runs from the lowest number, so the oldest file goes first; with
                    // MaxFileCount 4 and files 0 to 4, file 0 is removed. A failed delete is still
                    // dequeued and never retried.
                    File.Delete(mExistingNumberedFilePathQueue.Dequeue());
                }
                catch
                {
                    // Swallow all exception if deletion fails
                }
            }
        }

        private int MaxFileCount
        {
            get
            {
                // Read from the attributes once and cached; a missing, unparsable, zero or
                // negative value falls back to 4.
                if (mMaxFileCount <= 0)
                {
                    try
                    {
                        // Attributes ignores case in its keys, so the camel-case name finds the
                        // lower-cased entry.
                        string maxFile = this.Attributes[sFileCountQuotaAttribute];
                        if (null != maxFile)
                        {
                            mMaxFileCount = int.Parse(maxFile);
                        }
                    }
                    catch (Exception)
                    {
                        // The value (mMaxFileCount) has not been set.
                    }

                    if (mMaxFileCount <= 0)
                    {
                        // default 
                        mMaxFileCount = sDefaultMaxFileCount;
                    }
                }

                return mMaxFileCount;
            }
        }

        private int MaxFileSize
        {
            get
            {
                if (mMaxFileSize <= 0)
                {
                    try
                    {
                        string maxFileSize = this.Attributes[sFileSizeQuotaAttribute];
                        if (null != maxFileSize)
                        {
                            // Kilobytes to bytes: 1024 gives 1,048,576.
                            mMaxFileSize = int.Parse(maxFileSize) * 1024;
                        }
                    }
                    catch (Exception)
                    {
                        // The value (mMaxFileSize) has not been set.
                    }

                    if (mMaxFileSize <= 0)
                    {
                        // default 
                        mMaxFileSize = sDefaultMaxFileSize;
                    }
                }

                return mMaxFileSize;
            }
        }

        /// <summary>
        /// to open existing file(s) and retrieve information of greatest number of existing files(s)
        /// </summary>
        private void retrieveExistingNumberedFilePaths()
        {
            SortedDictionary<int, string> numberedFilePathsOrder = new SortedDictionary<int, string>();
            mExistingGreatestFileNum = -1;

            // An empty directory part means the current directory, which is also where
            // compileNumberedFilePath puts the bare file name.
            var directory = new DirectoryInfo(string.IsNullOrEmpty(mDirectoryPath) ? "." : mDirectoryPath);
            var foundFiles = directory.GetFiles(string.Format("{0}.*{1}", mFileNameWithoutExt, mFileExtention), SearchOption.TopDirectoryOnly);
            foreach (var file in foundFiles)
            {
                int num = -1;
                try
                {
                    // The text between the base name and the next dot must be a non-negative
                    // integer; files such as trace.old.svclog are left out and never deleted.
                    string numberStr = file.Name.Substring(mFileNameWithoutExt.Length + 1).Split('.')[0];
                    num = int.Parse(numberStr);
                }
                catch (Exception)
                { // int parsing error will be swallowed
                }

                if (num >= 0)
                {
                    if (mExistingGreatestFileNum < num)
                    {
                        mExistingGreatestFileNum = num;
                    }

                    // SortedDictionary keeps the numbers in ascending order, so the queue built
                    // from it starts with the oldest file.
                    numberedFilePathsOrder.Add(num, file.FullName);
                }
            }

            // Sort dictionary by it's key, which shall be the numbers of the file
            mExistingNumberedFilePathQueue = new Queue<string>(numberedFilePathsOrder.Values);
        }

        private string compileNumberedFilePath(int fileNum)
        {
            string fullyNumberedFileName = string.Format("{0}.{1}{2}", mFileNameWithoutExt, fileNum, mFileExtention);
            return Path.Combine(mDirectoryPath, fullyNumberedFileName);
        }
    }
}
