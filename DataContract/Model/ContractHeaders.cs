/*
 * Declares the contract names, all in one shared XML namespace, under which these header and body
 * types travel, plus a two-value enum for how a model data resource is written. A renamed Name or
 * Namespace no longer matches what a peer expects.
 */
using System.Runtime.Serialization;

namespace Autodesk.RevitServer.Enterprise.Common.ClientServer.DataContract.Model
{
    // Data contracts that the services carry as message headers or bodies; this library only passes them on.

    [DataContract(Name = "PermissionsTransactionId", Namespace = "http://Autodesk.RevitServer.Enterprise.DataContract.Model")]
    public class PermissionsTransactionId
    {
    }

    [DataContract(Name = "ModelVersion", Namespace = "http://Autodesk.RevitServer.Enterprise.DataContract.Model")]
    public class ModelVersion
    {
    }

    [DataContract(Name = "EpisodeGuid", Namespace = "http://Autodesk.RevitServer.Enterprise.DataContract.Model")]
    public class EpisodeGuid
    {
    }

    [DataContract(Name = "EditingRequestsData", Namespace = "http://Autodesk.RevitServer.Enterprise.DataContract.Model")]
    public class EditingRequestsData
    {
    }

    [DataContract(Name = "RelinquishPermissionsOperationData", Namespace = "http://Autodesk.RevitServer.Enterprise.DataContract.Model")]
    public class RelinquishPermissionsOperationData
    {
    }

    [DataContract(Name = "ModelDataResourceInfo", Namespace = "http://Autodesk.RevitServer.Enterprise.DataContract.Model")]
    public class ModelDataResourceInfo
    {
    }

    [DataContract(Name = "ModelDataResourceId", Namespace = "http://Autodesk.RevitServer.Enterprise.DataContract.Model")]
    public class ModelDataResourceId
    {
    }

    /// <summary>
    /// Both members carry EnumMember with no Value, so each goes on the wire under its member name,
    /// Create or Replace; renaming a member changes the message.
    /// </summary>
    [DataContract(Name = "ModelDataResourceWriteAction", Namespace = "http://Autodesk.RevitServer.Enterprise.DataContract.Model")]
    public enum ModelDataResourceWriteAction
    {
        [EnumMember]
        Create,
        [EnumMember]
        Replace
    }
}
