using System.Runtime.Serialization;

namespace Autodesk.RevitServer.Enterprise.Common.ClientServer.DataContract.ModelAccess
{
    /// <summary>
    /// The token that grants a client access to write model data.
    /// </summary>
    [DataContract(Name = "ModelDataAccessToken", Namespace = "http://Autodesk.RevitServer.Enterprise.DataContract.ModelAccess")]
    public class ModelDataAccessToken
    {
    }
}
