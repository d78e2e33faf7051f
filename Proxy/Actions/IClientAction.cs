/*
 * Describes how to reach a service: its scheme, binding, target or via node and endpoint address,
 * plus a hook that adjusts each new channel factory before it is cached.
 */
using System.ServiceModel;

using Autodesk.RevitServer.Enterprise.Common.ClientServer.Proxy.Bindings;

namespace Autodesk.RevitServer.Enterprise.Common.ClientServer.Proxy.Actions
{
    public interface IClientAction
    {
        string ActionName { get; }
        string Scheme { get; }
        IClientBinding ClientBinding { get; }

        string GetNode(BaseClientAction.NodeType nodeType);
        bool HasViaNode();
        EndpointAddress GetEndpointAddress(string relativeAddress);

        void CustomizeChannelFactory<T>(ChannelFactory<T> channelFactory);

        bool IsSecure();
    }
}
