/*
 * Looks up the proxy factory registered for a contract type and hands out proxies from it,
 * directly or routed through contract S, with overloads that also set a channel key on the result.
 */
using System;

using Autodesk.RevitServer.Enterprise.Common.ClientServer.Proxy.Actions;

namespace Autodesk.RevitServer.Enterprise.Common.ClientServer.Proxy
{
    public interface IProxyManager : IDisposable
    {
        String GetRelativeAddressFromFactory(Type t);

        IClientProxy<T> GetProxy<T>(IClientAction clientAction);
        IClientProxy<T> GetProxy<T>(IClientAction clientAction, string channelKey);

        IClientProxy<T> GetProxy<S, T>(IClientAction clientAction);
        IClientProxy<T> GetProxy<S, T>(IClientAction clientAction, string channelKey);

        IClientProxyFactory GetClientProxyFactory(Type t);
    }
}
