/*
 * Models users' editing requests: a request names its id, the requesting user, a creation time
 * stamp and the element ids it wants, and a pack bundles requests with what each requester may
 * read of those elements. Requests and readable infos write fixed binary layouts. Their
 * deserialize replaces fields with freshly built objects, while the snapshot reads into the
 * objects it holds. Dictionaries keyed by ElementPermissionId rely on its GUID-and-element-id
 * equality, so a cloned key finds the same entry.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;

namespace Autodesk.RevitServer.Enterprise.Common.ClientServer.DataContract.Model
{
    [DataContract(Name = "PermissionRequestId", Namespace = "http://Autodesk.RevitServer.Enterprise.DataContract.Model")]
    public class PermissionRequestId
    {
        [DataMember(Name = "GUID")]
        private GUIDValue mGUID;

        public PermissionRequestId()
            : this(new GUIDValue())
        {
        }

        public PermissionRequestId(GUIDValue guid)
        {
            mGUID = guid;
        }

        public GUIDValue GUID
        {
            get { return mGUID; }
        }

        public override bool Equals(object obj)
        {
            PermissionRequestId other = obj as PermissionRequestId;
            // Equality and the hash both come from the GUID alone, so request ids can key
            // dictionaries and sets.
            return !object.ReferenceEquals(other, null) && mGUID.Equals(other.mGUID);
        }

        public override int GetHashCode()
        {
            return mGUID.GetHashCode();
        }

        public override string ToString()
        {
            return mGUID.ToString();
        }
    }

    /// <summary>
    /// Being a List, it keeps the order ids were added and allows duplicates; serialize writes them
    /// in that order.
    /// </summary>
    [CollectionDataContract(Name = "ElementPermissionIdSet", Namespace = "http://Autodesk.RevitServer.Enterprise.DataContract.Model")]
    public class ElementPermissionIdSet : List<ElementPermissionId>
    {
    }

    /// <summary>
    /// A user's request for the permissions on a set of elements.
    /// Binary form: request GUID, user, creation time stamp, element count, the elements.
    /// </summary>
    [DataContract(Name = "ElementPermissionRequest", Namespace = "http://Autodesk.RevitServer.Enterprise.DataContract.Model")]
    public class ElementPermissionRequest : ISerializableData, ICloneable
    {
        [DataMember(Name = "RequestId")]
        private PermissionRequestId mRequestId;

        [DataMember(Name = "UserId")]
        private UserId mUserId;

        [DataMember(Name = "CreationTimeStamp")]
        private TimeStamp mCreationTimeStamp;

        [DataMember(Name = "ElementIdSet")]
        private ElementPermissionIdSet mElementIdSet;

        public ElementPermissionRequest()
            : this(new PermissionRequestId(), UserId.Unassigned, new TimeStamp(), new ElementPermissionIdSet())
        {
        }

        public ElementPermissionRequest(PermissionRequestId requestId, UserId userId, TimeStamp creationTimeStamp, ElementPermissionIdSet elementIdSet)
        {
            mRequestId = requestId;
            mUserId = userId;
            mCreationTimeStamp = creationTimeStamp;
            mElementIdSet = elementIdSet;
        }

        public PermissionRequestId RequestId
        {
            get { return mRequestId; }
        }

        public UserId UserId
        {
            get { return mUserId; }
        }

        public TimeStamp CreationTimeStamp
        {
            get { return mCreationTimeStamp; }
        }

        public ElementPermissionIdSet ElementIdSet
        {
            get { return mElementIdSet; }
        }

        public object Clone()
        {
            ElementPermissionIdSet elementIdSet = new ElementPermissionIdSet();
            foreach (ElementPermissionId id in mElementIdSet)
            {
                elementIdSet.Add(id.Clone() as ElementPermissionId);
            }
            // Each element id is cloned one by one above, so the copy shares no id object with
            // this request; the other parts are rebuilt from raw values.
            return new ElementPermissionRequest(new PermissionRequestId(new GUIDValue(mRequestId.GUID.GUID)),
                new UserId(mUserId.asShort()), new TimeStamp(mCreationTimeStamp.asUlong()), elementIdSet);
        }

        public void serialize(BinaryWriter writer)
        {
            mRequestId.GUID.serialize(writer);
            mUserId.serialize(writer);
            // Layout example: a request for two elements writes the GUID, the user, an 8-byte time
            // stamp and the count 2 as a 4-byte integer, then each element's GUID and its 32-bit
            // element id.
            writer.Write(mCreationTimeStamp.asUlong());
            writer.Write(mElementIdSet.Count);
            foreach (ElementPermissionId id in mElementIdSet)
            {
                id.serialize(writer);
            }
        }

        public void deserialize(BinaryReader reader)
        {
            mRequestId = new PermissionRequestId(GUIDValue.read(reader));
            // The user comes back as a 16-bit integer, so UserId.serialize has to write exactly 16
            // bits for the layout to line up.
            mUserId = new UserId(reader.ReadInt16());
            mCreationTimeStamp = new TimeStamp(reader.ReadUInt64());
            // A count of 0 or below runs the loop zero times and leaves an empty set.
            int count = reader.ReadInt32();
            // A new set replaces the old one rather than adding to it, so deserializing the same
            // object twice does not accumulate ids.
            mElementIdSet = new ElementPermissionIdSet();
            for (int i = 0; i < count; i++)
            {
                // Each element gets a fresh default id to read into, since
                // ElementPermissionId.deserialize fills an existing object.
                ElementPermissionId id = new ElementPermissionId();
                id.deserialize(reader);
                mElementIdSet.Add(id);
            }
        }

        // requests are the same request when their ids are
        public override bool Equals(object obj)
        {
            ElementPermissionRequest other = obj as ElementPermissionRequest;
            return !object.ReferenceEquals(other, null) && mRequestId.Equals(other.mRequestId);
        }

        public override int GetHashCode()
        {
            return mRequestId.GetHashCode();
        }
    }

    /// <summary>
    /// What a requester may read of an element: its id, workset and owner.
    /// </summary>
    public class ReadableElementInfo : ISerializableData
    {
        private ElementId mElementId;
        private WorksetId mWorksetId;
        private UserId mUserId;

        /// <summary>
        /// Defaults mark an unknown element: element and workset ids of -1 and an unassigned user.
        /// </summary>
        public ReadableElementInfo()
            : this(new ElementId(-1), new WorksetId(-1), UserId.Unassigned)
        {
        }

        public ReadableElementInfo(ElementId elementId, WorksetId worksetId, UserId userId)
        {
            mElementId = elementId;
            mWorksetId = worksetId;
            mUserId = userId;
        }

        public ElementId ElementId
        {
            get { return mElementId; }
        }

        public WorksetId WorksetId
        {
            get { return mWorksetId; }
        }

        public UserId UserId
        {
            get { return mUserId; }
        }

        public void serialize(BinaryWriter writer)
        {
            mElementId.serialize(writer);
            mWorksetId.serialize(writer);
            mUserId.serialize(writer);
        }

        public void deserialize(BinaryReader reader)
        {
            mElementId = new ElementId(reader.ReadInt32());
            mWorksetId = new WorksetId(reader.ReadInt32());
            // Read order mirrors serialize: two 32-bit ids, then the user as a 16-bit integer.
            mUserId = new UserId(reader.ReadInt16());
        }
    }

    /// <summary>
    /// Keyed by ElementPermissionId, whose Equals and GetHashCode use the GUID and the element id,
    /// so equal ids held in different objects hit the same entry.
    /// </summary>
    public class ReadableElementInfoMap : Dictionary<ElementPermissionId, ReadableElementInfo>
    {
    }

    /// <summary>
    /// The editing requests with what their requesters may read of the requested elements.
    /// </summary>
    public class RequestsPack : ICloneable
    {
        public RequestsPack()
        {
            Requests = new ElementPermissionRequestList();
            ReadableElementInfoMap = new ReadableElementInfoMap();
        }

        public ElementPermissionRequestList Requests { get; set; }

        public ReadableElementInfoMap ReadableElementInfoMap { get; set; }

        public void append(RequestsPack other)
        {
            Requests.AddRange(other.Requests);
            foreach (KeyValuePair<ElementPermissionId, ReadableElementInfo> kvp in other.ReadableElementInfoMap)
            {
                // The indexer overwrites, so when both packs describe the same element the other
                // pack's info wins; the value objects are shared with the other pack, not copied.
                ReadableElementInfoMap[kvp.Key] = kvp.Value;
            }
        }

        public object Clone()
        {
            RequestsPack pack = new RequestsPack();
            // Requests are copied by the list's own Clone; the map below is rebuilt with new keys
            // and new ReadableElementInfo objects, so the clone shares none of them with this
            // pack.
            pack.Requests = Requests.Clone() as ElementPermissionRequestList;
            foreach (KeyValuePair<ElementPermissionId, ReadableElementInfo> kvp in ReadableElementInfoMap)
            {
                pack.ReadableElementInfoMap.Add(kvp.Key.Clone() as ElementPermissionId,
                    new ReadableElementInfo(new ElementId(kvp.Value.ElementId.asInteger()), new WorksetId(kvp.Value.WorksetId.asInteger()),
                        new UserId(kvp.Value.UserId.asShort())));
            }
            return pack;
        }
    }

    /// <summary>
    /// The state of an element at an episode. Binary form: the element id, the episode.
    /// </summary>
    public class KingElementSnapshot : ISerializableData
    {
        /// <summary>
        /// Both fields start as default objects because deserialize reads the element id into this
        /// existing instance and only replaces the episode.
        /// </summary>
        private ElementPermissionId mElementPermissionId = new ElementPermissionId();
        private EpisodeId mEpisodeId = EpisodeId.Invalid;

        public void serialize(BinaryWriter writer)
        {
            mElementPermissionId.serialize(writer);
            mEpisodeId.serialize(writer);
        }

        public void deserialize(BinaryReader reader)
        {
            mElementPermissionId.deserialize(reader);
            mEpisodeId = new EpisodeId(reader.ReadInt32());
        }
    }
}
