/*
 * Declares the Model namespace's fault types as empty data contracts. They cover argument and
 * null-reference errors, chunk transfer and folder-listing failures, several permission and
 * permission-source conditions, and a group of model state and compatibility conditions. None has
 * data members or a base type, so each instance signals only its kind, and a receiver tells them
 * apart by exact type. They share their contract namespace with PermissionInfo, ServerStatistics
 * and ServerVersion, so every Name here must also stay unique among those contracts.
 */
namespace Autodesk.RevitServer.Enterprise.Common.ClientServer.DataContract.Model
{
    /// <summary>
    /// ArgumentFault and the later NullReferenceFault carry no message or parameter name. A
    /// receiver learns only the kind of error, not which argument caused it.
    /// </summary>
    [System.Runtime.Serialization.DataContract(Name = "ArgumentFault", Namespace = "http://Autodesk.RevitServer.Enterprise.DataContract.Model")]
    public class ArgumentFault
    {
        public ArgumentFault() { }
    }

    /// <summary>
    /// There is no field for a chunk index or offset, so this fault cannot say which part of a
    /// transfer failed.
    /// </summary>
    [System.Runtime.Serialization.DataContract(Name = "ChunkTransferFault", Namespace = "http://Autodesk.RevitServer.Enterprise.DataContract.Model")]
    public class ChunkTransferFault
    {
        public ChunkTransferFault() { }
    }

    [System.Runtime.Serialization.DataContract(Name = "ModelCorruptedFault", Namespace = "http://Autodesk.RevitServer.Enterprise.DataContract.Model")]
    public class ModelCorruptedFault
    {
        public ModelCorruptedFault() { }
    }

    /// <summary>
    /// Neither this type nor FolderContentsFailedFault records the path involved.
    /// </summary>
    [System.Runtime.Serialization.DataContract(Name = "PathIsNotAFolderFault", Namespace = "http://Autodesk.RevitServer.Enterprise.DataContract.Model")]
    public class PathIsNotAFolderFault
    {
        public PathIsNotAFolderFault() { }
    }

    [System.Runtime.Serialization.DataContract(Name = "FolderContentsFailedFault", Namespace = "http://Autodesk.RevitServer.Enterprise.DataContract.Model")]
    public class FolderContentsFailedFault
    {
        public FolderContentsFailedFault() { }
    }

    /// <summary>
    /// PermissionFault, the three PermissionSource types and the Permissions-prefixed types share
    /// prefixes but are unrelated by inheritance. The Source types use the singular Permission
    /// prefix and the others use the plural Permissions, and these exact spellings are the contract
    /// Names.
    /// </summary>
    [System.Runtime.Serialization.DataContract(Name = "PermissionFault", Namespace = "http://Autodesk.RevitServer.Enterprise.DataContract.Model")]
    public class PermissionFault
    {
        public PermissionFault() { }
    }

    [System.Runtime.Serialization.DataContract(Name = "PermissionSourceNotFoundFault", Namespace = "http://Autodesk.RevitServer.Enterprise.DataContract.Model")]
    public class PermissionSourceNotFoundFault
    {
        public PermissionSourceNotFoundFault() { }
    }

    [System.Runtime.Serialization.DataContract(Name = "PermissionSourceCorruptionFault", Namespace = "http://Autodesk.RevitServer.Enterprise.DataContract.Model")]
    public class PermissionSourceCorruptionFault
    {
        public PermissionSourceCorruptionFault() { }
    }

    [System.Runtime.Serialization.DataContract(Name = "PermissionSourceFault", Namespace = "http://Autodesk.RevitServer.Enterprise.DataContract.Model")]
    public class PermissionSourceFault
    {
        public PermissionSourceFault() { }
    }

    [System.Runtime.Serialization.DataContract(Name = "NullReferenceFault", Namespace = "http://Autodesk.RevitServer.Enterprise.DataContract.Model")]
    public class NullReferenceFault
    {
        public NullReferenceFault() { }
    }

    [System.Runtime.Serialization.DataContract(Name = "PermissionsTransactionFault", Namespace = "http://Autodesk.RevitServer.Enterprise.DataContract.Model")]
    public class PermissionsTransactionFault
    {
        public PermissionsTransactionFault() { }
    }

    /// <summary>
    /// Reconstructed, Obsoleted, Upgraded, Renewed, InFutureFormat and InOlderFormat each get their
    /// own type rather than sharing one type with a state field. Adding another state therefore
    /// means adding another contract type that both sides must know.
    /// </summary>
    [System.Runtime.Serialization.DataContract(Name = "PermissionsIsReconstructedFault", Namespace = "http://Autodesk.RevitServer.Enterprise.DataContract.Model")]
    public class PermissionsIsReconstructedFault
    {
        public PermissionsIsReconstructedFault() { }
    }

    [System.Runtime.Serialization.DataContract(Name = "PermissionsIsObsoletedFault", Namespace = "http://Autodesk.RevitServer.Enterprise.DataContract.Model")]
    public class PermissionsIsObsoletedFault
    {
        public PermissionsIsObsoletedFault() { }
    }

    [System.Runtime.Serialization.DataContract(Name = "PermissionsIsUpgradedFault", Namespace = "http://Autodesk.RevitServer.Enterprise.DataContract.Model")]
    public class PermissionsIsUpgradedFault
    {
        public PermissionsIsUpgradedFault() { }
    }

    [System.Runtime.Serialization.DataContract(Name = "PermissionsIsRenewedFault", Namespace = "http://Autodesk.RevitServer.Enterprise.DataContract.Model")]
    public class PermissionsIsRenewedFault
    {
        public PermissionsIsRenewedFault() { }
    }

    [System.Runtime.Serialization.DataContract(Name = "PermissionsIsInFutureFormatFault", Namespace = "http://Autodesk.RevitServer.Enterprise.DataContract.Model")]
    public class PermissionsIsInFutureFormatFault
    {
        public PermissionsIsInFutureFormatFault() { }
    }

    [System.Runtime.Serialization.DataContract(Name = "PermissionsIsInOlderFormatFault", Namespace = "http://Autodesk.RevitServer.Enterprise.DataContract.Model")]
    public class PermissionsIsInOlderFormatFault
    {
        public PermissionsIsInOlderFormatFault() { }
    }

    [System.Runtime.Serialization.DataContract(Name = "PermissionsKeepOwnershipFailedFault", Namespace = "http://Autodesk.RevitServer.Enterprise.DataContract.Model")]
    public class PermissionsKeepOwnershipFailedFault
    {
        public PermissionsKeepOwnershipFailedFault() { }
    }

    /// <summary>
    /// ModelFault is the plain member of the model set. ModelMissingFault and the ModelIncompatible
    /// types after it do not derive from it, so code matching on ModelFault's type alone does not
    /// match them.
    /// </summary>
    [System.Runtime.Serialization.DataContract(Name = "ModelFault", Namespace = "http://Autodesk.RevitServer.Enterprise.DataContract.Model")]
    public class ModelFault
    {
        public ModelFault() { }
    }

    [System.Runtime.Serialization.DataContract(Name = "ModelMissingFault", Namespace = "http://Autodesk.RevitServer.Enterprise.DataContract.Model")]
    public class ModelMissingFault
    {
        public ModelMissingFault() { }
    }

    [System.Runtime.Serialization.DataContract(Name = "ModelIncompatibleRollbackFault", Namespace = "http://Autodesk.RevitServer.Enterprise.DataContract.Model")]
    public class ModelIncompatibleRollbackFault
    {
        public ModelIncompatibleRollbackFault() { }
    }

    /// <summary>
    /// The attribute fixes the contract Name, so the class can be renamed without changing the wire
    /// name. Editing the Name string, however, does change it.
    /// </summary>
    [System.Runtime.Serialization.DataContract(Name = "ModelIncompatibleSTCWithoutSaveFault", Namespace = "http://Autodesk.RevitServer.Enterprise.DataContract.Model")]
    public class ModelIncompatibleSTCWithoutSaveFault
    {
        public ModelIncompatibleSTCWithoutSaveFault() { }
    }

    [System.Runtime.Serialization.DataContract(Name = "ModelIncompatibleOverwrittenFault", Namespace = "http://Autodesk.RevitServer.Enterprise.DataContract.Model")]
    public class ModelIncompatibleOverwrittenFault
    {
        public ModelIncompatibleOverwrittenFault() { }
    }

    [System.Runtime.Serialization.DataContract(Name = "ModelIncompatibleOldVersionFault", Namespace = "http://Autodesk.RevitServer.Enterprise.DataContract.Model")]
    public class ModelIncompatibleOldVersionFault
    {
        public ModelIncompatibleOldVersionFault() { }
    }

    /// <summary>
    /// Like every type in this file, it has only the public parameterless constructor, so there is
    /// no state to set when one is created.
    /// </summary>
    [System.Runtime.Serialization.DataContract(Name = "ModelHasNewVersionFault", Namespace = "http://Autodesk.RevitServer.Enterprise.DataContract.Model")]
    public class ModelHasNewVersionFault
    {
        public ModelHasNewVersionFault() { }
    }
}
