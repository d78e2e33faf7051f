/*
 * Converts between model paths, storage folders, stream file paths, lock database paths and the
 * model-identity form of stream paths. Input paths are split on both '/' and '\' with empty parts
 * dropped, so leading, trailing and doubled separators do not matter. Model paths are rejoined
 * with '/', while file-system paths are built with Path.Combine. The first component of a model
 * path picks its storage through DataStorageServiceSettings, which must be set before any method
 * that reaches it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using Autodesk.RevitServer.Enterprise.Common.ClientServer.DataContract.Model;
using Autodesk.RevitServer.Enterprise.Common.ClientServer.Helper.Configuration;
using Autodesk.RevitServer.Enterprise.Common.ClientServer.Helper.ModelStorage;
using Autodesk.RevitServer.Enterprise.Common.ClientServer.Helper.Settings;

namespace Autodesk.RevitServer.Enterprise.Common.ClientServer.Helper.Utils
{
    /// <summary>
    /// Maps model paths to where a model is kept. A model path starts with the name of its storage
    /// ("StorageA/folderA/modelA"); a storage lives in the folder of the disk storage of that name, else in the
    /// folder of that name under the default storage path. A model's storage folder holds the identification
    /// file and the data folder.
    /// </summary>
    public class ModelPathUtils : IModelPathUtils
    {
        private const char sSlash = '/';
        private const string sLockExtension = ".lock";
        /// <summary>
        /// Both separators are accepted so Windows-style and forward-slash paths split alike.
        /// </summary>
        private static readonly char[] sSeparators = { '/', '\\' };

        // the longest file path inside a model's storage folder: "/Data/" and a stream file name
        private static readonly int sModelFilesLength =
            (sSlash + SharedConstants.modelDataFolderName + sSlash + "contentdocuments." + int.MaxValue +
             SharedConstants.NonElementStreamFileExtension).Length;

        /// <summary>
        /// Must be assigned before use; each storage lookup dereferences it.
        /// </summary>
        public IDataStorageServiceSettings DataStorageServiceSettings { get; set; }

        public string GetDefaultStoragePath()
        {
            return DataStorageServiceSettings.GetDefaultStoragePath();
        }

        public string GetFolderStoragePathUsingFolderPath(string strFolderPath)
        {
            // Trimming first matters: Path.Combine returns a rooted second part unchanged, so
            // "/proj" would otherwise drop the default storage path.
            return Path.Combine(GetDefaultStoragePath(), strFolderPath.Trim(sSeparators));
        }

        public int GetMaxModelPathLength()
        {
            int defaultStoragePathLength, foldersLength, modelNameLength, modelExtensionLength, modelFilesLength;
            GetMaxPathLengths(out defaultStoragePathLength, out foldersLength, out modelNameLength,
                out modelExtensionLength, out modelFilesLength);
            // Counts folders, name and extension only; the storage path and the files inside the
            // model folder are not part of a model path.
            return foldersLength + modelNameLength + modelExtensionLength;
        }

        public void GetMaxPathLengths(out int defaultStoragePathLength, out int foldersLength,
            out int modelNameLength, out int modelExtensionLength, out int modelFilesLength)
        {
            // a file path (less its terminating null) = storage path + "/folders/" + model name + extension + model files
            defaultStoragePathLength = GetDefaultStoragePath().TrimEnd(sSeparators).Length;
            modelExtensionLength = SharedConstants.gstrCentralFolderRvtExt.Length;
            modelFilesLength = sModelFilesLength;
            // Example: a remaining 195 gives the name 97 and the folders 98, with integer division
            // putting the odd character on the folders side; a long enough storage path makes
            // remaining, and both shares, negative.
            int remaining = SharedConstants.MAX_PATH - 1 - defaultStoragePathLength - modelExtensionLength - modelFilesLength;
            modelNameLength = remaining / 2;
            foldersLength = remaining - modelNameLength;
        }

        public string GetModelDataPathUsingModelPath(string strModelPath)
        {
            string[] components = splitPath(strModelPath);
            // A single component has no parent and gives ""; otherwise the parent comes back with
            // '/' and a trailing '/': "StorageA\folderA\modelA.rvt" gives "StorageA/folderA/".
            if (components.Length <= 1)
            {
                return string.Empty;
            }
            return string.Join(sSlash.ToString(), components, 0, components.Length - 1) + sSlash;
        }

        public string GetModelDataPathUsingModelStoragePath(string strModelStoragePath)
        {
            // the folder holding the model's stream files
            return Path.Combine(strModelStoragePath, SharedConstants.modelDataFolderName);
        }

        public string GetModelNameAndSubfolderPathFromModelDataPath(string strModelPath, out string strSubFolderPath)
        {
            // A trailing .lock is stripped first, so a lock database path yields the same name as
            // the model path.
            string path = withoutLockExtension(strModelPath);

            strSubFolderPath = string.Empty;
            string[] components = splitPath(path);
            int first = 0;
            for (int i = 0; i < components.Length; i++)
            {
                // The first component starting with '.' becomes the subfolder and the rest the
                // name: "a/.x/b/m" gives ".x" and "b/m"; with no such component the whole path is
                // returned and the subfolder stays empty.
                if (components[i].StartsWith("."))
                {
                    strSubFolderPath = components[i];
                    first = i + 1;
                    break;
                }
            }
            return string.Join(sSlash.ToString(), components, first, components.Length - first);
        }

        public string GetModelPathUsingModelName(string strModelName)
        {
            // Normalizes to a leading '/' with '/' separators: "S\m.rvt\" gives "/S/m.rvt", and an
            // empty name gives "/".
            return sSlash + string.Join(sSlash.ToString(), splitPath(strModelName));
        }

        public string GetModelStoragePathUsingModelPath(string strModelPath)
        {
            string[] components = splitPath(strModelPath);
            // An empty or separator-only path has no components[0], and the index throws
            // IndexOutOfRangeException.
            string storagePath = GetStoragePathUsingStorageName(components[0]);
            for (int i = 1; i < components.Length; i++)
            {
                // Component by component, so the result uses the platform separator whatever the
                // input used.
                storagePath = Path.Combine(storagePath, components[i]);
            }
            return storagePath;
        }

        public string GetStoragePathUsingStorageName(string strStorageName)
        {
            foreach (DiskStorageElement diskStorage in DataStorageServiceSettings.GetDiskStorages())
            {
                // Storage names match case-insensitively and the first matching disk storage wins;
                // with no match, the name becomes a folder under the default storage path.
                if (string.Equals(diskStorage.StorageName, strStorageName, StringComparison.OrdinalIgnoreCase))
                {
                    return diskStorage.StoragePath;
                }
            }
            return Path.Combine(GetDefaultStoragePath(), strStorageName);
        }

        /// <summary>
        /// Two GetDirectoryName calls climb from the stream file past the Data folder to the model
        /// folder, whose name is returned.
        /// </summary>
        public string GetModelNameFromModelDataFilePath(string modelDataFilePath)
        {
            // <model storage path>/Data/<stream file>
            return Path.GetFileName(Path.GetDirectoryName(Path.GetDirectoryName(modelDataFilePath)));
        }

        public string GetModelGUIDFromModelCacheDataFilePath(string modelCacheDataFilePath)
        {
            // <storage>/<model GUID>/<stream file>
            return Path.GetFileName(Path.GetDirectoryName(modelCacheDataFilePath));
        }

        public string GetModelIdentificationFilePathUsingModelPath(string strModelPath)
        {
            return GetModelIdentificationFilePathUsingModelStoragePath(GetModelStoragePathUsingModelPath(strModelPath));
        }

        public string GetModelIdentificationFilePathUsingModelStoragePath(string strModelStoragePath)
        {
            return Path.Combine(strModelStoragePath, SharedConstants.RevitModelIdentificationFile);
        }

        public ModelIdentity GetModelIdentityFromRelativeStreamPathWithModelIdentity(string strRelativeStreamPathWithModelIdentiy)
        {
            // The first component must parse as a Guid, or the Guid constructor throws
            // FormatException.
            return new ModelIdentity(new GUIDValue(new Guid(splitPath(strRelativeStreamPathWithModelIdentiy)[0])));
        }

        public string GetRelativeStreamPathWithModelIdentityFromStreamStoragePathWithModelIdentity(string strStreamStoragePathWithModelIdentity)
        {
            // A path outside the default storage comes back starting with ".." components, or
            // unchanged when it lies on another root.
            string relativePath = Path.GetRelativePath(GetDefaultStoragePath(), strStreamStoragePathWithModelIdentity);
            return string.Join(sSlash.ToString(), splitPath(relativePath));
        }

        public string GetStreamStoragePathWithModelIdentityFromRelativeStreamPathWithModelIdentity(string strRelativeStreamPathWithModelIdentiy)
        {
            // Rebuilds the path under the default storage with platform separators, the inverse of
            // the method above.
            return Path.Combine(GetDefaultStoragePath(), Path.Combine(splitPath(strRelativeStreamPathWithModelIdentiy)));
        }

        public string GetModelStoragePathUsingModelIdentity(ModelIdentity modelIdentity)
        {
            // Only the GUID string in default format, which serves as a relative folder name
            // rather than a full path.
            return modelIdentity.IdentityGUID.GUID.ToString();
        }

        public string GetRelativeStreamPathWithModelIdentityFromModelIdentityAndStreamFileName(ModelIdentity modelIdentity, string fileName)
        {
            return GetModelStoragePathUsingModelIdentity(modelIdentity) + sSlash + fileName;
        }

        public string GetStreamStoragePathFromRelativeStreamPathWithModelIdentiyAndModelPath(string strRelativeStreamPathWithModelIdentiy, string strModelPath)
        {
            string[] components = splitPath(strRelativeStreamPathWithModelIdentiy);
            // Only the last component, the stream file name, is kept; the identity part gives way
            // to the model path's data folder.
            return GetStreamStoragePath(strModelPath, components[components.Length - 1]);
        }

        public string GetStreamStoragePath(string strModelPath, string strFileName)
        {
            return Path.Combine(GetModelDataPathUsingModelStoragePath(GetModelStoragePathUsingModelPath(strModelPath)), strFileName);
        }

        public bool GetListOfCachedModelDataFolders(out ArrayList cachedModelDataFolderList, string localCachePath)
        {
            cachedModelDataFolderList = new ArrayList();
            // A missing cache folder returns false with an empty list; an existing one returns
            // true even when no model folder is found.
            if (!Directory.Exists(localCachePath))
            {
                return false;
            }

            // Every subdirectory at any depth is tested, so a model folder nested inside another
            // is listed as well.
            foreach (string dir in GetDirectoriesRecursively(localCachePath))
            {
                if (IsCachedModelFolder(dir))
                {
                    cachedModelDataFolderList.Add(dir);
                }
            }
            return true;
        }

        public string GetElementStreamName()
        {
            return new ModelDataStreamIdentifier(ModelDataStreamType.mdstElementStream).DataName;
        }

        public List<string> GetDirectoriesRecursively(string strDir)
        {
            return new List<string>(Directory.GetDirectories(strDir, "*", SearchOption.AllDirectories));
        }

        public bool IsCachedModelFolder(string strDir)
        {
            // A folder counts only when it holds both the identification file and the data folder.
            return File.Exists(GetModelIdentificationFilePathUsingModelStoragePath(strDir)) &&
                   Directory.Exists(GetModelDataPathUsingModelStoragePath(strDir));
        }

        /// <summary>
        /// Cuts at the last separator to drop the file name, then drops .lock: "S/m.rvt.lock/meta"
        /// gives "S/m.rvt"; with no separator, LastIndexOfAny returns -1 and Substring throws.
        /// </summary>
        public string GetModelPathFromModelLockDBPath(string modelLockDBPath)
        {
            // <model path>.lock/<metadata file>
            return withoutLockExtension(modelLockDBPath.Substring(0, modelLockDBPath.LastIndexOfAny(sSeparators)));
        }

        public string GetModelPathFromModelStoragePath(string modelStoragePath)
        {
            string fullPath = Path.GetFullPath(modelStoragePath);
            foreach (DiskStorageElement diskStorage in DataStorageServiceSettings.GetDiskStorages())
            {
                string relativePath = Path.GetRelativePath(diskStorage.StoragePath, fullPath);
                // fullPath lies in a storage when the relative path neither climbs out with ".."
                // nor is rooted on another drive; the first such disk storage's name becomes the
                // first component.
                if (!relativePath.StartsWith("..") && !Path.IsPathRooted(relativePath))
                {
                    return diskStorage.StorageName + sSlash + string.Join(sSlash.ToString(), splitPath(relativePath));
                }
            }
            // Otherwise the path relative to the default storage already begins with the storage
            // folder's name.
            return string.Join(sSlash.ToString(), splitPath(Path.GetRelativePath(GetDefaultStoragePath(), fullPath)));
        }

        public string GetRelativeModelPathParentFolder(string relativeModelPath)
        {
            // "S/f/m.rvt" gives "/S/f/", and a bare name gives "/".
            return sSlash + GetModelDataPathUsingModelPath(relativeModelPath);
        }

        // a model's lock database sits in "<model path>.lock"
        private static string withoutLockExtension(string path)
        {
            // The match ignores case, so ".LOCK" is stripped too.
            return path.EndsWith(sLockExtension, StringComparison.OrdinalIgnoreCase)
                ? path.Substring(0, path.Length - sLockExtension.Length)
                : path;
        }

        private static string[] splitPath(string path)
        {
            // RemoveEmptyEntries splits "/a//b/" into just a and b.
            return path.Split(sSeparators, StringSplitOptions.RemoveEmptyEntries);
        }
    }
}
