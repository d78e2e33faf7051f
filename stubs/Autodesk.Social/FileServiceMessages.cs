// Stand-in for the Autodesk Social file service contracts (Autodesk.Social.Services.Files.ServiceContracts.Client.Internals),
// which are not part of this project: the two message contracts that the Revit Server messages extend.
using System.ServiceModel;

namespace Autodesk.Social.Services.Files.ServiceContracts.Client.Internals
{
    [MessageContract]
    public class FileDownloadMessage
    {
        public FileDownloadMessage()
        {
        }

        public FileDownloadMessage(string fileId)
        {
            FileId = fileId;
        }

        [MessageHeader]
        public string FileId { get; set; }
    }

    [MessageContract]
    public class SynchronousFileUploadMessage
    {
        [MessageHeader]
        public string ScopingId { get; set; }
    }
}
