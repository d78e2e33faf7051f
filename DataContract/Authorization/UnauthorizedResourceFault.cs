using System.Runtime.Serialization;
using System.ServiceModel;

namespace Autodesk.RevitServer.Enterprise.Common.ClientServer.DataContract.Authorization
{
    /// <summary>
    /// Indicates during authorization that no permission to access the resource/appropriate calls
    /// </summary>
    [DataContract(Name = "UnauthorizedResourceFault", Namespace = "http://Autodesk.RevitServer.Enterprise.DataContract.Model")]
    public class UnauthorizedResourceFault
    {
    }
}
