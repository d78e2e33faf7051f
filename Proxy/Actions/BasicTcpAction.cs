/*
 * Plain buffered TCP action with default timeouts, named Buffered; the protected constructor lets
 * the secured subclass reuse the binding under another name.
 */
using Autodesk.RevitServer.Enterprise.Common.ClientServer.Proxy.Bindings;

namespace Autodesk.RevitServer.Enterprise.Common.ClientServer.Proxy.Actions
{
    public class BasicTcpAction : BaseClientAction
    {
        protected BasicTcpAction(string targetNode, string bindingName)
            : base(ActionType.TCP_BUFFER, targetNode, new BufferedTcpBinding { BindingName = bindingName })
        {
        }

        public static IClientAction GetAction(string targetNode)
        {
            return new BasicTcpAction(targetNode, "Buffered");
        }
    }
}
