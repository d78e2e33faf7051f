/*
 * Maps each service contract type to its own ClientProxyFactory and sends every proxy request to
 * the factory registered for the contract T. The map is filled once in the constructor from
 * assembly-qualified contract names and afterwards only read, under a read lock. The channel-key
 * overloads create the proxy first and then set its ChannelKey, so a caching caller can find and
 * remove it later. Routed requests go to T's factory, which calls back into this manager for S's
 * relative address.
 */
using System;
using System.Collections.Generic;
using System.Threading;

using Autodesk.RevitServer.Enterprise.Common.ClientServer.Helper.Exceptions;
using Autodesk.RevitServer.Enterprise.Common.ClientServer.Helper.Logging;
using Autodesk.RevitServer.Enterprise.Common.ClientServer.Proxy.Actions;

namespace Autodesk.RevitServer.Enterprise.Common.ClientServer.Proxy
{
    public class ProxyManager : IProxyManager
    {
        /// <summary>
        /// Filled only by the constructor; null after disposal.
        /// </summary>
        private Dictionary<Type, IClientProxyFactory> proxyFactoryCache;
        private ReaderWriterLockSlim rwl = new ReaderWriterLockSlim();

        /// <summary>
        /// Each entry of serviceContracts is an assembly-qualified type name. An unresolvable name
        /// makes Type.GetType return null, so the constructor throws, and a duplicate type makes
        /// Add throw ArgumentException; either way the finally releases the lock.
        /// </summary>
        public ProxyManager(List<string> serviceContracts)
        {
            try
            {
                LogUtils.LogMessage("Initializing Proxy Manager");
                rwl.EnterWriteLock();
                proxyFactoryCache = new Dictionary<Type, IClientProxyFactory>();

                foreach (string serviceContract in serviceContracts)
                {
                    Type t = Type.GetType(serviceContract);
                    // Drops the first character of the type name, e.g. "IModelService" becomes
                    // "ModelService", giving the relative address
                    // "/ModelService2015/ModelService.svc/".
                    String name = t.Name.Substring(1);

                    // Passes itself so the factory can look up other contracts' relative addresses
                    // when building routed proxies.
                    proxyFactoryCache.Add(t, new ClientProxyFactory(this, "/" + name + "2015/" + name + ".svc/"));
                }
            }
            finally
            {
                if (rwl.IsWriteLockHeld) rwl.ExitWriteLock();
            }
        }

        /// <summary>
        /// Throws ProxyGenerationException, through GetClientProxyFactory, when t is not
        /// registered.
        /// </summary>
        public string GetRelativeAddressFromFactory(Type t)
        {
            IClientProxyFactory clientProxyFactory = GetClientProxyFactory(t);
            return clientProxyFactory.RelativeAddress;
        }

        /// <summary>
        /// The channel key is set after creation, so the factory never sees it.
        /// </summary>
        public IClientProxy<T> GetProxy<T>(IClientAction clientAction, string channelKey)
        {
            IClientProxy<T> clientProxy = GetProxy<T>(clientAction);
            clientProxy.ChannelKey = channelKey;
            return clientProxy;
        }

        public IClientProxy<T> GetProxy<T>(IClientAction clientAction)
        {
            IClientProxyFactory clientProxyFactory = GetClientProxyFactory(typeof(T));
            return clientProxyFactory.GetProxy<T>(clientAction);
        }

        public IClientProxy<T> GetProxy<S, T>(IClientAction clientAction, string channelKey)
        {
            IClientProxy<T> clientProxy = GetProxy<S, T>(clientAction);
            clientProxy.ChannelKey = channelKey;
            return clientProxy;
        }

        /// <summary>
        /// The factory is chosen by the target contract T; S only decides the via path.
        /// </summary>
        public IClientProxy<T> GetProxy<S, T>(IClientAction clientAction)
        {
            IClientProxyFactory clientProxyFactory = GetClientProxyFactory(typeof(T));
            return clientProxyFactory.GetProxy<S, T>(clientAction);
        }

        /// <summary>
        /// The read lock is released in finally even when the lookup throws; a missing type raises
        /// ProxyGenerationException naming the type.
        /// </summary>
        public IClientProxyFactory GetClientProxyFactory(Type t)
        {
            IClientProxyFactory clientProxyFactory;

            try
            {
                rwl.EnterReadLock();

                if (!proxyFactoryCache.TryGetValue(t, out clientProxyFactory))
                {
                    throw new ProxyGenerationException("Could not locate a client proxy factory of type " + t.FullName);
                }
            }
            finally
            {
                if (rwl.IsReadLockHeld) rwl.ExitReadLock();
            }

            return clientProxyFactory;
        }

        #region IDisposable Members

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Disposes every registered factory, then drops the map and the lock; a second call finds
        /// both fields null and does nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (proxyFactoryCache != null)
                {
                    foreach (KeyValuePair<Type, IClientProxyFactory> item in proxyFactoryCache)
                    {
                        IClientProxyFactory fac = item.Value;
                        if (fac != null)
                        {
                            fac.Dispose();
                            fac = null;
                        }
                    }
                    proxyFactoryCache = null;
                }

                if (rwl != null)
                {
                    rwl.Dispose();
                    rwl = null;
                }
            }
        }
        #endregion  // IDisposable
    }
}
