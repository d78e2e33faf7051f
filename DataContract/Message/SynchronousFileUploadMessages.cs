/*
 * Adds a session token header to the synchronous file upload message and maps its ScopingId to a
 * model identity.
 */
using Autodesk.RevitServer.Enterprise.Common.ClientServer.DataContract.Model;
using Autodesk.RevitServer.Enterprise.Common.ClientServer.DataContract.SessionToken;
using Autodesk.Social.Services.Files.ServiceContracts.Client.Internals;
using System.ServiceModel;

namespace Autodesk.RevitServer.Enterprise.Common.ClientServer.DataContract.Message
{
    /// <summary>
    /// This is an extension of the SWC to handle the headers required for the communication with the Enterprise Authentication 
    /// and multi-model architecture service
    /// </summary>
    [MessageContract(WrapperName = "SynchronousFileUploadRequestMessage", WrapperNamespace = "http://Autodesk.RevitServer.Enterprise.Common.ClientServer.DataContract.Message", IsWrapped = true)]
    public class SynchronousFileUploadRequestMessage : SynchronousFileUploadMessage, IServiceSessionToken, IModelIdentityExtractor
    {
        [MessageHeader(Namespace = "http://Autodesk.RevitServer.Enterprise.Common.ClientServer.DataContract.Message")]
        public ServiceSessionToken SessionToken { get; set; }

        /// <summary>
        /// Treats ScopingId as the model GUID. A null or malformed value makes the Guid constructor
        /// throw, and any exception becomes ModelIdentity.InvalidModelIdentity, so callers always
        /// get an identity back.
        /// </summary>
        public ModelIdentity extractModelIdentity()
        {
            try
            {
                ModelIdentity modelId = new ModelIdentity(new GUIDValue(new System.Guid(ScopingId)));
                return(modelId);
            }
            catch (System.Exception)
            {
                return (ModelIdentity.InvalidModelIdentity);
            }
        }
    }
}
