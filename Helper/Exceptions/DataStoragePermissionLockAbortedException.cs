/*
 * Data storage exception for an aborted permission lock. Its four constructors forward directly to
 * DataStorageException, so each instance is logged on creation, and the protected one restores a
 * serialized instance.
 */
using System;
using System.Runtime.Serialization;

namespace Autodesk.RevitServer.Enterprise.Common.ClientServer.Helper.Exceptions
{
    [Serializable]
    public class DataStoragePermissionLockAbortedException : DataStorageException
    {
        public DataStoragePermissionLockAbortedException()
        { }

        public DataStoragePermissionLockAbortedException(string message)
            : base(message)
        { }

        public DataStoragePermissionLockAbortedException(string message, Exception innerException)
            : base(message, innerException)
        { }

        protected DataStoragePermissionLockAbortedException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        { }
    }
}
