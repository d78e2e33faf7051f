using System;
using System.Runtime.Serialization;

namespace Autodesk.RevitServer.Enterprise.Common.ClientServer.DataContract.Model
{
    /// <summary>
    /// Format of the permission sources. Persisted by name.
    /// </summary>
    public enum PermissionsFormatVersion
    {
        /// <summary>
        /// V1 and Revit2011 share value 1 with Version1. Because these are persisted by name, any
        /// of the three parses to 1, but ToString of 1 may give any of them.
        /// </summary>
        PermissionsFormatVersion_UnknownVersion = 0,
        // Revit 2011 and Revit Server 2012 format: element permissions without modifier
        Version1 = 1,
        V1 = Version1,
        Revit2011 = Version1,
        // Revit Server 2013 format: element permissions with modifier, requests with readable element info
        Version_0_2 = 2
    }

    /// <summary>
    /// Format of the model data folder. Persisted by name.
    /// </summary>
    public enum DataFormatVersion
    {
        DataFormatVersion_UnknownVersion = -1,
        Version_0_0 = 0,
        Version_1_0 = 1,
        Version_2_0 = 2,
        Version_3_0 = 3,
        /// <summary>
        /// These four alias Version_0_0 to Version_3_0. Comparisons go by value, so
        /// LastModelFormatVersion &lt; ForceElementFormatVersion.
        /// </summary>
        DefaultVersion = Version_0_0,
        LastModelFormatVersion = Version_1_0,
        ForceElementFormatVersion = Version_2_0,
        ProjectInfoFormatVersion = Version_3_0
    }

    /// <summary>
    /// Release of the product that wrote a model. Persisted by name.
    /// </summary>
    public enum ProductReleaseVersion
    {
        ReleaseVersion_UnknownVersion = 0,
        ReleaseVersion_2019 = 2019
    }

    /// <summary>
    /// A major.minor version of a model or of a model data stream.
    /// </summary>
    [DataContract(Name = "VersionNumber", Namespace = "http://Autodesk.RevitServer.Enterprise.DataContract.Model")]
    public class VersionNumber
    {
        [DataMember(Name = "Major")]
        private int mMajor;

        [DataMember(Name = "Minor")]
        private int mMinor;

        /// <summary>
        /// Minor is 0 here; other values come only from deserialization.
        /// </summary>
        public VersionNumber(int major)
        {
            mMajor = major;
            mMinor = 0;
        }

        public int Major
        {
            get { return mMajor; }
        }

        public int Minor
        {
            get { return mMinor; }
        }

        /// <summary>
        /// The version as one ordered number: major in the high half, minor in the low half.
        /// </summary>
        public long Version
        {
            // Example: 2.5 gives (2 << 32) | 5 = 8589934597. The cast to uint keeps a negative
            // minor from sign-extending over the major bits.
            get { return ((long)mMajor << 32) | (uint)mMinor; }
        }

        public bool isValid()
        {
            return mMajor >= 0 && mMinor >= 0;
        }

        public override string ToString()
        {
            return string.Format("{0}.{1}", mMajor, mMinor);
        }
    }

    public interface ISerializableData
    {
        void serialize(System.IO.BinaryWriter writer);
        void deserialize(System.IO.BinaryReader reader);
    }

    public interface IValidationCheck
    {
        bool isValid();
    }
}
