/*
 * Checks the wire form of the Revit Server contracts. Message contracts converted to WCF messages
 * and back must keep their headers and streamed bodies. Data contracts and faults must survive
 * DataContractSerializer with their names and namespaces. File messages must take the model GUID
 * from their ids. ElementPermissionInfo and ElementPermissionRequestList must keep their binary
 * serialization and cloning rules.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.Xml;
using Autodesk.RevitServer.Enterprise.Common.ClientServer.DataContract.Message;
using Autodesk.RevitServer.Enterprise.Common.ClientServer.DataContract.Model;
using Autodesk.RevitServer.Enterprise.Common.ClientServer.DataContract.SessionToken;
using Xunit;

namespace RS.Enterprise.Common.ClientServer.Tests
{
    public class ContractTests
    {
        /// <summary>
        /// The namespace that the message contracts' body elements are expected to be written in.
        /// </summary>
        private const string MessageNamespace = "http://Autodesk.RevitServer.Enterprise.Common.ClientServer.DataContract.Message";

        /// <summary>
        /// Converts a typed message to a SOAP 1.2 WS-Addressing message, buffers it and converts a
        /// fresh copy back. A streamed body is read fully into the buffer at that point.
        /// </summary>
        private static T RoundTrip<T>(T message, string action)
        {
            TypedMessageConverter converter = TypedMessageConverter.Create(typeof(T), action);
            Message wire = converter.ToMessage(message, MessageVersion.Soap12WSAddressing10);
            MessageBuffer buffer = wire.CreateBufferedCopy(int.MaxValue);
            return (T)converter.FromMessage(buffer.CreateMessage());
        }

        /// <summary>
        /// Also returns the serialized XML, so a test can check element names and namespaces. The
        /// stream is rewound before reading because ReadObject starts at the current position.
        /// </summary>
        private static T DataContractRoundTrip<T>(T value, out string xml)
        {
            DataContractSerializer serializer = new DataContractSerializer(typeof(T));
            using (MemoryStream stream = new MemoryStream())
            {
                serializer.WriteObject(stream, value);
                xml = System.Text.Encoding.UTF8.GetString(stream.ToArray());
                stream.Position = 0;
                return (T)serializer.ReadObject(stream);
            }
        }

        [Fact]
        public void MessagesRoundTripThroughWcfWithHeadersAndBody()
        {
            Guid sessionId = Guid.NewGuid();
            // Header values and a four-byte stream body, which are checked separately after the
            // round trip.
            CheckoutElementsRequestMessage request = new CheckoutElementsRequestMessage
            {
                SessionToken = new ServiceSessionToken { SessionId = sessionId, UserName = "alice", MachineName = "ws1" },
                PreCheckout = true,
                PlaceRequest = true,
                BasePermTransactionId = new PermissionsTransactionId(),
                LocalModelVersion = new ModelVersion(),
                ToCheckoutElementsData = new MemoryStream(new byte[] { 1, 2, 3, 4 })
            };
            CheckoutElementsRequestMessage readRequest = RoundTrip(request, "CheckoutElements");
            Assert.Equal(sessionId, readRequest.SessionToken.SessionId);
            Assert.Equal("alice", readRequest.SessionToken.UserName);
            Assert.True(readRequest.PreCheckout);
            Assert.True(readRequest.PlaceRequest);
            Assert.NotNull(readRequest.LocalModelVersion);
            MemoryStream body = new MemoryStream();
            readRequest.ToCheckoutElementsData.CopyTo(body);
            Assert.Equal(new byte[] { 1, 2, 3, 4 }, body.ToArray());

            ReadAllPermissionsUpdatesResponseMessage response = RoundTrip(new ReadAllPermissionsUpdatesResponseMessage
            {
                LatestTransId = new PermissionsTransactionId(),
                PermissionsUpdatesData = new MemoryStream(new byte[] { 9 })
            }, "ReadAllPermissionsUpdatesResponse");
            Assert.NotNull(response.LatestTransId);
            Assert.Equal(9, response.PermissionsUpdatesData.ReadByte());

            LatestModelVersionResponseMessage version = RoundTrip(new LatestModelVersionResponseMessage { Version = new VersionNumber(7) }, "LatestModelVersionResponse");
            Assert.Equal(7, version.Version.Major);

            Guid model = Guid.NewGuid();
            // Built from the session token, an episode GUID and a file id made of the model GUID,
            // a backslash and a file name. FileId comes from the FileDownloadMessage header, and
            // CreationDate is expected to be filled although none was given.
            FileDownloadRequestMessage download = RoundTrip(new FileDownloadRequestMessage(request.SessionToken, new EpisodeGuid(), model + "\\data.dat"), "DownloadFile");
            Assert.Equal(model + "\\data.dat", download.FileId);
            Assert.Equal(sessionId, download.SessionToken.SessionId);
            Assert.NotNull(download.CreationDate);

            // Converted without a round trip, so that the body's wrapper element can be inspected
            // directly.
            TypedMessageConverter commitConverter = TypedMessageConverter.Create(typeof(CommitWriteDataRequestMessage), "CommitWriteData");
            Message commit = commitConverter.ToMessage(new CommitWriteDataRequestMessage { Comment = "synchronized" }, MessageVersion.Soap12WSAddressing10);
            using (XmlDictionaryReader reader = commit.GetReaderAtBodyContents())
            {
                // The commit request's body is expected under the wrapper name
                // BeginWriteDataRequestMessage in the message namespace, so this test pins that
                // wire name.
                Assert.Equal("BeginWriteDataRequestMessage", reader.LocalName);
                Assert.Equal(MessageNamespace, reader.NamespaceURI);
            }
        }

        [Fact]
        public void FaultsAndDataContractsRoundTripThroughDataContractSerializer()
        {
            string xml;
            Assert.IsType<PermissionFault>(DataContractRoundTrip(new PermissionFault(), out xml));
            Assert.Contains("<PermissionFault", xml);
            // Faults and model data contracts use this namespace, not the message namespace.
            Assert.Contains("http://Autodesk.RevitServer.Enterprise.DataContract.Model", xml);

            // The four version parts are expected to be joined with dots, so 2015, 1, 2 and 3 give
            // 2015.1.2.3.
            Assert.Equal("2015.1.2.3", DataContractRoundTrip(new ServerVersion(2015, 1, 2, 3), out xml).Version);

            Guid workset = Guid.NewGuid();
            Guid element = Guid.NewGuid();
            CheckoutAndRelinquishWorksetsData data = new CheckoutAndRelinquishWorksetsData();
            data.WorksetsToCheckout.Add(new WorksetPermissionId(new GUIDValue(workset)));
            data.ElementsToKeepPermissions.Add(new ElementPermissionId(new GUIDValue(element), new OriginalElementId(42)));
            data.LastModificationEpisode = new EpisodeId(5);
            data.ChangeAllOrNone = false;

            CheckoutAndRelinquishWorksetsData read = DataContractRoundTrip(data, out xml);
            Assert.Equal(new WorksetPermissionId(new GUIDValue(workset)), read.WorksetsToCheckout.Single());
            // A list that was never filled must come back empty, not null, since Assert.Empty
            // rejects null.
            Assert.Empty(read.WorksetsToRelinquish);
            Assert.Equal(new ElementPermissionId(new GUIDValue(element), new OriginalElementId(42)), read.ElementsToKeepPermissions.Single());
            Assert.Equal(new EpisodeId(5), read.LastModificationEpisode);
            Assert.False(read.ChangeAllOrNone);

            ElementPermissionIdSet ids = new ElementPermissionIdSet { new ElementPermissionId(new GUIDValue(element), new OriginalElementId(7)) };
            ElementPermissionRequest request = new ElementPermissionRequest(new PermissionRequestId(new GUIDValue(Guid.NewGuid())), new UserId(2), new TimeStamp(9), ids);
            ElementPermissionRequest readRequest = Assert.Single(DataContractRoundTrip(new ElementPermissionRequestList { request }, out xml));
            Assert.Equal(request.RequestId, readRequest.RequestId);
            Assert.Equal(new UserId(2), readRequest.UserId);
            Assert.Equal(9UL, readRequest.CreationTimeStamp.asUlong());
            Assert.Equal(ids, readRequest.ElementIdSet);
        }

        [Fact]
        public void FileMessagesExtractTheModelIdentityFromTheirIds()
        {
            Guid model = Guid.NewGuid();
            // The id mixes a slash and a backslash. The model GUID is taken from its leading part,
            // and extractModelFilePath returns the whole id unchanged.
            FileDownloadRequestMessage download = new FileDownloadRequestMessage(null, new EpisodeGuid(), model + "/data\\file.dat");
            Assert.Equal(model, download.extractModelIdentity().IdentityGUID.GUID);
            Assert.Equal(model + "/data\\file.dat", download.extractModelFilePath());

            // InvalidModelIdentity's GUID is the fallback when no model GUID can be taken from an
            // id.
            Guid invalid = ModelIdentity.InvalidModelIdentity.IdentityGUID.GUID;
            // Neither an id without a separator nor one whose first part is not a GUID yields a
            // model; both give the fallback.
            Assert.Equal(invalid, new FileDownloadRequestMessage(null, null, "no-separator").extractModelIdentity().IdentityGUID.GUID);
            Assert.Equal(invalid, new FileDownloadRequestMessage(null, null, "not-a-guid\\file").extractModelIdentity().IdentityGUID.GUID);

            // An upload's ScopingId is parsed as the GUID itself, with no file part after it.
            Assert.Equal(model, new SynchronousFileUploadRequestMessage { ScopingId = model.ToString() }.extractModelIdentity().IdentityGUID.GUID);
            Assert.Equal(invalid, new SynchronousFileUploadRequestMessage { ScopingId = "x" }.extractModelIdentity().IdentityGUID.GUID);
        }

        [Fact]
        public void PermissionInfoSerializesInPlaceIntoFreshOwners()
        {
            MemoryStream stream = new MemoryStream();
            BinaryWriter writer = new BinaryWriter(stream);
            // Two records are written back to back. If a deserialize read too much or too little,
            // the second would not come back as user 4 and episode 12.
            new ElementPermissionInfo(new UserId(3), new EpisodeId(11)).serialize(writer);
            new ElementPermissionInfo(new UserId(4), new EpisodeId(12)).serialize(writer);
            writer.Flush();
            stream.Position = 0;

            BinaryReader reader = new BinaryReader(stream);
            ElementPermissionInfo first = new ElementPermissionInfo();
            ElementPermissionInfo second = new ElementPermissionInfo();
            first.deserialize(reader);
            second.deserialize(reader);

            Assert.Equal(new ElementPermissionInfo(new UserId(3), new EpisodeId(11)), first);
            Assert.Equal(new ElementPermissionInfo(new UserId(4), new EpisodeId(12)), second);
            // Each deserialized info must own a separate Owner object.
            Assert.NotSame(first.Owner, second.Owner);
            // A third read past the two records must fail with EndOfStreamException.
            Assert.Throws<EndOfStreamException>(() => new ElementPermissionInfo().deserialize(reader));

            ElementPermissionRequestList requests = new ElementPermissionRequestList();
            ElementPermissionIdSet ids = new ElementPermissionIdSet();
            ids.Add(new ElementPermissionId(new GUIDValue(Guid.NewGuid()), new OriginalElementId(1)));
            requests.Add(new ElementPermissionRequest(new PermissionRequestId(new GUIDValue(Guid.NewGuid())), new UserId(1), new TimeStamp(5), ids));
            // Clone must copy deeply: the cloned request's element id set is a different object
            // that holds equal ids.
            ElementPermissionRequestList clone = requests.Clone() as ElementPermissionRequestList;
            Assert.Equal(requests[0], clone[0]);
            Assert.NotSame(requests[0].ElementIdSet, clone[0].ElementIdSet);
            Assert.Equal(requests[0].ElementIdSet, clone[0].ElementIdSet);
        }
    }
}
