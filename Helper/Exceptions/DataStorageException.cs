/*
 * Abstract base for the data storage exceptions. Every constructor, including the deserialization
 * one, passes the new instance to LogUtils.LogMessage, so an error entry is logged as soon as an
 * exception object is created, whether or not it is ever thrown.
 */
using System;
using System.Runtime.Serialization;
using Autodesk.RevitServer.Enterprise.Common.ClientServer.Helper.Logging;


namespace Autodesk.RevitServer.Enterprise.Common.ClientServer.Helper.Exceptions
{
    /// <summary>
    /// Base Exception class for data storage service
    /// </summary>
    public abstract class DataStorageException : Exception
    {
        public DataStorageException(string errMsg)
            : base(errMsg, null)
        {
            // The instance has not been thrown yet, so its StackTrace is empty and LogUtils
            // records the stack of the constructing code instead.
            LogUtils.LogMessage(this);
        }

        public DataStorageException(string errMsg, Exception innerException)
            : base(errMsg, innerException)
        {
            LogUtils.LogMessage(this);
        }

        public DataStorageException()
        {
            LogUtils.LogMessage(this);
        }

        protected DataStorageException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
            LogUtils.LogMessage(this);
        }
    }
}
