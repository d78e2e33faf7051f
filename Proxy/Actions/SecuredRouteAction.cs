/*
 * Routed action named SecuredRouted that reports itself secure and keeps the router as via node;
 * its GetAction hides the one of RouteAction and takes the same two nodes.
 */
namespace Autodesk.RevitServer.Enterprise.Common.ClientServer.Proxy.Actions
{
    public class SecuredRouteAction : RouteAction
    {
        protected SecuredRouteAction(string routerNode, string targetNode, string bindingName)
            : base(routerNode, targetNode, bindingName)
        {
        }

        public new static IClientAction GetAction(string routerNode, string targetNode)
        {
            return new SecuredRouteAction(routerNode, targetNode, "SecuredRouted");
        }

        public override bool IsSecure()
        {
            return true;
        }
    }
}
