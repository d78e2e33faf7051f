/*
 * Streamed TCP action named Streamed which, with its secured subclass, is the only kind marked
 * TCP_STREAM; its binding allows 30 minutes each way.
 */
using Autodesk.RevitServer.Enterprise.Common.ClientServer.Proxy.Bindings;

namespace Autodesk.RevitServer.Enterprise.Common.ClientServer.Proxy.Actions
{
    public class StreamAction : BaseClientAction
    {
        protected StreamAction(string targetNode, string bindingName)
            : base(ActionType.TCP_STREAM, targetNode, new StreamedTcpBinding { BindingName = bindingName })
        {
        }

        public static IClientAction GetAction(string targetNode)
        {
            return new StreamAction(targetNode, "Streamed");
        }
    }
}
