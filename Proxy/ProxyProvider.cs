/*
 * Process-wide entry point that hands out WCF client proxies by transport style (streamed,
 * buffered, long-running buffered, fast and routed), each in a plain and a secured variant. Each
 * pair of methods builds the matching action for the target node and either asks the proxy manager
 * for a fresh proxy or, by default, reuses a cached one. The cache maps node, binding name and
 * contract name to a proxy, replaces entries whose channel is not Opened, and drops entries when
 * their FaultedClientProxy event fires. A reader-writer lock guards the cache, and the singleton
 * is created lazily with the two built-in contracts.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel.Channels;
using System.Threading;

using Autodesk.RevitServer.Enterprise.Common.ClientServer.Helper.Logging;
using Autodesk.RevitServer.Enterprise.Common.ClientServer.Proxy.Actions;
using Autodesk.RevitServer.Enterprise.Common.ClientServer.Proxy.Bindings;

namespace Autodesk.RevitServer.Enterprise.Common.ClientServer.Proxy
{
    public class ProxyProvider : IDisposable
    {
        /// <summary>
        /// Volatile so the unlocked first check in Instance sees a fully constructed provider.
        /// </summary>
        private static volatile ProxyProvider proxyProvider;
        /// <summary>
        /// Serializes creation of the singleton.
        /// </summary>
        private static object lockObj = new object();

        /// <summary>
        /// Owns all proxy factories; set to null on disposal.
        /// </summary>
        private IProxyManager proxyManager;
        private ReaderWriterLockSlim rwl = new ReaderWriterLockSlim();
        /// <summary>
        /// Keyed by GetChannelKey, e.g. "node1:bindingName:IModelService"; holds one proxy per key,
        /// shared by every caller that asks for that key.
        /// </summary>
        private Dictionary<string, IClientProxy> channelCache = new Dictionary<string, IClientProxy>();

        /// <summary>
        /// Makes Dispose run its body only once.
        /// </summary>
        bool disposed = false;

        #region Construction / Destruction
        /// <summary>
        /// Private, so the only instance comes from Instance.
        /// </summary>
        private ProxyProvider(List<string> serviceContracts)
        {
            proxyManager = new ProxyManager(serviceContracts);
        }

        public static ProxyProvider Instance
        {
            get
            {
                // Double-checked locking: the outer check skips the lock once the provider exists,
                // and the inner one stops two threads that both saw null from building two
                // providers.
                if (proxyProvider == null)
                {
                    lock (lockObj)
                    {
                        if (proxyProvider == null)
                        {
                            // Assembly-qualified names of the registered contracts; ProxyManager
                            // gives each one its own proxy factory.
                            List<String> serviceContracts = new List<string>
                            {
                                "Autodesk.RevitServer.Enterprise.Common.ClientServer.ServiceContract.Model.IModelService, RS.Enterprise.Common.ClientServer.ServiceContract.Model",
                                "Autodesk.RevitServer.Enterprise.Common.ClientServer.ServiceContract.Local.ILocalService, RS.Enterprise.Common.ClientServer.ServiceContract.Local",
                            };

                            proxyProvider = new ProxyProvider(serviceContracts);
                        }
                    }
                }

                return proxyProvider;
            }
        }
        #endregion // Construction / Destruction

        #region Client Proxy Methods

        /// <summary>
        /// Uses the cache by default.
        /// </summary>
        public IClientProxy<T> GetStreamedProxy<T>(string targetNode)
        {
            return GetStreamedProxy<T>(targetNode, true);
        }

        /// <summary>
        /// With useCache, returns the shared cached proxy for target node, binding and contract;
        /// otherwise a fresh proxy that is not tracked here, so disposing it is up to the caller.
        /// </summary>
        public IClientProxy<T> GetStreamedProxy<T>(string targetNode, bool useCache)
        {
            if (useCache)
            {
                return GetChannelFromCache<T>(targetNode, StreamAction.GetAction(targetNode));
            }
            else
            {
                return proxyManager.GetProxy<T>(StreamAction.GetAction(targetNode));
            }
        }

        /// <summary>
        /// Secured counterpart of GetStreamedProxy, cached by default.
        /// </summary>
        public IClientProxy<T> GetSecuredStreamedProxy<T>(string targetNode)
        {
            return GetSecuredStreamedProxy<T>(targetNode, true);
        }

        /// <summary>
        /// A secured and a plain action for the same node give separate cache entries only if their
        /// binding names differ, since the binding name is part of the key.
        /// </summary>
        public IClientProxy<T> GetSecuredStreamedProxy<T>(string targetNode, bool useCache)
        {
            if (useCache)
            {
                return GetChannelFromCache<T>(targetNode, SecuredStreamAction.GetAction(targetNode));
            }
            else
            {
                return proxyManager.GetProxy<T>(SecuredStreamAction.GetAction(targetNode));
            }
        }

        /// <summary>
        /// Buffered TCP proxy, cached by default.
        /// </summary>
        public IClientProxy<T> GetBufferedProxy<T>(string targetNode)
        {
            return GetBufferedProxy<T>(targetNode, true);
        }

        /// <summary>
        /// Same cache-or-fresh choice as the streamed overload, with the buffered TCP action.
        /// </summary>
        public IClientProxy<T> GetBufferedProxy<T>(string targetNode, bool useCache)
        {
            if (useCache)
            {
                return GetChannelFromCache<T>(targetNode, BasicTcpAction.GetAction(targetNode));
            }
            else
            {
                return proxyManager.GetProxy<T>(BasicTcpAction.GetAction(targetNode));
            }
        }

        /// <summary>
        /// Secured buffered proxy, cached by default.
        /// </summary>
        public IClientProxy<T> GetSecuredBufferedProxy<T>(string targetNode)
        {
            return GetSecuredBufferedProxy<T>(targetNode, true);
        }

        /// <summary>
        /// Same cache-or-fresh choice, with the secured buffered TCP action.
        /// </summary>
        public IClientProxy<T> GetSecuredBufferedProxy<T>(string targetNode, bool useCache)
        {
            if (useCache)
            {

                return GetChannelFromCache<T>(targetNode, BasicSecuredTcpAction.GetAction(targetNode));
            }

            return proxyManager.GetProxy<T>(BasicSecuredTcpAction.GetAction(targetNode));
        }

        /// <summary>
        /// Long-running buffered proxy, cached by default.
        /// </summary>
        public IClientProxy<T> GetLongRunningBufferedProxy<T>(string targetNode)
        {
            return GetLongRunningBufferedProxy<T>(targetNode, true);
        }

        /// <summary>
        /// Same cache-or-fresh choice, with the long-running TCP action.
        /// </summary>
        public IClientProxy<T> GetLongRunningBufferedProxy<T>(string targetNode, bool useCache)
        {
            if (useCache)
            {
                return GetChannelFromCache<T>(targetNode, BasicLongRunningTcpAction.GetAction(targetNode));
            }

            return proxyManager.GetProxy<T>(BasicLongRunningTcpAction.GetAction(targetNode));
        }

        /// <summary>
        /// Secured long-running buffered proxy, cached by default.
        /// </summary>
        public IClientProxy<T> GetSecuredLongRunningBufferedProxy<T>(string targetNode)
        {
            return GetSecuredLongRunningBufferedProxy<T>(targetNode, true);
        }

        /// <summary>
        /// Same cache-or-fresh choice, with the secured long-running TCP action.
        /// </summary>
        public IClientProxy<T> GetSecuredLongRunningBufferedProxy<T>(string targetNode, bool useCache)
        {
            if (useCache)
            {
                return GetChannelFromCache<T>(targetNode, BasicSecuredLongRunningTcpAction.GetAction(targetNode));
            }

            return proxyManager.GetProxy<T>(BasicSecuredLongRunningTcpAction.GetAction(targetNode));
        }

        /// <summary>
        /// Routed proxy for contract T sent through the router node at S's path, cached by default.
        /// </summary>
        public IClientProxy<T> GetRoutedProxy<S, T>(string routerNode, string targetNode)
        {
            return GetRoutedProxy<S, T>(routerNode, targetNode, true);
        }

        /// <summary>
        /// The cache key node is routerNode and targetNode joined with nothing between, e.g. "r1"
        /// and "t1" give "r1t1", so router r1 with target t1 and router r1t with target 1 share a
        /// key.
        /// </summary>
        public IClientProxy<T> GetRoutedProxy<S, T>(string routerNode, string targetNode, bool useCache)
        {
            if (useCache)
            {
                return GetChannelFromCache<S, T>(routerNode + targetNode, (RouteAction)RouteAction.GetAction(routerNode, targetNode));
            }

            return proxyManager.GetProxy<S, T>(RouteAction.GetAction(routerNode, targetNode));
        }

        /// <summary>
        /// Secured routed proxy, cached by default.
        /// </summary>
        public IClientProxy<T> GetSecuredRoutedProxy<S, T>(string routerNode, string targetNode)
        {
            return GetSecuredRoutedProxy<S, T>(routerNode, targetNode, true);
        }

        /// <summary>
        /// Same as the routed overload, with the secured route action.
        /// </summary>
        public IClientProxy<T> GetSecuredRoutedProxy<S, T>(string routerNode, string targetNode, bool useCache)
        {
            if (useCache)
            {
                return GetChannelFromCache<S, T>(routerNode + targetNode, (RouteAction)SecuredRouteAction.GetAction(routerNode, targetNode));
            }

            return proxyManager.GetProxy<S, T>(SecuredRouteAction.GetAction(routerNode, targetNode));
        }

        /// <summary>
        /// Fast proxy, cached by default.
        /// </summary>
        public IClientProxy<T> GetFastProxy<T>(string targetNode)
        {
            return GetFastProxy<T>(targetNode, true);
        }

        /// <summary>
        /// Same cache-or-fresh choice, with the fast action.
        /// </summary>
        public IClientProxy<T> GetFastProxy<T>(string targetNode, bool useCache)
        {
            if (useCache)
            {
                return GetChannelFromCache<T>(targetNode, FastAction.GetAction(targetNode));
            }

            return proxyManager.GetProxy<T>(FastAction.GetAction(targetNode));
        }

        /// <summary>
        /// Secured fast proxy, cached by default.
        /// </summary>
        public IClientProxy<T> GetSecuredFastProxy<T>(string targetNode)
        {
            return GetSecuredFastProxy<T>(targetNode, true);
        }

        /// <summary>
        /// Same cache-or-fresh choice, with the secured fast action.
        /// </summary>
        public IClientProxy<T> GetSecuredFastProxy<T>(string targetNode, bool useCache)
        {
            if (useCache)
            {
                return GetChannelFromCache<T>(targetNode, SecuredFastAction.GetAction(targetNode));
            }

            return proxyManager.GetProxy<T>(SecuredFastAction.GetAction(targetNode));
        }

        /// <summary>
        /// Disposes every cached proxy and empties the cache under the write lock; because cached
        /// proxies are shared, callers still holding one now hold a disposed proxy.
        /// </summary>
        public void ClearProxyCache()
        {
            try
            {
                rwl.EnterWriteLock();
                foreach (KeyValuePair<string, IClientProxy> item in channelCache)
                {
                    if (item.Value != null)
                    {
                        item.Value.Dispose();
                    }
                }
                channelCache.Clear();
            }
            finally
            {
                if (rwl.IsWriteLockHeld) rwl.ExitWriteLock();
            }
        }

        #endregion // Client Proxy Methods

        #region Private Methods

        /// <summary>
        /// Returns the cached proxy for the key, replacing it first when its channel is null or not
        /// Opened. The upgradeable lock lets one thread at a time run this check-and-replace, and
        /// the write lock is entered at most once, because entering it again on the same thread
        /// throws under the lock's default no-recursion policy.
        /// </summary>
        private IClientProxy<T> GetChannelFromCache<T>(string keyNode, IClientAction clientAction)
        {
            string channelKey = GetChannelKey<T>(keyNode, clientAction);

            try
            {
                rwl.EnterUpgradeableReadLock();

                if (channelCache.ContainsKey(channelKey))
                {
                    // Created, Faulted and Closed channels all count as not open, so a cached
                    // proxy whose channel was never opened is also disposed and rebuilt on the
                    // next request.
                    IChannel channel = channelCache[channelKey].Channel;
                    if (channel == null || !IsChannelOpen(channel))
                    {
                        rwl.EnterWriteLock();
                        channelCache[channelKey].Dispose();
                        channelCache.Remove(channelKey);
                    }
                }

                // After a removal this thread already holds the write lock, hence the check below.
                if (!channelCache.ContainsKey(channelKey))
                {
                    if (!rwl.IsWriteLockHeld)
                    {
                        rwl.EnterWriteLock();
                    }
                    // The proxy carries the channel key, so the fault handler can remove exactly
                    // this entry later.
                    IClientProxy<T> proxy = proxyManager.GetProxy<T>(clientAction, channelKey);
                    // Subscribing before adding ties each cached proxy's fault to removal of its
                    // entry.
                    proxy.FaultedClientProxy += new EventHandler(HandleFaultedClientProxy);
                    channelCache.Add(channelKey, proxy);
                }

                // Read while the upgradeable lock is still held, which keeps out writers, so the
                // entry cannot be removed between the add and this lookup.
                return (IClientProxy<T>)channelCache[channelKey];
            }
            finally
            {
                // The write lock must be exited before the upgradeable lock it was upgraded from.
                if (rwl.IsWriteLockHeld) rwl.ExitWriteLock();
                if (rwl.IsUpgradeableReadLockHeld) rwl.ExitUpgradeableReadLock();
            }
        }

        /// <summary>
        /// Routed counterpart of the method above; it differs only in getting the proxy from the
        /// manager's routed overload with contract S.
        /// </summary>
        private IClientProxy<T> GetChannelFromCache<S, T>(string keyNode, RouteAction clientAction)
        {
            string channelKey = GetChannelKey<T>(keyNode, clientAction);

            try
            {
                rwl.EnterUpgradeableReadLock();

                if (channelCache.ContainsKey(channelKey))
                {
                    IChannel channel = channelCache[channelKey].Channel;
                    if (channel == null || !IsChannelOpen(channel))
                    {
                        rwl.EnterWriteLock();
                        channelCache[channelKey].Dispose();
                        channelCache.Remove(channelKey);
                    }
                }

                if (!channelCache.ContainsKey(channelKey))
                {
                    if (!rwl.IsWriteLockHeld)
                    {
                        rwl.EnterWriteLock();
                    }
                    IClientProxy<T> proxy = proxyManager.GetProxy<S, T>(clientAction, channelKey);
                    proxy.FaultedClientProxy += new EventHandler(HandleFaultedClientProxy);
                    channelCache.Add(channelKey, proxy);
                }

                return (IClientProxy<T>)channelCache[channelKey];
            }
            finally
            {
                if (rwl.IsWriteLockHeld) rwl.ExitWriteLock();
                if (rwl.IsUpgradeableReadLockHeld) rwl.ExitUpgradeableReadLock();
            }
        }

        /// <summary>
        /// Runs when a cached proxy raises FaultedClientProxy: the proxy is disposed before the
        /// lock is taken, then its entry is removed by ChannelKey. Remove on a key that is already
        /// gone, e.g. after ClearProxyCache, just returns false.
        /// </summary>
        private void HandleFaultedClientProxy(object sender, EventArgs e)
        {
            try
            {
                IClientProxy clientProxy = (IClientProxy)sender;
                clientProxy.Dispose();

                rwl.EnterWriteLock();
                channelCache.Remove(clientProxy.ChannelKey);
            }
            finally
            {
                if (rwl.IsWriteLockHeld) rwl.ExitWriteLock();
            }
        }

        /// <summary>
        /// Uses the contract's short type name without namespace; e.g. keyNode "t1", binding name
        /// "b" and IModelService give "t1:b:IModelService".
        /// </summary>
        private string GetChannelKey<T>(string keyNode, IClientAction clientAction)
        {
            return keyNode + ":" + clientAction.ClientBinding.BindingName + ":" + typeof(T).Name;
        }

        /// <summary>
        /// True only in the Opened state; a null channel counts as not open.
        /// </summary>
        private bool IsChannelOpen(IChannel channel)
        {
            bool isOpen = false;

            if (channel != null && channel.State == System.ServiceModel.CommunicationState.Opened)
            {
                isOpen = true;
            }

            return isOpen;
        }

        #endregion // Private Mehtods

        #region IDisposable Members

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize( this );
        }

        /// <summary>
        /// Runs once: disposes the lock, then the proxy manager, which disposes every factory and
        /// so aborts them.
        /// </summary>
        protected virtual void Dispose( bool disposing )
        {
            if (!this.disposed)
            {        
                if (disposing)
                {
                   if (rwl != null)
                   {
                        rwl.Dispose();
                        rwl = null;
                   }

                   if (proxyManager != null)
                   {
                        proxyManager.Dispose();
                        proxyManager = null;
                   }
                }
            
                // Indicate that the instance has been disposed.
                this.disposed = true;
            }
        }

        #endregion  // IDisposable
    }
}
