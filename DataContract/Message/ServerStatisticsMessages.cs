/*
 * Declares the request and response for reading server performance statistics; the request options
 * travel as headers and the statistics object is the response body.
 */
using System.Runtime.Serialization;
using System.ServiceModel;
using Autodesk.RevitServer.Enterprise.Common.ClientServer.DataContract.Model;

namespace Autodesk.RevitServer.Enterprise.Common.ClientServer.DataContract.Message
{
    /// <summary>
    /// gets the performance related statistics from the server
    /// </summary>
    [MessageContract]
    public class ServerStatisticsRequestMessage
    {
        /// <summary>
        /// A request built in code without setting either option asks for the log to be cleared and
        /// no forced collection.
        /// </summary>
        public ServerStatisticsRequestMessage()
        {
            // Make clear log statistics by default
            ClearLog = true;
            ForceCollection = false;
        }

        [MessageHeader(Name="ClearLog",Namespace="http://Autodesk.RevitServer.Enterprise.DataContract.Message")]
        public bool ClearLog { get; set; }

        [MessageHeader(Name = "ForceCollection", Namespace = "http://Autodesk.RevitServer.Enterprise.DataContract.Message")]
        public bool ForceCollection { get; set; }
    }

    /// <summary>
    /// retruns the full statistics
    /// </summary>
    [MessageContract(WrapperName = "ServerStatisticsResponseMessage", WrapperNamespace = "http://Autodesk.RevitServer.Enterprise.Common.ClientServer.DataContract.Message", IsWrapped = true)]
    public class ServerStatisticsResponseMessage
    {
        [MessageBodyMember(Namespace = "http://Autodesk.RevitServer.Enterprise.Common.ClientServer.DataContract.Message", Order = 0)]
        public ServerStatistics Statistics { get; set; }

        /// <summary>
        /// Availability flag sent as a header, separate from the Statistics body it describes.
        /// </summary>
        [MessageHeader(Namespace = "http://Autodesk.RevitServer.Enterprise.Common.ClientServer.DataContract.Message")]
        public bool AreStatisticsAvailable { get; set; }
    }
}
