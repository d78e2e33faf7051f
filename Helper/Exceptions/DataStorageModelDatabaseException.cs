/*
 * Exception for failures of the model database in data storage; it adds no members to
 * DataStorageException, and each constructor forwards to the base, the protected one restoring an
 * instance from serialized data.
 */
using System;
using System.Runtime.Serialization;

namespace Autodesk.RevitServer.Enterprise.Common.ClientServer.Helper.Exceptions
{
    public class DataStorageModelDatabaseException : DataStorageException
    {
        public DataStorageModelDatabaseException(string errMsg, Exception innerException)
            : base(errMsg, innerException)
        {
        }

        public DataStorageModelDatabaseException(string errMsg)
            : this(errMsg, null)
        {
        }

        public DataStorageModelDatabaseException()
        {
        }

        protected DataStorageModelDatabaseException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
