/*
 * Reads a model's project information stream. The base class picks the newest stream file in a
 * model data folder, then entry 0 of that file is decompressed and parsed as XML. Failures do not
 * propagate; they are logged and the result is null.
 */
using System;
using System.IO;
using System.Xml;
using Autodesk.RevitServer.Enterprise.Common.ClientServer.DataContract.Model;
using Autodesk.RevitServer.Enterprise.Common.ClientServer.Helper.Logging;
using Autodesk.RevitServer.Enterprise.Common.ClientServer.Helper.Utils;

namespace Autodesk.RevitServer.Enterprise.Common.ClientServer.Helper.ModelStorage {
    public class ModelProjectInformationStream : ModelNonElementStreamBase {
        public ModelProjectInformationStream(DataFormatVersion dataFormatVersion)
            : base(dataFormatVersion, ModelDataStreamType.mdstProjectInformation) {
        }

        /// <summary>
        /// Reads the latest project information stream in the given model data folder as an uncompressed
        /// XML document.
        /// </summary>
        /// <param name="modelDataFolderPath"></param>
        /// <returns></returns>
        public XmlDocument ReadFromModelDataFolder(string modelDataFolderPath) {
            string strLatestStreamFilename = getLastestStreamFileFromModelDataFolder(modelDataFolderPath);
            return ReadFromStreamFile(strLatestStreamFilename);
        }

        /// <summary>
        /// Returns null both for a missing file and for any decompression or parse error, after
        /// logging the error, so callers cannot tell the two cases apart. External XML references
        /// are not resolved while loading.
        /// </summary>
        protected XmlDocument ReadFromStreamFile(string streamFilename) {
            try {
                if (!File.Exists(streamFilename)) {
                    return null;
                }

                Stream decompressSummaryDataEntry = ZipUtils.DecompressEntry(streamFilename, 0);
                using (decompressSummaryDataEntry) {
                    XmlDocument xmlDocument = new XmlDocument();
                    xmlDocument.XmlResolver = null;
                    xmlDocument.Load(decompressSummaryDataEntry);

                    decompressSummaryDataEntry.Close();
                    return xmlDocument;
                }
            } catch (Exception e) {
                LogUtils.logException(e);
                return null;
            }
        }
    }
}
