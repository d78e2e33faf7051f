/*
 * Shared file, folder, path, host and model helpers. Every file open, whether a plain open,
 * create, generic open or the checksum read, goes through one private retry loop. That loop picks
 * access and sharing from the read-only flag and retries while the file is held elsewhere. Folder
 * copies feed both the backup and the move-or-copy swap, which stages the source beside the
 * destination before renaming it in. The model methods turn a model path into storage, data and
 * identification paths through ModelPathUtils, then read the latest stream files. They build a
 * model file from those streams and can mark it as a local copy of its central model.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading;
using Autodesk.RevitServer.Enterprise.Common.ClientServer.DataContract.Model;
using Autodesk.RevitServer.Enterprise.Common.ClientServer.Helper.Configuration;
using Autodesk.RevitServer.Enterprise.Common.ClientServer.Helper.ModelStorage;
using Autodesk.RevitServer.Enterprise.Common.ClientServer.Helper.VersionManager;
using Autodesk.Social.Core.InversionOfControl;

namespace Autodesk.RevitServer.Enterprise.Common.ClientServer.Helper.Utils
{
    /// <summary>
    /// File, folder and model helpers shared by the client and the server.
    /// </summary>
    public class SharedUtils : ISharedUtils
    {
        private const string sPermissionsFolderName = "Permissions";
        private const string sBackupFolderExtension = ".bak";
        /// <summary>
        /// Counts retries after the first try, so an open makes at most 21 attempts with 20 pauses
        /// of 100 ms, about two seconds of waiting, before the last IOException is rethrown.
        /// </summary>
        private const int sOpenRetryCount = 20;
        private const int sOpenRetryIntervalInMilliseconds = 100;

        /// <summary>
        /// Supplies the model storage, data and identification paths and the model-to-storage map,
        /// and must be assigned before CachedModelExists, GenerateRvtFileFromModelFolder,
        /// GetModelDataFormatVersion or GetStorageNameUsingModelName is called.
        /// </summary>
        public IModelPathUtils ModelPathUtils { get; set; }

        /// <summary>
        /// Checks whether the given name can name a server: a host name or an IP address.
        /// </summary>
        /// <param name="serverName">The server name to check.</param>
        /// <returns>True if the name is a well-formed host name or IP address, false otherwise.</returns>
        public static bool isWellFormedServerName(string serverName)
        {
            return Uri.CheckHostName(serverName) != UriHostNameType.Unknown;
        }

        /// <summary>
        /// Tests if the address is a bare IPv6 address (no brackets, no port), which must be put in brackets in a URI
        /// </summary>
        /// <param name="strAddress">Host name or address of a node</param>
        /// <returns>True if the address is a bare IPv6 address, false otherwise</returns>
        public static bool isPrimaryIPv6Address(string strAddress)
        {
            IPAddress address;
            return !string.IsNullOrEmpty(strAddress)
                && !strAddress.StartsWith("[")
                && IPAddress.TryParse(strAddress, out address)
                && address.AddressFamily == AddressFamily.InterNetworkV6;
        }

        public string GetModelPermissionsFolderName()
        {
            return sPermissionsFolderName;
        }

        public bool CachedModelExists(string strModelPath, out string strModelStoragePath)
        {
            // The storage path is set before the check, so the caller gets it whether or not the
            // cached folder exists.
            strModelStoragePath = ModelPathUtils.GetModelStoragePathUsingModelPath(strModelPath);
            return ModelPathUtils.IsCachedModelFolder(strModelStoragePath);
        }

        public FileStream openFileWithRetry(string filePath, bool bReadOnly)
        {
            // opens an existing file without truncating it: callers read what is there before writing
            return openFileWithRetry(filePath, bReadOnly, FileMode.Open);
        }

        public FileStream openOrCreateFileWithRetry(string filePath, bool bReadOnly)
        {
            // A read-only open never creates, so a missing file ends in FileNotFoundException at
            // once, because the retry loop does not retry that case.
            return openFileWithRetry(filePath, bReadOnly, bReadOnly ? FileMode.Open : FileMode.OpenOrCreate);
        }

        public FileStream createFileWithRetry(string filePath)
        {
            // FileMode.Create truncates an existing file to zero length, and the write access
            // locks it exclusively.
            return openFileWithRetry(filePath, false, FileMode.Create);
        }

        public T openFileWithRetry<T>(string filePath, bool bReadOnly, Func<string, FileMode, FileAccess, FileShare, T> streamOpenFunc) where T : FileStream
        {
            // Lets the caller build a FileStream subtype through streamOpenFunc while keeping the
            // same mode choice, share modes and retries as the plain opens.
            return openWithRetry(filePath, bReadOnly, bReadOnly ? FileMode.Open : FileMode.OpenOrCreate, streamOpenFunc);
        }

        public bool createFolder(string strFolderPath)
        {
            // False means the folder was already there and nothing was done; true means it was
            // just made. Creation errors propagate.
            if (Directory.Exists(strFolderPath))
            {
                return false;
            }
            Directory.CreateDirectory(strFolderPath);
            return true;
        }

        public void deleteFileWithRetry(string filePath, int retryCount, int millisecondsRetryInterval)
        {
            // attempt counts failed deletes: with retryCount 3 the file is tried four times, with
            // three pauses between the tries.
            for (int attempt = 0; ; attempt++)
            {
                // Checked on every pass, so a file that vanishes between tries ends in
                // FileNotFoundException rather than success.
                if (!File.Exists(filePath))
                {
                    throw new FileNotFoundException("File not found.", filePath);
                }
                try
                {
                    File.Delete(filePath);
                    return;
                }
                catch (Exception e)
                {
                    // Only IOException and UnauthorizedAccessException are retried; any other
                    // error, such as a bad path argument, is rethrown at once.
                    if (!(e is IOException || e is UnauthorizedAccessException))
                    {
                        throw;
                    }
                    if (attempt >= retryCount)
                    {
                        // Once the retries run out, the last error is wrapped as
                        // UnauthorizedAccessException, whichever of the two kinds it was.
                        throw new UnauthorizedAccessException("Failed to delete " + filePath, e);
                    }
                }
                Thread.Sleep(millisecondsRetryInterval);
            }
        }

        public string calculateMD5ChecksumForFile(string strFilename)
        {
            // Opened read-only, so other readers may share the file while it is hashed but writers
            // are kept out, with the usual open retries.
            using (FileStream fileStream = openFileWithRetry(strFilename, true))
            using (MD5 md5 = MD5.Create())
            {
                // The 16 hash bytes become 32 lowercase hex digits: bytes AB 01 give AB-01 from
                // BitConverter, then ab01.
                return BitConverter.ToString(md5.ComputeHash(fileStream)).Replace("-", string.Empty).ToLowerInvariant();
            }
        }

        public bool dumpFolder(string strFolderPath, bool bRecreate)
        {
            try
            {
                // Recreate deletes the folder with everything in it and makes it again, so the
                // folder exists afterwards even if it was missing.
                if (bRecreate)
                {
                    if (Directory.Exists(strFolderPath))
                    {
                        Directory.Delete(strFolderPath, true);
                    }
                    Directory.CreateDirectory(strFolderPath);
                    return true;
                }

                // Without recreate, a missing folder is left missing and still counts as success;
                // an existing one is emptied but kept.
                if (!Directory.Exists(strFolderPath))
                {
                    return true;
                }
                foreach (string file in Directory.GetFiles(strFolderPath))
                {
                    File.Delete(file);
                }
                foreach (string dir in Directory.GetDirectories(strFolderPath))
                {
                    Directory.Delete(dir, true);
                }
                return true;
            }
            catch (Exception e)
            {
                // Any failure is logged and reported as false; files deleted before it stay
                // deleted, so the folder may be left partly emptied.
                Logging.LogUtils.logException(e);
                return false;
            }
        }

        public void copyFolder(string strSrcFolderPath, string strDestFolderPath, bool bToReplace)
        {
            // With bToReplace the destination is removed first, so files that exist only there do
            // not survive the copy.
            if (Directory.Exists(strDestFolderPath) && bToReplace)
            {
                Directory.Delete(strDestFolderPath, true);
            }
            Directory.CreateDirectory(strDestFolderPath);
            foreach (string file in Directory.GetFiles(strSrcFolderPath))
            {
                // Without bToReplace, a file already at the destination makes File.Copy throw,
                // stopping the copy part way.
                File.Copy(file, Path.Combine(strDestFolderPath, Path.GetFileName(file)), bToReplace);
            }
            foreach (string dir in Directory.GetDirectories(strSrcFolderPath))
            {
                // Subfolders are copied depth first with the same flag; with bToReplace the nested
                // delete finds nothing, since the whole tree was removed at the top.
                copyFolder(dir, Path.Combine(strDestFolderPath, Path.GetFileName(dir)), bToReplace);
            }
        }

        public string backupFolder(string strFolderPath)
        {
            // Trailing separators are trimmed first, so C:\Models\Tower\ gets the backup
            // C:\Models\Tower.bak rather than a .bak folder inside it; an older backup there is
            // replaced.
            string strBackupFolderPath = strFolderPath.TrimEnd('/', '\\') + sBackupFolderExtension;
            copyFolder(strFolderPath, strBackupFolderPath, true);
            return strBackupFolderPath;
        }

        public void atomicMoveOrCopyFolder(string strSrcFolderPath, string strDestFolderPath,
            bool bToMove, bool bToReplace, Action actionOnDest)
        {
            string strDest = strDestFolderPath.TrimEnd('/', '\\');
            // The existence check runs before anything is moved or copied, so a refusal leaves
            // source and destination untouched.
            if (Directory.Exists(strDest) && !bToReplace)
            {
                throw new IOException("Destination folder exists: " + strDest);
            }

            // the source is first put beside the destination, then swapped in by renames
            string strTemp = strDest + "." + Guid.NewGuid().ToString("N");
            if (bToMove)
            {
                // Directory.Move only renames within one volume; the copy branch writes into a
                // fresh temporary folder, so it needs no replace.
                Directory.Move(strSrcFolderPath, strTemp);
            }
            else
            {
                copyFolder(strSrcFolderPath, strTemp, false);
            }

            string strOld = null;
            // The old destination is renamed aside, the new one renamed in, and only then is the
            // old one deleted; between the two renames the destination path does not exist.
            if (Directory.Exists(strDest))
            {
                strOld = strDest + "." + Guid.NewGuid().ToString("N");
                Directory.Move(strDest, strOld);
            }
            Directory.Move(strTemp, strDest);
            if (strOld != null)
            {
                Directory.Delete(strOld, true);
            }

            // Runs after the old folder is deleted, once the new content sits at the destination
            // path.
            if (actionOnDest != null)
            {
                actionOnDest();
            }
        }

        public string getRelativePath(string basePath, string objectPath)
        {
            // A path outside the base comes back whole. Example: base /a/b/ with /a/b/c/d gives
            // /c/d, and /a/b itself gives an empty string.
            if (!IsChildOf(basePath, objectPath))
            {
                return objectPath;
            }
            string strBase = basePath.TrimEnd('/');
            // The prefix of objectPath is exactly as long as the trimmed base, because the ordinal
            // ignore-case match compares char by char.
            return objectPath.Substring(strBase.Length);
        }

        public bool IsChildOf(string basePath, string objectPath)
        {
            string strBase = basePath.TrimEnd('/');
            // A base of / or an empty base trims to nothing, and then every path starting with /
            // is inside it.
            if (strBase.Length == 0)
            {
                return objectPath.StartsWith("/");
            }
            // Equal paths count as inside. The added / keeps siblings apart, so /a/bc is not
            // inside /a/b while /a/b/c is; only / is taken as a separator, and case is ignored.
            return string.Equals(objectPath.TrimEnd('/'), strBase, StringComparison.OrdinalIgnoreCase) ||
                   objectPath.StartsWith(strBase + "/", StringComparison.OrdinalIgnoreCase);
        }

        public bool GenerateRvtFileFromModelDataFolder(string strModelDataPath, DataFormatVersion dataFormatVersion, string strRvtFilePath,
            bool bCreateLocal, bool bOverwrite, ModelIdentity centralIdentity, string centralModelFullPath)
        {
            // An existing target makes the call return false unless bOverwrite is set, in which
            // case the file is deleted before anything is read.
            if (File.Exists(strRvtFilePath))
            {
                if (!bOverwrite)
                {
                    return false;
                }
                File.Delete(strRvtFilePath);
            }

            IDictionary<string, string> nonElemStreamFiles = new Dictionary<string, string>();
            IDictionary<int, string> elemStreamFiles = new Dictionary<int, string>();
            // The version manager is resolved with named arguments for the data folder and format,
            // fills the string-keyed and int-keyed stream file maps, and is disposed right after.
            using (IModelDataVersionManager dataVersionMgr = CastleClassFactory.Instance.Resolve<IModelDataVersionManager>(
                new Dictionary<string, object> { { "modelDataPath", strModelDataPath }, { "formatVersion", dataFormatVersion } }))
            {
                if (!dataVersionMgr.GetLatestStreamFiles(ref nonElemStreamFiles, ref elemStreamFiles))
                {
                    return false;
                }
            }

            // Each failure from here on returns false; a failure after this step leaves the
            // generated file in place.
            if (!RvtFile.GenerateRvtFileFromModelFolder(nonElemStreamFiles, elemStreamFiles, dataFormatVersion, strRvtFilePath))
            {
                return false;
            }

            if (bCreateLocal)
            {
                // a new local model points at its central model
                ModelBasicFileInfoStream basicFileInfoStream = new ModelBasicFileInfoStream(dataFormatVersion);
                BasicFileInfo basicFileInfo = basicFileInfoStream.ReadFromRVTFile(strRvtFilePath);
                if (basicFileInfo == null)
                {
                    return false;
                }
                // Only the worksharing state, the central identity and the central path are
                // changed before the info is written back.
                basicFileInfo.WorksharingState = WorksharingState.WS_Local;
                basicFileInfo.CentralIdentity = centralIdentity;
                basicFileInfo.CentralPath = centralModelFullPath;
                return basicFileInfoStream.WriteToRVTFile(strRvtFilePath, basicFileInfo);
            }
            return true;
        }

        public bool GenerateRvtFileFromModelFolder(string strModelPath, string strRvtFilePath, bool bCreateLocal)
        {
            // The identification file is disposed as soon as the identity is read; the target is
            // always overwritten, and the model path itself becomes the central path of a local
            // copy.
            string strModelStoragePath = ModelPathUtils.GetModelStoragePathUsingModelPath(strModelPath);
            ModelIdentity modelIdentity;
            using (IModelIdentificationFile idFile = CastleClassFactory.Instance.Resolve<IModelIdentificationFile>(
                new Dictionary<string, object> { { "strIdentificationFilePath", ModelPathUtils.GetModelIdentificationFilePathUsingModelStoragePath(strModelStoragePath) } }))
            {
                modelIdentity = idFile.getModelIdentity();
            }
            return GenerateRvtFileFromModelDataFolder(ModelPathUtils.GetModelDataPathUsingModelStoragePath(strModelStoragePath),
                GetModelDataFormatVersion(strModelPath), strRvtFilePath, bCreateLocal, true, modelIdentity, strModelPath);
        }

        public string GetModelNameFromModelPath(string strModelPath)
        {
            // Backslashes become slashes after trimming, so Proj\Tower\ gives Tower, as does
            // Proj/Tower/.
            return Path.GetFileName(strModelPath.TrimEnd('/', '\\').Replace('\\', '/'));
        }

        public DataFormatVersion GetModelDataFormatVersion(string modelPath)
        {
            return ModelIdentificationFile.DataFormatVersionFromModelStoragePath(
                ModelPathUtils.GetModelStoragePathUsingModelPath(modelPath));
        }

        public string GetStorageNameUsingModelName(string strModelName)
        {
            // The first entry whose model name matches, ignoring case, wins; null when none does.
            foreach (ModelToStorageMapEntryElement entry in ModelPathUtils.DataStorageServiceSettings.ModelToStorageMapEntries)
            {
                if (string.Equals(entry.ModelName, strModelName, StringComparison.OrdinalIgnoreCase))
                {
                    return entry.StorageName;
                }
            }
            return null;
        }

        public bool areSameHost(string leftHostName, string rightHostName)
        {
            return string.Equals(hostName(leftHostName), hostName(rightHostName), StringComparison.OrdinalIgnoreCase);
        }

        public long getAvailableFreeDiskSpace(string path)
        {
            // A relative path is resolved against the current directory and its drive root is
            // measured; the figure is the space available to the current user, which quotas can
            // make smaller than the total free space.
            return new DriveInfo(Path.GetPathRoot(Path.GetFullPath(path))).AvailableFreeSpace;
        }

        // the local machine under any of its names; another host by its own name
        private static string hostName(string name)
        {
            IPAddress address;
            // IPAddress.IsLoopback covers the whole 127.x.x.x range as well as ::1.
            if (string.Equals(name, "localhost", StringComparison.OrdinalIgnoreCase) || name == "." ||
                (IPAddress.TryParse(name, out address) && IPAddress.IsLoopback(address)))
            {
                return Environment.MachineName;
            }
            return name;
        }

        private FileStream openFileWithRetry(string filePath, bool bReadOnly, FileMode mode)
        {
            return openWithRetry(filePath, bReadOnly, mode,
                (path, fileMode, access, share) => new FileStream(path, fileMode, access, share));
        }

        // retries while another holder of the file keeps it from being shared
        private static T openWithRetry<T>(string filePath, bool bReadOnly, FileMode mode,
            Func<string, FileMode, FileAccess, FileShare, T> streamOpenFunc) where T : FileStream
        {
            // Read-only opens take read access and share with other readers, while other opens
            // take read-write access and share with nobody, so competing opens fail and wait in
            // the loop.
            FileAccess access = bReadOnly ? FileAccess.Read : FileAccess.ReadWrite;
            FileShare share = bReadOnly ? FileShare.Read : FileShare.None;
            for (int attempt = 0; ; attempt++)
            {
                try
                {
                    return streamOpenFunc(filePath, mode, access, share);
                }
                catch (IOException e)
                {
                    // Missing files and folders will not appear by waiting, so they are rethrown
                    // at once; sharing violations and other IOExceptions are retried until attempt
                    // reaches 20, and non-IO errors are not caught.
                    if (e is FileNotFoundException || e is DirectoryNotFoundException || attempt >= sOpenRetryCount)
                    {
                        throw;
                    }
                }
                Thread.Sleep(sOpenRetryIntervalInMilliseconds);
            }
        }
    }
}
