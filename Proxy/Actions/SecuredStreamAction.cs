/*
 * Streamed action named SecuredStreamed that reports itself secure; its GetAction hides the one of
 * StreamAction.
 */
namespace Autodesk.RevitServer.Enterprise.Common.ClientServer.Proxy.Actions
{
    public class SecuredStreamAction : StreamAction
    {
        protected SecuredStreamAction(string targetNode, string bindingName)
            : base(targetNode, bindingName)
        {
        }

        public new static IClientAction GetAction(string targetNode)
        {
            return new SecuredStreamAction(targetNode, "SecuredStreamed");
        }

        public override bool IsSecure()
        {
            return true;
        }
    }
}
