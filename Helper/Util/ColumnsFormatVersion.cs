using Autodesk.RevitServer.Enterprise.Common.ClientServer.DataContract.Model;

namespace Autodesk.RevitServer.Enterprise.Common.ClientServer.Helper.Util
{
    /// <summary>
    /// The permissions format from which the request tables have the 2013 columns (readable element info).
    /// </summary>
    public static class ColumnsFormatVersion
    {
        /// <summary>
        /// Request formats at or above this version carry the 2013 columns; lower versions do not.
        /// </summary>
        public const PermissionsFormatVersion Release2013 = PermissionsFormatVersion.Version_0_2;
    }
}
