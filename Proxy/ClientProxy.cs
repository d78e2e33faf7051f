/*
 * Wraps an opened channel and raises FaultedClientProxy, with itself as sender, when the channel
 * faults. Disposing unhooks and clears that event before the wrapper closes the channel.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Channels;

namespace Autodesk.RevitServer.Enterprise.Common.ClientServer.Proxy
{
    /// <summary>
    /// A channel of a service contract, told to its owner when it faults
    /// </summary>
    public class ClientProxy<T> : IClientProxy<T>
    {
        private readonly IChannelWrapper<T> mChannelWrapper;
        private bool mDisposed = false;

        public event EventHandler FaultedClientProxy;

        /// <summary>
        /// Takes ownership of the wrapper: the proxy must be a communication object, and the fault
        /// handler stays attached until Dispose.
        /// </summary>
        public ClientProxy(IChannelWrapper<T> channelWrapper)
        {
            mChannelWrapper = channelWrapper;
            ((ICommunicationObject)mChannelWrapper.Proxy).Faulted += HandleFaultedChannel;
        }

        public T Proxy
        {
            get { return mChannelWrapper.Proxy; }
        }

        /// <summary>
        /// Set and read by the owner; nothing here uses it.
        /// </summary>
        public string ChannelKey { get; set; }

        public IChannel Channel
        {
            // Null when the proxy does not implement IChannel.
            get { return mChannelWrapper.Proxy as IChannel; }
        }

        private void HandleFaultedChannel(object sender, EventArgs e)
        {
            // The handler list is copied first, so a subscriber removed on another thread between
            // the null check and the call cannot cause a null reference.
            EventHandler faultedClientProxy = FaultedClientProxy;
            if (faultedClientProxy != null)
            {
                faultedClientProxy(this, e);
            }
        }

        #region IDisposable Members

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!mDisposed)
            {
                mDisposed = true;

                if (disposing)
                {
                    // No fault is reported while, or after, the channel is closed: the owner disposes under its lock
                    ((ICommunicationObject)mChannelWrapper.Proxy).Faulted -= HandleFaultedChannel;
                    // Clearing the event drops the references to subscribers; the wrapper is
                    // disposed last, which closes or aborts the channel.
                    FaultedClientProxy = null;
                    mChannelWrapper.Dispose();
                }
            }
        }

        #endregion  // IDisposable
    }
}
