namespace Autodesk.RevitServer.Enterprise.Common.ClientServer.Helper.Utils
{
    /// <summary>
    /// GetModelStoragePathUsingModelPath repeats the member of the same name and signature in
    /// IModelPathUtils. A class implementing both interfaces can satisfy both with one public
    /// method, unless it implements one of them explicitly. Every permissions lookup here also has
    /// a mirrored counterpart.
    /// </summary>
    public interface IPermissionPathUtils
    {
        /// <summary>
        /// Gets model permission path using model path
        /// </summary>
        string GetModelPermissionsPathUsingModelPath(string strModelPath);

        /// <summary>
        /// Gets mirrored model permission path using model path (in default storage)
        /// </summary>
        /// <param name="strModelPath">Model path</param>
        /// <returns>Permission path for given model</returns>
        string GetModelMirroredPermissionsPathUsingModelPath(string strModelPath);

        /// <summary>
        /// Gets model permission path using model storage path
        /// </summary>
        string GetModelPermissionsPathUsingModelStoragePath(string strModelStoragePath);

        /// <summary>
        /// Gets mirrored model permission path using model permission path (in mirrored storage)
        /// </summary>
        string GetModelMirroredPermissionsPathUsingModelStoragePath(string strModelStoragePath);

        /// <summary>
        /// Extracts the model storage path from model path.
        /// Assume path starts with storage name, e.g: "StorageA/folderB/modelC"
        ///     path = "StorageA/modelA"                storage path = "StorageA/modelA"
        ///     path = "StorageA/folderA/modelA"        storage path = "StorageA/folderA/modelA"
        /// </summary>
        /// <param name="strModelPath">The given model path</param>
        /// <returns>The model storage path</returns>
        string GetModelStoragePathUsingModelPath(string strModelPath);
    }
}
