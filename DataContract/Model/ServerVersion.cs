/*
 * Holds a four-part server version and builds its dotted text form once, in the constructor.
 */
namespace Autodesk.RevitServer.Enterprise.Common.ClientServer.DataContract.Model
{
    [System.Runtime.Serialization.DataContract(Name = "ServerVersion", Namespace = "http://Autodesk.RevitServer.Enterprise.DataContract.Model")]
    public class ServerVersion
    {
        [System.Runtime.Serialization.DataMember(Name = "Major")]
        public int Major
        {
            get;
            set;
        }

        [System.Runtime.Serialization.DataMember(Name = "Minor")]
        public int Minor
        {
            get;
            set;
        }

        [System.Runtime.Serialization.DataMember(Name = "Build")]
        public int Build
        {
            get;
            set;
        }

        [System.Runtime.Serialization.DataMember(Name = "Revision")]
        public int Revision
        {
            get;
            set;
        }

        /// <summary>
        /// Version is a separate data member, so its text can disagree with the four numbers if it
        /// is set on its own.
        /// </summary>
        [System.Runtime.Serialization.DataMember(Name = "Version")]
        public string Version
        {
            get;
            set;
        }

        public ServerVersion(int major, int minor, int build, int revision)
        {
            Major = major;
            Minor = minor;
            Build = build;
            Revision = revision;
            Version = Major + "." + Minor + "." + Build + "." + Revision;
        }
    }
}
