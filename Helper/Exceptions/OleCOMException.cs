/*
 * Wraps a COMException together with a caller-supplied name. The wrapped exception becomes
 * InnerException and supplies ErrorCode, and Message appends the name and that code to the base
 * message.
 */
using System.Runtime.InteropServices;

namespace Autodesk.RevitServer.Enterprise.Common.ClientServer.Helper.Exceptions
{
    public class OleCOMException : COMException
    {
        public OleCOMException(string name, COMException comException)
            : base(comException.Message, comException)
        {
            Name = name;
        }

        /// <summary>
        /// With name "Save", message "Write failed", and a COM error whose message is "Fault" and
        /// whose code is 5, Message reads "Write failed : Fault ; Name : Save; Error Code : 5".
        /// </summary>
        public OleCOMException(string name, string message, COMException comException)
            : base(message + " : " + comException.Message, comException)
        {
            Name = name;
        }

        public string Name = string.Empty;

        public override int ErrorCode
        {
            // The cast relies on InnerException being the COMException given to a constructor,
            // which both constructors set.
            get { return ((COMException)InnerException).ErrorCode; }
        }

        public override string Message
        {
            get
            {
                return string.Format("{0} ; Name : {1}; Error Code : {2}", base.Message, Name, ErrorCode);
            }
        }
    }
}
