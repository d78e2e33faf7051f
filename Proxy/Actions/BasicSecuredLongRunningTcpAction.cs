/*
 * Long-running buffered action named SecuredLongRunningBuffered that reports itself secure; its
 * GetAction hides the base one, so each class's GetAction yields its own kind.
 */
namespace Autodesk.RevitServer.Enterprise.Common.ClientServer.Proxy.Actions
{
    public class BasicSecuredLongRunningTcpAction : BasicLongRunningTcpAction
    {
        protected BasicSecuredLongRunningTcpAction(string targetNode, string bindingName)
            : base(targetNode, bindingName)
        {
        }

        public new static IClientAction GetAction(string targetNode)
        {
            return new BasicSecuredLongRunningTcpAction(targetNode, "SecuredLongRunningBuffered");
        }

        public override bool IsSecure()
        {
            return true;
        }
    }
}
