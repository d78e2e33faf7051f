using System;

// ReSharper disable InconsistentNaming
namespace Autodesk.RevitServer.Enterprise.Common.ClientServer.Helper.OleFile
{
    /// <summary>
    /// Contains error codes values resulted from Com APIs. 
    /// Refer to MSDN OLE Structured Storage Error Codes.
    /// </summary>
    [CLSCompliant(false)]
    public enum ComErrorCodes : uint
    {
        /// <summary>
        /// These are HRESULTs stored unsigned. COMException.ErrorCode is a signed int, so cast to
        /// int before comparing; for example, 0x80030005 is negative as an int.
        /// </summary>
        STG_E_ACCESSDENIED = 0x80030005,
        STG_E_FILEALREADYEXISTS = 0x80030050,
        STG_E_INSUFFICIENTMEMORY = 0x80030008,
        STG_E_INVALIDFLAG = 0x800300ff,
        STG_E_INVALIDNAME = 0x800300fc,
        STG_E_INVALIDPOINTER = 0x80030009,
        STG_E_LOCKVIOLATION = 0x80030021,
        STG_E_SHAREVIOLATION = 0x80030020,
        STG_E_TOOMANYOPENFILES = 0x80030004,
        STG_E_INVALIDFUNCTION = 0x80030001,
        STG_E_INVALIDPARAMETER = 0x80030057,
        STG_E_REVERTED = 0x80030102
    }
}
