using Autodesk.RevitServer.Enterprise.Common.ClientServer.DataContract.Model;

namespace Autodesk.RevitServer.Enterprise.Common.ClientServer.DataContract.SessionToken
{
    /// <summary>
    /// A message that carries the session token of its sender.
    /// </summary>
    public interface IServiceSessionToken
    {
        /// <summary>
        /// Settable, so the token can be attached to a message after the message is built.
        /// </summary>
        ServiceSessionToken SessionToken { get; set; }
    }

    /// <summary>
    /// A message that names the model it is about.
    /// </summary>
    public interface IModelIdentityExtractor
    {
        ModelIdentity extractModelIdentity();
    }

    /// <summary>
    /// A message that names the model file it is about.
    /// </summary>
    public interface IModelFilePathExtractor
    {
        string extractModelFilePath();
    }
}
