/*
 * Base for model data streams other than the element stream. It fixes the stream type identifier
 * and the data format version at construction. It finds the newest stored file for that stream
 * type in a model data folder, using a version manager resolved from the Castle container.
 */
using Autodesk.RevitServer.Enterprise.Common.ClientServer.DataContract.Model;
using Autodesk.RevitServer.Enterprise.Common.ClientServer.Helper.VersionManager;
using Autodesk.Social.Core.InversionOfControl;
using System;
using System.Collections.Generic;
using System.Linq;


namespace Autodesk.RevitServer.Enterprise.Common.ClientServer.Helper.ModelStorage
{
    public abstract class ModelNonElementStreamBase
    {
        protected ModelDataStreamIdentifier m_ModelDataStreamIdentifier = null;
        protected DataFormatVersion m_DataFormatVersion;

        protected ModelNonElementStreamBase(DataFormatVersion dataFormatVersion,ModelDataStreamType streamType)
        {
            // Element streams are rejected here, so every instance names a non-element stream
            // type.
            if (streamType == ModelDataStreamType.mdstElementStream)
                throw new ArgumentException("stream type should not be element stream!");

            this.m_ModelDataStreamIdentifier = new ModelDataStreamIdentifier(streamType);
            m_DataFormatVersion = dataFormatVersion;
        }

        /// <summary>
        /// Gets the latest stream file of this stream type from the model data folder.
        /// 
        /// Returns an empty string if no such file is found.
        /// </summary>
        protected virtual string getLastestStreamFileFromModelDataFolder(string modelDataFolderPath)
        {
            IDictionary<string, string> resultDict = new Dictionary<string, string>();
            IDictionary<int, string> ignoredIncrementalFile = new Dictionary<int, string>();
            // A new manager is resolved on each call, with the folder path and this stream's
            // format version passed as named constructor arguments. It is disposed when the using
            // block ends.
            using (IModelDataVersionManager dataVersionMgr = CastleClassFactory.Instance.Resolve<IModelDataVersionManager>
                (new Dictionary<string, object>() { { "modelDataPath", modelDataFolderPath },{"formatVersion",m_DataFormatVersion}}))
            {
                    if (! dataVersionMgr.GetLatestStreamFiles(ref resultDict, ref ignoredIncrementalFile))
                        return string.Empty;

                    // Results are keyed by the identifier's DataName. A missing key means there is
                    // no file for this stream type, so the method returns an empty string.
                    if (! resultDict.ContainsKey(m_ModelDataStreamIdentifier.DataName))
                        return string.Empty;
            }
            return resultDict[m_ModelDataStreamIdentifier.DataName];
        }


    }
}
