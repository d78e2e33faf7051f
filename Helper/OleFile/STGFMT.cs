/*
 * Int-backed format codes with explicit, non-sequential numbers that must stay unchanged.
 */
namespace Autodesk.RevitServer.Enterprise.Common.ClientServer.Helper.OleFile
{
    public enum STGFMT : int
    {
        STGFMT_STORAGE = 0,
        STGFMT_FILE = 3,
        STGFMT_ANY = 4,
        STGFMT_DOCFILE = 5
    }
}
