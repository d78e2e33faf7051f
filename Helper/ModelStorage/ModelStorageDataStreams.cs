/*
 * Reads and writes a model's basic file information record, either from a stream file in a model
 * data folder or from the BasicFileInfo stream inside an RVT compound file. It also maps model
 * data stream types to their storage names. RVT access goes through a temporary file: the OLE
 * stream is exported to it and parsed, or the record is serialized to it and then imported back
 * into the stream. The binary layout is a fixed header followed by fields gated on the record's
 * own version number, so ReadFromStreamFile, WriteToStreamFile and BasicFileInfo.ToString must
 * keep the same field order and version checks. Stream identifiers sort by stream type and, for
 * element streams, by stream number.
 */
using System;
using System.Text;
using System.IO;
using Autodesk.RevitServer.Enterprise.Common.ClientServer.DataContract.Model;
using Autodesk.RevitServer.Enterprise.Common.ClientServer.Helper.OleFile;

namespace Autodesk.RevitServer.Enterprise.Common.ClientServer.Helper.ModelStorage
{
    /// <summary>
    /// Public methods signal a missing file or a failed open, export, import or parse step with a
    /// null result or false. Exceptions caught during RVT access and parsing are logged before that
    /// result is returned.
    /// </summary>
    public class ModelBasicFileInfoStream : ModelNonElementStreamBase
    {
        /// <summary>
        /// Passes the BasicFileInfo stream type to the base class along with the data format
        /// version; the base identifier supplies the stream name used when opening the RVT file's
        /// OLE stream.
        /// </summary>
        public ModelBasicFileInfoStream(DataFormatVersion dataFormatVersion)
            : base(dataFormatVersion, ModelDataStreamType.mdstBasicFileInfo)
        {
        }

        /// <summary>
        /// Resolves the newest stream file in the folder through the base class helper and parses
        /// it; returns null if that file does not exist or cannot be parsed.
        /// </summary>
        public BasicFileInfo ReadFromModelDataFolder(string modelDataFolderPath)
        {
            string basicFileInfoFileName = getLastestStreamFileFromModelDataFolder(modelDataFolderPath);
            return ReadFromStreamFile(basicFileInfoFileName);
        }

        /// <summary>
        /// Returns null when the RVT file is missing, cannot be opened, its stream cannot be
        /// exported, or parsing fails; the finally block closes the storage and deletes the
        /// temporary copy.
        /// </summary>
        public BasicFileInfo ReadFromRVTFile(string rvtFilePath)
        {
            if (!File.Exists(rvtFilePath))
                return null;
            // Read access with ShareDenyWrite lets other readers keep the file open while blocking
            // writers for the duration of the read.
            StorageMode mode = StorageMode.Read | StorageMode.ShareDenyWrite;
            OleRootStorage oleRootStorage = new OleRootStorage();
            BasicFileInfo basicFileInfo = null;
            // GetTempFileName creates an empty file on disk, so the path already exists before
            // Export fills it and has to be deleted afterwards.
            string tempBasicFileInfoFileName = Path.GetTempFileName();
            try
            {
                // The mode flags are passed to Open as their int value; a false result returns
                // early, but the finally block still closes the storage and removes the temp file.
                if (!oleRootStorage.Open(rvtFilePath, (int)mode))
                    return null;

                // BasicFileInfo has no sub-storage in the identifier mapping below, so its stream
                // is opened by name directly on the root storage.
                OleStream oleBasicFileInfoStream = oleRootStorage.OpenStream(
                    m_ModelDataStreamIdentifier.StreamName, StorageMode.Read | StorageMode.ShareExclusive);
                if(!oleBasicFileInfoStream.Export(tempBasicFileInfoFileName))
                    return null;

                basicFileInfo = ReadFromStreamFile(tempBasicFileInfoFileName);
            }
            catch (Exception e)
            { 
                // Exceptions from opening the storage or stream, or from exporting, are logged and
                // reported as null; parse errors are already handled inside ReadFromStreamFile.
                Logging.LogUtils.logException(e);
                return null; 
            }
            finally
            {
                oleRootStorage.Close(false);
                File.Delete(tempBasicFileInfoFileName);
            }
            return basicFileInfo;
        }

        /// <summary>
        /// Replaces the contents of the RVT file's BasicFileInfo stream with the serialized record.
        /// Returns false if the file is missing, cannot be opened exclusively, or any serialize,
        /// import or commit step fails.
        /// </summary>
        public bool WriteToRVTFile(string rvtFilePath, BasicFileInfo basicFileInfo)
        {
            if (!File.Exists(rvtFilePath))
                return false;
            // Exclusive read-write access keeps other processes from opening the file while the
            // stream is rewritten; the same mode is reused when opening the stream itself.
            StorageMode mode = StorageMode.ReadWrite | StorageMode.ShareExclusive;
            OleRootStorage oleRootStorage = new OleRootStorage();
            string tempBasicFileInfoFileName = Path.GetTempFileName();
            try
            {
                if (!oleRootStorage.Open(rvtFilePath, (int)mode))
                    return false;

                OleStream oleBasicFileInfoStream = oleRootStorage.OpenStream(
                    m_ModelDataStreamIdentifier.StreamName, mode);
                // The record is serialized into the temp file first; WriteToStreamFile refuses
                // paths that do not already exist, which GetTempFileName guarantees here.
                if (!WriteToStreamFile(tempBasicFileInfoFileName, basicFileInfo))
                    return false;
                if (!oleBasicFileInfoStream.Import(tempBasicFileInfoFileName))
                    return false;
                
                // The stream is committed before the root storage so the new stream contents are
                // included in the root commit; any early return above skips both commits.
                oleBasicFileInfoStream.Commit();
                oleRootStorage.Commit();
            }
            catch (Exception e)
            {
                Logging.LogUtils.logException(e);
                return false;
            }
            finally
            {
                // Unlike the read path, Close receives true here. The temp file is deleted whether
                // or not the write succeeded.
                oleRootStorage.Close(true);
                File.Delete(tempBasicFileInfoFileName);
            }
            return true;
        }

        /// <summary>
        /// Overwrites the newest stream file in the folder with the serialized record; returns
        /// false when that file is not already present, because WriteToStreamFile only replaces
        /// existing files.
        /// </summary>
        public bool WriteToModelDataFolder(string modelDataFolderPath, BasicFileInfo basicFileInfo)
        {
            string basicFileInfoFileName = getLastestStreamFileFromModelDataFolder(modelDataFolderPath);
            return WriteToStreamFile(basicFileInfoFileName, basicFileInfo);
        }

        /// <summary>
        /// Parses the layout written by WriteToStreamFile: an Int32 version, a bool, a byte for the
        /// worksharing state, three length-prefixed strings, then each later field only if the
        /// stored version is at least the version that introduced it. Anything after the last known
        /// field, including the text summary the writer appends, is ignored. Returns null on a
        /// missing file or any read or conversion error.
        /// </summary>
        protected BasicFileInfo ReadFromStreamFile(string basicFileInfoFilename)
        {
            if (!File.Exists(basicFileInfoFilename))
                return null;

            BasicFileInfo basicFileInfo = new BasicFileInfo();
            using (BinaryReader reader = new BinaryReader(
                File.Open(
                    basicFileInfoFilename, 
                    FileMode.Open,
                    FileAccess.Read,
                    FileShare.Read),
                    Encoding.Unicode))
            {
                try
                {
                    // The version is read first because every conditional field depends on it. A
                    // record below BFISV_LastSavePath stops after BuildVersion and leaves the
                    // remaining properties at their constructor defaults.
                    basicFileInfo.Version = (BasicFileInfoStreamVersion)reader.ReadInt32();
                    basicFileInfo.IsWorkshared = reader.ReadBoolean();
                    basicFileInfo.WorksharingState = (WorksharingState)reader.ReadByte();
                    basicFileInfo.Username = readString(reader);
                    basicFileInfo.CentralPath = readString(reader);
                    basicFileInfo.BuildVersion = readString(reader);
                    if (basicFileInfo.Version >= BasicFileInfoStreamVersion.BFISV_LastSavePath)
                        basicFileInfo.SavedPath = readString(reader);
                    if(basicFileInfo.Version >= BasicFileInfoStreamVersion.BFISV_OpenWorksetDefault)
                        basicFileInfo.OpenWorksetDefault = reader.ReadInt32();
                    if(basicFileInfo.Version >= BasicFileInfoStreamVersion.BFISV_IsLT)
                        basicFileInfo.IsLT = reader.ReadBoolean();
                    // A malformed GUID string throws here, and an early end of file throws from
                    // ReadInt32 or ReadBoolean; both land in the catch below.
                    if (basicFileInfo.Version >= BasicFileInfoStreamVersion.BFISV_CentralModelIdentity)
                        basicFileInfo.CentralIdentity = new ModelIdentity(new GUIDValue(
                            new System.Guid(readString(reader))));
                    if (basicFileInfo.Version >= BasicFileInfoStreamVersion.BFISV_LocaleWhenSaved)
                        basicFileInfo.LocaleWhenSaved = readString(reader);
                    if (basicFileInfo.Version >= BasicFileInfoStreamVersion.BFISV_AllLocalChangesSavedToCentral)
                        basicFileInfo.AllLocalChangesSavedToCentral = reader.ReadBoolean();
                    // Two fields share one version gate, so they are present or absent together,
                    // in the same order the writer uses.
                    if (basicFileInfo.Version >= BasicFileInfoStreamVersion.BFISV_LatestCentralVersionAndEpisode)
                    {
                        basicFileInfo.LatestCentralVersion = reader.ReadInt32();
                        basicFileInfo.LatestCentralEpisodeGUID = new GUIDValue(
                            new System.Guid(readString(reader)));
                    }
                    if (basicFileInfo.Version >= BasicFileInfoStreamVersion.BFISV_UniqueDocumentVersionIdentifier)
                    {
                        // The GUID text precedes the sequence number, matching the writer's order.
                        basicFileInfo.UniqueDocumentVersionGUID = new GUIDValue(Guid.Parse(readString(reader)));
                        basicFileInfo.UniqueDocumentVersionSequence = reader.ReadInt32();
                    }
                }
                catch (Exception e)
                {
                    // Parse failures are logged and yield null rather than a partly filled record.
                    Logging.LogUtils.logException(e);
                    return null;
                }
                finally
                {
                    reader.Close();
                }
            }
            return basicFileInfo;
        }

        /// <summary>
        /// Serializes the record in the exact field order ReadFromStreamFile expects, gated by the
        /// same version checks, then appends a newline, the ToString summary and another newline.
        /// Returns false if the file does not exist beforehand or any write throws; exceptions here
        /// are not logged.
        /// </summary>
        protected bool WriteToStreamFile(string basicFileInfoFilename, 
            BasicFileInfo basicFileInfo)
        {
            bool isSuccessful = false;
            // FileMode.Create below would create a missing file, so this check is what limits the
            // method to replacing files that already exist.
            if (!File.Exists(basicFileInfoFilename))
                return false;

            // Encoding.Unicode makes every char written through this writer two bytes, which
            // readString relies on. FileMode.Create truncates the existing file, so no bytes from
            // a longer earlier record remain.
            using (BinaryWriter writer = new BinaryWriter(
                File.Open(
                    basicFileInfoFilename, 
                    FileMode.Create,
                    FileAccess.Write,
                    FileShare.None), 
                    Encoding.Unicode))
            {
                try
                {
                    // The record's own Version is written and used for gating, not the newest
                    // format, so a record read from an older file is written back in that older
                    // layout. For example, a record below BFISV_LastSavePath writes only the
                    // header and the three strings.
                    writer.Write((Int32)basicFileInfo.Version);
                    writer.Write(basicFileInfo.IsWorkshared);
                    writer.Write((Byte)basicFileInfo.WorksharingState);
                    writeString(writer, basicFileInfo.Username);
                    writeString(writer, basicFileInfo.CentralPath);
                    writeString(writer, basicFileInfo.BuildVersion);
                    if (basicFileInfo.Version >= BasicFileInfoStreamVersion.BFISV_LastSavePath)
                        writeString(writer, basicFileInfo.SavedPath);
                    if (basicFileInfo.Version >= BasicFileInfoStreamVersion.BFISV_OpenWorksetDefault)
                        writer.Write(basicFileInfo.OpenWorksetDefault);
                    if (basicFileInfo.Version >= BasicFileInfoStreamVersion.BFISV_IsLT)
                        writer.Write(basicFileInfo.IsLT);
                    // CentralIdentity, LatestCentralEpisodeGUID and UniqueDocumentVersionGUID are
                    // written as GUID text in length-prefixed strings, the form the reader hands
                    // back to the Guid constructor or Guid.Parse.
                    if (basicFileInfo.Version >= BasicFileInfoStreamVersion.BFISV_CentralModelIdentity)
                        writeString(writer, basicFileInfo.CentralIdentity.IdentityGUID.GUID.ToString());
                    if (basicFileInfo.Version >= BasicFileInfoStreamVersion.BFISV_LocaleWhenSaved)
                        writeString(writer, basicFileInfo.LocaleWhenSaved);
                    if (basicFileInfo.Version >= BasicFileInfoStreamVersion.BFISV_AllLocalChangesSavedToCentral)
                        writer.Write(basicFileInfo.AllLocalChangesSavedToCentral);
                    if (basicFileInfo.Version >= BasicFileInfoStreamVersion.BFISV_LatestCentralVersionAndEpisode)
                    {
                        writer.Write(basicFileInfo.LatestCentralVersion);
                        writeString(writer, basicFileInfo.LatestCentralEpisodeGUID.GUID.ToString());
                    }
                    if (basicFileInfo.Version >= BasicFileInfoStreamVersion.BFISV_UniqueDocumentVersionIdentifier)
                    {
                        writeString(writer, basicFileInfo.UniqueDocumentVersionGUID.GUID.ToString());
                        writer.Write(basicFileInfo.UniqueDocumentVersionSequence);
                    }

                    // writer.Write(string) prefixes the newline with a 7-bit encoded byte count,
                    // whereas writing the char array adds no prefix. The reader never reaches this
                    // trailing text.
                    writer.Write(Environment.NewLine);
                    writer.Write(basicFileInfo.ToString().ToCharArray());
                    writer.Write(Environment.NewLine);

                    isSuccessful = true;
                }
                catch (Exception)
                {
                    return false;
                }
                finally
                {
                    writer.Close();
                }
            }
            return isSuccessful;
        }
        
        /// <summary>
        /// Reads an Int32 character count and then two bytes per character, decoded as UTF-16. For
        /// example, a count of 3 reads 6 bytes. A count of zero or below returns an empty string
        /// without reading further.
        /// </summary>
        static private string readString(BinaryReader reader)
        {
            Int32 contentLength = reader.ReadInt32();
            if (contentLength > 0)
            {
                // ReadBytes returns fewer bytes at the end of the stream instead of throwing, so a
                // truncated string decodes to fewer characters rather than failing.
                Byte[] contentBits = reader.ReadBytes(2 * contentLength);
                char[] contentChars = Encoding.Unicode.GetChars(contentBits);
                return new string(contentChars);
            }
            return string.Empty;
        }

        /// <summary>
        /// Writes the string's char count as an Int32 followed by the characters. Because the
        /// writer uses Encoding.Unicode, each char becomes two bytes, matching readString's 2 *
        /// length; for example, "ab" becomes the count 2 and then 4 bytes. A null content throws,
        /// which WriteToStreamFile turns into false.
        /// </summary>
        static private void writeString(BinaryWriter writer, string content)
        {
            writer.Write(content.Length);
            if (content.Length > 0)
                writer.Write(content.ToCharArray());
        }
    }

    /// <summary>
    /// Holds a model file's worksharing state, paths, build, locale and central version data.
    /// Version decides which properties are serialized and shown.
    /// </summary>
    public class BasicFileInfo
    {
        public BasicFileInfo()
        {
            // A new record starts at BFISV_UniqueDocumentVersionIdentifier, so writing it emits
            // every versioned field. It describes a workshared central model with an invalid
            // identity and invalid GUIDs.
            Version = BasicFileInfoStreamVersion.BFISV_UniqueDocumentVersionIdentifier;
            IsWorkshared = true;
            WorksharingState = WorksharingState.WS_Central;
            Username = string.Empty;
            CentralPath = string.Empty;
            BuildVersion = string.Empty;
            SavedPath = string.Empty;
            OpenWorksetDefault = (int)WorksetConfigCode.WSC_OpenAll;
            IsLT = false;
            CentralIdentity = ModelIdentity.InvalidModelIdentity;
            LocaleWhenSaved = "???";
            AllLocalChangesSavedToCentral = false;
            LatestCentralVersion = -1;
            LatestCentralEpisodeGUID = GUIDValue.Invalid;
            UniqueDocumentVersionGUID = GUIDValue.Invalid;
            UniqueDocumentVersionSequence = 0;
        }
        
        public BasicFileInfoStreamVersion Version { get; set; }
        public bool IsWorkshared { get; set; }
        public WorksharingState WorksharingState { get; set; }
        public string Username { get; set; }
        public string CentralPath { get; set; }
        public string BuildVersion { get; set; }
        public string SavedPath { get; set; }
        public int OpenWorksetDefault { get; set; }
        public bool IsLT { get; set; }
        public ModelIdentity CentralIdentity { get; set; }
        public string LocaleWhenSaved { get; set; }
        public bool AllLocalChangesSavedToCentral { get; set; }
        public int LatestCentralVersion { get; set; }
        public GUIDValue LatestCentralEpisodeGUID { get; set; }
        public GUIDValue UniqueDocumentVersionGUID { get; set; }
        public int UniqueDocumentVersionSequence { get; set; }

        /// <summary>
        /// Builds a multi-line readable summary with one labelled line per field, adding versioned
        /// lines only under the same version checks as the serializer. WriteToStreamFile appends
        /// this text after the binary fields.
        /// </summary>
        public override string ToString()
        {
            StringBuilder stringBuilder = new StringBuilder();
            stringBuilder.Append("Worksharing: ");
            // When IsWorkshared is false, the summary reports Not enabled regardless of
            // WorksharingState; a state value not listed below reports Unknown.
            if (!IsWorkshared)
            {
                stringBuilder.Append("Not enabled");
            }
            else if (WorksharingState == WorksharingState.WS_Local)
            {
                stringBuilder.Append("Local");
            }
            else if (WorksharingState == WorksharingState.WS_Central)
            {
                stringBuilder.Append("Central");
            }
            else if (WorksharingState == WorksharingState.WS_InProgress)
            {
                stringBuilder.Append("In progress");
            }
            else if (WorksharingState == WorksharingState.WS_CreatedLocal)
            {
                stringBuilder.Append("Created Local");
            }
            else
            {
                stringBuilder.Append("Unknown");
            }
            stringBuilder.AppendLine();

            stringBuilder.Append("Username: ");
            stringBuilder.AppendLine(Username);

            stringBuilder.Append("Central Model Path: ");
            stringBuilder.AppendLine(CentralPath);

            stringBuilder.Append("Revit Build: ");
            stringBuilder.AppendLine(BuildVersion);

            if (Version >= BasicFileInfoStreamVersion.BFISV_LastSavePath)
            {
                stringBuilder.AppendLine(string.Format("Last Save Path: {0}", SavedPath));
            }
            if (Version >= BasicFileInfoStreamVersion.BFISV_OpenWorksetDefault)
            {
                stringBuilder.AppendLine(string.Format("Open Workset Default: {0}", OpenWorksetDefault));
            }
            if (Version >= BasicFileInfoStreamVersion.BFISV_IsLT)
            {
                stringBuilder.AppendLine(string.Format("Revit LT File: {0}", IsLT));
            }
            if(Version >= BasicFileInfoStreamVersion.BFISV_CentralModelIdentity)
            {
                stringBuilder.AppendLine(string.Format("Central Model Identity: {0}",
                    CentralIdentity.IdentityGUID.GUID.ToString()));
            }
            if(Version >= BasicFileInfoStreamVersion.BFISV_LocaleWhenSaved)
            {
                stringBuilder.AppendLine(string.Format("Locale When Saved: {0}", LocaleWhenSaved));
            }
            if (Version >= BasicFileInfoStreamVersion.BFISV_AllLocalChangesSavedToCentral)
            {
                stringBuilder.AppendLine(string.Format("All Local Changes Saved To Central: {0}", 
                    AllLocalChangesSavedToCentral));
            }
            if (Version >= BasicFileInfoStreamVersion.BFISV_LatestCentralVersionAndEpisode)
            {
                stringBuilder.AppendLine(string.Format(
                    "Central model's version number corresponding to the last reload latest: {0}",
                    LatestCentralVersion));
                stringBuilder.AppendLine(string.Format(
                    "Central model's episode GUID corresponding to the last reload latest: {0}",
                    LatestCentralEpisodeGUID.ToString()));
            }

            // With a sequence of 4, this line reads "The unique document version identifier is"
            // followed by the GUID and "for 4 saves."
            if (Version >= BasicFileInfoStreamVersion.BFISV_UniqueDocumentVersionIdentifier)
            {
                stringBuilder.AppendLine(string.Format(
                    "The unique document version identifier is {0} for {1} saves.",
                    UniqueDocumentVersionGUID.GUID.ToString(),
                    UniqueDocumentVersionSequence
                    ));
            }
            
            return stringBuilder.ToString();
        }
    }

    /// <summary>
    /// Maps a stream type to its data name, OLE stream name and enclosing sub-storage, and orders
    /// identifiers by stream type.
    /// </summary>
    public class ModelDataStreamIdentifier: IComparable<ModelDataStreamIdentifier>
    {
        private ModelDataStreamType mModelDataStreamType;
        public ModelDataStreamIdentifier(ModelDataStreamType streamType)
        {
            mModelDataStreamType = streamType;
        }

        public ModelDataStreamType StreamType
        {
            get { return mModelDataStreamType; }
        }

        /// <summary>
        /// Lowercase name per stream type. Any type not listed, including mdstElementStream, falls
        /// through to elementstream, which the element subclass extends with its number.
        /// </summary>
        public virtual string DataName
        {
            get 
            {
                switch (mModelDataStreamType)
                {
                    case ModelDataStreamType.mdstGlobalData:
                        return "global";
                    case ModelDataStreamType.mdstHistoryTable:
                        return "history";
                    case ModelDataStreamType.mdstElementTable:
                        return "elemtable";
                    case ModelDataStreamType.mdstWorksetTable:
                        return "partitiontable";
                    case ModelDataStreamType.mdstIncrementTable:
                        return "incrementtable";
                    case ModelDataStreamType.mdstFormats:
                        return "formats";
                    case ModelDataStreamType.mdstContents:
                        return "contents";
                    case ModelDataStreamType.mdstPreview:
                        return "preview";
                    case ModelDataStreamType.mdstBasicFileInfo:
                        return "basicfileinfo";
                    case ModelDataStreamType.mdstContentDocuments:
                        return "contentdocuments";
                    case ModelDataStreamType.mdstTransmissionData:
                        return "transmissiondata";
                    case ModelDataStreamType.mdstProjectInformation:
                        return "projectinformation";
                    default:
                        return "elementstream";
                }
            }
        }

        /// <summary>
        /// OLE stream name per type. mdstGlobalData and mdstFormats both map to Latest and differ
        /// only by SubStorage, Global versus Formats. The base class throws for mdstElementStream;
        /// the element subclass supplies that name.
        /// </summary>
        public virtual string StreamName
        {
            get 
            {
                switch (mModelDataStreamType)
                {
                    case ModelDataStreamType.mdstGlobalData:
                        return "Latest";
                    case ModelDataStreamType.mdstHistoryTable:
                        return "History";
                    case ModelDataStreamType.mdstElementTable:
                        return "ElemTable";
                    case ModelDataStreamType.mdstWorksetTable:
                        return "PartitionTable";
                    case ModelDataStreamType.mdstIncrementTable:
                        return "DocumentIncrementTable";
                    case ModelDataStreamType.mdstFormats:
                        return "Latest";
                    case ModelDataStreamType.mdstContents:
                        return "Contents";
                    case ModelDataStreamType.mdstPreview:
                        return "RevitPreview4.0";
                    case ModelDataStreamType.mdstBasicFileInfo:
                        return "BasicFileInfo";
                    case ModelDataStreamType.mdstContentDocuments:
                        return "ContentDocuments";
                    case ModelDataStreamType.mdstTransmissionData:
                        return "TransmissionData";
                    case ModelDataStreamType.mdstProjectInformation:
                        return "ProjectInformation";
                    default:
                        throw new ArgumentException("Invalid stream type.");
                }
            }
        }

        /// <summary>
        /// Sub-storage holding each stream. Null marks types whose stream is opened directly on the
        /// root storage, as ReadFromRVTFile does for BasicFileInfo. Element streams live under
        /// Partitions, and unknown types throw ArgumentException.
        /// </summary>
        public virtual string SubStorage
        {
            get 
            {
            switch (mModelDataStreamType)
            {
                case ModelDataStreamType.mdstGlobalData:
                case ModelDataStreamType.mdstHistoryTable:
                case ModelDataStreamType.mdstElementTable:
                case ModelDataStreamType.mdstWorksetTable:
                case ModelDataStreamType.mdstIncrementTable:
                case ModelDataStreamType.mdstContentDocuments:
                    return "Global";
                case ModelDataStreamType.mdstFormats:
                    return "Formats";
                case ModelDataStreamType.mdstContents:
                case ModelDataStreamType.mdstPreview:
                case ModelDataStreamType.mdstBasicFileInfo:
                case ModelDataStreamType.mdstTransmissionData:
                case ModelDataStreamType.mdstProjectInformation:
                    return null;
                case ModelDataStreamType.mdstElementStream: 
                    return "Partitions";
                default:
                    throw new ArgumentException("Invalid stream type.");
            }
        }
        }

        public bool IsElementStream
        {
            get { return (mModelDataStreamType == ModelDataStreamType.mdstElementStream); }
        }

        /// <summary>
        /// Orders identifiers by the underlying enum value of their stream type. A null argument
        /// returns 1, placing any identifier after null.
        /// </summary>
        public virtual int CompareTo(ModelDataStreamIdentifier otherStreamId)
        {
            if (Object.ReferenceEquals(otherStreamId, null))
                return 1;

            // Compare first on the stream type.
            return mModelDataStreamType.CompareTo(otherStreamId.StreamType);
        }
    }

    /// <summary>
    /// Identifies one numbered element stream, named by its number and stored under the Partitions
    /// sub-storage.
    /// </summary>
    internal class ModelElementStreamIdentifier : ModelDataStreamIdentifier
    {
        private uint mElementStreamNumber;
        public ModelElementStreamIdentifier(uint esNo)
            : base(ModelDataStreamType.mdstElementStream)
        {
            mElementStreamNumber = esNo;
        }

        /// <summary>
        /// For element stream 5, the data name is elementstream#5 and the stream name is 5.
        /// </summary>
        public override string DataName
        {
            get 
            {
                return base.DataName + "#" + mElementStreamNumber;
            }
        }

        public override string StreamName
        {
            get
            {
                return String.Format("{0}", mElementStreamNumber);
            }
        }

        public uint ElementStreamNumber
        {
            get { return mElementStreamNumber; }
        }

        /// <summary>
        /// Types are compared first; among element streams the numbers decide, so stream 3 sorts
        /// before stream 7. If the types match but the other object is a plain base identifier,
        /// this one sorts first with -1.
        /// </summary>
        public override int CompareTo(ModelDataStreamIdentifier otherStreamId)
        {
            int compareResult = base.CompareTo(otherStreamId);
            if (compareResult == 0)
            {
                // Stream types are equal, compare again on the element 
                // stream numbers
                if (otherStreamId is ModelElementStreamIdentifier)
                    compareResult = mElementStreamNumber.CompareTo(
                        ((otherStreamId as ModelElementStreamIdentifier)).mElementStreamNumber);
                else
                    compareResult = -1;
            }

            return compareResult;
        }
    }
}
