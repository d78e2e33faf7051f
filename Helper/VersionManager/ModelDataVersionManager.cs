/*
 * Scans a model's data folder for versioned stream files, keeps the newest copy of each stream and
 * queues superseded copies for deletion. Initialize uses the data format version to choose how
 * many non-element stream types to expect. It then parses each ".dat" name as data name plus
 * version and each ".rws" name as stream number plus element count, filling dictionaries of kept
 * files and lists of files to delete. CheckSanity can then require the expected streams to exist.
 * GetLatestStreamFiles reports the kept paths and DeleteOldStreamFiles removes the queued files,
 * and both first run Initialize if it has not yet succeeded.
 */
using System;
using System.IO;
using System.Collections.Generic;

using Autodesk.RevitServer.Enterprise.Common.ClientServer.DataContract.Model;
using Autodesk.RevitServer.Enterprise.Common.ClientServer.Helper.ModelStorage;
using Autodesk.RevitServer.Enterprise.Common.ClientServer.Helper.Utils;
using Autodesk.RevitServer.Enterprise.Common.ClientServer.Helper.Logging;
using Autodesk.Social.Core.InversionOfControl;

namespace Autodesk.RevitServer.Enterprise.Common.ClientServer.Helper.VersionManager
{
    /// <summary>
    /// Scan results are held in fields and reused by later calls until Initialize runs again, so
    /// one instance describes one folder at one moment.
    /// </summary>
    public class ModelDataVersionManager : IModelDataVersionManager
    {
        #region Construction 

        /// <summary>
        /// Guards Dispose so that the container release happens at most once.
        /// </summary>
        private bool _disposed;

        /// <summary>
        /// Used when only the storage path is known, so Initialize must derive the data path and
        /// format version and needs ModelPathUtils to be set. The parameter name is also the key
        /// PurgeOldDataVersions passes to the container, so renaming it breaks that resolution.
        /// </summary>
        public ModelDataVersionManager( string strModelStoragePath)
        {
            mModelStoragePath = strModelStoragePath;            
        }

        /// <summary>
        /// Used when the data folder and format are already known; as long as modelDataPath is
        /// non-empty, Initialize skips the derivation and ModelPathUtils is not needed.
        /// </summary>
        public ModelDataVersionManager(string modelDataPath, DataFormatVersion formatVersion)
        {
            mModelDataPath = modelDataPath;
            mDataFormatVersion = formatVersion;
            mIsInitialized = false;            
        }

        #endregion

        #region Public Methods

        public virtual IModelPathUtils ModelPathUtils { get; set; }

        public bool Initialize(bool checkSanity)
        {

            // Cleared first so that a throw later in this method leaves the object uninitialized
            // and the next caller scans again.
            mIsInitialized = false;
            if (string.IsNullOrEmpty(mModelDataPath))
            {
                // Reached only when the object was built from a storage path; ModelPathUtils must
                // be assigned by then or this call throws NullReferenceException.
                mModelDataPath = ModelPathUtils.GetModelDataPathUsingModelStoragePath(mModelStoragePath);                               
                mDataFormatVersion =
                    ModelIdentificationFile.DataFormatVersionFromModelStoragePath(mModelStoragePath);
            }
        
            // Sets the last stream type to look for and require. Version_0_0 stops at
            // mdstBasicFileInfo, so later streams are neither scanned nor checked, while unknown
            // versions fall back to the full set up to mdstProjectInformation.
            switch (mDataFormatVersion)
            {
                case DataFormatVersion.Version_0_0:
                    mLastModelDataStreamType = ModelDataStreamType.mdstBasicFileInfo;
                    break;
                case DataFormatVersion.Version_1_0:
                    mLastModelDataStreamType = ModelDataStreamType.mdstTransmissionData;
                    break;
                case DataFormatVersion.Version_2_0:
                    mLastModelDataStreamType = ModelDataStreamType.mdstTransmissionData;
                    break;
                case DataFormatVersion.Version_3_0:
                    mLastModelDataStreamType = ModelDataStreamType.mdstProjectInformation;
                    break;
                default:
                    mLastModelDataStreamType = ModelDataStreamType.mdstProjectInformation;
                    break;
            }

            // Checked after the derivation, so a path derived from the storage path is validated
            // too; the message may then contain an empty or null path.
            if (string.IsNullOrEmpty(mModelDataPath) || !Directory.Exists(mModelDataPath))
            {
                throw new DirectoryNotFoundException("Not found " + mModelDataPath);
            }

            // New collections on every call make a repeated Initialize discard earlier results
            // instead of merging with them.
            mNonElementStreamLatestVersionDict = new Dictionary<string, NonElemStreamVersionAndFileNamePair>();
            mNonElementStreamFileNamesToDelete = new List<string>();

            mElementStreamLatestVersionDict = new Dictionary<int, ElemStreamElementCountAndFileNamePair>();
            mElementStreamFileNamesToDelete = new List<string>();

            // -1 means no element stream has been seen yet; DetermineElementStream raises it to
            // the highest stream number found.
            mLatestElementStreamNum = -1;
            // Walks stream types in numeric order from mdstGlobalData (0) up to the limit chosen
            // above, for example 0 to 10 for Version_1_0.
            for (ModelDataStreamType mdst = 0; mdst <= mLastModelDataStreamType; mdst++)
            {
                ModelDataStreamIdentifier mdsi = new ModelDataStreamIdentifier(mdst);
                string nonElementStreamDataName = mdsi.DataName;
                // The pattern matches both name.3.dat and name.3.1.dat; DetermineNonElementStream
                // decides which of them count.
                string nonElementStreamSearchPattern = nonElementStreamDataName + ".*.dat";
                string[] nonElementStreamFiles = Directory.GetFiles(mModelDataPath,
                                nonElementStreamSearchPattern);
                foreach (string nonElementStreamFile in nonElementStreamFiles)
                {
                    // Directory.GetFiles with a three-letter extension in the pattern also returns
                    // longer extensions such as ".datx", so the exact extension is checked again
                    // here.
                    if (Path.GetExtension(nonElementStreamFile).ToLowerInvariant() != ".dat")
                    {
                        continue;
                    }

                    string nonElementStreamFileName = Path.GetFileName(nonElementStreamFile);              
                    DetermineNonElementStream(nonElementStreamDataName, nonElementStreamFileName);
                    continue;
                }
            }

            {
                string elementStreamSearchPattern = "*.rws";
                // Element streams are not tied to a stream type, so every .rws file in the folder
                // is considered once.
                string[] elementStreamFiles = Directory.GetFiles(mModelDataPath, elementStreamSearchPattern);
                foreach (string elementStreamFile in elementStreamFiles)
                {
                    // Same exact-extension recheck as for the .dat files.
                    if (Path.GetExtension(elementStreamFile).ToLowerInvariant() != ".rws")
                    {
                        continue;
                    }

                    string elementStreamFileName = Path.GetFileName(elementStreamFile);
                    DetermineElementStream(elementStreamFileName);
                    continue;
                }
            }

            // Once the dictionaries exist, CheckSanity either returns true or throws. With
            // checkSanity set, a failure therefore comes out as an exception and mIsInitialized
            // stays false.
            bool result = !checkSanity || CheckSanity();
            mIsInitialized = result;            
            return result;
        }

        /// <summary>
        /// Returns the names, not paths, of the stream files it deleted. The .chk files are deleted
        /// too but are not listed. If initialization returns false or throws, nothing is deleted
        /// and the list is empty; exceptions from File.Delete are not caught here.
        /// </summary>
        public List<string> DeleteOldStreamFiles()
        {
            List<string> retFileNames = new List<string>();
            try
            {
                // When initialization is needed here it includes the sanity check, so a folder
                // missing required streams is not purged.
                if (!mIsInitialized && !Initialize(true))
                {
                    return retFileNames;
                }
            }
            catch(Exception )
            {
                return retFileNames;
            }

            // Holds .dat copies older than the kept version, plus three-part names queued during
            // the scan.
            if (mNonElementStreamFileNamesToDelete != null && mNonElementStreamFileNamesToDelete.Count > 0)
            {
                foreach (string oldFileName in mNonElementStreamFileNamesToDelete)
                {
                    string oldFilePath = Path.Combine(mModelDataPath, oldFileName);
                    File.Delete(oldFilePath);
                    retFileNames.Add(oldFileName);
                }
            }

            // Holds .rws copies of a stream number that lost to a copy with a lower element count.
            if (mElementStreamFileNamesToDelete != null && mElementStreamFileNamesToDelete.Count > 0)
            {
                foreach (string oldElemFileName in mElementStreamFileNamesToDelete)
                {
                    string oldElemFilePath = Path.Combine(mModelDataPath, oldElemFileName);
                    File.Delete(oldElemFilePath);
                    retFileNames.Add(oldElemFileName);
                }
            }

            // Deletes the kept file of each element stream whose count is 0, except the
            // highest-numbered stream; these are the files GetLatestStreamFiles leaves out.
            // Example: with 1_0, 2_5 and 3_0 kept, only 1_0.rws is deleted, because 2 has elements
            // and 3 is the latest number.
            foreach (int elemNum in mElementStreamLatestVersionDict.Keys)
            {
                if (0 >= mElementStreamLatestVersionDict[elemNum].ElementCount && elemNum != mLatestElementStreamNum)
                {
                    var tobeDeletedFilePath = mElementStreamLatestVersionDict[elemNum].StreamFileName;
                    var strPath = Path.Combine(mModelDataPath, tobeDeletedFilePath);
                    File.Delete(strPath);
                    retFileNames.Add(tobeDeletedFilePath);
                }
            }

            {
                // Every .chk file in the folder is removed whatever its name, and none are added
                // to the returned list.
                string searchPattern = "*.chk";
                string[] files = Directory.GetFiles(mModelDataPath, searchPattern);
                foreach (string file in files)
                {
                    if (Path.GetExtension(file).ToLowerInvariant() != ".chk")
                    {
                        continue;
                    }
                    File.Delete(file);
                }
            }

            return retFileNames;
        }

        /// <summary>
        /// Passes checkSanity as true for the case where initialization is still needed.
        /// </summary>
        public bool GetLatestStreamFiles(ref IDictionary<string, string> nonElemStreamFiles,
            ref IDictionary<int, string> elemStreamFiles)
        {
            return GetLatestStreamFiles(ref nonElemStreamFiles, ref elemStreamFiles, true);
        }

        /// <summary>
        /// Adds to the caller's dictionaries rather than replacing them, so both must be non-null
        /// and must not already hold any of the keys, or Add throws. Returns false only when
        /// Initialize returns false; exceptions from Initialize reach the caller.
        /// </summary>
        public bool GetLatestStreamFiles(ref IDictionary<string, string> nonElemStreamFiles, 
            ref IDictionary<int, string> elemStreamFiles, bool checkSanity)
        {
            try
            {
                // Skipped after an earlier successful Initialize, so the result reflects the
                // folder as it was scanned then, not its current contents.
                if (!mIsInitialized && !Initialize(checkSanity))
                {
                    return false;
                }
            }
            catch (Exception )
            {
                throw;
            }

            // Keys are stream data names; values are full paths under the data folder.
            foreach (string dataName in mNonElementStreamLatestVersionDict.Keys)
            {
                nonElemStreamFiles.Add(dataName,
                    Path.Combine(mModelDataPath,mNonElementStreamLatestVersionDict[dataName].StreamFileName));
            }

            // Keys here are element stream numbers, with full file paths as values.
            foreach (int elemNum in mElementStreamLatestVersionDict.Keys)
            {
                if (0 < mElementStreamLatestVersionDict[elemNum].ElementCount || elemNum == mLatestElementStreamNum)
                {
                    //Only add element stream files whose ElementCount is not zero or whose element num 
                    //equals to mLatestElementStreamNum for compatibility reason.
                    elemStreamFiles.Add(elemNum,
                        Path.Combine(mModelDataPath, mElementStreamLatestVersionDict[elemNum].StreamFileName));
                }
            }
            
            return true;
        }

        /// <summary>
        /// Parses name.major.dat or name.major.minor.dat and records, per data name, the file whose
        /// version is highest, queueing the rest for deletion. A file that fails to parse is
        /// ignored: it is neither kept nor deleted.
        /// </summary>
        private void DetermineNonElementStream(string nonElementStreamDataName, string nonElementStreamFileName)
        {
            if (string.IsNullOrEmpty(nonElementStreamDataName) || string.IsNullOrEmpty(nonElementStreamFileName))
            {
                return;
            }

            char[] seps = {'.'};
            // Example: name.3.dat gives [name, 3] and name.3.1.dat gives [name, 3, 1].
            string[] splits = Path.GetFileNameWithoutExtension(nonElementStreamFileName).Split(seps);

            // should be 2 or 3 components, else, invalid
            if (2 > splits.Length || 4 <= splits.Length)
            {
                return;
            }

            // A part that is not an integer or overflows Int32 makes Convert.ToInt32 throw, and
            // the file is skipped.
            int majorVersion = -1;
            try
            {
                majorVersion = Convert.ToInt32(splits[1]);
            }
            catch (Exception )
            {
                return;
            }

            // The file's first part is lowercased before the case-sensitive CompareTo, so only a
            // lowercase data name can match; a mismatch or a negative major version skips the
            // file.
            if (nonElementStreamDataName.CompareTo(splits[0].ToLower()) != 0 || majorVersion < 0)
            {
                return;
            }

            VersionNumber streamVersion = null;
            if (2 == splits.Length)
            {
                streamVersion = new VersionNumber(majorVersion);
            }
            else
            {
                // A three-part name is never recorded as latest. With a non-negative minor version
                // it is queued for deletion; otherwise it is left in place.
                int minorVersion = -1;
                try
                {
                    minorVersion = Convert.ToInt32(splits[2]);
                }
                catch (Exception)
                {
                    return;
                }

                // This should not happen now. But it may happen if we add extended verion info between
                // Major version number and Minor version number.
                if (minorVersion >= 0)
                {
                    mNonElementStreamFileNamesToDelete.Add(nonElementStreamFileName);
                }
                return;
            }

            // The first valid file seen for a data name becomes its current latest.
            if (!mNonElementStreamLatestVersionDict.ContainsKey(nonElementStreamDataName))
            {
                mNonElementStreamLatestVersionDict[nonElementStreamDataName] =
                    new NonElemStreamVersionAndFileNamePair(streamVersion, nonElementStreamFileName);
            }
            else
            {
                NonElemStreamVersionAndFileNamePair pair = mNonElementStreamLatestVersionDict[nonElementStreamDataName];
                // A greater Version replaces the entry and queues the old file, an equal one is
                // ignored, and a smaller one is queued itself. The kept file therefore does not
                // depend on the order GetFiles returns.
                if (!(streamVersion.Version <= pair.StreamVersion.Version))
                {
                    mNonElementStreamLatestVersionDict[nonElementStreamDataName] =
                        new NonElemStreamVersionAndFileNamePair(streamVersion, nonElementStreamFileName);
                    mNonElementStreamFileNamesToDelete.Add(pair.StreamFileName);
                }
                else if (streamVersion.Version == pair.StreamVersion.Version)
                {
                    // do nothing
                }
                else
                {
                    mNonElementStreamFileNamesToDelete.Add(nonElementStreamFileName);
                }
            }
        }

        /// <summary>
        /// Parses number_count.rws and keeps, per stream number, the file with the smallest element
        /// count, queueing other copies of that number for deletion. Names without exactly one
        /// underscore, or with non-integer or negative parts, are ignored.
        /// </summary>
        private void DetermineElementStream(string elementStreamFileName)
        {
            if (string.IsNullOrEmpty(elementStreamFileName))
            {
                return;
            }
            char[] seps = {'_'};
            // Example: 4_10.rws splits into [4, 10], meaning stream 4 with an element count of 10.
            string[] splits = Path.GetFileNameWithoutExtension(elementStreamFileName).Split(seps);
            if (splits.Length != 2)
            {
                return;
            }

            int elementStreamNum = -1, elementCount = -1;
            try
            {
                elementStreamNum = Convert.ToInt32(splits[0]);
                elementCount = Convert.ToInt32(splits[1]);
            }
            catch(Exception)
            {
                return;
            }

            if (elementStreamNum < 0 || elementCount < 0)
            {
                return;
            }

            // mLatestElementStreamNum only needs updating when a new number appears, because
            // existing numbers were already counted.
            if (!mElementStreamLatestVersionDict.ContainsKey(elementStreamNum))
            {
                mElementStreamLatestVersionDict[elementStreamNum] =
                    new ElemStreamElementCountAndFileNamePair(elementCount, elementStreamFileName);
                mLatestElementStreamNum = Math.Max(mLatestElementStreamNum, elementStreamNum);
            }
            else
            {
                ElemStreamElementCountAndFileNamePair pair = mElementStreamLatestVersionDict[elementStreamNum];
                // Example: 4_10.rws then 4_0.rws keeps 4_0.rws and queues 4_10.rws. The reverse
                // order reaches the same result through the last branch.
                if (elementCount < pair.ElementCount)
                {
                    mElementStreamLatestVersionDict[elementStreamNum] =
                        new ElemStreamElementCountAndFileNamePair(elementCount, elementStreamFileName);
                    mElementStreamFileNamesToDelete.Add(pair.StreamFileName);
                }
                else if (elementCount == pair.ElementCount)
                {
                    //do nothing
                }
                else
                {
                    mElementStreamFileNamesToDelete.Add(elementStreamFileName);
                }
            }

        }

        /// <summary>
        /// Returns false only if Initialize has not built the dictionaries; otherwise it logs the
        /// reason and throws FileNotFoundException, or returns true. The preview stream is the only
        /// expected stream allowed to be absent.
        /// </summary>
        private bool CheckSanity()
        {
            if (mNonElementStreamLatestVersionDict == null || mElementStreamLatestVersionDict == null)
            {
                return false;
            }

            // Every stream type up to the limit chosen in Initialize must have a kept file.
            for (ModelDataStreamType mdst = 0; mdst <= mLastModelDataStreamType; mdst++)
            {
                ModelDataStreamIdentifier mdsi = new ModelDataStreamIdentifier(mdst);
                string nonElementStreamDataName = mdsi.DataName.ToLower();
                if (!mNonElementStreamLatestVersionDict.ContainsKey(nonElementStreamDataName))
                {
                    if (mdst == ModelDataStreamType.mdstPreview)
                    {
                        LogUtils.logComment(string.Format("The model has no preview stream, which might be created by Revit API."));
                    }
                    else
                    {
                        LogUtils.LogMessage(string.Format("ModelDataVersionManager Sanity Check: stream [{0:s}] does not exist.", nonElementStreamDataName));
                        throw new FileNotFoundException("Not found stream file.", nonElementStreamDataName);
                    }
                    
                    continue;
                }
                else
                {
                    NonElemStreamVersionAndFileNamePair pair = mNonElementStreamLatestVersionDict[nonElementStreamDataName];
                    // A kept entry still fails if its version is not valid or its file no longer
                    // exists.
                    if (!(pair.StreamVersion.isValid()
                        && File.Exists(Path.Combine(mModelDataPath,pair.StreamFileName))))
                    {
                        LogUtils.LogMessage(string.Format("ModelDataVersionManager Sanity Check: stream [{0:s}] has invliad version ({1:d},{2:d}) or nonexisting stream file {3:s}.", nonElementStreamDataName, pair.StreamVersion.Major, pair.StreamVersion.Minor, pair.StreamFileName));
                        throw new FileNotFoundException("Not found latest stream file.", nonElementStreamDataName);
                    }
                }
            }

            // At least one element stream is required even when all non-element streams are
            // present.
            if (mElementStreamLatestVersionDict.Count <= 0)
            {
                LogUtils.LogMessage("ModelDataVersionManager Sanity Check: have no valid element stream.");
                throw new FileNotFoundException("Not found any element stream file.");
            }

            // Checks each kept element file, including zero-count ones that GetLatestStreamFiles
            // would leave out.
            foreach (ElemStreamElementCountAndFileNamePair pair in mElementStreamLatestVersionDict.Values)
            {
                if (!(File.Exists(Path.Combine(mModelDataPath,pair.StreamFileName))))
                {
                    LogUtils.LogMessage(string.Format("ModelDataVersionManager Sanity Check: element stream file {0:s} does not exists.", pair.StreamFileName));
                    throw new FileNotFoundException("Not found stream file.", pair.StreamFileName);
                }
            }

            return true;
        }

        #endregion

        #region Private Memebers

        /// <summary>
        /// Highest element stream number found, or -1; that stream is kept and reported even when
        /// its element count is zero.
        /// </summary>
        private int mLatestElementStreamNum = -1;
        private string mModelStoragePath;
        /// <summary>
        /// Folder holding the .dat and .rws files; Initialize fills it from mModelStoragePath when
        /// it is empty.
        /// </summary>
        private string mModelDataPath;
        private DataFormatVersion mDataFormatVersion;
        /// <summary>
        /// Set only by a successful Initialize, letting later calls reuse its scan.
        /// </summary>
        private bool mIsInitialized;
        /// <summary>
        /// Default used until Initialize picks a value from the data format version.
        /// </summary>
        private ModelDataStreamType mLastModelDataStreamType = ModelDataStreamType.mdstProjectInformation;
        /// <summary>
        /// Per data name, the file with the highest version.
        /// </summary>
        private IDictionary<string, NonElemStreamVersionAndFileNamePair> mNonElementStreamLatestVersionDict;
        private ICollection<string> mNonElementStreamFileNamesToDelete;
        /// <summary>
        /// Per element stream number, the file with the lowest element count.
        /// </summary>
        private IDictionary<int, ElemStreamElementCountAndFileNamePair> mElementStreamLatestVersionDict;
        private ICollection<string> mElementStreamFileNamesToDelete;
        #endregion

        private class NonElemStreamVersionAndFileNamePair
        {
            public NonElemStreamVersionAndFileNamePair(VersionNumber version, string filename)
            {
                StreamVersion = version;
                StreamFileName = filename;
            }

            public VersionNumber StreamVersion { get; set; }
            public string StreamFileName { get; set; }
        }

        private class ElemStreamElementCountAndFileNamePair
        {
            public ElemStreamElementCountAndFileNamePair(int elemCount, string filename)
            {
                ElementCount = elemCount;
                StreamFileName = filename;
            }

            public int ElementCount { get; set; }
            public string StreamFileName { get; set; }
        }

        /// <summary>
        /// Reflects the choice made in Initialize; before that it returns mdstProjectInformation.
        /// </summary>
        public ModelDataStreamType LastModelDataStreamType
        {
            get { return mLastModelDataStreamType; }
        }

        /// <summary>
        /// Maps a model path to its storage path and gets a manager from the container, passing the
        /// path as the strModelStoragePath constructor argument. It then deletes old stream files.
        /// Any exception is logged and an empty list is returned.
        /// </summary>
        public static List<string> PurgeOldDataVersions(string strModelPath)
        {
            var retFileNames = new List<string>();
            try
            {
                LogUtils.LogMessage("Begin to PurgeOldDataVersions to model: " + strModelPath);

                IModelPathUtils pathUtils = CastleClassFactory.Instance.Resolve<IModelPathUtils>();
                string strModelStoragePath = pathUtils.GetModelStoragePathUsingModelPath(strModelPath);
                // Disposing the manager releases it from the container.
                using (var versionMgr = CastleClassFactory.Instance.Resolve<IModelDataVersionManager>(new Dictionary<string, object> { {"strModelStoragePath", strModelStoragePath} }))
                {
                    retFileNames = versionMgr.DeleteOldStreamFiles();
                }

                LogUtils.LogMessage("End to PurgeOldDataVersions to model: " + strModelPath);
            }
            catch (Exception ex)
            {
                LogUtils.LogMessage(ex);
            }
            return retFileNames;
        }

        #region IDiposable

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The flag is set before the release so that a second Dispose does nothing; when disposing
        /// is false, nothing is released.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                _disposed = true;
                if (disposing)
                {
                    CastleClassFactory.Instance.Release(this);
                }
            }
        }
        #endregion
    }
}
