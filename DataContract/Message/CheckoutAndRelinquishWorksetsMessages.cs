/*
 * Defines the request and response message contracts for checking out and relinquishing worksets
 * in one call. The request inherits its session token handling from
 * ModelSessionTokenRequestMessage. It sends the client's model version and permissions transaction
 * as headers and the workset lists as the body. The response carries only a stream, which the
 * holder releases through Dispose.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using System.ServiceModel;

using Autodesk.RevitServer.Enterprise.Common.ClientServer.DataContract.Message;
using Autodesk.RevitServer.Enterprise.Common.ClientServer.DataContract.Model;
using Autodesk.RevitServer.Enterprise.Common.ClientServer.DataContract.SessionToken;

namespace Autodesk.RevitServer.Enterprise.Common.ClientServer.DataContract.Message
{
    /// <summary>
    /// Checkout and relinquish workset ownership
    /// </summary>
    [MessageContract(WrapperName = "CheckoutAndRelinquishWorksetsRequestMessage", WrapperNamespace = "http://Autodesk.RevitServer.Enterprise.Common.ClientServer.DataContract.Message", IsWrapped = true)]
    public class CheckoutAndRelinquishWorksetsRequestMessage : ModelSessionTokenRequestMessage
    {
        // Client local copy of the model version
        [MessageHeader(Namespace = "http://Autodesk.RevitServer.Enterprise.Common.ClientServer.DataContract.Message")]
        public ModelVersion LocalModelVersion { get; set; }

        // The client top of the current transaction
        [MessageHeader(Namespace = "http://Autodesk.RevitServer.Enterprise.Common.ClientServer.DataContract.Message")]
        public PermissionsTransactionId BasePermTransactionId { get; set; }

        // Consists of the fields of the multiple-element permission request
        [MessageBodyMember(Namespace = "http://Autodesk.RevitServer.Enterprise.Common.ClientServer.DataContract.Message", Order = 0)]
        public CheckoutAndRelinquishWorksetsData WorksetsData { get; set; }
    }

    /// <summary>
    /// Result of the CheckoutAndRelinquishWorksets operation
    /// </summary>
    [MessageContract(WrapperName = "CheckoutAndRelinquishWorksetsResponseMessage", WrapperNamespace = "http://Autodesk.RevitServer.Enterprise.Common.ClientServer.DataContract.Message", IsWrapped = true)]
    public class CheckoutAndRelinquishWorksetsResponseMessage : IDisposable
    {
        /// <summary>
        /// This is the only body member, so the response body is the stream contents themselves,
        /// and this message owns the stream.
        /// </summary>
        [MessageBodyMember(Namespace = "http://Autodesk.RevitServer.Enterprise.Common.ClientServer.DataContract.Message", Order = 0)]
        public Stream PermissionsWorksetsUpdateData { get; set; }

        /// <summary>
        /// Disposes the stream if one was set and does nothing when the body was never assigned;
        /// the property keeps its reference afterwards.
        /// </summary>
        public void Dispose()
        {
            if ( null != PermissionsWorksetsUpdateData )
                PermissionsWorksetsUpdateData.Dispose ();
        }
    }
}
