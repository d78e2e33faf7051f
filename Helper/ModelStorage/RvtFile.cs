/*
 * Builds an RVT compound file from data files on disk. The target format version picks the last
 * stream type to write. The method then walks the stream types in enum order from mdstGlobalData
 * up to that end type, puts each stream in the root storage or in a named sub storage, and fills
 * it from its data file. Element data files then go into a separate element sub storage, one
 * stream per integer id. On success the root is committed and closed. On any exception it is
 * closed without commit, the partial file is deleted where possible, and the exception is
 * rethrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Autodesk.RevitServer.Enterprise.Common.ClientServer.DataContract.Model;
using Autodesk.RevitServer.Enterprise.Common.ClientServer.Helper.OleFile;

namespace Autodesk.RevitServer.Enterprise.Common.ClientServer.Helper.ModelStorage
{
    ///  A static class used as namespace to hold RVT file creation/extraction API functions.
    public class RvtFile
    {
        ///  Generates a RVT file from model's local data files.
        public static bool GenerateRvtFileFromModelFolder(IDictionary<string, string> nonElemDataFiles,
                                                          IDictionary<int, string> elemDataFiles,
                                                          DataFormatVersion dataFormatVersion,
                                                          string strRvtFilePath)
        {
            // Empty inputs return false before anything is created on disk.
            if (nonElemDataFiles.Count == 0 || elemDataFiles.Count == 0 || String.IsNullOrEmpty(strRvtFilePath))
            {
                return false;
            }

            OleRootStorage rootStorage = new OleRootStorage();
            // Create throws OleCOMException when the COM call fails and returns false when no
            // IStorage comes back. Either way this happens before the try, so the cleanup below
            // does not run.
            if (!rootStorage.Create(strRvtFilePath))
            {
                return false;
            }

            try
            {
                IDictionary<string, OleStorage> storageTable = new Dictionary<string, OleStorage>();

                // The loop includes every type whose enum value lies between mdstGlobalData and
                // endType. For example, DefaultVersion stops after mdstBasicFileInfo, so stream
                // types declared after it are neither required nor written.
                ModelDataStreamType endType = ModelDataStreamType.mdstProjectInformation;

                switch (dataFormatVersion)
                {
                    case DataFormatVersion.DefaultVersion:
                        endType = ModelDataStreamType.mdstBasicFileInfo;
                        break;
                    case DataFormatVersion.LastModelFormatVersion:
                    case DataFormatVersion.ForceElementFormatVersion:
                        endType = ModelDataStreamType.mdstTransmissionData;
                        break;
                    case DataFormatVersion.ProjectInfoFormatVersion:
                        endType = ModelDataStreamType.mdstProjectInformation;
                        break;
                    default:
                        endType = ModelDataStreamType.mdstProjectInformation;
                        break;
                }

                for (ModelDataStreamType dataType = ModelDataStreamType.mdstGlobalData; dataType <= endType; dataType++)
                {
                    ModelDataStreamIdentifier dataId = new ModelDataStreamIdentifier(dataType);
                    string strSubStorage = dataId.SubStorage;
                    OleStorage storage;
                    // An empty sub storage name means the stream lives directly in the root
                    // storage.
                    if (String.IsNullOrEmpty(strSubStorage))
                    {
                        storage = rootStorage;
                    }
                    else if (storageTable.ContainsKey(strSubStorage))
                    {
                        storage = storageTable[strSubStorage];
                    }
                    else
                    {
                        storage = rootStorage.CreateSubStorage(strSubStorage);
                        storageTable.Add(strSubStorage, storage);
                    }

                    string dataName = dataId.DataName;
                    // A missing dictionary entry and a missing file on disk are treated alike.
                    // Only the preview stream may be absent; any other gap throws
                    // FileNotFoundException, which deletes the partial output.
                    if (!nonElemDataFiles.ContainsKey(dataName) || !File.Exists(nonElemDataFiles[dataName]))
                    {
                        if (dataType == ModelDataStreamType.mdstPreview)
                        {
                            Logging.LogUtils.logComment(string.Format("The model has no preview stream, which might be created by Revit API."));
                        }
                        else
                        {
                            throw new FileNotFoundException("Not found data file.", dataName);
                        }
                    }
                    else
                    {
                        // These four stream types are read through a CRC-checking stream. If that
                        // throws, the same file is imported again directly. Import truncates the
                        // stream to zero first, so bytes from the failed attempt are not kept.
                        if (dataType == ModelDataStreamType.mdstBasicFileInfo ||
                            dataType == ModelDataStreamType.mdstPreview ||
                            dataType == ModelDataStreamType.mdstProjectInformation ||
                            dataType == ModelDataStreamType.mdstTransmissionData)
                        {
                            OleStream stream = storage.CreateStream(dataId.StreamName);
                            try
                            {
                                using (CRCFileStream crcStream = new CRCFileStream(nonElemDataFiles[dataName], FileMode.Open))
                                {
                                    crcStream.StartChecking(CRCFileAlgorithmVersion.CRCFileAlgorithmBasic, 0);
                                    stream.Import(crcStream);
                                }
                            }
                            catch (Exception e)
                            {
                                Logging.LogUtils.logException(e);
                                Logging.LogUtils.logComment(string.Format("Failed to read stream {0} with CRCFileStream and import to storage. Will import it directly.", dataId.StreamName));
                                stream.Import(nonElemDataFiles[dataName]);
                            }
                        }
                        else
                        {
                            // All other non-element streams are copied straight from their files.
                            storage.ImportStream(dataId.StreamName, nonElemDataFiles[dataName]);
                        }
                    }
                }

                ModelDataStreamIdentifier elemStreamId = new ModelDataStreamIdentifier(ModelDataStreamType.mdstElementStream);
                // The element sub storage is created here rather than looked up in storageTable.
                // Each stream is named by the decimal id, so key 42 becomes stream "42".
                OleStorage elemStorage = rootStorage.CreateSubStorage(elemStreamId.SubStorage);
                foreach (var id in elemDataFiles.Keys)
                {
                    elemStorage.ImportStream( id.ToString(), elemDataFiles[ id ] );
                }

                // Commits the root storage and then releases every tracked sub storage and stream.
                // A commit failure throws and is handled by the catch below.
                rootStorage.Close(true);
            }
            catch (Exception)
            {
                // Releases the COM objects without committing so the file can be deleted. Delete
                // errors are swallowed so that the original exception is the one rethrown.
                rootStorage.Close(false);
                // delete model files
                try
                {
                    File.Delete(strRvtFilePath);
                }
                catch (Exception)
                {
                } // don't bother with file cleanup. Let the exception handler deal with it.

                throw;
            }

            return true;
        }
    } // class end
} // namespace end
