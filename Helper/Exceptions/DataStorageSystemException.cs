/*
 * General data storage system exception with no members of its own. The message-only constructor
 * chains with a null inner exception, and the base class logs each instance when it is created.
 */
using System;
using System.Runtime.Serialization;

namespace Autodesk.RevitServer.Enterprise.Common.ClientServer.Helper.Exceptions
{
    public class DataStorageSystemException : DataStorageException
    {
        public DataStorageSystemException(string errMsg, Exception innerException)
            : base(errMsg, innerException)
        {
        }

        public DataStorageSystemException(string errMsg)
            : this(errMsg, null)
        {
        }

        public DataStorageSystemException()
        {
        }

        protected DataStorageSystemException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
