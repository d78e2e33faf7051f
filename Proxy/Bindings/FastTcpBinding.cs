using System;
using System.ServiceModel;

namespace Autodesk.RevitServer.Enterprise.Common.ClientServer.Proxy.Bindings
{
    /// <summary>
    /// Buffered messages of quick operations: a node that does not answer soon is given up
    /// </summary>
    public class FastTcpBinding : BaseClientBinding
    {
        protected override void CustomizeBinding(NetTcpBinding binding)
        {
            binding.TransferMode = TransferMode.Buffered;
            // Ten seconds to connect and thirty to send. The receive timeout stays at its default.
            binding.OpenTimeout = TimeSpan.FromSeconds(10);
            binding.SendTimeout = TimeSpan.FromSeconds(30);
        }
    }
}
