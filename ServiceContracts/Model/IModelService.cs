/*
 * Declares the WCF contract of the node's model service as nine operations, each taking one
 * request message and returning one response message; WCF builds the contract description,
 * including the action of every message, from this interface.
 */
using System.ServiceModel;

using Autodesk.RevitServer.Enterprise.Common.ClientServer.DataContract.Message;

namespace Autodesk.RevitServer.Enterprise.Common.ClientServer.ServiceContract.Model
{
    /// <summary>
    /// The model service of a node (/ModelService2015/ModelService.svc/): one operation per request and response message
    /// </summary>
    [ServiceContract]
    public interface IModelService
    {
        /// <summary>
        /// No operation sets an Action, so WCF derives each message's action from the contract and
        /// operation names, and renaming a method changes the action a client sends and a host must
        /// match.
        /// </summary>
        [OperationContract]
        GetSizeResponseMessage GetSize(GetSizeRequestMessage request);

        [OperationContract]
        LatestModelVersionResponseMessage LatestModelVersion(LatestModelVersionRequestMessage request);

        [OperationContract]
        IsModelLockedByAdminResponseMessage IsModelLockedByAdmin(IsModelLockedByAdminRequestMessage request);

        [OperationContract]
        ReadAllPermissionsUpdatesResponseMessage ReadAllPermissionsUpdates(ReadAllPermissionsUpdatesRequestMessage request);

        [OperationContract]
        CheckoutElementsResponseMessage CheckoutElements(CheckoutElementsRequestMessage request);

        [OperationContract]
        CheckoutAndRelinquishWorksetsResponseMessage CheckoutAndRelinquishWorksets(CheckoutAndRelinquishWorksetsRequestMessage request);

        [OperationContract]
        GrantDenyRetractEditingRequestsResponseMessage GrantDenyRetractEditingRequests(GrantDenyRetractEditingRequestsRequestMessage request);

        [OperationContract]
        PermissionsStreamResponseMessage PermissionsStream(PermissionsStreamRequestMessage request);

        [OperationContract]
        CommitWriteDataResponseMessage CommitWriteData(CommitWriteDataRequestMessage request);
    }
}
