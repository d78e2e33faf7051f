using System;
using System.Collections;

namespace Autodesk.RevitServer.Enterprise.Common.ClientServer.Helper
{
    /// <summary>
    /// Implements IDisposable, so callers should dispose it after reading Nodes().
    /// </summary>
    public interface INodeInfoIniFileHandler : IDisposable
    {
        //get all nodes,saved in arrylist as NodeInfoData,the protocol tell us that these nodes are sorted
        //by level
        ArrayList Nodes();
    }
}
