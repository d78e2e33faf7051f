/*
 * Buffered TCP action with default timeouts, named SecuredBuffered, that reports itself secure;
 * its static GetAction hides the one of BasicTcpAction.
 */
namespace Autodesk.RevitServer.Enterprise.Common.ClientServer.Proxy.Actions
{
    public class BasicSecuredTcpAction : BasicTcpAction
    {
        protected BasicSecuredTcpAction(string targetNode, string bindingName)
            : base(targetNode, bindingName)
        {
        }

        public new static IClientAction GetAction(string targetNode)
        {
            return new BasicSecuredTcpAction(targetNode, "SecuredBuffered");
        }

        public override bool IsSecure()
        {
            return true;
        }
    }
}
