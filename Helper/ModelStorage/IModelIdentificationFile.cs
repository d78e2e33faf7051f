using System;
using Autodesk.RevitServer.Enterprise.Common.ClientServer.DataContract.Model;
using Autodesk.RevitServer.Enterprise.Common.ClientServer.Helper.Utils;

namespace Autodesk.RevitServer.Enterprise.Common.ClientServer.Helper.ModelStorage
{
   /// <summary>
   /// Disposable, so release it once the identity or version work is done.
   /// </summary>
   public interface IModelIdentificationFile : IDisposable
   {
        // upgradeToIfNeeded is used to upgrade the model identification file from the current version to a new version, if appropriate
        // newFileVersion is the upgrade-to version. This method will have no effect if the newFileVersion is less than or equal to 
        // the current file version.
        //
        // If the file is upgraded, this method changes what is reported as the underlying model data format version,
        // which should be updated only when the model data is modified and stored in a new revit model data schema format
        //
        // If the file is upgraded, this method changes what is reported as the permissions format version only when the model is
        // transmitted to 'centralish storage' (ie. WAS or master server)
        void upgradeToIfNeeded(FileVersion newFileVersion);

        // Both files can read model information (version, GUID, ...) these methods return information about the model much the way
        // ModelChecksumFile does in the transmission-up process
        ProductReleaseVersion getProductReleaseVersion();
        /// <summary>
        /// Each getter reports one part of the model information described above. The setters below
        /// change what they return.
        /// </summary>
        DataFormatVersion getDataFormatVersion();
        PermissionsFormatVersion getPermissionsFormatVersion();
        PermissionsIdentity getPermissionsIdentity();
        ModelIdentity getModelIdentity();

        // setModelFormatVersion method allows the caller to set or update the version information
        // described by any arguments that do not have the Invalid VersionNumber value
        bool setModelFormatVersion(ProductReleaseVersion productReleaseVersion, DataFormatVersion dataFormatVersion, PermissionsFormatVersion permissionsFormatVersion);

        // These two methods allow updating the permissions identity and model identity, and then store in the model identification file
        PermissionsIdentity setNewPermissionsIdentity();
        /// <summary>
        /// Both setNew methods return the newly generated identity after it has been stored in the
        /// file.
        /// </summary>
        ModelIdentity setNewModelIdentity();

        ISharedUtils SharedUtils { get; set; }
   }
}
