using System.ServiceModel;
using Autodesk.RevitServer.Enterprise.Common.ClientServer.DataContract.SessionToken;

namespace Autodesk.RevitServer.Enterprise.Common.ClientServer.DataContract.Message
{
    /// <summary>
    /// gets the size of the model file currently used
    /// </summary>
    [MessageContract]
    public class GetSizeRequestMessage : ModelSessionTokenRequestMessage
    {
        /// <summary>
        /// This is sent as the header FilePath, whatever the property is called.
        /// </summary>
        [MessageHeader(Name = "FilePath",Namespace = "http://Autodesk.RevitServer.Enterprise.DataContract.Message")]
        public string strFilePath { get; set; }
    }

    /// <summary>
    /// gives the file size
    /// </summary>
    [MessageContract]
    public class GetSizeResponseMessage
    {
        /// <summary>
        /// The value is unsigned, so it is never negative. It is sent as the header Size.
        /// </summary>
        [MessageHeader(Name = "Size",Namespace = "http://Autodesk.RevitServer.Enterprise.DataContract.Message")]
        public ulong size { get; set; }
    }
}
