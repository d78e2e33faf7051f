using System;
using System.ServiceModel;

namespace Autodesk.RevitServer.Enterprise.Common.ClientServer.Proxy.Bindings
{
    /// <summary>
    /// Streamed messages (model files and permission streams), time to move them
    /// </summary>
    public class StreamedTcpBinding : BaseClientBinding
    {
        protected override void CustomizeBinding(NetTcpBinding binding)
        {
            binding.TransferMode = TransferMode.Streamed;
            // In streamed mode MaxBufferSize bounds only the buffered headers, so the whole
            // message may exceed int.MaxValue.
            binding.MaxReceivedMessageSize = long.MaxValue;
            binding.SendTimeout = TimeSpan.FromMinutes(30);
            binding.ReceiveTimeout = TimeSpan.FromMinutes(30);
        }
    }
}
