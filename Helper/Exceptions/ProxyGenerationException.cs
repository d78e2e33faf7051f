using System;
using System.Runtime.Serialization;

namespace Autodesk.RevitServer.Enterprise.Common.ClientServer.Helper.Exceptions
{
    /// <summary>
    /// A DataStorageException subtype for proxy generation failures. The single-message constructor
    /// passes a null inner exception.
    /// </summary>
    public class ProxyGenerationException : DataStorageException
    {
        public ProxyGenerationException(string errMsg, Exception innerException)
            : base(errMsg, innerException)
        {
        }

        public ProxyGenerationException(string errMsg)
            : this(errMsg, null)
        {
        }

        public ProxyGenerationException()
        {
        }

        /// <summary>
        /// Rebuilds the exception from serialized data via the base.
        /// </summary>
        protected ProxyGenerationException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
