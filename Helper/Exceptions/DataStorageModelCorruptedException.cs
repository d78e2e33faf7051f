/*
 * Data storage exception for a corrupted model. It adds nothing to DataStorageException; the
 * message-only constructor passes a null inner exception, and every instance is logged by the base
 * class when it is constructed.
 */
using System;
using System.Runtime.Serialization;

namespace Autodesk.RevitServer.Enterprise.Common.ClientServer.Helper.Exceptions
{
    public class DataStorageModelCorruptedException : DataStorageException
    {
        public DataStorageModelCorruptedException(string errMsg, Exception innerException)
            : base(errMsg, innerException)
        {
        }

        public DataStorageModelCorruptedException(string errMsg)
            : this(errMsg, null)
        {
        }

        public DataStorageModelCorruptedException()
        {
        }

        protected DataStorageModelCorruptedException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
