/*
 * Buffered TCP action named Routed that carries a router node besides the target. It answers
 * ViaNode with the router and TargetNode through the base, and always reports a via node, so
 * ToString appends via and the router name.
 */
using Autodesk.RevitServer.Enterprise.Common.ClientServer.Proxy.Bindings;

namespace Autodesk.RevitServer.Enterprise.Common.ClientServer.Proxy.Actions
{
    public class RouteAction : BaseClientAction
    {
        private readonly string mRouterNode;

        protected RouteAction(string routerNode, string targetNode, string bindingName)
            : base(ActionType.TCP_BUFFER, targetNode, new BufferedTcpBinding { BindingName = bindingName })
        {
            mRouterNode = routerNode;
        }

        public static IClientAction GetAction(string routerNode, string targetNode)
        {
            return new RouteAction(routerNode, targetNode, "Routed");
        }

        public override string GetNode(NodeType nodeType)
        {
            return (nodeType == NodeType.ViaNode) ? mRouterNode : base.GetNode(nodeType);
        }

        public override bool HasViaNode()
        {
            return true;
        }
    }
}
