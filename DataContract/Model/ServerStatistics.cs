/*
 * Carries server usage statistics as a plain data contract made of auto-properties. It holds
 * session start and end times as strings and a user count. For models, SWC operations and reads it
 * holds a total, minimum, maximum and average, each group paired with a count. The class computes
 * nothing, so each value is exactly what the producer set; an unset number serializes as 0 and an
 * unset string as null.
 */
namespace Autodesk.RevitServer.Enterprise.Common.ClientServer.DataContract.Model
{
    [System.Runtime.Serialization.DataContract(Name = "ServerStatistics", Namespace = "http://Autodesk.RevitServer.Enterprise.DataContract.Model")]
    public class ServerStatistics
    {
        public ServerStatistics()
        {
        }

        /// <summary>
        /// Start and end times are strings, so their format and their order relative to each other
        /// are not checked here.
        /// </summary>
        [System.Runtime.Serialization.DataMember(Name = "SessionStartTime")]
        public System.String SessionStartTime
        {
            get;
            set;
        }

        [System.Runtime.Serialization.DataMember(Name = "SessionEndTime")]
        public System.String SessionEndTime
        {
            get;
            set;
        }

        /// <summary>
        /// The counts mix widths: NumberOfUsers, SWCCount and ReadCount are Int32, while ModelCount
        /// is Int64.
        /// </summary>
        [System.Runtime.Serialization.DataMember(Name = "NumberOfUsers")]
        public System.Int32 NumberOfUsers
        {
            get;
            set;
        }

        [System.Runtime.Serialization.DataMember(Name = "TotalModelSize")]
        public System.Int64 TotalModelSize
        {
            get;
            set;
        }

        [System.Runtime.Serialization.DataMember(Name = "MinimumModelSize")]
        public System.Int64 MinimumModelSize
        {
            get;
            set;
        }

        [System.Runtime.Serialization.DataMember(Name = "MaximumModelSize")]
        public System.Int64 MaximumModelSize
        {
            get;
            set;
        }

        /// <summary>
        /// The average is stored, not derived. With TotalModelSize 300 and ModelCount 3 it still
        /// holds whatever was assigned, not 100, and nothing checks that the minimum does not
        /// exceed the maximum.
        /// </summary>
        [System.Runtime.Serialization.DataMember(Name = "AverageModelSize")]
        public System.Int64 AverageModelSize
        {
            get;
            set;
        }

        [System.Runtime.Serialization.DataMember(Name = "ModelCount")]
        public System.Int64 ModelCount
        {
            get;
            set;
        }

        /// <summary>
        /// SWC times are Double while SWC sizes are Int64, and no unit is recorded for either.
        /// </summary>
        [System.Runtime.Serialization.DataMember(Name = "TotalSWCTime")]
        public System.Double TotalSWCTime
        {
            get;
            set;
        }

        [System.Runtime.Serialization.DataMember(Name = "MinimumSWCTime")]
        public System.Double MinimumSWCTime
        {
            get;
            set;
        }

        [System.Runtime.Serialization.DataMember(Name = "MaximumSWCTime")]
        public System.Double MaximumSWCTime
        {
            get;
            set;
        }

        [System.Runtime.Serialization.DataMember(Name = "AverageSWCTime")]
        public System.Double AverageSWCTime
        {
            get;
            set;
        }

        [System.Runtime.Serialization.DataMember(Name = "SWCCount")]
        public System.Int32 SWCCount
        {
            get;
            set;
        }

        [System.Runtime.Serialization.DataMember(Name = "TotalSWCSize")]
        public System.Int64 TotalSWCSize
        {
            get;
            set;
        }

        [System.Runtime.Serialization.DataMember(Name = "MinimumSWCSize")]
        public System.Int64 MinimumSWCSize
        {
            get;
            set;
        }

        [System.Runtime.Serialization.DataMember(Name = "MaximumSWCSize")]
        public System.Int64 MaximumSWCSize
        {
            get;
            set;
        }

        [System.Runtime.Serialization.DataMember(Name = "AverageSWCSize")]
        public System.Int64 AverageSWCSize
        {
            get;
            set;
        }

        /// <summary>
        /// The read figures follow the same total, minimum, maximum, average and count pattern as
        /// the model and SWC ones, with no link between the groups.
        /// </summary>
        [System.Runtime.Serialization.DataMember(Name = "TotalReadSize")]
        public System.Int64 TotalReadSize
        {
            get;
            set;
        }

        [System.Runtime.Serialization.DataMember(Name = "MinimumReadSize")]
        public System.Int64 MinimumReadSize
        {
            get;
            set;
        }

        [System.Runtime.Serialization.DataMember(Name = "MaximumReadSize")]
        public System.Int64 MaximumReadSize
        {
            get;
            set;
        }

        [System.Runtime.Serialization.DataMember(Name = "AverageReadSize")]
        public System.Int64 AverageReadSize
        {
            get;
            set;
        }

        /// <summary>
        /// Each DataMember Name is spelled out, so renaming a property keeps its wire name. Editing
        /// a Name string, however, changes the contract the other side reads.
        /// </summary>
        [System.Runtime.Serialization.DataMember(Name = "ReadCount")]
        public System.Int32 ReadCount
        {
            get;
            set;
        }
    }
}
