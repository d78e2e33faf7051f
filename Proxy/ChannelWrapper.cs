/*
 * Opens a channel as soon as it is wrapped and closes it on dispose, falling back to Abort when
 * the channel is faulted or closing fails; ClientProxy holds one and disposes it last.
 */
using System;
using System.ServiceModel;

namespace Autodesk.RevitServer.Enterprise.Common.ClientServer.Proxy
{
    /// <summary>
    /// Owns a channel made by a channel factory: opens it, and closes it (aborts it when it cannot be closed)
    /// </summary>
    public class ChannelWrapper<T> : IChannelWrapper<T>
    {
        private T mProxy;
        private bool mDisposed = false;

        /// <summary>
        /// The proxy must be a communication object or the cast throws; an Open failure escapes the
        /// constructor, leaving no wrapper to dispose.
        /// </summary>
        public ChannelWrapper(T proxy)
        {
            mProxy = proxy;
            ((ICommunicationObject)mProxy).Open();
        }

        public T Proxy
        {
            get { return mProxy; }
            set { mProxy = value; }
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
                // Marked before closing, so a second Dispose does nothing even if the first one
                // threw.
                mDisposed = true;

                ICommunicationObject channel = mProxy as ICommunicationObject;
                if (disposing && channel != null)
                {
                    try
                    {
                        if (channel.State == CommunicationState.Faulted)
                        {
                            // Close on a faulted channel would throw, so the channel is aborted at
                            // once.
                            channel.Abort();
                        }
                        else
                        {
                            channel.Close();
                        }
                    }
                    catch (CommunicationException)
                    {
                        // Close failures of these two kinds fall back to Abort, which drops the
                        // channel without the closing handshake; other exceptions propagate.
                        channel.Abort();
                    }
                    catch (TimeoutException)
                    {
                        channel.Abort();
                    }
                }
            }
        }

        #endregion  // IDisposable
    }
}
