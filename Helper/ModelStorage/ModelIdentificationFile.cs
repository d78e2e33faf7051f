/*
 * Manages the XML identification file kept beside a central model. The constructor detects the
 * file's format version once. After that, the class reads the stored identities and format
 * versions, rewrites single elements, and moves the file forward through successive formats. Each
 * read or write opens the file through SharedUtils and parses it into an XmlDocument; each write
 * then truncates the file and saves the whole document again. The cached mFileVersion decides
 * which elements exist and only upgradeToIfNeeded changes it. Static helpers create new files and
 * resolve instances from the container, and Dispose releases them again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using Autodesk.RevitServer.Enterprise.Common.ClientServer.DataContract.Model;
using Autodesk.RevitServer.Enterprise.Common.ClientServer.Helper.Exceptions;
using Autodesk.RevitServer.Enterprise.Common.ClientServer.Helper.Utils;
using Autodesk.Social.Core.InversionOfControl;

namespace Autodesk.RevitServer.Enterprise.Common.ClientServer.Helper.ModelStorage {
    /// <summary>
    /// Reads, writes and upgrades the identification file stored next to a central model.
    /// 
    /// A version of Version_0_0 means the underlying file is 0 bytes long, so no data is expected.
    /// Version_1_0 means there is an XML file without a version attribute holding a single PermissionsIdentity value.
    /// Version_2_0 and Version_3_0 mean there is a versioned XML file holding the ModelIdentity, and optionally the
    /// product release version, data format version and permissions format version.
    /// 
    /// Upgrades are only done forward, one version at a time.
    /// </summary>
    public class ModelIdentificationFile : IModelIdentificationFile, IDisposable {
        /// <summary>
        /// The first value is the XML declaration version. The other two are the version attribute
        /// values that mark formats 2.0 and 3.0. A format 1.0 file has no version attribute at all.
        /// </summary>
        private static readonly string sXMLDocVersion = "1.0";
        private static readonly string sIdentificationFileVersion20 = "2.0";
        private static readonly string sLatestIdentificationFileVersion = "3.0";

        /// <summary>
        /// Read paths are built as sSlash + sRootElementName + sSlash + child name, for example
        /// "/CentralModel/ModelIdentity".
        /// </summary>
        private static readonly string sRootElementName = "CentralModel";
        private static readonly string sVersionAttributeName = "version";
        private static readonly string sProductReleaseVersion = "ProductReleaseVersion";
        private static readonly string sDataFormatVersion = "DataFormatVersion";
        private static readonly string sPermissionsFormatVersion = "PermissionsFormatVersion";
        private static readonly string sPermissionsIdentity = "PermissionsIdentity";
        private static readonly string sModelIdentity = "ModelIdentity";
        private static readonly string sSlash = "/";

        private bool _disposed;
        /// <summary>
        /// This property is assigned from outside after construction, so it is not available while
        /// the constructor runs getFileVersion; that method resolves its own ISharedUtils instead.
        /// </summary>
        public virtual ISharedUtils SharedUtils { get; set; }
        private string mIdentificationFilePath = string.Empty;
        /// <summary>
        /// Holds the format detected from the file on disk. Every accessor branches on it, and only
        /// upgradeToIfNeeded advances it, after rewriting the file.
        /// </summary>
        private FileVersion mFileVersion = FileVersion.Version_3_0;

        public ModelIdentificationFile(string strIdentificationFilePath) {
            mIdentificationFilePath = strIdentificationFilePath;
            // getFileVersion throws DataStorageModelCorruptedException for a missing file or an
            // unrecognized version attribute, so a constructed instance holds one of the four
            // known formats.
            mFileVersion = getFileVersion(mIdentificationFilePath);
        }

        public string ModelIdentificationFilePath { get { return mIdentificationFilePath; } }

        /// <summary>
        /// 
        /// We'll only allow upgrading, not downgrading (revert to 0_0)
        /// 
        /// </summary>
        /// <param name="newFileVersion"></param>
        public void upgradeToIfNeeded(FileVersion newFileVersion) {
            // From 0_0 we have nothing to upgrade from, so we'll create the content from scratch
            if (mFileVersion < newFileVersion && mFileVersion == FileVersion.Version_0_0) {
                // The three blocks run in sequence, so one call can chain several steps. For
                // example, a Version_1_0 file asked for Version_3_0 passes the second block and
                // becomes 2.0, then passes the third and becomes 3.0. A target at or below the
                // current version changes nothing. This first step opens the empty 0.0 file for
                // writing and fills it with a new PermissionsIdentity document.
                using (FileStream fileStream = SharedUtils.openFileWithRetry(mIdentificationFilePath, false)) {
                    XmlDocument xmlDocument = new XmlDocument();
                    XmlElement identificationElement = createRootElement(xmlDocument, FileVersion.Version_1_0);
                    PermissionsIdentity sampleIdentity = PermissionsIdentity.NewPermissionsIdentity;
                    createChildElement(identificationElement, sPermissionsIdentity, sampleIdentity.IdentityGUID.GUID.ToString());
                    // Rewind and truncate before saving so the new document replaces the old bytes
                    // instead of being appended or leaving stale content behind; every write in
                    // this class uses the same pattern.
                    fileStream.Seek(0, SeekOrigin.Begin);
                    fileStream.SetLength(0);
                    identificationElement.OwnerDocument.Save(fileStream);
                }

                // The cached version advances only after the write, so the next block sees the
                // format that was just produced.
                mFileVersion = FileVersion.Version_1_0;
            }

            if (mFileVersion < newFileVersion && mFileVersion == FileVersion.Version_1_0) {
                using (FileStream fileStream = SharedUtils.openFileWithRetry(mIdentificationFilePath, false)) {
                    XmlDocument xmlDocument = getXmlDocument(fileStream);
                    XmlElement identificationElement = getRootElement(xmlDocument);

                    // The lookup is relative to the root element. A missing element leaves
                    // identityElement null, so reading its text inside the try fails and is
                    // reported as corruption.
                    XmlElement identityElement = identificationElement.SelectSingleNode(sPermissionsIdentity) as XmlElement;
                    PermissionsIdentity permissionsIdentity;
                    try {
                        Guid guid = new Guid(identityElement.InnerText);
                        permissionsIdentity = new PermissionsIdentity(new GUIDValue(guid));
                    } catch (Exception e) {
                        throw new DataStorageModelCorruptedException("Failed to get PermissionsIdentity.", e);
                    }

                    // The 2.0 attribute marks the file as holding a ModelIdentity instead of a
                    // PermissionsIdentity.
                    identificationElement.SetAttribute(sVersionAttributeName, sIdentificationFileVersion20);

                    // Now move the identity over, replacing the old node, but also converting name
                    ModelIdentity modelIdentity = new ModelIdentity(permissionsIdentity.IdentityGUID);
                    // The ModelIdentity reuses the old PermissionsIdentity GUID.
                    // getPermissionsIdentity derives its value from the ModelIdentity in 2.0 and
                    // later, so it still returns the same GUID after the upgrade. ReplaceChild
                    // keeps the new element in the old one's position.
                    XmlElement modelIdentityElement = xmlDocument.CreateElement(sModelIdentity);
                    modelIdentityElement.InnerText = modelIdentity.IdentityGUID.GUID.ToString();
                    identificationElement.ReplaceChild(modelIdentityElement, identityElement);

                    fileStream.Seek(0, SeekOrigin.Begin);
                    fileStream.SetLength(0);
                    identificationElement.OwnerDocument.Save(fileStream);
                }

                mFileVersion = FileVersion.Version_2_0;
            }

            if (mFileVersion < newFileVersion && mFileVersion == FileVersion.Version_2_0) {
                using (FileStream fileStream = SharedUtils.openFileWithRetry(mIdentificationFilePath, false)) {
                    XmlDocument xmlDocument = getXmlDocument(fileStream);
                    XmlElement identificationElement = getRootElement(xmlDocument);
                    // Moving to 3.0 only changes the attribute and appends a ProductReleaseVersion
                    // element with a fixed enum value; no data or permissions format elements are
                    // added here.
                    identificationElement.SetAttribute(sVersionAttributeName, sLatestIdentificationFileVersion);

                    // With the new file version we store the product release version as well
                    createChildElement(identificationElement, sProductReleaseVersion,
                        ProductReleaseVersion.ReleaseVersion_2019.ToString());

                    fileStream.Seek(0, SeekOrigin.Begin);
                    fileStream.SetLength(0);
                    identificationElement.OwnerDocument.Save(fileStream);
                }

                mFileVersion = FileVersion.Version_3_0;
            }
        }

        /// <summary>
        /// Files before 3.0 have no ProductReleaseVersion element, so they return the unknown value
        /// without opening the file. For 3.0 the element text is parsed as an enum. A missing
        /// element, or text that Enum.Parse rejects, becomes DataStorageModelCorruptedException
        /// carrying the file path.
        /// </summary>
        public ProductReleaseVersion getProductReleaseVersion() {
            if (mFileVersion < FileVersion.Version_3_0) {
                return ProductReleaseVersion.ReleaseVersion_UnknownVersion;
            }

            using (FileStream fileStream = SharedUtils.openFileWithRetry(mIdentificationFilePath, true)) {
                XmlDocument xmlDocument = getXmlDocument(fileStream);

                XmlElement productReleaseVersionElement =
                    xmlDocument.SelectSingleNode(sSlash + sRootElementName + sSlash + sProductReleaseVersion) as
                    XmlElement;
                try {
                    return (ProductReleaseVersion) Enum.Parse(typeof (ProductReleaseVersion),
                        productReleaseVersionElement.InnerText);
                } catch (Exception e) {
                    throw new DataStorageModelCorruptedException("Failed to get ProductReleaseVersion for: " +
                                                                 mIdentificationFilePath, e);
                }
            }
        }


        /// <summary>
        /// Only the empty 0.0 format returns the unknown value at once. For 1.0, 2.0 and 3.0 the
        /// file is read and a DataFormatVersion element is required. setModelFormatVersion writes
        /// that element; if it is absent, the parse fails and is reported as corruption.
        /// </summary>
        public DataFormatVersion getDataFormatVersion() {
            if (mFileVersion == FileVersion.Version_0_0) {
                return DataFormatVersion.DataFormatVersion_UnknownVersion;
            }

            using (FileStream fileStream = SharedUtils.openFileWithRetry(mIdentificationFilePath, true)) {
                XmlDocument xmlDocument = getXmlDocument(fileStream);

                XmlElement dataFormatVersionElement =
                    xmlDocument.SelectSingleNode(sSlash + sRootElementName + sSlash + sDataFormatVersion) as
                    XmlElement;
                try {
                    return (DataFormatVersion) Enum.Parse(typeof (DataFormatVersion),
                        dataFormatVersionElement.InnerText);
                } catch (Exception e) {
                    throw new DataStorageModelCorruptedException("Failed to get DataFormatVersion for: " +
                                                                 mIdentificationFilePath, e);
                }
            }
        }

        /// <summary>
        /// Follows the same rules as getDataFormatVersion, applied to the PermissionsFormatVersion
        /// element.
        /// </summary>
        public PermissionsFormatVersion getPermissionsFormatVersion() {
            if (mFileVersion == FileVersion.Version_0_0) {
                return PermissionsFormatVersion.PermissionsFormatVersion_UnknownVersion;
            }

            using (FileStream fileStream = SharedUtils.openFileWithRetry(mIdentificationFilePath, true)) {
                XmlDocument xmlDocument = getXmlDocument(fileStream);

                XmlElement permissionsFormatVersionElement =
                    xmlDocument.SelectSingleNode(sSlash + sRootElementName + sSlash + sPermissionsFormatVersion) as
                    XmlElement;
                try {
                    return
                        (PermissionsFormatVersion)
                            Enum.Parse(typeof (PermissionsFormatVersion), permissionsFormatVersionElement.InnerText);
                } catch (Exception e) {
                    throw new DataStorageModelCorruptedException("Failed to get PermissionsFormatVersion for: " +
                                                                 mIdentificationFilePath, e);
                }
            }
        }

        /// <summary>
        /// The source depends on the format. The empty 0.0 file gets a fixed constant, and 1.0 gets
        /// its stored PermissionsIdentity element. For 2.0 and later the value is built from the
        /// ModelIdentity GUID, which means a second file read through getModelIdentity.
        /// </summary>
        public PermissionsIdentity getPermissionsIdentity() {
            if (mFileVersion == FileVersion.Version_0_0) {
                // For this particular version, there is no set PermissionsIdentity in the data, so we'll just return
                // the fixed one.
                return PermissionsIdentity.PermissionsIdentityFor2011;
            } else if (mFileVersion == FileVersion.Version_1_0) {
                using (FileStream fileStream = SharedUtils.openFileWithRetry(mIdentificationFilePath, true)) {
                    XmlDocument xmlDocument = getXmlDocument(fileStream);

                    XmlElement identityElement =
                        xmlDocument.SelectSingleNode(sSlash + sRootElementName + sSlash + sPermissionsIdentity) as
                        XmlElement;
                    try {
                        Guid guid = new Guid(identityElement.InnerText);
                        return new PermissionsIdentity(new GUIDValue(guid));
                    } catch (Exception e) {
                        throw new DataStorageModelCorruptedException("Failed to get PermissionsIdentity.", e);
                    }
                }
            } else {
                return new PermissionsIdentity(getModelIdentity().IdentityGUID);
            }
        }

        /// <summary>
        /// Formats 0.0 and 1.0 carry no ModelIdentity, so a fixed constant is returned. Otherwise
        /// the GUID text under the root is parsed, and a missing or malformed value becomes
        /// DataStorageModelCorruptedException.
        /// </summary>
        public ModelIdentity getModelIdentity() {
            if (mFileVersion < FileVersion.Version_2_0) {
                // For these versions, there is no set ModelIdentity in the data, so we'll just return the default value.
                return ModelIdentity.IdentityForModelsPre2013;
            }

            using (FileStream fileStream = SharedUtils.openFileWithRetry(mIdentificationFilePath, true)) {
                XmlDocument xmlDocument = getXmlDocument(fileStream);

                XmlElement identityElement =
                    xmlDocument.SelectSingleNode(sSlash + sRootElementName + sSlash + sModelIdentity) as XmlElement;
                try {
                    Guid guid = new Guid(identityElement.InnerText);
                    return new ModelIdentity(new GUIDValue(guid));
                } catch (Exception e) {
                    throw new DataStorageModelCorruptedException("Failed to get ModelIdentity for: " + mIdentificationFilePath, e);
                }
            }
        }

        /// <summary>
        /// Sets the model storage format: the Product Release Version, the Data Format Version and the Permissions
        /// Format Version.  Existing entries are replaced.
        /// </summary>
        /// <returns></returns>
        public bool setModelFormatVersion(ProductReleaseVersion productReleaseVersion,
            DataFormatVersion dataFormatVersion, PermissionsFormatVersion permissionsFormatVersion) {
            // The empty 0.0 file cannot hold elements, so nothing is written and false is
            // returned; the file must be upgraded before these values can be stored.
            if (mFileVersion == FileVersion.Version_0_0) {
                return false;
            }

            using (FileStream fileStream = SharedUtils.openFileWithRetry(mIdentificationFilePath, false)) {
                XmlDocument xmlDocument = getXmlDocument(fileStream);
                XmlElement identificationElement = getRootElement(xmlDocument);
                // A document without a CentralModel root also returns false and leaves the file
                // untouched.
                if (identificationElement == null) {
                    return false;
                }

                // Make sure not to add duplicates entries if this gets called more than once
                if (identificationElement.SelectNodes(sProductReleaseVersion).Count > 0) {
                    // All existing elements of this name are removed before the new one is
                    // appended, so repeated calls overwrite instead of piling up. The fresh
                    // elements always go to the end of the root.
                    foreach (XmlNode node in identificationElement.SelectNodes(sProductReleaseVersion)) {
                        identificationElement.RemoveChild(node);
                    }
                }

                createChildElement(identificationElement, sProductReleaseVersion,
                    productReleaseVersion.ToString());

                // Make sure not to add duplicates entries if this gets called more than once
                if (identificationElement.SelectNodes(sDataFormatVersion).Count > 0) {
                    foreach (XmlNode node in identificationElement.SelectNodes(sDataFormatVersion)) {
                        identificationElement.RemoveChild(node);
                    }
                }

                createChildElement(identificationElement, sDataFormatVersion,
                    dataFormatVersion.ToString());

                // Make sure not to add duplicates entries if this gets called more than once
                if (identificationElement.SelectNodes(sPermissionsFormatVersion).Count > 0) {
                    foreach (XmlNode node in identificationElement.SelectNodes(sPermissionsFormatVersion)) {
                        identificationElement.RemoveChild(node);
                    }
                }

                createChildElement(identificationElement, sPermissionsFormatVersion,
                    permissionsFormatVersion.ToString());

                // mFileVersion stays as it is because these elements do not change the file's
                // format.
                fileStream.Seek(0, SeekOrigin.Begin);
                fileStream.SetLength(0);
                identificationElement.OwnerDocument.Save(fileStream);
            }

            return true;
        }


        /// <summary>
        /// Only format 1.0 stores a PermissionsIdentity of its own, so only that branch generates
        /// and writes a new one. For 0.0 the fixed constant is returned with no write. For 2.0 and
        /// later nothing is written and the identity derived from the current ModelIdentity is
        /// returned; changing it there goes through setNewModelIdentity.
        /// </summary>
        public PermissionsIdentity setNewPermissionsIdentity() {
            if (mFileVersion == FileVersion.Version_0_0) {
                return PermissionsIdentity.PermissionsIdentityFor2011;
            } else if (mFileVersion == FileVersion.Version_1_0) {
                PermissionsIdentity permissionsIdentity = PermissionsIdentity.NewPermissionsIdentity;

                using (FileStream fileStream = SharedUtils.openFileWithRetry(mIdentificationFilePath, false)) {
                    XmlDocument xmlDocument = getXmlDocument(fileStream);
                    XmlElement identificationElement = getRootElement(xmlDocument);
                    if (identificationElement == null) {
                        // Returns null instead of throwing when the root element is absent, and
                        // the file is left as it was.
                        return null;
                    }

                    // Make sure not to add duplicates entries if this gets called more than once
                    if (identificationElement.SelectNodes(sPermissionsIdentity).Count > 0) {
                        foreach (XmlNode node in identificationElement.SelectNodes(sPermissionsIdentity)) {
                            identificationElement.RemoveChild(node);
                        }
                    }

                    createChildElement(identificationElement,
                        sPermissionsIdentity,
                        permissionsIdentity.IdentityGUID.GUID.ToString());

                    fileStream.Seek(0, SeekOrigin.Begin);
                    fileStream.SetLength(0);
                    identificationElement.OwnerDocument.Save(fileStream);
                }

                // The returned identity is the one just saved, so callers do not need to read the
                // file again.
                return permissionsIdentity;
            } else {
                return getPermissionsIdentity();
            }
        }

        /// <summary>
        /// For 2.0 and later the stored ModelIdentity is replaced with a new one. In those formats
        /// PermissionsIdentity is derived from it, so this also changes what getPermissionsIdentity
        /// returns. Earlier formats get the fixed constant and no write.
        /// </summary>
        public ModelIdentity setNewModelIdentity() {
            if (mFileVersion < FileVersion.Version_2_0) {
                return ModelIdentity.IdentityForModelsPre2013;
            }

            ModelIdentity modelIdentity = ModelIdentity.NewModelIdentity;

            using (FileStream fileStream = SharedUtils.openFileWithRetry(mIdentificationFilePath, false)) {
                XmlDocument xmlDocument = getXmlDocument(fileStream);
                XmlElement identificationElement = getRootElement(xmlDocument);
                if (identificationElement == null) {
                    return null;
                }

                // Make sure not to add duplicates entries if this gets called more than once
                if (identificationElement.SelectNodes(sModelIdentity).Count > 0) {
                    // Removing before appending leaves exactly one ModelIdentity element. Reads
                    // find it by path, so its new position after the other children does not
                    // matter.
                    foreach (XmlNode node in identificationElement.SelectNodes(sModelIdentity)) {
                        identificationElement.RemoveChild(node);
                    }
                }

                createChildElement(identificationElement,
                    sModelIdentity,
                    modelIdentity.IdentityGUID.GUID.ToString());

                fileStream.Seek(0, SeekOrigin.Begin);
                fileStream.SetLength(0);
                identificationElement.OwnerDocument.Save(fileStream);
            }

            return modelIdentity;
        }

        /// <summary>
        /// Creates a new identification file of the given version at the given path and returns an accessor for it.
        /// </summary>
        /// <param name="identificationFilePath"></param>
        /// <param name="newModelGuid"></param>
        /// <param name="fileVersion"></param>
        public static IModelIdentificationFile create(string identificationFilePath, GUIDValue newModelGuid,
            FileVersion fileVersion) {
            // Missing parent directories are created first, because File.Create needs the
            // directory to exist.
            string path = Path.GetDirectoryName(identificationFilePath);
            if (!Directory.Exists(path)) {
                Directory.CreateDirectory(path);
            }

            // A 0.0 file is just an empty file, and its zero length is what getFileVersion checks.
            // File.Create truncates any existing file at the path, so an earlier identification
            // file there is replaced.
            if (fileVersion == FileVersion.Version_0_0) {
                using (FileStream fileStream = File.Create(identificationFilePath)) {
                    fileStream.SetLength(0);
                }
            } else {
                using (FileStream fileStream = File.Create(identificationFilePath)) {
                    XmlDocument xmlDocument = new XmlDocument();
                    XmlElement identificationElement = createRootElement(xmlDocument, fileVersion);
                    // Format 1.0 stores the GUID as a PermissionsIdentity; 2.0 and 3.0 store the
                    // same GUID as a ModelIdentity. No release or format version elements are
                    // written here; setModelFormatVersion adds those.
                    if (fileVersion == FileVersion.Version_1_0) {
                        PermissionsIdentity permissionsIdentity = new PermissionsIdentity(newModelGuid);
                        createChildElement(identificationElement,
                            sPermissionsIdentity,
                            permissionsIdentity.IdentityGUID.GUID.ToString());
                    } else {
                        ModelIdentity modelIdentity = new ModelIdentity(newModelGuid);
                        createChildElement(identificationElement,
                            sModelIdentity,
                            modelIdentity.IdentityGUID.GUID.ToString());
                    }

                    fileStream.Seek(0, SeekOrigin.Begin);
                    fileStream.SetLength(0);
                    identificationElement.OwnerDocument.Save(fileStream);
                }
            }

            // The container passes the path to the constructor under a key that matches the
            // constructor's parameter name. The constructor then reads the file just written to
            // detect its version. The caller disposes the result to release it from the container.
            return CastleClassFactory.Instance.Resolve<IModelIdentificationFile>(
                new Dictionary<string, object> {{"strIdentificationFilePath", identificationFilePath}});
        }

        /// <summary>
        /// This code is a utility that provides us with simple access to the contents of the identification file
        /// at any point, without needing a new ModelIdentificationFile construct.
        /// </summary>
        /// <param name="strModelStoragePath"></param>
        public static DataFormatVersion DataFormatVersionFromModelStoragePath(string strModelStoragePath) {
            // Maps the model storage path to its identification file path, then opens a
            // short-lived instance and reads one value. The using block disposes the instance,
            // which releases it from the container.
            IModelPathUtils modelPathUtils = CastleClassFactory.Instance.Resolve<IModelPathUtils>();

            string modelIdentificationFilePath =
                modelPathUtils.GetModelIdentificationFilePathUsingModelStoragePath(strModelStoragePath);
            using (
                IModelIdentificationFile idFile =
                    CastleClassFactory.Instance.Resolve<IModelIdentificationFile>(
                        new Dictionary<string, object> {{"strIdentificationFilePath", modelIdentificationFilePath}})) {
                return idFile.getDataFormatVersion();
            }
        }

        /// <summary>
        /// This code is a utility that provides us with simple access to the contents of the identification file
        /// at any point, without needing a new ModelIdentificationFile construct.
        /// </summary>
        /// <param name="strModelStoragePath"></param>
        public static PermissionsFormatVersion PermissionsFormatVersionFromModelStoragePath(string strModelStoragePath) {
            // Same flow as DataFormatVersionFromModelStoragePath, but returns the permissions
            // format version.
            IModelPathUtils modelPathUtils = CastleClassFactory.Instance.Resolve<IModelPathUtils>();

            string modelIdentificationFilePath =
                modelPathUtils.GetModelIdentificationFilePathUsingModelStoragePath(strModelStoragePath);
            using (
                IModelIdentificationFile idFile =
                    CastleClassFactory.Instance.Resolve<IModelIdentificationFile>(
                        new Dictionary<string, object> {{"strIdentificationFilePath", modelIdentificationFilePath}})) {
                return idFile.getPermissionsFormatVersion();
            }
        }

        /// <summary>
        /// Gives back the file version based on some markers.  0_0 is the 0 byte-length file.  1_0 is the file
        /// without a version attribute, and 2_0 and 3_0 are given by the version attribute.
        /// </summary>
        /// <param name="identificationFilePath"></param>
        /// <returns></returns>
        private FileVersion getFileVersion(string identificationFilePath) {
            // A missing file counts as corruption, not as format 0.0. Only an existing file of
            // length zero is 0.0, and that is checked before any parse, so the empty file is never
            // loaded as XML.
            if (!File.Exists(identificationFilePath)) {
                throw new DataStorageModelCorruptedException("Didn't find the identification: " +
                                                             identificationFilePath);
            }

            FileInfo fileInfo = new FileInfo(identificationFilePath);
            if (fileInfo.Length == 0) {
                return FileVersion.Version_0_0;
            }

            // Resolved from the container here because this runs inside the constructor, before
            // the SharedUtils property can have been assigned.
            ISharedUtils sharedUtils = CastleClassFactory.Instance.Resolve<ISharedUtils>();
            using (FileStream fileStream = sharedUtils.openFileWithRetry(identificationFilePath, true)) {
                XmlDocument xmlDocument = getXmlDocument(fileStream);
                XmlElement identificationElement = getRootElement(xmlDocument);
                // A missing version attribute means format 1.0, matching createRootElement, which
                // writes no attribute for 1.0.
                if (!identificationElement.HasAttribute(sVersionAttributeName)) {
                    return FileVersion.Version_1_0;
                }

                string stringVersion = identificationElement.GetAttribute(sVersionAttributeName);

                // The comparison ignores case and culture. Any value other than "2.0" or "3.0",
                // for example "4.0", is rejected as corrupted instead of being mapped to a nearby
                // version.
                if (string.Compare(stringVersion, sIdentificationFileVersion20, StringComparison.InvariantCultureIgnoreCase) == 0) {
                    return FileVersion.Version_2_0;
                } else if (string.Compare(stringVersion, sLatestIdentificationFileVersion, StringComparison.InvariantCultureIgnoreCase) == 0) {
                    return FileVersion.Version_3_0;
                }

                throw new DataStorageModelCorruptedException("Unknown identification file version: " +
                                                             identificationFilePath);
            }
        }


        /// <summary>
        /// A null stream gives a null document, and getRootElement passes that on as a null root.
        /// Any load failure, such as malformed XML, is wrapped in
        /// DataStorageModelCorruptedException with the stream's file name.
        /// </summary>
        private XmlDocument getXmlDocument(FileStream fileStream) {
            if (fileStream == null) {
                return null;
            }

            XmlDocument xmlDocument = new XmlDocument();
            // With no resolver, external references such as DTDs are not fetched while the
            // document loads.
            xmlDocument.XmlResolver = null;
            try {
                xmlDocument.Load(fileStream);
            } catch (Exception e) {
                throw new DataStorageModelCorruptedException("Can't load the identification: " + fileStream.Name, e);
            }
            return xmlDocument;
        }


        private XmlElement getRootElement(XmlDocument xmlDocument) {
            if (xmlDocument == null) {
                return null;
            }

            // The absolute path "/CentralModel" yields null for a document with a different root,
            // and the write methods check for that before changing anything.
            return xmlDocument.SelectSingleNode(sSlash + sRootElementName) as XmlElement;
        }

        /// <summary>
        /// Builds the declaration and root element on an empty document. The version attribute is
        /// set only for 2.0 and above: "2.0" for Version_2_0 and "3.0" for anything higher. Formats
        /// 0.0 and 1.0 get a bare root, which is how getFileVersion later recognizes 1.0.
        /// </summary>
        private static XmlElement createRootElement(XmlDocument xmlDocument, FileVersion identificationFileVersion) {
            XmlDeclaration xmldecl = xmlDocument.CreateXmlDeclaration(sXMLDocVersion, null, null);
            XmlElement identificationElement = xmlDocument.CreateElement(sRootElementName);
            if (identificationFileVersion >= FileVersion.Version_2_0) {
                identificationElement.SetAttribute(sVersionAttributeName, identificationFileVersion == FileVersion.Version_2_0
                    ? sIdentificationFileVersion20 : sLatestIdentificationFileVersion);
            }
            xmlDocument.AppendChild(identificationElement);
            // The declaration is inserted ahead of the root because an XML declaration must be the
            // document's first node.
            xmlDocument.InsertBefore(xmldecl, identificationElement);
            return identificationElement;
        }

        /// <summary>
        /// Null or empty text leaves the child as an empty element. The child is appended after any
        /// existing children.
        /// </summary>
        private static XmlElement createChildElement(XmlElement parentElement, string childElementName,
            string subInnerText) {
            XmlElement childElement = parentElement.OwnerDocument.CreateElement(childElementName);
            if (!string.IsNullOrEmpty(subInnerText)) {
                childElement.InnerText = subInnerText;
            }
            parentElement.AppendChild(childElement);
            return childElement;
        }

        /// <summary>
        /// Disposal releases this instance from the container rather than closing files, since
        /// every method closes its own stream.
        /// </summary>
        public void Dispose() {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing) {
            if (!_disposed) {
                // The flag makes any Dispose call after the first do nothing. The release happens
                // only on the explicit dispose path, never from a finalizer.
                _disposed = true;
                if (disposing) {
                    CastleClassFactory.Instance.Release(this);
                }
            }
        }
    }
}
