/*
 * Fast buffered action named SecuredFast that reports itself secure; its GetAction hides the one
 * of FastAction.
 */
namespace Autodesk.RevitServer.Enterprise.Common.ClientServer.Proxy.Actions
{
    public class SecuredFastAction : FastAction
    {
        protected SecuredFastAction(string targetNode, string bindingName)
            : base(targetNode, bindingName)
        {
        }

        public new static IClientAction GetAction(string targetNode)
        {
            return new SecuredFastAction(targetNode, "SecuredFast");
        }

        public override bool IsSecure()
        {
            return true;
        }
    }
}
