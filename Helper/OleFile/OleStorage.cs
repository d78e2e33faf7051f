/*
 * Wraps one IStorage and records every sub storage and stream it creates or opens, so Dispose
 * releases the whole tree, children before parent. The Create methods always add a new child. The
 * Open methods first return an already tracked child of the same name and only then ask COM.
 * COMException from the native calls is turned into OleCOMException naming the element. A storage
 * has a COM object only once the protected constructor or a derived class through COMStorage has
 * set one.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

using Autodesk.RevitServer.Enterprise.Common.ClientServer.Helper.Exceptions;

namespace Autodesk.RevitServer.Enterprise.Common.ClientServer.Helper.OleFile
{
    ///  OleStorage holds one IStorage CoreCOM object, all the IStorage sub objects
    ///  (which can be thought of as sub folders), and all of IStream objects (which
    ///  can be thought of as files stored in this folder).
    public class OleStorage : IDisposable
    {
        private IStorage mCOMStorage;
        protected IStorage COMStorage {
            get { return mCOMStorage; }
            // Assigning disposes first, so the previous COM storage and all tracked children are
            // released and the lists cleared before the new object is stored.
            set {
                Dispose(true);
                mCOMStorage = value;
            }
        }

        /// <summary>
        /// Compared by FindSubStorage. For the root this is the file path.
        /// </summary>
        protected string mStorageName = string.Empty;
        private List<OleStorage> mSubStorages = new List<OleStorage>();
        private List<OleStream> mStreams = new List<OleStream>();

        ///  Declared default constructor to be explicit.
        public OleStorage() { }

        /// <summary>
        /// Used for child wrappers. The COM reference passed in is released by this wrapper's
        /// Dispose.
        /// </summary>
        protected OleStorage(IStorage storage, string name)
        {
            mStorageName = name;
            mCOMStorage = storage;
        }


        public OleStorage CreateSubStorage(string subStorageName)
        {
            // These flags are already sufficient to privent reader to create storage (StorageMode.ShareExclusive) or read storage(StorageMode.ShareExclusive)
            StorageMode grfMode = StorageMode.Write | StorageMode.ShareExclusive | StorageMode.Create;
            return CreateSubStorage(subStorageName, grfMode);
        }

        public OleStorage CreateSubStorage(string subStorageName, StorageMode grfMode)
        {
            // Returns null before Create or Open or after Close, when no COM storage is held.
            if (mCOMStorage == null)
            {
                return null;
            }

            IStorage subCOMStorage = null;
            try
            {
                // Each call adds a new tracked wrapper, even when the name matches an existing
                // one.
                mCOMStorage.CreateStorage(subStorageName, (UInt32)grfMode, 0, 0, out subCOMStorage);
            }
            catch (System.Runtime.InteropServices.COMException comException)
            {
                throw new OleCOMException(subStorageName, "Failed to create sub storage.", comException);
            } 
            catch (Exception)
            {
                // Exceptions other than COMException propagate unchanged.
                throw;
            }
            OleStorage subStorage = new OleStorage(subCOMStorage, subStorageName);
            mSubStorages.Add(subStorage);

            return subStorage;
        }

        public OleStorage OpenSubStorage(string storageName, StorageMode grfMode)
        {
            // The tracked lookup matches by name only and ignores grfMode. A child made earlier by
            // CreateSubStorage is returned here as well.
            OleStorage foundStorage = FindSubStorage(storageName);
            if (foundStorage != null)
            {
                return foundStorage;
            }

            IStorage subCOMStorage;
            try
            {
                mCOMStorage.OpenStorage(
                                        storageName,
                                        null,
                                        (UInt32)grfMode,
                                        System.IntPtr.Zero,
                                        0,
                                        out subCOMStorage);
            }
            catch (System.Runtime.InteropServices.COMException comException)
            {
                throw new OleCOMException(storageName, "Failed to open sub storage.", comException);
            }
            // A null result is returned as null and is not tracked.
            if (subCOMStorage == null)
            {
                return null;
            }

            foundStorage = new OleStorage(subCOMStorage, storageName);
            mSubStorages.Add(foundStorage);
            return foundStorage;
        }

        /// <summary>
        /// Linear, case-sensitive search that returns the first child with an equal name.
        /// </summary>
        private OleStorage FindSubStorage(string storageName)
        {
            foreach (OleStorage subStorage in mSubStorages)
            {
                if (storageName == subStorage.mStorageName)
                {
                    return subStorage;
                }
            }
            return null;
        }

        public OleStream CreateStream(string streamName)
        {
            // These flags are already sufficient to privent reader to create storage (StorageMode.ShareExclusive) or read storage(StorageMode.ShareExclusive)
            StorageMode grfMode = StorageMode.Write | StorageMode.ShareExclusive | StorageMode.Create;
            return CreateStream(streamName, grfMode);
        }

        public OleStream CreateStream(string streamName, StorageMode grfMode)
        {
            System.Runtime.InteropServices.ComTypes.IStream nativeStream = null;
            try
            {
                mCOMStorage.CreateStream(streamName, (UInt32)grfMode, 0, 0, out nativeStream);
            }
            catch (System.Runtime.InteropServices.COMException comException)
            {
                throw new OleCOMException(streamName, "Failed to create stream.", comException);
            }
            catch (Exception)
            {
                throw;
            }
            // Tracked so the parent's Dispose releases it. OpenStream can also find it later by
            // name.
            OleStream stream = new OleStream(nativeStream, streamName);
            mStreams.Add(stream);

            return stream;
        }

        public OleStream OpenStream(string streamName, StorageMode grfMode)
        {
            // The tracked stream is reused whatever grfMode is passed.
            OleStream foundStream = FindStream(streamName);
            if (foundStream != null)
            {
                return foundStream;
            }

            System.Runtime.InteropServices.ComTypes.IStream nativeStream;
            try
            {
                mCOMStorage.OpenStream(
                                       streamName, 
                                       System.IntPtr.Zero,
                                       (UInt32)grfMode, 
                                       0,
                                       out nativeStream);
            }
            catch (System.Runtime.InteropServices.COMException comException)
            {
                throw new OleCOMException(streamName, "Failed to open stream.", comException);
            }
            if( nativeStream == null ) {
                return null;
            }

            foundStream = new OleStream( nativeStream, streamName );
            mStreams.Add( foundStream );
            return foundStream;
        }

        private OleStream FindStream(string streamName)
        {
            foreach (OleStream stream in mStreams)
            {
                if (stream.StreamName == streamName)
                {
                    return stream;
                }
            }
            return null;
        }

        public OleStream ImportStream( string streamName , string strStreamFilePath )
        {
            // These flags are already sufficient to privent reader to create storage (StorageMode.ShareExclusive) or read storage(StorageMode.ShareExclusive)
            StorageMode grfMode = StorageMode.Write | StorageMode.ShareExclusive | StorageMode.Create;
            return ImportStream(streamName, strStreamFilePath, grfMode);
        }

        public OleStream ImportStream(string streamName, string strStreamFilePath, StorageMode grfMode)
        {
            // The stream is created and tracked before the path is checked and the file read.
            OleStream stream = CreateStream( streamName, grfMode );
            if (strStreamFilePath == null)
            {
                throw new System.ArgumentNullException();
            }
            // The bool from Import is not passed on, so callers get the stream either way.
            stream.Import( strStreamFilePath );

            return stream;
        }

        public void Commit()
        {
            if (mCOMStorage != null)
            {
                try
                {
                    // Commits only this storage's COM object. With no COM storage held it does
                    // nothing.
                    mCOMStorage.Commit((UInt32)STGC.STGC_CONSOLIDATE);
                }
                catch (System.Runtime.InteropServices.COMException comException)
                {
                    throw new OleCOMException(mStorageName, "Failed to Commit storage.", comException);
                }
                catch (Exception)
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
        
        protected virtual void Dispose(bool disposing)
        {
            // Children are released before this storage's own COM object. For root, sub storage A
            // and stream s in A, the order is s, then A, then root.
            foreach (OleStorage subStorage in mSubStorages)
            {
                subStorage.Dispose();
            }
            foreach( OleStream stream in mStreams ) {
                stream.Dispose();
            }

            if( mCOMStorage != null ) {
                Marshal.ReleaseComObject( mCOMStorage );
                mCOMStorage = null;
            }

            // Only the disposing path empties the lists, so a later Dispose does not release the
            // same children again.
            if( disposing ) {
                mSubStorages.Clear();
                mStreams.Clear();
            }
        }
    }
}
