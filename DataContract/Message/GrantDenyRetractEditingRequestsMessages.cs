using System.IO;
using System.ServiceModel;
using Autodesk.RevitServer.Enterprise.Common.ClientServer.DataContract.Model;
using Autodesk.RevitServer.Enterprise.Common.ClientServer.DataContract.SessionToken;

namespace Autodesk.RevitServer.Enterprise.Common.ClientServer.DataContract.Message
{
    /// <summary>
    /// A request to various actions against workset requests made earlier by other users.
    /// Action can be:
    /// - Grant to allow to checkout a workset and make local model changes
    /// - Deny to reject the request for ownership on behalf of the workset owner
    /// - Retract to cancel the request action
    /// </summary>
    [MessageContract(WrapperName = "GrantDenyRetractEditingRequestsRequestMessage", WrapperNamespace = "http://Autodesk.RevitServer.Enterprise.Common.ClientServer.DataContract.Message", IsWrapped = true)]
    public class GrantDenyRetractEditingRequestsRequestMessage : ModelSessionTokenRequestMessage
    {
        // Client local copy of the model version
        [MessageHeader(Namespace = "http://Autodesk.RevitServer.Enterprise.Common.ClientServer.DataContract.Message")]
        public ModelVersion LocalModelVersion { get; set; }

        // The client top of the current transaction
        [MessageHeader(Namespace = "http://Autodesk.RevitServer.Enterprise.Common.ClientServer.DataContract.Message")]
        public PermissionsTransactionId BasePermTransactionId { get; set; }

        // The multiple element requests - with the grant,deny, retract and other operations per element
        [MessageBodyMember(Namespace = "http://Autodesk.RevitServer.Enterprise.Common.ClientServer.DataContract.Message", Order = 0)]
        public EditingRequestsData RequestsData { get; set; }
    }

    /// <summary>
    /// The reply to the editing requests operations containing the sorted results of the operations, the new transaction id for the user and the new data about ownership details
    /// </summary>
    [MessageContract(WrapperName = "GrantDenyRetractEditingRequestsResponseMessage", WrapperNamespace = "http://Autodesk.RevitServer.Enterprise.Common.ClientServer.DataContract.Message", IsWrapped = true)]
    public class GrantDenyRetractEditingRequestsResponseMessage : System.IDisposable
    {
        // The result of the update - success/conversion failure/access denied failure, new transaction Id and new info about ownership for this user
        [MessageBodyMember(Namespace = "http://Autodesk.RevitServer.Enterprise.Common.ClientServer.DataContract.Message", Order = 0)]
        public Stream PermissionsRequestsUpdateData { get; set; }

        /// <summary>
        /// This type does not derive from PermissionsUpdatesResponseMessage, so it keeps its own
        /// Dispose for its body stream. Callers must read the results from the stream before
        /// disposing.
        /// </summary>
        public void Dispose()
        {
            // This is null when no body was assigned. The property is not cleared afterwards, so a
            // second Dispose disposes the same stream again.
            if (null != PermissionsRequestsUpdateData)
                PermissionsRequestsUpdateData.Dispose ();
        }
    }
}
