/*
 * Data storage exception for an aborted data lock. Each constructor forwards to the matching
 * DataStorageException constructor, so every instance is logged when created, and the
 * serialization constructor lets it be deserialized.
 */
using System;
using System.Runtime.Serialization;

namespace Autodesk.RevitServer.Enterprise.Common.ClientServer.Helper.Exceptions
{
    [Serializable]
    public class DataStorageDataLockAbortedException : DataStorageException
    {
        public DataStorageDataLockAbortedException()
        { }

        public DataStorageDataLockAbortedException(string message)
            : base(message)
        { }

        public DataStorageDataLockAbortedException(string message, Exception innerException)
            : base(message, innerException)
        { }

        protected DataStorageDataLockAbortedException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        { }
    }
}
