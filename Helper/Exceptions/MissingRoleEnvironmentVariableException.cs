/*
 * Data storage exception for a missing role environment variable. It defines only constructors,
 * and they forward to DataStorageException, which logs the instance on creation; the message-only
 * form supplies a null inner exception.
 */
using System;
using System.Runtime.Serialization;

namespace Autodesk.RevitServer.Enterprise.Common.ClientServer.Helper.Exceptions
{
    public class MissingRoleEnvironmentVariableException : DataStorageException
    {
        public MissingRoleEnvironmentVariableException(string errMsg, Exception innerException)
            : base(errMsg, innerException)
        {
        }

        public MissingRoleEnvironmentVariableException(string errMsg)
            : this(errMsg, null)
        {
        }

        public MissingRoleEnvironmentVariableException()
        {
        }

        protected MissingRoleEnvironmentVariableException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
