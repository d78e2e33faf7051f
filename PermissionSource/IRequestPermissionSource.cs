using Autodesk.RevitServer.Enterprise.Common.ClientServer.DataContract.Model;

namespace Autodesk.RevitServer.Enterprise.Common.ClientServer.PermissionSource
{
    /// <summary>
    /// An interface to operate permission requests source.
    /// </summary>
    public interface IRequestPermissionSource : IPermissionSource
    {
        /// <summary>
        /// Retrieve all permission requests from opened source.
        /// </summary>
        /// <param name="requestsPack">The read out permission requests records.</param>
        /// <returns>The number of all permission requests in the source.</returns>
        int readAll(RequestsPack requestsPack);

        /// <summary>
        /// Write requests into source.
        /// </summary>
        /// <param name="requestsPack">The to-write requests.</param>
        void writeAll(RequestsPack requestsPack);

        /// <summary>
        /// Append new permission requests into source.
        /// </summary>
        /// <param name="requestsPackToWrite">To-append requests.</param>
        bool appendRequests(RequestsPack requestsPackToWrite);
    }
}
