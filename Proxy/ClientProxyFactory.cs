/*
 * Builds WCF client proxies for one service whose relative address is fixed at construction.
 * GetProxy asks the client action for the endpoint address, then CreateFactoryKey makes sure a
 * ChannelFactory exists for that endpoint, and for the via node if any, in a cache guarded by a
 * reader-writer lock. GetChannelFactory reads it back under a read lock, and the new channel is
 * wrapped as a ClientProxy. The routed overload sends traffic to a via URI built from another
 * contract's relative address, looked up through the proxy manager. Disposal aborts every cached
 * factory and releases the lock.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Threading;

using Autodesk.RevitServer.Enterprise.Common.ClientServer.Helper;
using Autodesk.RevitServer.Enterprise.Common.ClientServer.Helper.Exceptions;
using Autodesk.RevitServer.Enterprise.Common.ClientServer.Helper.Logging;
using Autodesk.RevitServer.Enterprise.Common.ClientServer.Helper.Utils;
using Autodesk.RevitServer.Enterprise.Common.ClientServer.Proxy.Actions;

namespace Autodesk.RevitServer.Enterprise.Common.ClientServer.Proxy
{
    class ClientProxyFactory : IClientProxyFactory
    {
        /// <summary>
        /// Guards channelFactoryCache; disposed and set to null on disposal.
        /// </summary>
        private ReaderWriterLockSlim rwl = new ReaderWriterLockSlim();
        private readonly IProxyManager proxyManager;
        /// <summary>
        /// Passed to each action to build the endpoint address, and read by other factories through
        /// RelativeAddress when they build routed via URIs.
        /// </summary>
        private readonly string relativeAddress;
        /// <summary>
        /// One ChannelFactory per endpoint URI plus optional via node; entries are only added,
        /// until disposal clears them.
        /// </summary>
        private Dictionary<string, IChannelFactory> channelFactoryCache = new Dictionary<string, IChannelFactory>();

        private bool disposed = false;

        #region Construction / Destruction

        public ClientProxyFactory(IProxyManager proxyManager, string relativeAddress)
        {
            LogUtils.LogMessage("Creating client proxy factory for " + relativeAddress);
            this.proxyManager = proxyManager;
            this.relativeAddress = relativeAddress;
        }

        public string RelativeAddress
        {
            get { return relativeAddress; }
        }
        #endregion // Construction / Destruction

        #region Client Proxy Methods
        /// <summary>
        /// Creates a direct proxy whose channel goes to the endpoint address the cached factory was
        /// built with. Any failure, including one CreateFactoryKey has already wrapped, is logged
        /// and rethrown as a ProxyGenerationException carrying the action's text.
        /// </summary>
        public IClientProxy<T> GetProxy<T>(IClientAction clientAction)
        {
            IClientProxy<T> proxyPair = null;

            try
            {
                EndpointAddress hostEndpointAddress = clientAction.GetEndpointAddress(relativeAddress);
                string factoryKey = CreateFactoryKey<T>(clientAction, hostEndpointAddress);

                // CreateFactoryKey must run first: it guarantees an entry exists under the key, so
                // this lookup finds it.
                T proxy = GetChannelFactory<T>(factoryKey).CreateChannel();

                proxyPair = CreateClientProxy<T>(proxy);
            }
            catch (Exception e)
            {
                LogUtils.LogMessage(e);
                throw new ProxyGenerationException("A problem occurred generating a proxy for the client action, " + clientAction.ToString(), e);
            }

            return proxyPair;
        }

        /// <summary>
        /// Creates a routed proxy: messages are addressed to this factory's endpoint but sent to
        /// the via node, at the path registered for contract S.
        /// </summary>
        public IClientProxy<T> GetProxy<S, T>(IClientAction clientAction)
        {
            IClientProxy<T> proxyPair = null;
           
            // Checked outside the try, so this exception reaches the caller unwrapped and
            // unlogged.
            if (!clientAction.HasViaNode())
            {
                throw new ProxyGenerationException("Client action must support routed proxies, " + clientAction.ToString());
            }

            try
            {
                EndpointAddress hostEndpointAddress = clientAction.GetEndpointAddress(relativeAddress);
                string factoryKey = CreateFactoryKey<T>(clientAction, hostEndpointAddress);

                Uri viaUri = GetUri(proxyManager.GetRelativeAddressFromFactory(typeof(S)), clientAction);

                // This overload keeps the logical To address but opens the transport connection to
                // viaUri.
                T proxy = GetChannelFactory<T>(factoryKey).CreateChannel(hostEndpointAddress, viaUri);

                proxyPair = CreateClientProxy<T>(proxy);
            }
            catch (Exception e)
            {
                LogUtils.LogMessage(e);
                throw new ProxyGenerationException("A problem occurred generating a proxy for the client action, " + clientAction.ToString(), e);
            }

            return proxyPair;
        }
        #endregion // Client Proxy Methods 

        #region Private Methods

        /// <summary>
        /// Returns the cache key for the action's endpoint, creating and caching a customized
        /// ChannelFactory on first use. Errors are logged and wrapped in ProxyGenerationException,
        /// and the finally block releases whichever locks were taken.
        /// </summary>
        private string CreateFactoryKey<T>(IClientAction clientAction, EndpointAddress hostEndpointAddress)
        {
            try
            {
                // Example: endpoint URI U with via node "r1" gives key "U:r1"; without a via node
                // the key is U alone, so direct and routed uses of one endpoint get separate
                // factories.
                string factoryKey = hostEndpointAddress.Uri.OriginalString 
                    + (clientAction.HasViaNode() ? ":" + clientAction.GetNode(BaseClientAction.NodeType.ViaNode) : string.Empty);

                // An upgradeable read lock lets only one thread at a time run the check-then-add
                // below, while GetChannelFactory readers carry on until the write lock is taken.
                rwl.EnterUpgradeableReadLock();

                if (!channelFactoryCache.ContainsKey(factoryKey))
                {
                    // Upgrading is allowed because this thread holds the upgradeable lock; it
                    // waits for current readers to leave.
                    rwl.EnterWriteLock();

                    // The factory gets the binding for the action's security setting and is
                    // customized before it is added, so by the time its key is returned it is
                    // fully configured.
                    ChannelFactory<T> channelFactory = new ChannelFactory<T>(clientAction.ClientBinding.GetBinding(clientAction.IsSecure()), hostEndpointAddress);
                    clientAction.CustomizeChannelFactory<T>(channelFactory);

                    channelFactoryCache.Add(factoryKey, channelFactory);
                }

                return factoryKey;
            }
            catch (Exception e)
            {
                LogUtils.LogMessage(e);
                throw new ProxyGenerationException("A problem occurred generating factory key for the client action, " + clientAction.ToString(), e);
            }
            finally
            {
                // The write lock must be released before the upgradeable lock it was taken under.
                if (rwl.IsWriteLockHeld) rwl.ExitWriteLock();
                if (rwl.IsUpgradeableReadLockHeld) rwl.ExitUpgradeableReadLock();
            }
        }

        /// <summary>
        /// Reads a factory stored by CreateFactoryKey under a shared read lock.
        /// </summary>
        private ChannelFactory<T> GetChannelFactory<T>(string factoryKey)
        {
            try
            {
                rwl.EnterReadLock();
                // The cast requires the entry under this key to be a ChannelFactory<T>; otherwise
                // it throws InvalidCastException.
                return (ChannelFactory<T>)channelFactoryCache[factoryKey];
            }
            finally
            {
                if (rwl.IsReadLockHeld) rwl.ExitReadLock();
            }
        }

        private IClientProxy<T> CreateClientProxy<T>(T channel)
        {
            IChannelWrapper<T> channelWrapper = new ChannelWrapper<T>(channel);
            return new ClientProxy<T>(channelWrapper);
        }

        /// <summary>
        /// Builds the via URI by joining the action's scheme, the via node, the relative address of
        /// contract S and the binding name, with no separators added.
        /// </summary>
        private Uri GetUri(string relativeViaAddress, IClientAction clientAction)
        {
            string viaAddress = clientAction.GetNode(BaseClientAction.NodeType.ViaNode);

            // Via nodes whose name starts with "staging-node-vpc", in any case, get the
            // load-balancer TCP port appended, but only on the net.tcp scheme.
            if (viaAddress.StartsWith("staging-node-vpc", StringComparison.CurrentCultureIgnoreCase)
                && clientAction.Scheme == ActionScheme.TCP_SCHEME)
            {
                viaAddress += ":" + SharedConstants.LoadBalancerIncomingPortForTCP;
            }

            string strUri;
            // When SharedUtils.isPrimaryIPv6Address accepts the via address it is put in square
            // brackets, as URI syntax requires for IPv6 hosts so their colons are not read as a
            // port separator.
            if (!SharedUtils.isPrimaryIPv6Address(viaAddress))
            {
                strUri = clientAction.Scheme + viaAddress + relativeViaAddress + clientAction.ClientBinding.BindingName;
            }
            else
            {
                strUri = clientAction.Scheme + "[" + viaAddress + "]" + relativeViaAddress + clientAction.ClientBinding.BindingName;
            }

            return new Uri(strUri);
        }

        #endregion // Private Methods


        #region IDisposable Members

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize( this );
        }

        /// <summary>
        /// The flag makes every call after the first a no-op. Once the lock is disposed and nulled,
        /// later proxy requests on this factory fail with ProxyGenerationException.
        /// </summary>
        protected virtual void Dispose( bool disposing )
        {
            if (!this.disposed)
            {        
                if (disposing)
                {
                    // Abort releases each cached factory and its channels at once, without waiting on a server.
                    foreach (IChannelFactory channelFactory in channelFactoryCache.Values)
                    {
                        channelFactory.Abort();
                    }
                    channelFactoryCache.Clear();

                    if (rwl != null)
                    {
                        rwl.Dispose();
                        rwl = null;
                    }
                }
            
                // Indicate that the instance has been disposed.
                this.disposed = true;
            }
        }

        #endregion  // IDisposable
    }
}
