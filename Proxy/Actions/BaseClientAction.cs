/*
 * A client action names a target node, the TCP scheme and a client binding, and builds the
 * endpoint address that a channel factory connects to. Subclasses choose the binding and its name,
 * can add a via node by overriding GetNode and HasViaNode, and report security through IsSecure.
 */
using System.ServiceModel;

using Autodesk.RevitServer.Enterprise.Common.ClientServer.Helper.Utils;
using Autodesk.RevitServer.Enterprise.Common.ClientServer.Proxy.Bindings;

namespace Autodesk.RevitServer.Enterprise.Common.ClientServer.Proxy.Actions
{
    public abstract class BaseClientAction : IClientAction
    {
        public enum NodeType
        {
            TargetNode,
            ViaNode
        }

        private readonly string mActionName;
        private readonly string mTargetNode;
        private readonly IClientBinding mClientBinding;

        protected BaseClientAction(string actionName, string targetNode, IClientBinding clientBinding)
        {
            mActionName = actionName;
            mTargetNode = targetNode;
            mClientBinding = clientBinding;
        }

        public string ActionName
        {
            get { return mActionName; }
        }

        public string Scheme
        {
            get { return ActionScheme.TCP_SCHEME; }
        }

        public IClientBinding ClientBinding
        {
            get { return mClientBinding; }
        }

        public virtual string GetNode(NodeType nodeType)
        {
            // Base actions have no via node, so asking for one gives null.
            return (nodeType == NodeType.TargetNode) ? mTargetNode : null;
        }

        public virtual bool HasViaNode()
        {
            return false;
        }

        public EndpointAddress GetEndpointAddress(string relativeAddress)
        {
            string node = GetNode(NodeType.TargetNode);
            // Bare IPv6 literals get brackets so that their colons are not read as a port: fe80::1
            // goes in as [fe80::1].
            if (SharedUtils.isPrimaryIPv6Address(node))
            {
                node = "[" + node + "]";
            }

            // The parts are joined with no separators, so relativeAddress must carry its own
            // slashes; with /svc/ and the binding name Buffered, the address ends in
            // [fe80::1]/svc/Buffered.
            return new EndpointAddress(Scheme + node + relativeAddress + ClientBinding.BindingName);
        }

        public virtual void CustomizeChannelFactory<T>(ChannelFactory<T> channelFactory)
        {
        }

        public virtual bool IsSecure()
        {
            return false;
        }

        public override string ToString()
        {
            return GetType().Name + "(" + ActionName + ", " + Scheme + GetNode(NodeType.TargetNode)
                + (HasViaNode() ? " via " + GetNode(NodeType.ViaNode) : string.Empty)
                + ", " + ClientBinding.BindingName + ")";
        }
    }
}
