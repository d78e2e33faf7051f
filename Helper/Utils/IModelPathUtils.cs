using System.Collections;

namespace Autodesk.RevitServer.Enterprise.Common.ClientServer.Helper.Utils
{
    /// <summary>
    /// Provides utilities for the generation of path for a file given its name, or 
    /// generation of certain path for a file or folder used for internal storage, etc
    /// </summary>
    public interface IModelPathUtils
    {
        /// <summary>
        /// Settable so the storage settings can be supplied after construction.
        /// GetDefaultStoragePath reads LocalCachePath from these settings, so they must be assigned
        /// before that call. Path results built from the default storage path depend on them as
        /// well.
        /// </summary>
        Autodesk.RevitServer.Enterprise.Common.ClientServer.Helper.Settings.IDataStorageServiceSettings DataStorageServiceSettings { get; set; }

        /// <summary>
        /// Gets LocalCachePath path from DataStorageServiceSettings
        /// </summary>
        /// <returns>LocalCachePath path</returns>
        string GetDefaultStoragePath();

        /// <summary>
        /// Gets storage path for a folder relative.  Only works for folders like "folderA"
        /// </summary>
        /// <param name="strFolderPath">Folder name</param>
        /// <returns>Storage path for a folder</returns>
        string GetFolderStoragePathUsingFolderPath(string strFolderPath);

        /// <summary>
        /// Gets maximum length of a model path
        /// </summary>
        /// <returns>Maximum length of a model path</returns>
        int GetMaxModelPathLength();

        /// <summary>
        /// Gets pieces of maximum lengths that construct max length of a model path
        /// </summary>
        /// <param name="defaultStoragePathLength">defaultStoragePathLength</param>
        /// <param name="foldersLength">foldersLength</param>
        /// <param name="modelNameLength">modelNameLength</param>
        /// <param name="modelExtensionLength">modelExtensionLength</param>
        /// <param name="modelFilesLength">modelFilesLength</param>
        void GetMaxPathLengths(out int defaultStoragePathLength, out int foldersLength,
            out int modelNameLength, out int modelExtensionLength, out int modelFilesLength);

        /// <summary>
        /// Extracts the model data path from model path.
        /// Strip the first component to support the following scenarios:
        ///     path = "modelA".  Return: ""
        ///     path = "/modelA".  Return: ""
        ///     path = "/folderA/modelA".  Return: "folderA/".
        /// </summary>
        /// <param name="strModelPath">The given model path</param>
        /// <returns>The model data path</returns>
        string GetModelDataPathUsingModelPath(string strModelPath);

        /// <summary>
        /// Extracts the model data path from model storage path.
        /// Strip the first two components to support the following scenarios:
        ///     storage path = "StorageA/modelA".  Return: ""
        ///     storage path = "StorageA/folderA/modelA".  Return: "folderA/"
        /// </summary>
        /// <param name="strModelStoragePath">The given model path</param>
        /// <returns>The model data path</returns>
        string GetModelDataPathUsingModelStoragePath(string strModelStoragePath);

        /// <summary>
        /// Extracts per-model directory path from per-model data path
        /// Strip the first component to support the following scenarios:
        ///     path = ".ModelData/modelA".  Return: modelA
        ///     path = "/LocalStorage/.ModelData/folderA/modelA".  Return: "folderA/modelA"
        ///     path = ".Versions/t23alpxb.c48.xml".  Return: t23alpxb.c48.xml
        ///     
        ///     path = "modelA.lock".  Return: modelA
        /// </summary>
        /// <param name="strModelPath">The given model path</param>
        /// <param name="strSubFolderPath">The given subfolder path</param>
        /// <returns>Extracts per-model directory path from per-model data path</returns>
        string GetModelNameAndSubfolderPathFromModelDataPath(string strModelPath, out string strSubFolderPath);

        /// <summary>
        /// Extracts the model path from relative model name 
        /// for the following scenarios:
        ///     name = "modelA.rvt".  Return: "/modelA.rvt"
        ///     name = "/modelA.rvt".  Return: "/modelA.rvt"
        ///     name = "folderA/modelA.rvt"     Return: "/folderA/modelA.rvt"
        ///     name = "/folderA/modelA.rvt"    Return: "/folderA/modelA.rvt"
        /// </summary>
        string GetModelPathUsingModelName(string strModelName);

        /// <summary>
        /// Extracts the model storage path from model path.
        /// Assume path starts with storage name, e.g: "StorageA/folderB/modelC"
        ///     path = "StorageA/modelA"                storage path = "StorageA/modelA"
        ///     path = "StorageA/folderA/modelA"        storage path = "StorageA/folderA/modelA"
        /// </summary>
        /// <param name="strModelPath">The given model path</param>
        /// <returns>The model storage path</returns>
        string GetModelStoragePathUsingModelPath(string strModelPath);

        /// <summary>
        /// Extracts the storage path from storage name
        /// </summary>
        /// <param name="strStorageName">Storage name</param>
        /// <returns>Storage path</returns>
        string GetStoragePathUsingStorageName(string strStorageName);

        /// <summary>
        /// Extracts model name from model data path
        /// </summary>
        string GetModelNameFromModelDataFilePath(string modelDataFilePath);

        /// <summary>
        /// Gets the model GUID (as string) from model GUID cache data file path
        /// </summary>
        string GetModelGUIDFromModelCacheDataFilePath(string modelCacheDataFilePath);

        /// <summary>
        /// Starts from a model path. The next member reaches the same kind of file from a storage
        /// path instead. As GetModelStoragePathUsingModelPath shows, a storage path begins with the
        /// storage name, so the two inputs are not interchangeable.
        /// </summary>
        string GetModelIdentificationFilePathUsingModelPath(string strModelPath);

        string GetModelIdentificationFilePathUsingModelStoragePath(string strModelStoragePath);

        /// <summary>
        /// Reads the model identity back out of a relative stream path. The same relative form is
        /// the input of
        /// GetStreamStoragePathWithModelIdentityFromRelativeStreamPathWithModelIdentity and
        /// GetStreamStoragePathFromRelativeStreamPathWithModelIdentiyAndModelPath. A value from
        /// GetRelativeStreamPathWithModelIdentityFromModelIdentityAndStreamFileName has that same
        /// form.
        /// </summary>
        Autodesk.RevitServer.Enterprise.Common.ClientServer.DataContract.Model.ModelIdentity GetModelIdentityFromRelativeStreamPathWithModelIdentity(string strRelativeStreamPathWithModelIdentiy);

        /// <summary>
        /// Turns a storage-rooted stream path into the relative form. The next member converts in
        /// the opposite direction, so code that stores one form and reads the other should go
        /// through this pair.
        /// </summary>
        string GetRelativeStreamPathWithModelIdentityFromStreamStoragePathWithModelIdentity(string strStreamStoragePathWithModelIdentity);

        string GetStreamStoragePathWithModelIdentityFromRelativeStreamPathWithModelIdentity(string strRelativeStreamPathWithModelIdentiy);

        /// <summary>
        /// Gets the relative model storage path from model identity
        /// </summary>
        /// <param name="modelIdentity">Model identity</param>
        /// <returns>The relative model storage path from model identity</returns>
        string GetModelStoragePathUsingModelIdentity(Autodesk.RevitServer.Enterprise.Common.ClientServer.DataContract.Model.ModelIdentity modelIdentity);

        /// <summary>
        /// Builds the relative form from its two parts: a model identity and a stream file name.
        /// </summary>
        string GetRelativeStreamPathWithModelIdentityFromModelIdentityAndStreamFileName(Autodesk.RevitServer.Enterprise.Common.ClientServer.DataContract.Model.ModelIdentity modelIdentity, string fileName);

        /// <summary>
        /// Unlike the identity-only conversion above, this also takes a model path alongside the
        /// relative stream path.
        /// </summary>
        string GetStreamStoragePathFromRelativeStreamPathWithModelIdentiyAndModelPath(string strRelativeStreamPathWithModelIdentiy, string strModelPath);

        /// <summary>
        /// Takes no model identity, only a model path and a file name.
        /// </summary>
        string GetStreamStoragePath(string strModelPath, string strFileName);

        /// <summary>
        /// Gets the list of cached model data folders.
        /// </summary>
        /// <param name="cachedModelDataFolderList">Returns the list of cached model folders.</param>
        /// <param name="localCachePath">Model DataStorageServiceSettings Cache Path folder</param>
        bool GetListOfCachedModelDataFolders(out System.Collections.ArrayList cachedModelDataFolderList,
            string localCachePath);

        /// <summary>
        /// Gets the element stream name.
        /// </summary>
        string GetElementStreamName();

        /// <summary>
        /// Gets all the directories in the path recursively.
        /// </summary>
        /// <param name="strDir">The root direcotry.</param>
        System.Collections.Generic.List<string> GetDirectoriesRecursively(string strDir);

        /// <summary>
        /// Checks whether the given directory is a cacehd model folder or not.
        /// </summary>
        bool IsCachedModelFolder(string strDir);

        /// <summary>
        /// Returns the model path (which can be get from). Strips off metadata file name and .lock extension.
        /// </summary>
        string GetModelPathFromModelLockDBPath(string modelLockDBPath);

        /// <summary>
        /// Gets full path to the model from full path to model storage 
        /// </summary>
        string GetModelPathFromModelStoragePath(string modelStoragePath);

        /// <summary>
        /// Gets full model path to the parent folder, as per relative model path.
        /// Returned path is postfixed with '/', except for the root folder (model path "/")
        /// E.g. 
        ///     for relativeModelPath == "/modelA", parent folder path is "/"
        ///     for relativeModelPath == "/folderA/modelA", parent folder path is "/folderA/" 
        /// </summary>
        string GetRelativeModelPathParentFolder(string relativeModelPath);
    }
}
