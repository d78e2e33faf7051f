/*
 * COM interop declaration of the OLE structured storage IStorage interface, through which streams
 * and sub-storages of a compound file are created, opened, copied, renamed, deleted and described.
 * COM calls go by vtable slot, so reordering or inserting a method would send calls to the wrong
 * native method. The methods return void, so the runtime turns a failing HRESULT into an
 * exception.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace Autodesk.RevitServer.Enterprise.Common.ClientServer.Helper.OleFile
{
    ///  The COM IStorage interface of OLE structured storage (ole32.dll), methods in vtable order.
    [ComImport]
    [Guid("0000000B-0000-0000-C000-000000000046")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IStorage
    {
        /// <summary>
        /// grfMode takes STGM flags, such as StorageMode values cast to uint; the reserved
        /// arguments are passed as zero.
        /// </summary>
        void CreateStream([In, MarshalAs(UnmanagedType.LPWStr)] string pwcsName, uint grfMode, uint reserved1,
            uint reserved2, out IStream ppstm);

        /// <summary>
        /// reserved1 is a pointer-sized argument and is passed as IntPtr.Zero.
        /// </summary>
        void OpenStream([In, MarshalAs(UnmanagedType.LPWStr)] string pwcsName, IntPtr reserved1, uint grfMode,
            uint reserved2, out IStream ppstm);

        void CreateStorage([In, MarshalAs(UnmanagedType.LPWStr)] string pwcsName, uint grfMode, uint reserved1,
            uint reserved2, out IStorage ppstg);

        void OpenStorage([In, MarshalAs(UnmanagedType.LPWStr)] string pwcsName, IStorage pstgPriority, uint grfMode,
            IntPtr snbExclude, uint reserved, out IStorage ppstg);

        /// <summary>
        /// SizeParamIndex = 0 tells the marshaller that ciidExclude holds the length of
        /// rgiidExclude.
        /// </summary>
        void CopyTo(uint ciidExclude, [In, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0)] Guid[] rgiidExclude,
            IntPtr snbExclude, IStorage pstgDest);

        void MoveElementTo([In, MarshalAs(UnmanagedType.LPWStr)] string pwcsName, IStorage pstgDest,
            [In, MarshalAs(UnmanagedType.LPWStr)] string pwcsNewName, uint grfFlags);

        void Commit(uint grfCommitFlags);

        void Revert();

        /// <summary>
        /// The enumerator comes back as a plain IUnknown object, which the caller casts to the
        /// enumerator interface it needs.
        /// </summary>
        void EnumElements(uint reserved1, IntPtr reserved2, uint reserved3,
            [MarshalAs(UnmanagedType.IUnknown)] out object ppenum);

        void DestroyElement([In, MarshalAs(UnmanagedType.LPWStr)] string pwcsName);

        void RenameElement([In, MarshalAs(UnmanagedType.LPWStr)] string pwcsOldName,
            [In, MarshalAs(UnmanagedType.LPWStr)] string pwcsNewName);

        void SetElementTimes([In, MarshalAs(UnmanagedType.LPWStr)] string pwcsName, [In] ref FILETIME pctime,
            [In] ref FILETIME patime, [In] ref FILETIME pmtime);

        void SetClass([In] ref Guid clsid);

        void SetStateBits(uint grfStateBits, uint grfMask);

        /// <summary>
        /// grfStatFlag decides whether STATSTG receives the element's name.
        /// </summary>
        void Stat(out STATSTG pstatstg, uint grfStatFlag);
    }
}
