/*
 * Checks a Castle XML configuration before it is used. The constructor finds the config file under
 * a root directory and walks every element, checking several attributes. A type or service
 * attribute must resolve to a type in a dll found under that directory, a loggingApi attribute
 * must name such a dll, and a configfile attribute must name an existing file. Assemblies and
 * types that are found are cached by name, so repeats are not searched again, and each failure is
 * collected as text in Errors. If any error is found the constructor throws
 * InvalidOperationException listing all of them, so an instance that is returned always has an
 * empty Errors list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using System.Xml;

namespace Autodesk.RevitServer.Enterprise.Common.ClientServer.Helper.Castle
{
    public class CastleConfigVerifier
    {
        /// <summary>
        /// Loaded Assemblies by assembly name (case sensitive), 
        /// the value will be null if the assembly has failed to load.
        /// </summary>
        Dictionary<string, Assembly> Assemblies = new Dictionary<string, Assembly>();
        /// <summary>
        /// Loaded Types by type full name (including namespace), 
        /// the value will be null if the type has been confirmed to not be in any of the loaded assemblies.
        /// </summary>
        Dictionary<string, Type> Types = new Dictionary<string, Type>();

        /// <summary>
        /// Attributes retrieved with a type name that has not been found, and cannot be searched by name only.
        /// </summary>
        Dictionary<XmlAttribute, Type> Delayed = new Dictionary<XmlAttribute, Type>();

        /// <summary>
        /// Create a verifier to ensure the configuration file contains valid types and files.
        /// </summary>
        /// <param name="directory">Directory to search for dlls and other files</param>
        /// <param name="configFile">relative path to config file (relative to directory)</param>
        public CastleConfigVerifier(string directory, string configFile)
        {
            // All verification runs inside the constructor, so a caller only gets an instance back
            // when the configuration passed.
            RootDirectory = new DirectoryInfo(directory);
            ConfigFile = configFile;
            Errors = new List<string>();
            Verify();
            if (Errors.Count > 0)
            {
                var message = new StringBuilder();
                // The exception text is the config name line, then a blank line, then one error
                // per line.
                message.AppendLine(ConfigFile + " is not a valid Castle config file");
                message.AppendLine();
                foreach (var error in Errors)
                {
                    message.AppendLine(error);
                }
                throw new InvalidOperationException(message.ToString());
            }
        }

        /// <summary>
        /// Errors detected in verification
        /// </summary>
        public List<string> Errors { get; private set; }

        private DirectoryInfo RootDirectory { get; set; }
        private string ConfigFile { get; set; }

        /// <summary>
        /// Verify all files and types
        /// </summary>
        private void Verify()
        {
            // Every lookup below searches this directory, so a missing one ends verification with
            // a single error.
            if (!RootDirectory.Exists)
            {
                Errors.Add("Directory not found: " + RootDirectory.FullName);
                return;
            }

            // Find requires exactly one match in the whole tree, so a config file present in two
            // subfolders is reported as not found.
            var file = Find(ConfigFile);
            if (file == null)
            {
                Errors.Add("ConfigFile not found: " + ConfigFile);
                return;
            }

            var document = new XmlDocument();
            // With no resolver, loading does not fetch external entities or DTDs that the file
            // references.
            document.XmlResolver = null;
            try
            {
                document.Load(file.FullName);
            }
            catch (Exception)
            {
                // A load failure is recorded without returning, and the walk below then covers
                // whatever root element the document holds, if any.
                Errors.Add("ConfigFile not loaded as Xml: " + ConfigFile);
            }

            Verify(document.DocumentElement);
            // Delayed entries are checked last because their constructor parameters are matched
            // against every type cached during the walk.
            VerifyDelays();
        }

        /// <summary>
        /// Verify xml element attributes and child nodes
        /// </summary>
        private void Verify(XmlElement element)
        {
            // Text, comment and other non-element children arrive here as null through the as-cast
            // and are skipped.
            if (element == null)
            {
                return;
            }

            foreach (XmlAttribute attribute in element.Attributes)
            {
                Verify(attribute);
            }

            foreach (XmlNode node in element.ChildNodes)
            {
                Verify(node as XmlElement);
            }
        }

        /// <summary>
        /// Verify specific attributes that Castle knows about
        /// </summary>
        private void Verify(XmlAttribute attribute)
        {
            // Each attribute's failure is caught and recorded on its own, so the walk continues
            // over the rest of the file.
            try
            {
                // Names match case-sensitively, and any other attribute is left unchecked.
                switch (attribute.Name)
                {
                    case "type":
                    case "service":
                        VerifyTypeAndAssembly(attribute);
                        break;
                    case "loggingApi":
                        // Only assembly
                        GetAssembly(attribute.Value.Trim());
                        break;
                    case "configfile":
                        // A configfile value is located the same way as the config itself: exactly
                        // one match anywhere under the root directory.
                        if (Find(attribute.Value.Trim()) == null)
                        {
                            throw new Exception("File not found: " + attribute.Value.Trim());
                        }
                        break;
                }
            }
            catch (Exception exception)
            {
                AppendError(attribute, exception.Message);
            }
        }

        /// <summary>
        /// Attempt to verify delayed types by checking if type has a parameterless constructor, 
        /// or a constructor where all parameters have been configured and verified.
        /// </summary>
        private void VerifyDelays()
        {
            // Matches are collected first and removed after the loop, because a dictionary cannot
            // change while it is being enumerated.
            var constructed = new List<XmlAttribute>();

            foreach (var item in Delayed)
            {
                var type = item.Value;
                // An entry counts as constructible if any public constructor has all of its
                // parameter types among the cached types. A parameterless constructor matches
                // trivially, and an attribute matched by two constructors is listed twice, which
                // the removal loop tolerates.
                foreach (var constructor in type.GetConstructors())
                {
                    bool matchedAll = true;
                    foreach (var param in constructor.GetParameters())
                    {
                        if (!Types.ContainsValue(param.ParameterType))
                        {
                            matchedAll = false;
                            break;
                        }
                    }
                    if (matchedAll)
                    {
                        constructed.Add(item.Key);
                    }
                }
            }

            foreach (var attribute in constructed)
            {
                Delayed.Remove(attribute);
            }

            // Whatever is left has no satisfiable constructor and is reported against its own
            // attribute.
            foreach (var attribute in Delayed)
            {
                AppendError(attribute.Key,
                    "Type does not have parameterless constructor, or constructor where all parameters have been configured.");
            }
        }

        private FileInfo Find(string filename)
        {
            // The name is used as a search pattern over all subdirectories, and both zero matches
            // and more than one return null.
            var paths = RootDirectory.GetFiles(filename, SearchOption.AllDirectories);
            if (paths != null && paths.Length == 1)
            {
                return paths[0];
            }
            return null;
        }

        private void VerifyTypeAndAssembly(XmlAttribute attribute)
        {
            var type = attribute.Value.Trim();
            if (string.IsNullOrWhiteSpace(type))
            {
                return;
            }

            // The value is read as "TypeName, AssemblyName", and anything after the second comma
            // is ignored. For "My.Ns.Foo, My.Lib, Culture=neutral" the type is "My.Ns.Foo" and the
            // file sought is My.Lib.dll. A value with no comma throws at index 1, and that is
            // recorded as this attribute's error.
            var typeAssembly = type.Split(',');
            var typeName = typeAssembly[0].Trim();
            var assemblyName = typeAssembly[1].Trim();
            var assembly = GetAssembly(assemblyName);
            GetType(attribute, assembly, typeName);
        }

        private Assembly GetAssembly(string assemblyName)
        {
            Assembly assembly;
            // A null cached for a name marks an earlier failure, so each assembly name is searched
            // and loaded at most once, and later uses fail with "Assembly not found".
            if (!Assemblies.TryGetValue(assemblyName, out assembly))
            {
                var file = Find(assemblyName + ".dll");
                if (file == null)
                {
                    Assemblies[assemblyName] = null;
                    throw new Exception("Assembly file not found: " + assemblyName);
                }
                try
                {
                    assembly = Assembly.LoadFile(file.FullName);
                }
                catch (Exception e)
                {
                    Assemblies[assemblyName] = null;
                    throw new Exception("Assembly not loaded: " + file.FullName, e);
                }
                Assemblies[assemblyName] = assembly;
            }
            if (assembly == null)
            {
                throw new Exception("Assembly not found: " + assemblyName);
            }
            return assembly;
        }

        private Type GetType(XmlAttribute attribute, Assembly assembly, string typeName)
        {
            Type type;
            // The cache is keyed by type name alone, so a name already resolved is reused even if
            // a later attribute names a different assembly.
            if (!Types.TryGetValue(typeName, out type))
            {
                // A missing type throws before anything is cached, so it is looked up again each
                // time it appears.
                type = assembly.GetType(typeName);
                if (type == null)
                {
                    throw new Exception("Type not found: " + typeName);
                }
                Types[typeName] = type;
            }
            if (type == null)
            {
                throw new Exception("Type not found: " + typeName);
            }
            return type;
        }

        private void AppendError(XmlAttribute attribute, string message)
        {
            // For an element <component id="x" type="A, B"> whose type fails, the entry reads:
            // <component id="x" type="A, B"> Type not found: A. When there is no id, that part
            // collapses to a single space.
            var element = attribute.OwnerElement;
            var id = element.GetAttribute("id");
            if (!string.IsNullOrWhiteSpace(id))
            {
                id = " id=\"" + id + "\" ";
            }
            else
            {
                id = " ";
            }
            Errors.Add("<" + element.Name + id + attribute.Name + "=\"" + attribute.Value + "\"> " + message);
        }

        static Type[] EmptyArgs = new Type[0];
    }
}
