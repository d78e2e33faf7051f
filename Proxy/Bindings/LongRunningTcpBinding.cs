using System;
using System.ServiceModel;

namespace Autodesk.RevitServer.Enterprise.Common.ClientServer.Proxy.Bindings
{
    /// <summary>
    /// Buffered messages of operations that may take long on the server
    /// </summary>
    public class LongRunningTcpBinding : BaseClientBinding
    {
        protected override void CustomizeBinding(NetTcpBinding binding)
        {
            binding.TransferMode = TransferMode.Buffered;
            // One hour each way, so a slow server operation is not cut off. The open timeout stays
            // at its default.
            binding.SendTimeout = TimeSpan.FromHours(1);
            binding.ReceiveTimeout = TimeSpan.FromHours(1);
        }
    }
}
