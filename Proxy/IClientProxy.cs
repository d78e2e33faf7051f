/*
 * Disposable handle exposing a typed proxy, its raw channel, a settable cache key and a
 * FaultedClientProxy event.
 */
using System;
using System.ServiceModel.Channels;

namespace Autodesk.RevitServer.Enterprise.Common.ClientServer.Proxy
{
    public interface IClientProxy<T> : IClientProxy
    {
        T Proxy { get; }
    }

    public interface IClientProxy : IDisposable
    {
        string ChannelKey { get; set; }
        IChannel Channel { get; }

        event EventHandler FaultedClientProxy;
    }
}
