using System;
using System.Runtime.Serialization;

namespace Autodesk.RevitServer.Enterprise.Common.ClientServer.Helper.Exceptions
{
    public class DataDtorageModelDatabaseException : DataStorageException
    {
        public DataDtorageModelDatabaseException(string errMsg, Exception innerException)
            : base(errMsg, innerException)
        {
        }

        public DataDtorageModelDatabaseException(string errMsg)
            : this(errMsg, null)
        {
        }

        public DataDtorageModelDatabaseException()
        {
        }

        protected DataDtorageModelDatabaseException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
