/*
 * User identity for permissions. UserId is a short with two negative marks, UserName a string
 * whose empty value means no one, and UserTable hands out ids to names in the order they are
 * added. The table serializes its names in id order and ends with an empty name; deserialize reads
 * names until that empty name and adds each one in turn. Read into an empty table, the names
 * therefore get back the ids they had when written.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Text;

namespace Autodesk.RevitServer.Enterprise.Common.ClientServer.DataContract.Model
{
    /// <summary>
    /// Id of a user in the user table. The negative values NoOne and Unassigned are not users.
    /// </summary>
    [DataContract(Name = "UserId", Namespace = "http://Autodesk.RevitServer.Enterprise.DataContract.Model")]
    public class UserId : IComparable<UserId>
    {
        private const short NoOneValue = -1;
        private const short UnassignedValue = -2;

        /// <summary>
        /// The raw short travels as is, negative marks included.
        /// </summary>
        [DataMember(Name = "Value")]
        private short mValue;

        /// <summary>
        /// A default id is Unassigned (-2), not NoOne (-1).
        /// </summary>
        public UserId()
            : this(UnassignedValue)
        {
        }

        public UserId(short value)
        {
            mValue = value;
        }

        // a new instance each time: PermissionInfo deserializes into its owner in place
        public static UserId NoOne
        {
            get { return new UserId(NoOneValue); }
        }

        public static UserId Unassigned
        {
            get { return new UserId(UnassignedValue); }
        }

        public short asShort()
        {
            return mValue;
        }

        public bool isNoOne()
        {
            return mValue == NoOneValue;
        }

        public bool isUnassigned()
        {
            return mValue == UnassignedValue;
        }

        public bool isValid()
        {
            // Accepts every non-negative id plus the two marks; only values below -2, such as -3,
            // fail.
            return mValue >= 0 || isNoOne() || isUnassigned();
        }

        public void serialize(BinaryWriter writer)
        {
            writer.Write(mValue);
        }

        public void deserialize(BinaryReader reader)
        {
            // Overwrites this instance in place with the two bytes serialize writes.
            mValue = reader.ReadInt16();
        }

        public int CompareTo(UserId other)
        {
            return object.ReferenceEquals(other, null) ? 1 : mValue.CompareTo(other.mValue);
        }

        public override bool Equals(object obj)
        {
            UserId other = obj as UserId;
            return !object.ReferenceEquals(other, null) && mValue == other.mValue;
        }

        public override int GetHashCode()
        {
            // The short widens to int as the hash, so distinct ids never share a hash.
            return mValue;
        }

        public override string ToString()
        {
            return mValue.ToString();
        }
    }

    /// <summary>
    /// Name of a user. The empty name stands for no one and ends a serialized user table.
    /// </summary>
    public class UserName
    {
        private string mName;

        public UserName()
            : this(string.Empty)
        {
        }

        public UserName(string name)
        {
            // null becomes the empty name, so mName is never null for isNoOne, GetHashCode or
            // serialize.
            mName = name ?? string.Empty;
        }

        public string asString()
        {
            return mName;
        }

        public bool isNoOne()
        {
            // Any empty name counts as no one, including one built from null.
            return mName.Length == 0;
        }

        /// <summary>
        /// The number of bytes serialize writes with the given encoding: the 7-bit encoded length, then the text.
        /// </summary>
        public int serializationByteCount(Encoding encoding)
        {
            // Example: 200 text bytes gives 200 >> 7 = 1, so the loop runs once, the prefix is 2
            // bytes and the total 202; up to 127 text bytes the prefix stays 1.
            int textBytes = encoding.GetByteCount(mName);
            int prefixBytes = 1;
            // Each further group of 7 bits in the length adds one prefix byte, as in
            // BinaryWriter's 7-bit encoded length: 16384 bytes needs 3.
            for (uint rest = (uint)textBytes >> 7; rest != 0; rest >>= 7)
            {
                prefixBytes++;
            }
            return prefixBytes + textBytes;
        }

        public void serialize(BinaryWriter writer)
        {
            // BinaryWriter.Write(string) writes the length prefix and the text in the writer's
            // encoding; the empty name writes a single zero byte.
            writer.Write(mName);
        }

        public void deserialize(BinaryReader reader)
        {
            // ReadString decodes with the reader's encoding, which must match the writer's for the
            // names to round-trip.
            mName = reader.ReadString();
        }

        public override bool Equals(object obj)
        {
            UserName other = obj as UserName;
            return !object.ReferenceEquals(other, null) && mName == other.mName;
        }

        public override int GetHashCode()
        {
            return mName.GetHashCode();
        }

        public override string ToString()
        {
            return mName;
        }
    }

    /// <summary>
    /// The users of a model: each name gets the next id, from 0 up, in the order it was added.
    /// </summary>
    public class UserTable
    {
        /// <summary>
        /// mIds finds a name's id and mNames holds each name at the index equal to its id; addName
        /// changes both together to keep them in step.
        /// </summary>
        private readonly Dictionary<UserName, UserId> mIds = new Dictionary<UserName, UserId>();
        private readonly List<UserName> mNames = new List<UserName>();

        public UserTable()
        {
        }

        public UserTable(UserTable other)
        {
            // Adding the names in list order gives each one the same id it has in other.
            foreach (UserName name in other.mNames)
            {
                addName(name);
            }
        }

        public UserId addName(UserName name)
        {
            UserId id;
            if (!mIds.TryGetValue(name, out id))
            {
                // The next id is the current count: the first name gets 0 and the second 1; a
                // count of 32768 casts to -32768.
                id = new UserId((short)mNames.Count);
                mIds.Add(name, id);
                mNames.Add(name);
            }
            // A copy is returned, so a caller calling deserialize on it cannot change the stored
            // id; an existing name returns its old id and the table does not grow.
            return new UserId(id.asShort());
        }

        public bool has(UserName name)
        {
            return mIds.ContainsKey(name);
        }

        public UserName[] getAllNames()
        {
            // A copy in id order; changing the array does not change the table.
            return mNames.ToArray();
        }

        public void serialize(BinaryWriter writer)
        {
            foreach (UserName name in mNames)
            {
                name.serialize(writer);
            }
            // The empty name ends the list for deserialize; an empty table writes just this one
            // zero byte.
            new UserName().serialize(writer);
        }

        public void deserialize(BinaryReader reader)
        {
            // Nothing checks for stream end, so a stream without the terminator ends in
            // EndOfStreamException from ReadString.
            while (true)
            {
                UserName name = new UserName();
                name.deserialize(reader);
                if (name.isNoOne())
                {
                    break;
                }
                // A name already present keeps its existing id, so reading into a non-empty table
                // can give ids other than those written.
                addName(name);
            }
        }
    }
}
