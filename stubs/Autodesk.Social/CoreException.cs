// Stand-in for the Autodesk Social Core framework (Autodesk.Social.Core.CoreException), which is not part of this project.
using System;

namespace Autodesk.Social.Core
{
    public class CoreException : Exception
    {
        public CoreException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        /// <summary>
        /// Always throws: the given exception wrapped in a CoreException (a CoreException itself is rethrown as it is).
        /// </summary>
        public static void WrapAndRethrowException(Exception e)
        {
            CoreException coreException = e as CoreException;
            if (coreException != null)
            {
                throw coreException;
            }
            throw new CoreException(e.Message, e);
        }
    }
}
