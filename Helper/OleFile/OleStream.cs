/*
 * Wraps one OLE IStream owned by the OleStorage that created or opened it. Import replaces the
 * stream's content with a file or .NET stream, copied in fixed-size blocks. Export copies the
 * content out to a file. Commit and Dispose forward to the COM object and release it.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

using Autodesk.RevitServer.Enterprise.Common.ClientServer.Helper.Exceptions;

namespace Autodesk.RevitServer.Enterprise.Common.ClientServer.Helper.OleFile
{
    ///  An OleStream holds one IStream object. It will be dumped to a file after
    ///  calling the OleStorage.Commit method.
    public class OleStream : IDisposable
    {
        /// <summary>
        /// Block size in bytes used for both import and export, 4096.
        /// </summary>
        private static readonly int BlockSize = 4 * 1024;

        ///  A reference to the underlying OLE structured storage stream object.
        private IStream mCOMStream;

        public string StreamName
        {
            get { return mStreamName; }
        }

        protected string mStreamName = String.Empty;

        public OleStream(IStream comStream, string streamName)
        {
            mCOMStream = comStream;
            mStreamName = streamName;
        }

        public bool Import(string filePath)
        {
            // The file is opened read-only with read sharing and closed once the copy ends.
            using (FileStream stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                return Import(stream);
            }
        }

        public bool Import(Stream source)
        {
            // Returns false without writing when the COM stream has been released or the source
            // cannot be read.
            if (mCOMStream == null)
            {
                return false;
            }
            if (!source.CanRead)
            {
                return false;
            }

            // Truncating and rewinding means the stream holds only this import, even when a failed
            // earlier import left data behind.
            mCOMStream.SetSize(0);
            mCOMStream.Seek(0, 0 /* STREAM_SEEK_SET */, IntPtr.Zero);

            // Length requires a seekable source. The loop is bounded by it and also stops on a
            // zero-byte read. For example, a 10,000-byte source is written as blocks of 4096, 4096
            // and 1808.
            long length = source.Length;
            byte[] data = new byte[BlockSize];
            while (length > 0)
            {
                int size = source.Read(data, 0, BlockSize);
                if (size == 0)
                {
                    break;
                }
                // IntPtr.Zero asks COM not to report the count written.
                mCOMStream.Write(data, size, IntPtr.Zero);
                length -= size;
            }
            return true;
        }

        /// <summary>
        /// Marked unsafe because the address of a local int is passed so COM can report each read
        /// count.
        /// </summary>
        public unsafe bool Export(string filePath)
        {
            if (mCOMStream == null)
            {
                return false;
            }

            FileStream dstStream = null;
            try
            {
                // FileMode.Create replaces an existing file at the path.
                dstStream = new FileStream(filePath, FileMode.Create);
                System.Runtime.InteropServices.ComTypes.STATSTG nativeStat;
                mCOMStream.Stat(out nativeStat, 0);
                mCOMStream.Seek(0, 0 /* STREAM_SEEK_SET */, IntPtr.Zero);

                int bytesCopied = 0;
                IntPtr bytesCopiedPtr = new IntPtr(&bytesCopied);

                // The stream size from Stat bounds the loop, and a zero-byte read also ends it.
                long streamLength = nativeStat.cbSize;
                byte[] data = new byte[BlockSize];
                while (streamLength > 0)
                {
                    mCOMStream.Read(data, BlockSize, bytesCopiedPtr);
                    if (bytesCopied == 0)
                    {
                        break;
                    }
                    dstStream.Write(data, 0, bytesCopied);
                    streamLength -= bytesCopied;
                }
            }
            catch (Exception)
            {
                // Any failure returns false, and the finally still closes the file.
                return false;
            }
            finally
            {
                if (dstStream != null)
                {
                    dstStream.Close();
                }
            }
            return true;
        }

        public void Commit()
        {
            if (mCOMStream != null)
            {
                try
                {
                    // Nothing is committed when the COM stream has already been released.
                    mCOMStream.Commit((int)STGC.STGC_CONSOLIDATE);
                }
                catch (System.Runtime.InteropServices.COMException comException)
                {
                    throw new OleCOMException(mStreamName, "Failed to commit stream.", comException);
                }
                catch
                {
                    throw;
                }
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The COM stream is released only once. The name is cleared only on the disposing path.
        /// </summary>
        protected virtual void Dispose( bool disposing ) {
            if( mCOMStream != null ) {
                Marshal.ReleaseComObject( mCOMStream );
                mCOMStream = null;
            }

            if( disposing ) {
                mStreamName = string.Empty;
            }
        }
    
    }
}
