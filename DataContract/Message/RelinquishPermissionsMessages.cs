using System.ServiceModel;
using Autodesk.RevitServer.Enterprise.Common.ClientServer.DataContract.Model;
using Autodesk.RevitServer.Enterprise.Common.ClientServer.DataContract.SessionToken;
namespace Autodesk.RevitServer.Enterprise.Common.ClientServer.DataContract.Message
{
    /// <summary>
    /// Request by the client to relinquish the ownership over elements
    /// </summary>
    [MessageContract(WrapperName = "RelinquishPermissionsRequestMessage", WrapperNamespace = "http://Autodesk.RevitServer.Enterprise.Common.ClientServer.DataContract.Message", IsWrapped = true)]
    public class RelinquishPermissionsRequestMessage : ModelSessionTokenRequestMessage
    {
        // Client local copy of the model version
        [MessageHeader(Namespace = "http://Autodesk.RevitServer.Enterprise.Common.ClientServer.DataContract.Message")]
        public ModelVersion LocalModelVersion { get; set; }
        
        // The client top of the current transaction
        [MessageHeader(Namespace = "http://Autodesk.RevitServer.Enterprise.Common.ClientServer.DataContract.Message")]
        public PermissionsTransactionId BasePermTransactionId { get; set; }
        
        // The list of all elements (classes/episodes/worksets) to be relinquished
        [MessageBodyMember(Namespace = "http://Autodesk.RevitServer.Enterprise.Common.ClientServer.DataContract.Message", Order = 0)]
        public RelinquishPermissionsOperationData RelinquishPermissionsData { get; set; }
    }
}
