using System.ServiceModel;

using Autodesk.RevitServer.Enterprise.Common.ClientServer.DataContract.Message;

namespace Autodesk.RevitServer.Enterprise.Common.ClientServer.ServiceContract.Local
{
    /// <summary>
    /// The local service of a node (/LocalService2015/LocalService.svc/), also the router to other nodes
    /// </summary>
    [ServiceContract]
    public interface ILocalService
    {
        [OperationContract]
        ServerStatisticsResponseMessage GetServerStatistics(ServerStatisticsRequestMessage request);
    }
}
