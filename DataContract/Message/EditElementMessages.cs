/*
 * Declares message contracts for model data writes and model state queries: aborting or committing
 * a write, finishing a chunked resource upload, checking an administrator lock, reading the latest
 * model version, and exchanging permissions as streams. Every request here derives from
 * ModelSessionTokenRequestMessage and so carries the session token that class defines. The abort,
 * commit and chunk-finish requests also each carry a ModelDataAccessToken header. The two
 * permission stream messages own a Stream and dispose it once, then drop the reference.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.ServiceModel;

using Autodesk.RevitServer.Enterprise.Common.ClientServer.DataContract.SessionToken;
using Autodesk.RevitServer.Enterprise.Common.ClientServer.DataContract.Model;
using Autodesk.RevitServer.Enterprise.Common.ClientServer.DataContract.ModelAccess;

namespace Autodesk.RevitServer.Enterprise.Common.ClientServer.DataContract.Message
{
    [MessageContract(WrapperName = "AbortWriteDataRequestMessage", WrapperNamespace = "http://Autodesk.RevitServer.Enterprise.Common.ClientServer.DataContract.Message", IsWrapped = true)]
    public class AbortWriteDataRequestMessage : ModelSessionTokenRequestMessage
    {
        /// <summary>
        /// Access token of the write being aborted; the message has no body.
        /// </summary>
        [MessageHeader(Namespace = "http://Autodesk.RevitServer.Enterprise.Common.ClientServer.DataContract.Message")]
        public ModelDataAccessToken DataAccessToken { get; set; }
    }

    [MessageContract(WrapperName = "BeginWriteDataRequestMessage", WrapperNamespace = "http://Autodesk.RevitServer.Enterprise.Common.ClientServer.DataContract.Message", IsWrapped = true)]
    public class CommitWriteDataRequestMessage : ModelSessionTokenRequestMessage
    {
        /// <summary>
        /// Access token of the write whose data is committed.
        /// </summary>
        [MessageHeader(Namespace = "http://Autodesk.RevitServer.Enterprise.Common.ClientServer.DataContract.Message")]
        public ModelDataAccessToken DataAccessToken { get; set; }

        /// <summary>
        /// New model version as the client knows it, sent as a header.
        /// </summary>
        [MessageHeader(Namespace = "http://Autodesk.RevitServer.Enterprise.Common.ClientServer.DataContract.Message")]
        public ModelVersion LocalNewModelVersion {get; set;}

        /// <summary>
        /// The only body member, so the free-text comment travels in the body rather than as a
        /// header.
        /// </summary>
        [MessageBodyMember(Namespace = "http://Autodesk.RevitServer.Enterprise.Common.ClientServer.DataContract.Message", Order = 0)]
        public string Comment {get; set;} 
    }

    [MessageContract(WrapperName = "CommitWriteDataResponseMessage", WrapperNamespace = "http://Autodesk.RevitServer.Enterprise.Common.ClientServer.DataContract.Message", IsWrapped = true)]
    public class CommitWriteDataResponseMessage
    {
        [MessageHeader(Namespace = "http://Autodesk.RevitServer.Enterprise.Common.ClientServer.DataContract.Message")]
        public ModelIdentity ModelIdentity { get; set; }

        /// <summary>
        /// Describes each resource of the committed data, keyed by a string; the explicit Name
        /// fixes the wire element even if the property is renamed.
        /// </summary>
        [MessageBodyMember(Name = "ResourcePathInfoList", Namespace = "http://Autodesk.RevitServer.Enterprise.Common.ClientServer.DataContract.Message", Order = 0)]
        public IDictionary<string, ModelDataResourceInfo> ResourcePathInfoList { get; set; }
    }

    [MessageContract]
    public class IsModelLockedByAdminRequestMessage : ModelSessionTokenRequestMessage
    {
    }

    [MessageContract]
    public class IsModelLockedByAdminResponseMessage
    {
        /// <summary>
        /// The wire header takes its name from the Name argument, not the property, so the b prefix
        /// never appears in the message.
        /// </summary>
        [MessageHeader(Name = "ModelLockedByAdmin", Namespace = "http://Autodesk.RevitServer.Enterprise.DataContract.Message")]
        public bool bModelLockedByAdmin { get; set; }

        [MessageHeader(Name = "LockedForReadOnly", Namespace = "http://Autodesk.RevitServer.Enterprise.DataContract.Message")]
        public bool bLockedForReadOnly { get; set; }
    }

    [MessageContract]
    public class LatestModelVersionRequestMessage : ModelSessionTokenRequestMessage
    {
    }

    [MessageContract]
    public class LatestModelVersionResponseMessage
    {
        [MessageHeader(Name = "Version", Namespace = "http://Autodesk.RevitServer.Enterprise.DataContract.Message")]
        public VersionNumber Version { get; set; }
    }

    [MessageContract]
    public class PermissionsStreamRequestMessage : ModelSessionTokenRequestMessage, System.IDisposable
    {
        /// <summary>
        /// Tells the receiver whether the body stream is compressed; the constructor sets it to
        /// false.
        /// </summary>
        [MessageHeader(Name = "IsCompressedStream", Namespace = "http://Autodesk.RevitServer.Enterprise.DataContract.Message")]
        public bool isCompressedStream { get; set; }

        [MessageBodyMember(Name = "Stream", Namespace="http://Autodesk.RevitServer.Enterprise.DataContract.Message")]
        public Stream stream { get; set; }

        /// <summary>
        /// Starts with Stream.Null rather than null, so a message sent without data still has a
        /// readable, empty body; disposing Stream.Null has no effect.
        /// </summary>
        public PermissionsStreamRequestMessage() { SessionToken = null; isCompressedStream = false; stream = Stream.Null;}

        #region IDisposable Members

        public void Dispose()
        {
            // Dispose(true) releases the stream, and SuppressFinalize keeps a finalizer added by a
            // derived class from running after disposal.
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Virtual so a subclass can release its own resources; only the managed stream is handled,
        /// and only when disposing is true.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (stream != null)
                {
                    stream.Dispose();
                    // Clearing the reference makes a second Dispose call skip the stream instead
                    // of disposing it again.
                    stream = null;
                }
            }
        }

        #endregion
    }

    [MessageContract]
    public class PermissionsStreamResponseMessage : System.IDisposable
    {
        [MessageHeader(Name = "NewTransactionId", Namespace = "http://Autodesk.RevitServer.Enterprise.DataContract.Message")]
        public PermissionsTransactionId newTransactionId { get; set; }
        [MessageBodyMember(Name = "Stream", Namespace = "http://Autodesk.RevitServer.Enterprise.DataContract.Message")]
        public Stream stream { get; set; }

        #region IDisposable Members

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Same defaults as the request: no transaction id and an empty Stream.Null body.
        /// </summary>
        public PermissionsStreamResponseMessage() {newTransactionId = null; stream = Stream.Null;}

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (stream != null)
                {
                    stream.Dispose();
                    stream = null;
                }
            }
        }

        #endregion
    }

    [MessageContract(WrapperName = "WriteChunkDataFinishRequestMessage", WrapperNamespace = "http://Autodesk.RevitServer.Enterprise.Common.ClientServer.DataContract.Message", IsWrapped = true)]
    public class WriteChunkDataFinishRequestMessage : ModelSessionTokenRequestMessage
    {
        [MessageHeader(Namespace = "http://Autodesk.RevitServer.Enterprise.Common.ClientServer.DataContract.Message")]
        public ModelDataAccessToken DataAccessToken { get; set; }

        /// <summary>
        /// Resource the chunks belong to; ToString prints an empty id slot when this is null.
        /// </summary>
        [MessageHeader(Namespace = "http://Autodesk.RevitServer.Enterprise.Common.ClientServer.DataContract.Message")]
        public ModelDataResourceId ResourceIdToWrite { set; get; }

        [MessageHeader(Namespace = "http://Autodesk.RevitServer.Enterprise.Common.ClientServer.DataContract.Message")]
        public ModelDataResourceWriteAction ResourceWriteAction { set; get; }

        [MessageHeader(Namespace = "http://Autodesk.RevitServer.Enterprise.Common.ClientServer.DataContract.Message")]
        public string ModelDataResourceFileName {get; set;}

        [MessageHeader(Namespace = "http://Autodesk.RevitServer.Enterprise.Common.ClientServer.DataContract.Message")]
        public string FileCheckSum { get; set; }

        /// <summary>
        /// Chunk size as a 64-bit value, so sizes above the int range fit.
        /// </summary>
        [MessageHeader(Namespace = "http://Autodesk.RevitServer.Enterprise.Common.ClientServer.DataContract.Message")]
        public long ChunkSize { get; set; }

        /// <summary>
        /// Names of the uploaded chunk files, the only body member.
        /// </summary>
        [MessageBodyMember(Namespace = "http://Autodesk.RevitServer.Enterprise.Common.ClientServer.DataContract.Message", Order = 0)]
        public List<string> ChunkFileList { get; set; }

        /// <summary>
        /// Builds a log line from the base message text, the resource id and the write action; with
        /// no resource id the result reads like WriteChunkDataFinishRequestMessage(&lt;base&gt;,
        /// ResourceId=, Action=&lt;action&gt;).
        /// </summary>
        public override string ToString()
        {
            return (string.Format("WriteChunkDataFinishRequestMessage({0}, ResourceId={1}, Action={2})",
                base.ToString(),
                (ResourceIdToWrite == null)? string.Empty : ResourceIdToWrite.ToString(),
                ResourceWriteAction.ToString()));
        }
    }

}
