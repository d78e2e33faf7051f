/*
 * Flag values. Each is a distinct power of two, so several can be combined with bitwise OR.
 */
using System;

namespace Autodesk.RevitServer.Enterprise.Common.ClientServer.Helper.OleFile
{
    [Flags]
    public enum STGC : int
    {
        STGC_DEFAULT = 0,
        STGC_OVERWRITE = 1,
        STGC_ONLYIFCURRENT = 2,
        STGC_DANGEROUSLYCOMMITMERELYTODISKCACHE = 4,
        STGC_CONSOLIDATE = 8
    }
}
