using System;

namespace Autodesk.RevitServer.Enterprise.Common.ClientServer.Helper.OleFile
{
    /// <summary>
    /// Access and sharing modes of OLE structured storage objects (the STGM values).
    /// </summary>
    [Flags]
    public enum StorageMode : int
    {
        /// <summary>
        /// Read is zero and sets no bit, so it is implied whenever neither Write nor ReadWrite is
        /// set.
        /// </summary>
        Read = 0x00000000,
        Write = 0x00000001,
        ReadWrite = 0x00000002,
        ShareExclusive = 0x00000010,
        ShareDenyWrite = 0x00000020,
        Create = 0x00001000
    }
}
