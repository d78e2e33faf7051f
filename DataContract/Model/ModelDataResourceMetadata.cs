/*
 * Carries the size of a resource as its only serialized member. The setter is private, so outside
 * deserialization the size is fixed once by the constructor.
 */
using System.Runtime.Serialization;

namespace Autodesk.RevitServer.Enterprise.Common.ClientServer.DataContract.Model
{
    [DataContract(Name = "ModelDataResourceMetadata", Namespace = "http://Autodesk.RevitServer.Enterprise.DataContract.Model")]
    public class ModelDataResourceMetadata
    {
        [DataMember(Name = "ResourceSize")]
        public ulong ResourceSize { get; private set; }

        public ModelDataResourceMetadata(ulong resourceSize)
        {
            ResourceSize = resourceSize;
        }
    }
}
