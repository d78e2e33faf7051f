using System.ServiceModel;

namespace Autodesk.RevitServer.Enterprise.Common.ClientServer.DataContract.SessionToken
{
    /// <summary>
    /// Base of the model service requests: carries the session token of the sender.
    /// </summary>
    [MessageContract]
    public class ModelSessionTokenRequestMessage : IServiceSessionToken
    {
        public ModelSessionTokenRequestMessage()
        {
        }

        /// <summary>
        /// Sent as a SOAP header under this namespace, not in the body; changing the namespace
        /// changes what receivers expect.
        /// </summary>
        [MessageHeader(Namespace = "http://Autodesk.RevitServer.Enterprise.Common.ClientServer.DataContract.SessionToken")]
        public ServiceSessionToken SessionToken { get; set; }

        public override string ToString()
        {
            // A null token prints as empty brackets.
            return string.Format("SessionToken=[{0}]", SessionToken);
        }
    }
}
