/*
 * Outcome codes: plain success, or the success or failure of a restore.
 */
namespace Autodesk.RevitServer.Enterprise.Common.ClientServer.Helper.Utils
{
    public enum AtomFileStatus
    {
        Success = 0,
        RestoreSuccess = 1,
        RestoreFailed = 2
    }
}
