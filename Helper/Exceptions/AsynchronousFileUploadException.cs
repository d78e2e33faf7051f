/*
 * Exception for asynchronous file upload failures in data storage. It adds no members and passes
 * message, inner exception and serialization data to DataStorageException, which logs each
 * instance as it is created.
 */
using System;
using System.Runtime.Serialization;

namespace Autodesk.RevitServer.Enterprise.Common.ClientServer.Helper.Exceptions
{
    [Serializable]
    public class AsynchronousFileUploadException : DataStorageException
    {
        public AsynchronousFileUploadException()
        { }

        public AsynchronousFileUploadException(string errMsg)
            : base(errMsg)
        { }

        public AsynchronousFileUploadException(string errMsg, Exception innerException)
            : base(errMsg, innerException)
        { }

        protected AsynchronousFileUploadException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        { }
    }
}
