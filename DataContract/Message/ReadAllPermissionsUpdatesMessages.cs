using Autodesk.RevitServer.Enterprise.Common.ClientServer.DataContract.Model;
using Autodesk.RevitServer.Enterprise.Common.ClientServer.DataContract.SessionToken;
using System.ServiceModel;

namespace Autodesk.RevitServer.Enterprise.Common.ClientServer.DataContract.Message
{
    /// <summary>
    /// Updates the client current list of element ownership - contains the latest permissions transaction
    /// and the identification of the last model version the client knew
    /// </summary>
    [MessageContract(WrapperName = "ReadAllPermissionsUpdatesRequestMessage", WrapperNamespace = "http://Autodesk.RevitServer.Enterprise.Common.ClientServer.DataContract.Message", IsWrapped = true)]
    public class ReadAllPermissionsUpdatesRequestMessage : ModelSessionTokenRequestMessage
    {
        /// <summary>
        /// This is the client's local permissions transaction id. The reply returns LatestTransId
        /// so the client can move forward from this point.
        /// </summary>
        [MessageHeader(Namespace = "http://Autodesk.RevitServer.Enterprise.Common.ClientServer.DataContract.Message")]
        public PermissionsTransactionId LocalTransId { get; set; }

        // Client local copy of the model version
        [MessageHeader(Namespace = "http://Autodesk.RevitServer.Enterprise.Common.ClientServer.DataContract.Message")]
        public ModelVersion LocalModelVersion { get; set; }
    }

    /// <summary>
    /// Reply to the read all permissions request containing the full list of permissions, as well as the episode ids when were the permissions checked out last time
    /// </summary>
    [MessageContract(WrapperName = "ReadAllPermissionsUpdatesResponseMessage", WrapperNamespace = "http://Autodesk.RevitServer.Enterprise.Common.ClientServer.DataContract.Message", IsWrapped = true)]
    public class ReadAllPermissionsUpdatesResponseMessage : PermissionsUpdatesResponseMessage
    {
        /// <summary>
        /// This header is added on top of the inherited update stream. Disposing this message uses
        /// the inherited Dispose, which closes that stream.
        /// </summary>
        [MessageHeader(Namespace = "http://Autodesk.RevitServer.Enterprise.Common.ClientServer.DataContract.Message")]
        public PermissionsTransactionId LatestTransId { get; set; }
    }
}
