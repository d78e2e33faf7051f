/*
 * Holds the worksets to check out and to relinquish, the element permissions to keep, the last
 * modification episode and an all-or-none flag, all serialized as one data contract.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Autodesk.RevitServer.Enterprise.Common.ClientServer.DataContract.Model
{
    /// <summary>
    /// declares changes to workset ownership on both single (permission request for checkout) and common (grant, deny result proccessing) operations
    /// </summary>
    [DataContract(Name = "CheckoutAndRelinquishWorksetsData", Namespace = "http://Autodesk.RevitServer.Enterprise.DataContract.Model")]
    public class CheckoutAndRelinquishWorksetsData
    {
        /// <summary>
        /// Gives instances built in code empty lists, an invalid episode and all-or-none switched
        /// on. DataContractSerializer does not run constructors, so deserialized instances get none
        /// of these defaults.
        /// </summary>
        public CheckoutAndRelinquishWorksetsData()
        {
            WorksetsToCheckout      = new System.Collections.Generic.List<WorksetPermissionId>();
            WorksetsToRelinquish    = new System.Collections.Generic.List<WorksetPermissionId>();
            ElementsToKeepPermissions = new System.Collections.Generic.List<ElementPermissionId>();
            LastModificationEpisode = EpisodeId.Invalid;
            ChangeAllOrNone         = true;
        }

        // NOT NULL

        [DataMember(Name = "WorksetsToCheckout")]
        public System.Collections.Generic.ICollection<WorksetPermissionId> WorksetsToCheckout { get; private set; }
        
        /// <summary>
        /// The setters are private, so callers add to the existing collection instead of replacing
        /// it.
        /// </summary>
        [DataMember(Name = "WorksetsToRelinquish")]
        public System.Collections.Generic.ICollection<WorksetPermissionId> WorksetsToRelinquish { get; private set; }

        [DataMember(Name = "ElementsToKeepPermissions")]
        public System.Collections.Generic.ICollection<ElementPermissionId> ElementsToKeepPermissions { get; private set; }
        
        [DataMember(Name = "LastModificationEpisode")]
        public EpisodeId LastModificationEpisode;
   
        [DataMember(Name = "ChangeAllOrNone")]
        public bool ChangeAllOrNone;
    }

}
