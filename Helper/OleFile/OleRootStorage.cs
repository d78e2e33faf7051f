/*
 * Opens or creates the root storage of an OLE compound file on disk. It keeps the file path and
 * hands the resulting IStorage to the base OleStorage through the COMStorage setter, which first
 * releases whatever the object held before. Create or Open must succeed before sub storages or
 * streams can be made. Close optionally commits and then releases the whole tree.
 */
using System;
using System.IO;
using Autodesk.RevitServer.Enterprise.Common.ClientServer.Helper.Exceptions;

namespace Autodesk.RevitServer.Enterprise.Common.ClientServer.Helper.OleFile
{
    ///  The defining characteristic of the OleRootStorage is that its 
    ///  mStorageName member is the name and path of the RVT file.
    public class OleRootStorage : OleStorage
    {
        /// <summary>
        /// Holds the file path while a storage is open. It is empty after Close or after a create
        /// or open that returned false.
        /// </summary>
        public string StoragePath
        {
            get { return mStoragePath; }
        }

        private string mStoragePath = string.Empty;

        ///  Declared default constructor to be explicit.
        public OleRootStorage() {}

        public bool Create(string filePath)
        {
            // These flags are already sufficient to privent reader to create storage (StorageMode.ShareExclusive) or read storage(StorageMode.ShareExclusive)
            StorageMode grfMode = StorageMode.Write | StorageMode.ShareExclusive | StorageMode.Create;
            return Create(filePath, grfMode);
        }

        /// <summary>
        /// Dispose(true) releases any storage, sub storages and streams still held, so one instance
        /// can be reused for another file.
        /// </summary>
        public bool Create(string filePath, StorageMode grfMode)
        {
            Dispose(true);

            // Missing parent directories are created, so only the file itself has to be new.
            if (!Directory.Exists(Path.GetDirectoryName(filePath)))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(filePath));
            }

            // Set before the native call because StoragePath is what gets passed to it.
            mStoragePath = filePath;
            
            // Create the Compound Document
            object storage;
            // A fresh copy is needed because a static readonly field cannot be passed by ref.
            Guid iid_IStorage = new Guid(IID_IStorage.ToByteArray());
            UInt32 result = Win32APIs.StgCreateStorageEx( StoragePath  ,
                                                         (Int32)grfMode ,
                                                          (Int32)STGFMT.STGFMT_DOCFILE,
                                                          0             ,
                                                          IntPtr.Zero, // Default security, effective owner derived from impersonation token
                                                          IntPtr.Zero, // Default storage property
                                                          ref iid_IStorage ,
                                                         out storage);
            // A non-zero HRESULT throws an OleCOMException that carries the code. A false return
            // therefore only means the call succeeded but gave no usable IStorage.
            if (result != 0)
            {
                throw new OleCOMException( filePath, new System.Runtime.InteropServices.COMException( "Failed to create ole file.", (Int32)result ) );
            }
            if (storage == null)
            {
                mStoragePath = string.Empty;
                return false;
            }

            // COMStorage is the root storage
            COMStorage = storage as IStorage;
            // An object that is not an IStorage is released at once and the path reset, leaving
            // the instance empty.
            if (COMStorage == null)
            {
                System.Runtime.InteropServices.Marshal.ReleaseComObject(storage);
                mStoragePath = string.Empty;
                return false;
            }
            // The name is set only on success and equals the file path.
            mStorageName = filePath;
            return true;
        }

        /// <summary>
        /// Takes the mode as a raw int and follows the same success, throw and false paths as
        /// Create.
        /// </summary>
        public bool Open(string filePath, int grfMode)
        {
            Dispose(true);
            mStoragePath = filePath;

            // Open the Compound Document
            object storage;
            Guid iid_IStorage = new Guid(IID_IStorage.ToByteArray());
            uint result = Win32APIs.StgOpenStorageEx( StoragePath, 
                                                      grfMode,
                                                      (Int32)STGFMT.STGFMT_DOCFILE,
                                                      0,
                                                      IntPtr.Zero, // Default security, effective owner derived from impersonation token
                                                      IntPtr.Zero, // Default storage property
                                                      ref iid_IStorage ,
                                                      out storage);
            if (result != 0)
            {
                throw new OleCOMException( filePath, new System.Runtime.InteropServices.COMException( "Failed to open ole file.", (Int32)result ) );
            }
            if (storage == null)
            {
                mStoragePath = string.Empty;
                return false;
            }

            // COMStorage is the root storage
            COMStorage = storage as IStorage;
            if (COMStorage == null)
            {
                System.Runtime.InteropServices.Marshal.ReleaseComObject(storage);
                mStoragePath = String.Empty;
                return false;
            }
            mStorageName = filePath;
            return true;
        }

        /// <summary>
        /// Commits only when isSave is true, then clears the path and releases the sub storages,
        /// streams and root object in that order.
        /// </summary>
        public void Close(bool isSave)
        {
            if (isSave)
            {
                Commit();
            }

            mStoragePath = string.Empty;
            Dispose(true);
        }

        public static readonly Guid IID_IStorage = new Guid("0000000B-0000-0000-C000-000000000046");
    }
}
