namespace Autodesk.RevitServer.Enterprise.Common.ClientServer.Helper.ModelStorage
{
    /// <summary>
    /// Which worksets a model opens with by default (kept as an integer in BasicFileInfo).
    /// </summary>
    public enum WorksetConfigCode
    {
        /// <summary>
        /// Default value of BasicFileInfo.OpenWorksetDefault, which stores it as an int.
        /// </summary>
        WSC_OpenAll = 0
    }
}
