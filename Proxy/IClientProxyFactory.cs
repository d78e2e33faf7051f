/*
 * Creates proxies for one service's relative address, either directly or routed through the
 * address registered for a second contract type S.
 */
using System;

using Autodesk.RevitServer.Enterprise.Common.ClientServer.Proxy.Actions;

namespace Autodesk.RevitServer.Enterprise.Common.ClientServer.Proxy
{
    public interface IClientProxyFactory : IDisposable
    {
        string RelativeAddress { get; }

        IClientProxy<T> GetProxy<T>(IClientAction clientAction);
        IClientProxy<T> GetProxy<S, T>(IClientAction clientAction);
    }
}
