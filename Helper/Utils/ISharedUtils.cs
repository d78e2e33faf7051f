using System;
using System.IO;
using System.Runtime.InteropServices;
using Autodesk.RevitServer.Enterprise.Common.ClientServer.DataContract.Model;

namespace Autodesk.RevitServer.Enterprise.Common.ClientServer.Helper.Utils
{
    /// <summary>
    /// Groups file, folder and path helpers shared by client and server code. The open, create and
    /// delete members retry internally. Callers that add their own retry loops around them multiply
    /// the attempts and the waiting.
    /// </summary>
    public interface ISharedUtils
    {
        /// <summary>
        /// Settable so the path utilities can be supplied from outside. IModelDataVersionManager
        /// exposes the same settable slot, so both objects may need the same instance assigned for
        /// their paths to agree.
        /// </summary>
        IModelPathUtils ModelPathUtils
        {
            set;
            get;
        }

        /// <summary>
        /// Gets a permission folder name for a model.
        /// </summary>
        /// <returns>The permission folder name.</returns>
        string GetModelPermissionsFolderName();

        /// <summary>
        /// Tests if cached model exists
        /// </summary>
        /// <param name="strModelPath">Path of the model</param>
        /// <param name="strModelStoragePath">Out, storage path for the model</param>
        /// <returns>True if cached model exists, false otherwise</returns>
        bool CachedModelExists(string strModelPath, out string strModelStoragePath);

        /// <summary>
        /// Opens file for reading or for reading/writing with retries.
        /// Automatically creates the file for writing (truncates este of file exists, only if bReadOnly==false).
        /// </summary>
        FileStream openFileWithRetry(string filePath, bool bReadOnly);

        /// <summary>
        /// Opens file for reading or for reading/writing with retries.
        /// Automatically creates the file for writing (truncates este of file exists, only if bReadOnly==false).
        /// </summary>
        FileStream openOrCreateFileWithRetry(string filePath, bool bReadOnly);

        /// <summary>
        /// Creates file for writing with retries.
        /// </summary>
        FileStream createFileWithRetry(string filePath);

        /// <summary>
        /// File opening method with specified stream-creation function.
        /// </summary>
        /// <param name="filePath">The full file path.</param>
        /// <param name="bReadOnly">Access for create: read or read-write.</param>
        /// <param name="streamOpenFunc">Stream-creation function.</param>
        /// <typeparam name="T">File stream type.</typeparam>
        /// <returns>Opened file stream for given file.</returns>
        T openFileWithRetry<T>(string filePath, bool bReadOnly, Func<string, FileMode, FileAccess, FileShare, T> streamOpenFunc) where T : FileStream;

        /// <summary>
        /// Creates folder if it doesn't exist.
        /// </summary>
        /// <param name="strFolderPath">Folder path.</param>
        /// <returns>True if the folder was created, False of it already exists.</returns>
        bool createFolder(string strFolderPath);

        /// <summary>
        /// Deleteas the file by retrying the attempt for some timefailure.
        /// Raises eaither FileNotFoundException or UnauthorizedAccessException.
        /// </summary>
        void deleteFileWithRetry(string filePath, int retryCount, int millisecondsRetryInterval);

        /// <summary>
        /// The digest comes back as a string rather than bytes. Two results should therefore be
        /// compared as text and produced by the same implementation, so that formatting such as
        /// letter case matches.
        /// </summary>
        string calculateMD5ChecksumForFile(string strFilename);

        /// <summary>
        /// Dumps all files and folders within a folder.
        /// </summary>
        /// <param name="strFolderPath">The path of the folder to be dumped.</param>
        /// <param name="bRecreate">If the folder will be deleted and recreated.</param>
        bool dumpFolder(string strFolderPath, bool bRecreate);

        /// <summary>
        /// Copies a folder.
        /// </summary>
        /// <param name="strSrcFolderPath">The source folder path.</param>
        /// <param name="strDestFolderPath">The destination folder path.</param>
        /// <param name="bToReplace">If the destination folder should be replaced.</param>
        void copyFolder(string strSrcFolderPath, string strDestFolderPath, bool bToReplace);

        /// <summary>
        /// Creates a backup folder.
        /// </summary>
        string backupFolder(string strFolderPath);

        /// <summary>
        /// Atomically moves or copys a folder and calls a method after the action.
        /// </summary>
        /// <param name="actionOnDest">Callving a method after the action.</param>
        void atomicMoveOrCopyFolder(string strSrcFolderPath, string strDestFolderPath,
            bool bToMove, bool bToReplace, Action actionOnDest);

        /// <summary>
        /// Returns path relative to the base path.
        /// E.g. if basePath == "/folderB" and objectPath == "/folderB/leafA", this function returns "/leafA".
        /// </summary>
        /// <param name="basePath">The base path.</param>
        /// <param name="objectPath">The path of the objec.</param>
        string getRelativePath(string basePath, string objectPath);

        /// <summary>
        /// Checks whether the object path is a child of the base path.
        /// E.g. assume objectPath == "/folderB/leafA/modelC"
        /// if basePath == "/folderB", returns true
        /// if basePath == "/folderB/leafA", returns true
        /// if basePath == "/folderB/leafA/modelC", returns true
        /// if basePath == "/", returns true
        /// if basePath == "/folderD" or any other, returns false
        /// </summary>
        bool IsChildOf(string basePath, string objectPath);

        /// <summary>
        /// This function generates a .rvt file from opening an existing cached model
        /// directory.  It is internally used to serve a request made in
        /// <see cref="Autodesk.RevitServer.Enterprise.Common.ClientServer.DataContract.Model.ModelDataPublisher.ModelSaveToServer"/>
        /// or <see cref="Autodesk.RevitServer.Enterprise.Common.ClientServer.DataContract.Model.ModelDataPublisher.ModelUpdateLatestOnServer(string,bool,System.Guid,System.Guid,long,System.ServiceModel.Channels.Message)"/>.
        /// </summary>
        /// <param name="strModelDataPath">The cached model directory path</param>
        /// <param name="strRvtFilePath">filename where to store the .rvt unpacked content</param>
        /// <param name="bCreateLocal">True for models new or same version</param>
        /// <param name="bOverwrite">True to overwrite eventual existing .rvt content</param>
        /// <param name="centralIdentity">In case of new local, ID of the central to which to connect</param>
        /// <param name="centralModelFullPath">In case of new local, path of the central to which to connect</param>
        bool GenerateRvtFileFromModelDataFolder(string strModelDataPath, DataFormatVersion dataFormatVersion, string strRvtFilePath,
            bool bCreateLocal, bool bOverwrite, ModelIdentity centralIdentity, string centralModelFullPath);

        /// <summary>
        /// This function calls the above with default parameters
        /// </summary>
        /// <param name="strModelPath">The cached model directory path</param>
        /// <param name="bCreateLocal">True for models new or same version</param>
        bool GenerateRvtFileFromModelFolder(string strModelPath, string strRvtFilePath, bool bCreateLocal);

        /// <summary>
        /// Gets model name from model path
        /// </summary>
        /// <param name="strModelPath">Given model path</param>
        /// <returns>Model name</returns>
        string GetModelNameFromModelPath(string strModelPath);

        /// <summary>
        /// GenerateRvtFileFromModelFolder takes no DataFormatVersion, while
        /// GenerateRvtFileFromModelDataFolder requires one. This member supplies that version for a
        /// given model path.
        /// </summary>
        DataFormatVersion GetModelDataFormatVersion(string modelPath);

        /// <summary>
        /// Gets the storageName using the modelName.
        /// </summary>
        /// <returns>The storage name.</returns>
        string GetStorageNameUsingModelName(string strModelName);

        /// <summary>
        /// Determine whether the host names are the equal
        /// </summary>
        bool areSameHost(string leftHostName, string rightHostName);

        /// <summary>
        /// Gets the free disk space on the given path. If path is invalid exception is thrown.
        /// </summary>
        /// <param name="path">A UNC path.</param>
        /// <returns>The available free disk space in bytes.</returns>
        long getAvailableFreeDiskSpace(string path);
    }
}
