using System;
using System.Runtime.Serialization;

namespace Autodesk.RevitServer.Enterprise.Common.ClientServer.DataContract.SessionToken
{
    /// <summary>
    /// The token a client or server application presents to a service with each call.
    /// </summary>
    [DataContract]
    public class ServiceSessionToken
    {
        /// <summary>
        /// With no Name given, the property names are the wire names, so renaming a property
        /// changes the contract.
        /// </summary>
        [DataMember]
        public Guid SessionId { get; set; }

        [DataMember]
        public string UserName { get; set; }

        [DataMember]
        public string MachineName { get; set; }

        public override string ToString()
        {
            return string.Format(" SessionId={0}, UserName={1}, MachineName={2}", SessionId, UserName, MachineName);
        }
    }
}
