/*
 * Checks ProxyProvider against a ModelServiceHost on loopback by getting a proxy of each kind for
 * the host's node, calling GetSize and inspecting the last request the host recorded.
 * ModelServiceFixture is created once for the class through IClassFixture. It starts the host,
 * adds the host certificate to the current user's Root store so TLS bindings accept it, and writes
 * a 12345-byte file. Each test compares the Via address, the To address and the TLS flag of that
 * recorded request with the expected endpoint. ProxyProvider.Instance is a single shared object,
 * so its proxy cache carries over between tests.
 */
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.ServiceModel;
using Autodesk.RevitServer.Enterprise.Common.ClientServer.DataContract.Message;
using Autodesk.RevitServer.Enterprise.Common.ClientServer.Helper.Exceptions;
using Autodesk.RevitServer.Enterprise.Common.ClientServer.Proxy;
using Autodesk.RevitServer.Enterprise.Common.ClientServer.ServiceContract.Local;
using Autodesk.RevitServer.Enterprise.Common.ClientServer.ServiceContract.Model;
using RevitServer.Stubs;
using Xunit;

namespace RS.Enterprise.Common.ClientServer.Tests
{
    /// <summary>
    /// The model service stand-in on loopback, its certificate trusted as a user trusts one (current user's root store),
    /// and a file of known size for it to measure.
    /// </summary>
    public sealed class ModelServiceFixture : IDisposable
    {
        public ModelServiceHost Host { get; } = new ModelServiceHost();
        public string FilePath { get; } = Path.Combine(Path.GetTempPath(), "proxy-" + Guid.NewGuid().ToString("N") + ".rvt");

        public ModelServiceFixture()
        {
            // 12345 zero bytes; the size tests expect exactly this number.
            File.WriteAllBytes(FilePath, new byte[12345]);
            using (X509Store store = new X509Store(StoreName.Root, StoreLocation.CurrentUser))
            {
                store.Open(OpenFlags.ReadWrite);
                // RawData holds only the encoded public certificate, so the copy added to the
                // store has no private key.
                store.Add(X509CertificateLoader.LoadCertificate(Host.Certificate.RawData));
            }
        }

        /// <summary>
        /// Trust is removed first, then the host is stopped and the measured file deleted.
        /// </summary>
        public void Dispose()
        {
            using (X509Store store = new X509Store(StoreName.Root, StoreLocation.CurrentUser))
            {
                store.Open(OpenFlags.ReadWrite);
                store.Remove(Host.Certificate);
            }
            Host.Dispose();
            File.Delete(FilePath);
        }
    }

    public class ProxyProviderTests : IClassFixture<ModelServiceFixture>
    {
        private readonly ModelServiceFixture mFixture;

        public ProxyProviderTests(ModelServiceFixture fixture)
        {
            mFixture = fixture;
        }

        private ulong GetSize(IClientProxy<IModelService> proxy, string path)
        {
            // Sends the path in strFilePath and returns the size field of the reply.
            return proxy.Proxy.GetSize(new GetSizeRequestMessage { strFilePath = path }).size;
        }

        [Fact]
        public void EveryProxyKindGetsTheSizeOfAFileFromItsOwnEndpoint()
        {
            ProxyProvider provider = ProxyProvider.Instance;
            string node = mFixture.Host.Node;
            // The first item of each pair is the endpoint suffix that the request's Via address
            // must end with.
            var kinds = new (string, Func<IClientProxy<IModelService>>)[]
            {
                ("Streamed", () => provider.GetStreamedProxy<IModelService>(node)),
                ("SecuredStreamed", () => provider.GetSecuredStreamedProxy<IModelService>(node)),
                ("Buffered", () => provider.GetBufferedProxy<IModelService>(node)),
                ("SecuredBuffered", () => provider.GetSecuredBufferedProxy<IModelService>(node)),
                ("LongRunningBuffered", () => provider.GetLongRunningBufferedProxy<IModelService>(node)),
                ("SecuredLongRunningBuffered", () => provider.GetSecuredLongRunningBufferedProxy<IModelService>(node)),
                ("Fast", () => provider.GetFastProxy<IModelService>(node)),
                ("SecuredFast", () => provider.GetSecuredFastProxy<IModelService>(node)),
            };

            string smallFile = mFixture.FilePath + ".small";
            File.WriteAllBytes(smallFile, new byte[678]);
            try
            {
                // Each proxy kind is fetched twice and used for both files. The host's last
                // request comes from the second call, on the small file.
                foreach ((string binding, Func<IClientProxy<IModelService>> getProxy) in kinds)
                {
                    Assert.Equal(12345UL, GetSize(getProxy(), mFixture.FilePath));
                    Assert.Equal(678UL, GetSize(getProxy(), smallFile));
                    ModelServiceHost.ReceivedRequest request = mFixture.Host.Requests[^1];
                    Assert.Equal("net.tcp://" + node + "/ModelService2015/ModelService.svc/" + binding, request.Via);
                    // TLS is expected exactly for the kinds whose name starts with "Secured".
                    Assert.Equal(binding.StartsWith("Secured"), request.OverTls);
                }
            }
            finally
            {
                File.Delete(smallFile);
            }
        }

        [Fact]
        public void RoutedProxyIsSentToTheRoutersLocalServiceAndAddressedToTheTarget()
        {
            string router = mFixture.Host.Node;
            // The channel connects to the router's node, while the target "target-node:8808"
            // appears only in the message's To address.
            IClientProxy<IModelService> proxy = ProxyProvider.Instance.GetRoutedProxy<ILocalService, IModelService>(router, "target-node:8808");

            Assert.Equal(12345UL, GetSize(proxy, mFixture.FilePath));
            ModelServiceHost.ReceivedRequest request = mFixture.Host.Requests[^1];
            // Via is the router's LocalService endpoint with the Routed suffix. To names the
            // target's ModelService, which the host answers without any connection to target-node.
            Assert.Equal("net.tcp://" + router + "/LocalService2015/LocalService.svc/Routed", request.Via);
            Assert.Equal(new Uri("net.tcp://target-node:8808/ModelService2015/ModelService.svc/Routed"), request.To);
            Assert.False(request.OverTls);

            IClientProxy<IModelService> secured = ProxyProvider.Instance.GetSecuredRoutedProxy<ILocalService, IModelService>(router, "target-node:8808");
            Assert.Equal(12345UL, GetSize(secured, mFixture.FilePath));
            request = mFixture.Host.Requests[^1];
            Assert.Equal("net.tcp://" + router + "/LocalService2015/LocalService.svc/SecuredRouted", request.Via);
            Assert.Equal(new Uri("net.tcp://target-node:8808/ModelService2015/ModelService.svc/SecuredRouted"), request.To);
            Assert.True(request.OverTls);
        }

        [Fact]
        public void CacheHandsBackTheSameProxyUntilItFaultsOrTheCacheIsCleared()
        {
            ProxyProvider provider = ProxyProvider.Instance;
            string node = mFixture.Host.Node;
            IClientProxy<IModelService> proxy = provider.GetLongRunningBufferedProxy<IModelService>(node);
            // The same kind for the same node returns the cached instance; the secured kind is a
            // separate cache entry.
            Assert.Same(proxy, provider.GetLongRunningBufferedProxy<IModelService>(node));
            Assert.NotSame(proxy, provider.GetSecuredLongRunningBufferedProxy<IModelService>(node));

            // The stand-in resets the connection on a file it cannot measure: the next use of the channel faults it
            string missing = mFixture.FilePath + ".missing";
            // The host resets the connection on an unknown file, so the first call fails and the
            // second call fails on the now-faulted channel.
            Assert.ThrowsAny<CommunicationException>(() => GetSize(proxy, missing));
            Assert.ThrowsAny<CommunicationException>(() => GetSize(proxy, missing));
            // Once the cached channel has faulted, the provider returns a new proxy that works.
            IClientProxy<IModelService> renewed = provider.GetLongRunningBufferedProxy<IModelService>(node);
            Assert.NotSame(proxy, renewed);
            Assert.Equal(12345UL, GetSize(renewed, mFixture.FilePath));

            // Clearing the cache closes the cached channel, and the next request builds a new
            // proxy.
            provider.ClearProxyCache();
            Assert.Equal(CommunicationState.Closed, renewed.Channel.State);
            Assert.NotSame(renewed, provider.GetLongRunningBufferedProxy<IModelService>(node));
        }

        [Fact]
        public void UnregisteredContractGivesProxyGenerationException()
        {
            // IDisposable is not a contract the provider has an endpoint for, so proxy creation
            // throws ProxyGenerationException.
            Assert.Throws<ProxyGenerationException>(() => ProxyProvider.Instance.GetBufferedProxy<IDisposable>(mFixture.Host.Node));
        }
    }
}
