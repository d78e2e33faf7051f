using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Xml;

namespace Autodesk.RevitServer.Enterprise.Common.ClientServer.Proxy.Bindings
{
    /// <summary>
    /// net.tcp binding of the client actions: no size limit on messages, transport (TLS) security when secured
    /// </summary>
    public abstract class BaseClientBinding : IClientBinding
    {
        public string BindingName { get; set; }

        public Binding GetBinding( bool secureCommunication )
        {
            NetTcpBinding binding = new NetTcpBinding(secureCommunication ? SecurityMode.Transport : SecurityMode.None);
            if (secureCommunication)
            {
                // The server is authenticated by its certificate, validated the default way
                binding.Security.Transport.ClientCredentialType = TcpClientCredentialType.None;
            }

            // Limits are lifted to their maximum so that large replies are not rejected.
            // StreamedTcpBinding raises MaxReceivedMessageSize further.
            binding.MaxReceivedMessageSize = int.MaxValue;
            binding.MaxBufferSize = int.MaxValue;
            binding.ReaderQuotas = XmlDictionaryReaderQuotas.Max;

            // Runs last, so subclass settings override the defaults set above.
            CustomizeBinding(binding);
            return binding;
        }

        protected abstract void CustomizeBinding(NetTcpBinding binding);
    }
}
