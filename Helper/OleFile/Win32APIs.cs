using System;
using System.Runtime.InteropServices;

namespace Autodesk.RevitServer.Enterprise.Common.ClientServer.Helper.OleFile
{
    /// <summary>
    /// P/Invoke declarations for the ole32 structured-storage functions used to create and open
    /// compound files. Both return an HRESULT as UInt32, where 0 is S_OK.
    /// </summary>
    public class Win32APIs
    {
        /// <summary>
        /// On success ppObjectOpen holds the interface requested by riid; callers must check the
        /// returned HRESULT before using it.
        /// </summary>
        [DllImport("ole32.dll", EntryPoint = "StgCreateStorageEx")]
        public static extern UInt32 StgCreateStorageEx(
            [In, MarshalAs(UnmanagedType.LPWStr)] String pwcsName,  // full/relative path to the .rvt file
            Int32 grfMode, // Should not be confused with StgOpenFlags
            Int32 stgfmt, // File Format Flags (e.g. STGFMT_FILE=3 (native), STGFMT_DOCFILE=5 => for compound documents storages use STGFMT_DOCFILE), 
                                   // See MSDN documentation for StgCreateStorageEx
            UInt32 grfAttrs, // Only meaningful if a file is created and the storage objects use NTFS attributes
            [In] IntPtr pStgOptions,
            [In] IntPtr reserved2,
            [In] ref Guid riid,
            [MarshalAs(UnmanagedType.IUnknown)] out object ppObjectOpen // (OUT) to the requested interface, or NULL if an error occurs.
        );


        /// <summary>
        /// Same contract as StgCreateStorageEx, but opens an existing file instead of creating one.
        /// </summary>
        [DllImport("ole32.dll", EntryPoint = "StgOpenStorageEx")]
        public static extern UInt32 StgOpenStorageEx(
            [In, MarshalAs(UnmanagedType.LPWStr)] String pwcsName, 			// full/relative path to the .rvt file
            Int32 grfMode,  // Should not be confused with StgOpenFlags
            Int32 stgfmt, // File Format Flags (e.g. STGFMT_FILE=3 (native), STGFMT_DOCFILE=5 => for compound documents storages use STGFMT_DOCFILE)
        	             			// See MSDN documentation for StgOpenStorageEx
            UInt32 grfAttrs,
            [In] IntPtr pStgOptions,
            [In] IntPtr reserved2,
            [In] ref Guid riid,
            [MarshalAs(UnmanagedType.IUnknown)] out object ppObjectOpen // (OUT) to the requested interface, or NULL if an error occurs.
			);
    }
}
