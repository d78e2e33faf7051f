using System.IO;
using System.ServiceModel;
using Autodesk.RevitServer.Enterprise.Common.ClientServer.DataContract.Model;
using Autodesk.RevitServer.Enterprise.Common.ClientServer.DataContract.SessionToken;

namespace Autodesk.RevitServer.Enterprise.Common.ClientServer.DataContract.Message
{
    /// <summary>
    /// Requests that a list of classes/elements are checked out
    /// </summary>
    [MessageContract(WrapperName = "CheckoutElementsRequestMessage", WrapperNamespace = "http://Autodesk.RevitServer.Enterprise.Common.ClientServer.DataContract.Message", IsWrapped = true)]
    public class CheckoutElementsRequestMessage : ModelSessionTokenRequestMessage
    {
        // The client top of the current transaction
        [MessageHeader(Namespace = "http://Autodesk.RevitServer.Enterprise.Common.ClientServer.DataContract.Message")]
        public PermissionsTransactionId BasePermTransactionId { get; set; }

        // The list of the classes, elements and their episodes to be checked out 
        // Also contains the optional checkout options, like run a precheckout, or place a request
        [MessageBodyMember(Namespace = "http://Autodesk.RevitServer.Enterprise.Common.ClientServer.DataContract.Message", Order = 0)]
        public Stream ToCheckoutElementsData {get; set;}

        // Whether the request is a precheckout request
        [MessageHeader(Namespace = "http://Autodesk.RevitServer.Enterprise.Common.ClientServer.DataContract.Message")]
        public bool PreCheckout { get; set; }

        // Whether to place request for ownership
        [MessageHeader(Namespace = "http://Autodesk.RevitServer.Enterprise.Common.ClientServer.DataContract.Message")]
        public bool PlaceRequest { get; set; }

        // Client local copy of the model version
        [MessageHeader(Namespace = "http://Autodesk.RevitServer.Enterprise.Common.ClientServer.DataContract.Message")]
        public ModelVersion LocalModelVersion { get; set; }
    }

    /// <summary>
    /// The reply on the checkout request
    /// </summary>
    [MessageContract(WrapperName = "PermissionsUpdatesResponseMessage", WrapperNamespace = "http://Autodesk.RevitServer.Enterprise.Common.ClientServer.DataContract.Message", IsWrapped = true)]
    public class PermissionsUpdatesResponseMessage : System.IDisposable
    {
        // The ids of the permissions that were checked out, the current owner and the new latest permissions transaction id 
        [MessageBodyMember(Namespace = "http://Autodesk.RevitServer.Enterprise.Common.ClientServer.DataContract.Message", Order = 0)]
        public Stream PermissionsUpdatesData { get; set; }

        /// <summary>
        /// CheckoutElementsResponseMessage and ReadAllPermissionsUpdatesResponseMessage inherit
        /// this method, so disposing either one closes their update stream. Dispose is not virtual,
        /// so a derived class cannot add its own cleanup by overriding it. It has to release extra
        /// resources some other way.
        /// </summary>
        public void Dispose()
        {
            // This is null when no body was set. The property is not reset after disposal, so
            // calling Dispose twice disposes the same stream twice.
            if (PermissionsUpdatesData != null)
                PermissionsUpdatesData.Dispose();
        }
    }

    /// <summary>
    /// Checkout response message derived from permissions updates but sets a header Checkedout to true/false if any element checkout was successful
    /// </summary>
    [MessageContract(WrapperName = "CheckoutElementsResponseMessage", WrapperNamespace = "http://Autodesk.RevitServer.Enterprise.Common.ClientServer.DataContract.Message", IsWrapped = true)]
    public class CheckoutElementsResponseMessage : PermissionsUpdatesResponseMessage
    {
        // true if any element was successfully checked out, false otherwise 
        [MessageHeader(Namespace = "http://Autodesk.RevitServer.Enterprise.Common.ClientServer.DataContract.Message")]
        public bool Checkedout { get; set; }
    }
}
