/*
 * Buffered TCP action on the long-running binding, whose sends and receives may each last an hour;
 * GetAction gives it the binding name LongRunningBuffered.
 */
using Autodesk.RevitServer.Enterprise.Common.ClientServer.Proxy.Bindings;

namespace Autodesk.RevitServer.Enterprise.Common.ClientServer.Proxy.Actions
{
    public class BasicLongRunningTcpAction : BaseClientAction
    {
        protected BasicLongRunningTcpAction(string targetNode, string bindingName)
            : base(ActionType.TCP_BUFFER, targetNode, new LongRunningTcpBinding { BindingName = bindingName })
        {
        }

        public static IClientAction GetAction(string targetNode)
        {
            return new BasicLongRunningTcpAction(targetNode, "LongRunningBuffered");
        }
    }
}
