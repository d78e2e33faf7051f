/*
 * Wraps a GUIDValue as the identity of a model and as the identity of its permissions, each
 * serialized as one data member named IdentityGUID. Static getters build a fresh instance on every
 * call: an invalid one, a fixed one shared by every legacy model, or one from a newly generated
 * Guid.
 */
using System;
using System.Runtime.Serialization;

namespace Autodesk.RevitServer.Enterprise.Common.ClientServer.DataContract.Model
{
    /// <summary>
    /// Identity of a model.
    /// </summary>
    [DataContract(Name = "ModelIdentity", Namespace = "http://Autodesk.RevitServer.Enterprise.DataContract.Model")]
    public class ModelIdentity
    {
        /// <summary>
        /// Being static, this field is not part of the data contract; only the instance GUID below
        /// travels.
        /// </summary>
        private static readonly Guid sIdentityForModelsPre2013 = new Guid("6a2b3d4c-0b1e-4f5a-9c8d-201220122012");

        [DataMember(Name = "IdentityGUID")]
        private GUIDValue mIdentityGUID;

        public ModelIdentity(GUIDValue identityGUID)
        {
            mIdentityGUID = identityGUID;
        }

        public GUIDValue IdentityGUID
        {
            get { return mIdentityGUID; }
        }

        public static ModelIdentity InvalidModelIdentity
        {
            get { return new ModelIdentity(GUIDValue.Invalid); }
        }

        // models written before 2013 keep no identity: they all have this one
        public static ModelIdentity IdentityForModelsPre2013
        {
            // Returns a new object on each call, and the class does not override Equals, so two
            // results are distinct references; compare IdentityGUID values, not the instances, to
            // spot a legacy model.
            get { return new ModelIdentity(new GUIDValue(sIdentityForModelsPre2013)); }
        }

        public static ModelIdentity NewModelIdentity
        {
            // Guid.NewGuid gives a different identity on each read of this property, so read it
            // once and keep the result.
            get { return new ModelIdentity(new GUIDValue(Guid.NewGuid())); }
        }

        public override string ToString()
        {
            return mIdentityGUID.ToString();
        }
    }

    /// <summary>
    /// Identity of the permissions of a model.
    /// </summary>
    [DataContract(Name = "PermissionsIdentity", Namespace = "http://Autodesk.RevitServer.Enterprise.DataContract.Model")]
    public class PermissionsIdentity
    {
        private static readonly Guid sPermissionsIdentityFor2011 = new Guid("3e1f5a7b-2c4d-4e6f-8a9b-201120112011");

        [DataMember(Name = "IdentityGUID")]
        private GUIDValue mIdentityGUID;

        public PermissionsIdentity(GUIDValue identityGUID)
        {
            mIdentityGUID = identityGUID;
        }

        public GUIDValue IdentityGUID
        {
            get { return mIdentityGUID; }
        }

        // 2011 models keep no permissions identity: they all have this one
        public static PermissionsIdentity PermissionsIdentityFor2011
        {
            // Same pattern as the model identity: one fixed GUID for every 2011 model, wrapped in
            // a new object per call.
            get { return new PermissionsIdentity(new GUIDValue(sPermissionsIdentityFor2011)); }
        }

        public static PermissionsIdentity NewPermissionsIdentity
        {
            get { return new PermissionsIdentity(new GUIDValue(Guid.NewGuid())); }
        }
    }
}
