using System;
using System.Runtime.Serialization;
using Autodesk.RevitServer.Enterprise.Common.ClientServer.Helper.Exceptions;

namespace Autodesk.RevitServer.Enterprise.Common.ClientServer.PermissionSource.Exceptions
{
    /// <summary>
    /// The base class of all Permission source related's exceptions.
    /// </summary>
    [Serializable]
    public class PermissionSourceException : DataStorageException
    {
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="permSrcPath">the path of the file</param>
        /// <param name="errMsg">the error message</param>
        public PermissionSourceException(String permSrcPath, String errMsg)
            : base(errMsg)
        {
            // The path is kept apart from Message, so callers can read it through
            // PermissionSourcePath and ToString can show it.
            mPermSrcPath = permSrcPath;
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="permSrcPath">the path of the file</param>
        /// <param name="innerException">the inner exception</param>
        public PermissionSourceException(String permSrcPath, Exception innerException)
            : base(innerException.Message, innerException)
        {
            // Message is taken from innerException, so innerException must not be null: a null
            // argument throws NullReferenceException before this body runs.
            mPermSrcPath = permSrcPath;
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="permSrcPath">the path of the file</param>
        /// <param name="errMsg">the error message</param>
        /// <param name="innerException">the inner exception</param>
        protected PermissionSourceException(String permSrcPath, String errMsg, Exception innerException)
            : base(errMsg, innerException)
        {
            mPermSrcPath = permSrcPath;
        }

        /// <summary>
        /// This constructor and the message-only one below leave mPermSrcPath null. String.Format
        /// then prints nothing after "FilePath: ".
        /// </summary>
        public PermissionSourceException()
        {
        }

        public PermissionSourceException(string message)
            : base(message)
        {
        }

        /// <summary>
        /// The key "PermissionSourcePath" must match the one written in GetObjectData. Renaming
        /// either side breaks deserialization of exceptions serialized under the old key.
        /// </summary>
        protected PermissionSourceException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
            mPermSrcPath = info.GetString("PermissionSourcePath");
        }

        /// <summary>
        /// The base data is written first and the path is added under the same key the
        /// serialization constructor reads. Subclasses add no fields, so they inherit this method
        /// unchanged.
        /// </summary>
        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
            info.AddValue("PermissionSourcePath", mPermSrcPath);
        }

        /// <summary>
        /// The property to denote the path of the file
        /// </summary>
        public String PermissionSourcePath
        {
            get { return mPermSrcPath; }
        }

        /// <summary>
        /// String of the exception
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            // This replaces Exception.ToString, so the output carries only the path and the
            // message, with no type name, inner exception or stack trace.
            return String.Format("FilePath: {0}, ErrMsg: {1}", mPermSrcPath, Message);
        }

        /// <summary>
        /// The path of the file
        /// </summary>
        protected String mPermSrcPath;
    }

    /// <summary>
    /// Permission source's corruption exception
    /// </summary>
    [Serializable]
    public class PermissionSourceCorruptionException : PermissionSourceException
    {
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="permSrcPath">the path of the file</param>
        public PermissionSourceCorruptionException(String permSrcPath)
            : base(permSrcPath, "PermissionSourceCorruptionException")
        {
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="permSrcPath">the path of the file</param>
        /// <param name="errMsg">the error message</param>
        public PermissionSourceCorruptionException(String permSrcPath, String errMsg)
            : base(permSrcPath, errMsg)
        {
        }

        /// <summary>
        /// The subclasses below repeat one pattern. The single-path constructor uses the class name
        /// as the message, the path-and-message pair forwards both, and the remaining constructors
        /// follow the standard exception set.
        /// </summary>
        public PermissionSourceCorruptionException()
        {
        }

        /// <summary>
        /// The path argument is passed as null, so PermissionSourcePath is null for exceptions
        /// built this way.
        /// </summary>
        public PermissionSourceCorruptionException(string message, Exception innerException)
            : base(null, message, innerException)
        {
        }

        /// <summary>
        /// This is needed for the [Serializable] type to round-trip. The path is restored by the
        /// base constructor, so nothing is read here.
        /// </summary>
        protected PermissionSourceCorruptionException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }

    /// <summary>
    /// Permission source's create failed exception
    /// </summary>
    [Serializable]
    public class PermissionSourceCreateFailedException : PermissionSourceException
    {
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="permSrcPath">the path of the file</param>
        public PermissionSourceCreateFailedException(String permSrcPath)
            : base(permSrcPath, "PermissionSourceCreateFailedException")
        { }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="permSrcPath">the path of the file</param>
        /// <param name="errMsg">the error message</param>
        public PermissionSourceCreateFailedException(String permSrcPath, String errMsg)
            : base(permSrcPath, errMsg)
        { }

        public PermissionSourceCreateFailedException()
        {
        }

        public PermissionSourceCreateFailedException(string message, Exception innerException)
            : base(null, message, innerException)
        {
        }

        protected PermissionSourceCreateFailedException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }

    /// <summary>
    /// Permission source's has-opened exception
    /// </summary>
    [Serializable]
    public class PermissionSourceHasOpenedException : PermissionSourceException
    {
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="permSrcPath">the path of the file</param>
        public PermissionSourceHasOpenedException(String permSrcPath)
            : base(permSrcPath, "PermissionSourceHasOpenedException")
        { }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="permSrcPath">the path of the file</param>
        /// <param name="errMsg">the error message</param>
        public PermissionSourceHasOpenedException(String permSrcPath, String errMsg)
            : base(permSrcPath, errMsg)
        { }

        public PermissionSourceHasOpenedException()
        {
        }

        public PermissionSourceHasOpenedException(string message, Exception innerException)
            : base(null, message, innerException)
        {
        }

        protected PermissionSourceHasOpenedException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }

    /// <summary>
    /// Permission source's not found exception
    /// </summary>
    [Serializable]
    public class PermissionSourceNotFoundException : PermissionSourceException
    {
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="permSrcPath">the path of the file</param>
        public PermissionSourceNotFoundException(String permSrcPath)
            : base(permSrcPath, "PermissionSourceNotFoundException")
        { }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="permSrcPath">the path of the file</param>
        /// <param name="errMsg">the error message</param>
        public PermissionSourceNotFoundException(String permSrcPath, String errMsg)
            : base(permSrcPath, errMsg)
        { }

        public PermissionSourceNotFoundException()
        {
        }

        public PermissionSourceNotFoundException(string message, Exception innerException)
            : base(null, message, innerException)
        {
        }

        protected PermissionSourceNotFoundException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }

    /// <summary>
    /// Permission source's not-opened exception
    /// </summary>
    [Serializable]
    public class PermissionSourceNotOpenedException : PermissionSourceException
    {
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="permSrcPath">the path of the file</param>
        public PermissionSourceNotOpenedException(String permSrcPath)
            : base(permSrcPath, "PermissionSourceNotOpenedException")
        { }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="permSrcPath">the path of the file</param>
        /// <param name="errMsg">the error message</param>
        public PermissionSourceNotOpenedException(String permSrcPath, String errMsg)
            : base(permSrcPath, errMsg)
        { }

        public PermissionSourceNotOpenedException()
        {
        }

        public PermissionSourceNotOpenedException(string message, Exception innerException)
            : base(null, message, innerException)
        {
        }

        protected PermissionSourceNotOpenedException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }

    /// <summary>
    /// Permission source's open failed exception
    /// </summary>
    [Serializable]
    public class PermissionSourceOpenFailedException : PermissionSourceException
    {
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="permSrcPath">the path of the file</param>
        public PermissionSourceOpenFailedException(String permSrcPath)
            : base(permSrcPath, "PermissionSourceOpenFailedException")
        { }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="permSrcPath">the path of the file</param>
        /// <param name="errMsg">the error message</param>
        public PermissionSourceOpenFailedException(String permSrcPath, String errMsg)
            : base(permSrcPath, errMsg)
        { }

        public PermissionSourceOpenFailedException()
        {
        }

        public PermissionSourceOpenFailedException(string message, Exception innerException)
            : base(null, message, innerException)
        {
        }

        protected PermissionSourceOpenFailedException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }

    /// <summary>
    /// Permission source's out-of-lock exception
    /// </summary>
    [Serializable]
    public class PermissionSourceOutOfLockException : PermissionSourceException
    {
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="permSrcPath">the path of the file</param>
        public PermissionSourceOutOfLockException(String permSrcPath)
            : base(permSrcPath, "PermissionSourceOutOfLockException")
        { }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="permSrcPath">the path of the file</param>
        /// <param name="errMsg">the error message</param>
        public PermissionSourceOutOfLockException(String permSrcPath, String errMsg)
            : base(permSrcPath, errMsg)
        { }

        public PermissionSourceOutOfLockException()
        {
        }

        public PermissionSourceOutOfLockException(string message, Exception innerException)
            : base(null, message, innerException)
        {
        }

        protected PermissionSourceOutOfLockException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }

    /// <summary>
    /// permission source's read failed exception
    /// </summary>
    [Serializable]
    internal class PermissionSourceReadFailedException : PermissionSourceException
    {
        /// <summary>
        /// The message comes from innerException.Message, so innerException must not be null. This
        /// type is internal, so code outside the assembly can only catch it as
        /// PermissionSourceException.
        /// </summary>
        public PermissionSourceReadFailedException(String permSrcPath, Exception innerException)
            : base(permSrcPath, innerException)
        { }

        public PermissionSourceReadFailedException()
        { }

        public PermissionSourceReadFailedException(string message) : base(message)
        { }

        protected PermissionSourceReadFailedException(SerializationInfo info, StreamingContext context) : base(info, context)
        { }
    }

    /// <summary>
    /// Permission source's write failed exception
    /// </summary>
    [Serializable]
    internal class PermissionSourceWriteFailedException : PermissionSourceException
    {
        /// <summary>
        /// The message comes from innerException.Message, so innerException must not be null. Like
        /// the read-failed type, it is visible outside the assembly only as
        /// PermissionSourceException.
        /// </summary>
        public PermissionSourceWriteFailedException(String permSrcPath, Exception innerException)
            : base(permSrcPath, innerException)
        { }

        public PermissionSourceWriteFailedException()
        { }

        public PermissionSourceWriteFailedException(string message)
            : base(message)
        { }

        protected PermissionSourceWriteFailedException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        { }
    }
}
