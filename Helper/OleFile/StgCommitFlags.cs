namespace Autodesk.RevitServer.Enterprise.Common.ClientServer.Helper.OleFile
{
    /// <summary>
    /// How a storage or stream commits its changes (the STGC values used here).
    /// </summary>
    public enum StgCommitFlags : int
    {
        CommitConsolidate = 8
    }
}
