/*
 * Wraps a typed service channel in a settable, disposable property holder.
 */
using System;

namespace Autodesk.RevitServer.Enterprise.Common.ClientServer.Proxy
{
    public interface IChannelWrapper<T> : IDisposable
    {
        T Proxy { get; set; }
    }
}
