/*
 * Declares seventeen empty data-contract types for lock failures, grouped by prefix into an admin
 * lock database set, a data lock set and a permission lock set. None derives from another and none
 * carries data members, so the only information an instance conveys is its type. Code receiving
 * one must match on the exact type, because there is no common base. All of them share one Locks
 * contract namespace, which differs from the Local and Model ones.
 */
namespace Autodesk.RevitServer.Enterprise.Common.ClientServer.DataContract.Locks
{
    /// <summary>
    /// AdminLockDBFault is the plain member of the admin set. The Missing, Corrupted and Contention
    /// variants that follow are separate types, not subtypes of it.
    /// </summary>
    [System.Runtime.Serialization.DataContract(Name = "AdminLockDBFault", Namespace = "http://Autodesk.RevitServer.Enterprise.DataContract.Locks")]
    public class AdminLockDBFault
    {
        public AdminLockDBFault() { }
    }

    [System.Runtime.Serialization.DataContract(Name = "AdminLockDBMissingFault", Namespace = "http://Autodesk.RevitServer.Enterprise.DataContract.Locks")]
    public class AdminLockDBMissingFault
    {
        public AdminLockDBMissingFault() { }
    }

    [System.Runtime.Serialization.DataContract(Name = "AdminLockDBCorruptedFault", Namespace = "http://Autodesk.RevitServer.Enterprise.DataContract.Locks")]
    public class AdminLockDBCorruptedFault
    {
        public AdminLockDBCorruptedFault() { }
    }

    [System.Runtime.Serialization.DataContract(Name = "AdminLockDBContentionFault", Namespace = "http://Autodesk.RevitServer.Enterprise.DataContract.Locks")]
    public class AdminLockDBContentionFault
    {
        public AdminLockDBContentionFault() { }
    }

    /// <summary>
    /// Unlike the others in its set, this name refers to a model rather than to the lock database.
    /// The admin set has Busy only in this form and has no Aborted type.
    /// </summary>
    [System.Runtime.Serialization.DataContract(Name = "AdminLockBusyOnModelFault", Namespace = "http://Autodesk.RevitServer.Enterprise.DataContract.Locks")]
    public class AdminLockBusyOnModelFault
    {
        public AdminLockBusyOnModelFault() { }
    }


    /// <summary>
    /// The data lock set has six types: the plain fault, then Missing, Corrupted, Contention, Busy
    /// and Aborted. The permission lock set below repeats the same six suffixes.
    /// </summary>
    [System.Runtime.Serialization.DataContract(Name = "DataLockFault", Namespace = "http://Autodesk.RevitServer.Enterprise.DataContract.Locks")]
    public class DataLockFault
    {
        public DataLockFault() { }
    }

    [System.Runtime.Serialization.DataContract(Name = "DataLockMissingFault", Namespace = "http://Autodesk.RevitServer.Enterprise.DataContract.Locks")]
    public class DataLockMissingFault
    {
        public DataLockMissingFault() { }
    }

    [System.Runtime.Serialization.DataContract(Name = "DataLockCorruptedFault", Namespace = "http://Autodesk.RevitServer.Enterprise.DataContract.Locks")]
    public class DataLockCorruptedFault
    {
        public DataLockCorruptedFault() { }
    }

    [System.Runtime.Serialization.DataContract(Name = "DataLockContentionFault", Namespace = "http://Autodesk.RevitServer.Enterprise.DataContract.Locks")]
    public class DataLockContentionFault
    {
        public DataLockContentionFault() { }
    }

    [System.Runtime.Serialization.DataContract(Name = "DataLockBusyFault", Namespace = "http://Autodesk.RevitServer.Enterprise.DataContract.Locks")]
    public class DataLockBusyFault
    {
        public DataLockBusyFault() { }
    }

    [System.Runtime.Serialization.DataContract(Name = "DataLockAbortedFault", Namespace = "http://Autodesk.RevitServer.Enterprise.DataContract.Locks")]
    public class DataLockAbortedFault
    {
        public DataLockAbortedFault() { }
    }


    /// <summary>
    /// Each permission lock type mirrors the data lock type with the same suffix but has its own
    /// contract Name. The two sets therefore cannot stand in for each other on the wire.
    /// </summary>
    [System.Runtime.Serialization.DataContract(Name = "PermissionLockFault", Namespace = "http://Autodesk.RevitServer.Enterprise.DataContract.Locks")]
    public class PermissionLockFault
    {
        public PermissionLockFault() { }
    }

    [System.Runtime.Serialization.DataContract(Name = "PermissionLockMissingFault", Namespace = "http://Autodesk.RevitServer.Enterprise.DataContract.Locks")]
    public class PermissionLockMissingFault
    {
        public PermissionLockMissingFault() { }
    }

    [System.Runtime.Serialization.DataContract(Name = "PermissionLockCorruptedFault", Namespace = "http://Autodesk.RevitServer.Enterprise.DataContract.Locks")]
    public class PermissionLockCorruptedFault
    {
        public PermissionLockCorruptedFault() { }
    }

    [System.Runtime.Serialization.DataContract(Name = "PermissionLockContentionFault", Namespace = "http://Autodesk.RevitServer.Enterprise.DataContract.Locks")]
    public class PermissionLockContentionFault
    {
        public PermissionLockContentionFault() { }
    }

    [System.Runtime.Serialization.DataContract(Name = "PermissionLockBusyFault", Namespace = "http://Autodesk.RevitServer.Enterprise.DataContract.Locks")]
    public class PermissionLockBusyFault
    {
        public PermissionLockBusyFault() { }
    }

    /// <summary>
    /// As with every type in this file, a public parameterless constructor is the only member.
    /// Adding a data member would change the serialized shape that each side expects.
    /// </summary>
    [System.Runtime.Serialization.DataContract(Name = "PermissionLockAbortedFault", Namespace = "http://Autodesk.RevitServer.Enterprise.DataContract.Locks")]
    public class PermissionLockAbortedFault
    {
        public PermissionLockAbortedFault() { }
    }
}
