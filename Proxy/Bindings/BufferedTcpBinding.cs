/*
 * Binding of the basic and routed actions: the shared net.tcp settings, with whole messages
 * buffered and default timeouts.
 */
using System.ServiceModel;

namespace Autodesk.RevitServer.Enterprise.Common.ClientServer.Proxy.Bindings
{
    /// <summary>
    /// Buffered messages, default timeouts
    /// </summary>
    public class BufferedTcpBinding : BaseClientBinding
    {
        protected override void CustomizeBinding(NetTcpBinding binding)
        {
            binding.TransferMode = TransferMode.Buffered;
        }
    }
}
