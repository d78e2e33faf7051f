/*
 * Holds string and integer constants for names, file extensions, scheme prefixes and a path length
 * limit. Two of them, the roles environment variable and the application pool user name, are
 * concatenated with REVITSERVER_VERSION at compile time, so changing that one value changes both;
 * as const fields, their values are also copied into any other assembly that reads them when it is
 * compiled.
 */
namespace Autodesk.RevitServer.Enterprise.Common.ClientServer.Helper
{
    public class SharedConstants
    {
        public const string REVITSERVER_VERSION = "2015";

        public const string gstrHttpSchemePrefix = "http://";
        
        public const string gstrNetTcpSchemePrefix = "net.tcp://";

        public const string gstrCentralFolderRvtExt = ".rvt";

        public const string BindingNameTcpStreaming = "TcpStreaming";

        public const string BindingNameFastResponse = "FastResponse";

        public const string BindingNameTcpNonStreaming = "PermissionsCentralWebService_NetTcpBinding";

        public const string CompressedFileExtension = ".gz";

        public const string ElementPermissionsTempFilePrefix = "ElementPermissions";

        /// <summary>
        /// With REVITSERVER_VERSION set to "2015", this evaluates to "RSROLE2015".
        /// </summary>
        public const string RevitServerRolesEnvironmentVariable = "RSROLE" + REVITSERVER_VERSION;

        /// <summary>
        /// The doubled backslash is a C# escape, so the resulting string holds a single backslash:
        /// IIS APPPOOL\RevitServerAppPool2015.
        /// </summary>
        public const string AppPoolUserName = "IIS APPPOOL\\RevitServerAppPool" + REVITSERVER_VERSION;

        public const string RevitProcessName = "Revit";

        public const string modelDataFolderName = "Data";

        public const string RevitModelIdentificationFile = "Model.rvt";

        public const string ModelServiceName = "ModelService";

        public const string DownloadServiceName = "IFileDownloadService";

        public const string FilesServiceName = "IFilesService";

        public const string UploadServiceName = "IFileUploadService";

        public const string NonElementStreamFileExtension = ".dat";

        public const string ElementStreamFileExtension = ".rws";

        public const string ChunkFileExtension = ".chk";

        public const string PermssionsDataFileExtension = ".psd";
        
        public const int MAX_PATH = 260;

        public const string MirroredPermFolderName = "MirroredPermissions";

        public const string LoadBalancerInitials = "revitserver-stag-vpc";

        public const string LoadBalancerIncomingPortForTCP = "2112";

        public const string NodeInfoManagerName = "NodeInfoManager";

        public const string UnknownUserName = "Unknown";
    }
}
