/*
 * Declares four empty data-contract types in the Local contract namespace. None of them has data
 * members, so a serialized instance conveys nothing beyond which type it is.
 */
namespace Autodesk.RevitServer.Enterprise.Common.ClientServer.DataContract.Local
{
    /// <summary>
    /// The Name and Namespace strings in the attribute, not the class name, form the serialized
    /// contract identity. Changing either one alters what the other side must match.
    /// </summary>
    [System.Runtime.Serialization.DataContract(Name = "LocalFault", Namespace = "http://Autodesk.RevitServer.Enterprise.DataContract.Local")]
    public class LocalFault
    {
        public LocalFault() { }
    }

    [System.Runtime.Serialization.DataContract(Name = "DataSyncFault", Namespace = "http://Autodesk.RevitServer.Enterprise.DataContract.Local")]
    public class DataSyncFault
    {
        public DataSyncFault() { }
    }

    [System.Runtime.Serialization.DataContract(Name = "CentralServerCommunicationFault", Namespace = "http://Autodesk.RevitServer.Enterprise.DataContract.Local")]
    public class CentralServerCommunicationFault
    {
        public CentralServerCommunicationFault() { }
    }

    [System.Runtime.Serialization.DataContract(Name = "FileSyncStatusFault", Namespace = "http://Autodesk.RevitServer.Enterprise.DataContract.Local")]
    public class FileSyncStatusFault
    {
        public FileSyncStatusFault() { }
    }
}
