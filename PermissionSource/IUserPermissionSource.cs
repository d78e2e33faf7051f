using Autodesk.RevitServer.Enterprise.Common.ClientServer.DataContract.Model;

namespace Autodesk.RevitServer.Enterprise.Common.ClientServer.PermissionSource
{
    /// <summary>
    /// Interface for user permission source.
    /// </summary>
    public interface IUserPermissionSource : IPermissionSource
    {
        /// <summary>
        /// Read up to date UserTable from user permission source.
        /// </summary>
        /// <param name="userTable">The returned up to date UserTable.</param>
        void readUserTable(out UserTable userTable);

        /// <summary>
        /// Write UserTable back to user permission source.
        /// </summary>
        /// <param name="toWriteUserTable">The UserTable to write.</param>
        void writeUserTable(UserTable toWriteUserTable);

        /// <summary>
        /// Write un-redundant user name entry into user permission source.
        /// </summary>
        /// <param name="toWriteUserName">To be appended user name into user permission source.</param>
        /// <returns>True on success, false on failure.</returns>
        bool appendUserName(UserName toWriteUserName);
    }
}
