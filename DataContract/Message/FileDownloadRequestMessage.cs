/*
 * Extends the file download message with a session token and a creation-date header, and derives a
 * model identity from the file id.
 */
using Autodesk.RevitServer.Enterprise.Common.ClientServer.DataContract.Model;
using Autodesk.RevitServer.Enterprise.Common.ClientServer.DataContract.SessionToken;
using Autodesk.Social.Services.Files.ServiceContracts.Client.Internals;
using System.ServiceModel;

namespace Autodesk.RevitServer.Enterprise.Common.ClientServer.DataContract.Message
{
    /// <summary>
    /// Extending the FileDownloadMessage from the SWC with additional headers (SessionToken, ModelIDExtractor and ModelPathExtractor)
    /// </summary>
    [MessageContract(WrapperName = "FileDownloadRequestMessage", WrapperNamespace = "http://Autodesk.RevitServer.Enterprise.Common.ClientServer.DataContract.Message", IsWrapped = true)]
    public class FileDownloadRequestMessage : FileDownloadMessage, IServiceSessionToken, IModelIdentityExtractor, IModelFilePathExtractor
    {
        [MessageHeader(Namespace = "http://Autodesk.RevitServer.Enterprise.Common.ClientServer.DataContract.Message")]
        public ServiceSessionToken SessionToken { get; set; }

        [MessageHeader(Namespace = "http://Autodesk.RevitServer.Enterprise.Common.ClientServer.DataContract.Message")]
        public EpisodeGuid CreationDate { get; private set; }


        public FileDownloadRequestMessage()
        {
        }

        /// <summary>
        /// Hands the file id to the base message and stores both headers; CreationDate has a
        /// private setter, so outside code sets it only here.
        /// </summary>
        public FileDownloadRequestMessage(ServiceSessionToken sessionToken, EpisodeGuid creationDate, string fileId) : base(fileId)
        {
            this.SessionToken = sessionToken;
            this.CreationDate = creationDate;
        }

        /// <summary>
        /// Reads the model GUID from the first segment of the file id. Empty ids, ids with no slash
        /// or backslash, and ids whose first segment is not a GUID all yield
        /// ModelIdentity.InvalidModelIdentity instead of an exception.
        /// </summary>
        public ModelIdentity extractModelIdentity()
        {
            string _FileId = FileId;

            // Wrap long ID's which just strings containing "model GUID\file id" in a bogus ModelIdentity
            if (string.IsNullOrEmpty(_FileId) || _FileId.IndexOfAny(new char[] { '\\', '/' }) < 0)
            {
                return (ModelIdentity.InvalidModelIdentity);
            }

            // Slashes become backslashes and doubled backslashes collapse, so <guid>/dir/file and
            // <guid>\\dir\file both split at the first backslash after the GUID.
            string fileId = _FileId.Replace('/', '\\').Replace("\\\\", "\\");
            string modelGuid = fileId.Substring(0, fileId.IndexOf("\\"));

            // Any parse failure lands in the catch; a leading separator, as in /dir/file, leaves
            // an empty GUID string, so that id also returns the invalid identity.
            try
            {
                ModelIdentity modelId = new ModelIdentity(new GUIDValue(new System.Guid(modelGuid)));
                return (modelId);
            }
            catch (System.Exception)
            {
                return (ModelIdentity.InvalidModelIdentity);
            }
        }

        public string extractModelFilePath()
        {
            // Returns the whole file id unchanged, GUID prefix included.
            return FileId;
        }
    }
}
