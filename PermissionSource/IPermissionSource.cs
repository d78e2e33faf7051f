using System.Transactions;
using Autodesk.RevitServer.Enterprise.Common.ClientServer.DataContract.Model;

namespace Autodesk.RevitServer.Enterprise.Common.ClientServer.PermissionSource
{
    /// <summary>
    /// Selects how openPermissionSource treats the source at sourcePath. It is passed together with
    /// the format version and the read-only flag on both open overloads.
    /// </summary>
    public enum SourceOption
    {
        /// <summary>
        /// As the first member this is value 0, so it is what default(SourceOption) or an
        /// unassigned SourceOption field holds.
        /// </summary>
        OpenOrCreate,
        Open,
        /// <summary>
        /// Members take their values from declaration order. New members belong at the end, because
        /// moving one renumbers every member after it.
        /// </summary>
        CreateNew,
    }

    /// <summary>
    /// An interface to describe the operations to permissions records based on different media/places.
    /// </summary>
    public interface IPermissionSource
    {
        /// <summary>
        /// Open the permission source.
        /// </summary>
        /// <param name="sourcePath">The name or path of the permission source.</param>
        /// <param name="bReadOnly">If use read only mode to open the source. It's useful when open an archived source.</param>
        /// <param name="formatVersion">The permissions format version</param>
        void openPermissionSource(string sourcePath, PermissionsFormatVersion formatVersion, SourceOption sourceOption, bool bReadOnly);

        /// <summary>
        /// Open the permission source in a transation.
        /// </summary>
        /// <param name="sourcePath">The name or path of the permission source.</param>
        /// <param name="bReadOnly">If use read only mode to open the source. It's useful when open an archived source.</param>
        /// <param name="formatVersion">The permissions format version</param>
        /// <param name="transaction">The db transation</param>
        void openPermissionSource(string sourcePath, PermissionsFormatVersion formatVersion, SourceOption sourceOption, bool bReadOnly, Transaction transaction);

        /// <summary>
        /// Close permission source.
        /// </summary>
        void closePermissionSource();

        /// <summary>
        /// Check if the source is opened.
        /// </summary>
        bool IsOpened { get; }

        /// <summary>
        /// Check the opened source is read only.
        /// </summary>
        bool IsReadOnly { get; }

        /// <summary>
        /// Check if the file is empty.
        /// </summary>
        bool IsEmpty { get; }

        /// <summary>
        /// Get the source path.
        /// </summary>
        string SourcePath { get; }

        /// <summary>
        /// Get the source encoding.
        /// </summary>
        System.Text.Encoding Encoding { get; }

        /// <summary>
        /// Get the permission source's format version.
        /// </summary>
        PermissionsFormatVersion FormatVersion { get; }
    }
}
