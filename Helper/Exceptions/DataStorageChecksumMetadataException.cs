/*
 * Data storage exception for checksum metadata errors, with no members of its own. The
 * message-only constructor chains to the two-argument one with a null inner exception, and the
 * base class logs every instance when it is constructed.
 */
using System;
using System.Runtime.Serialization;

namespace Autodesk.RevitServer.Enterprise.Common.ClientServer.Helper.Exceptions
{
    public class DataStorageChecksumMetadataException : DataStorageException
    {
        public DataStorageChecksumMetadataException(string errMsg, Exception innerException)
            : base(errMsg, innerException)
        {
        }

        public DataStorageChecksumMetadataException(string errMsg)
            : this(errMsg, null)
        {
        }

        public DataStorageChecksumMetadataException()
        {
        }

        protected DataStorageChecksumMetadataException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
