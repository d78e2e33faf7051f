/*
 * Buffered TCP action for quick calls, named Fast, whose binding gives up opening after 10 seconds
 * and a send after 30.
 */
using Autodesk.RevitServer.Enterprise.Common.ClientServer.Proxy.Bindings;

namespace Autodesk.RevitServer.Enterprise.Common.ClientServer.Proxy.Actions
{
    public class FastAction : BaseClientAction
    {
        protected FastAction(string targetNode, string bindingName)
            : base(ActionType.TCP_BUFFER, targetNode, new FastTcpBinding { BindingName = bindingName })
        {
        }

        public static IClientAction GetAction(string targetNode)
        {
            return new FastAction(targetNode, "Fast");
        }
    }
}
