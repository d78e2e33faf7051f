/*
 * Supplies a named WCF binding, built for secure or plain communication on request.
 */
using System.ServiceModel.Channels;

namespace Autodesk.RevitServer.Enterprise.Common.ClientServer.Proxy.Bindings
{
    public interface IClientBinding
    {
        string BindingName { get; set; }

        Binding GetBinding( bool secureCommunication );
    }
}
