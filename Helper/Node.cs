using System;
using System.Collections.Generic;
using Autodesk.RevitServer.Enterprise.Common.ClientServer.Helper.Logging;
using Autodesk.RevitServer.Enterprise.Common.ClientServer.Helper.Exceptions;

namespace Autodesk.RevitServer.Enterprise.Common.ClientServer.Helper
{
    ///  Singleton class that can be queried about what role(s) the node plays in the system.
    public class Node
    {
        ///  Volatile is used as hint to the compiler that this data member will be accessed by multiple threads.
        private static volatile Node mNode;
        /// <summary>
        /// Guards only the first creation in Instance.
        /// </summary>
        private static object mNodeLock = new object();

        [Flags] public enum NodeRole { None = 0, Accelerator = 1, Host = 2, Admin = 4, Cloud = 8 };

        ///  A node can be multiple roles.
        ///  Each thread reads the roles into its own copy before it tests them.
        [ThreadStatic] private static NodeRole mRole;

        
        ///  Private constructor ensures that the Node class is a singleton.
        private Node() {
            // mRole is thread-static, so this sets roles only for the constructing thread. Each
            // query re-reads them on its own thread.
            readRolesFromEnvVar();
        }

        ///  Gets the singleton instance of the class. Uses double-checked locking.
        public static Node Instance {
            get {
                if (mNode == null)
                {
                    lock (mNodeLock)
                    {
                        if (mNode == null)
                        {
                            mNode = new Node();
                        }
                    }
                }
                return mNode;
            }
        }

        ///  Indicates whether this Node is an Accelerator
        ///  Read the environment variable in case it has been modified.
        public bool IsAcceleratorNode() {
            // Throws MissingRoleEnvironmentVariableException when the machine variable is absent.
            // Every query shares this behaviour.
            readRolesFromEnvVar();
            return hasRole(NodeRole.Accelerator);
        }

        ///  Indicates whether this Node is a Host
        ///  Read the environment variable in case it has been modified.
        public bool IsHostNode() {
            readRolesFromEnvVar();
            return hasRole(NodeRole.Host);
        }

        ///  Indicates whether this Node is an Admin
        ///  Read the environment variable in case it has been modified.
        public bool IsAdminNode() {
            readRolesFromEnvVar();
            return hasRole(NodeRole.Admin);
        }


        ///  Indicates whether this node is a RS360 cloud node
        ///  Read the environment variable in case it has been modified.
        public bool IsCloudNode()
        {
            readRolesFromEnvVar();
            return hasRole(NodeRole.Cloud);
        }

        ///  Returns the list of strings representing the roles.
        public List< String > Roles()  {
            readRolesFromEnvVar();
            List<String> roles = new List<String>();
            // Without this guard a node with no roles would list "None", since hasRole(None) is
            // true then.
            if( NodeRole.None != mRole ) {
                foreach( NodeRole r in Enum.GetValues( typeof(NodeRole) ) ) {
                    if( hasRole( r ) ) {
                        roles.Add( r.ToString() );
                    }
                }
            }
            return roles;
        }

        ///  Returns the number of bits set in mRole, i.e. the number of roles this node has.
        public int NumberOfRoles() {
            readRolesFromEnvVar();
            int bitCount;
            uint value = (uint)mRole;
            // Each pass clears the lowest set bit. Host|Admin is 6 (110), which becomes 100, then
            // 0, giving a count of 2.
            for( bitCount = 0 ; value != 0 ; bitCount++ ) {
                value &= value - 1;
            }
            return bitCount;
        }

        ///  Performs a role test against the NodeRole enumeration.
        private bool hasRole( NodeRole role ) {
            // mRole & None is always zero, so None is tested as "no roles at all".
            return NodeRole.None == role ?
                                         mRole == NodeRole.None :
                                         ( ( mRole & role ) == role );
        }

        ///  Adds a role to the Node's list of roles.
		private void addRole( NodeRole role ) {
		    mRole |= role;
		}

        ///  Adds a role to the Node's list of roles.
        private void addRole( string role ) {
            try {
                // The match is case-insensitive. Unknown names are logged and skipped rather than
                // aborting the whole read.
                addRole( (NodeRole)Enum.Parse( typeof( NodeRole ), role, true ) );
            } catch( ArgumentException ){
                string msg = string.Format( "Could not add invalid value \"{0}\" as a role.",
                                            role );
                LogUtils.LogMessage( msg );
            }
        }

        ///  Reads in the comma-separated list of roles to assign to this Node from the machine's environment variable.
        private void readRolesFromEnvVar() {
            // Reset first so roles removed from the variable disappear. mRole stays None if the
            // variable is missing.
            mRole = NodeRole.None;
            string roles = System.Environment.GetEnvironmentVariable( SharedConstants.RevitServerRolesEnvironmentVariable,
                                                                      EnvironmentVariableTarget.Machine );
            if( null == roles ) {
                string msg = string.Format( "System environment variable \"{0}\" not found.",
                                            SharedConstants.RevitServerRolesEnvironmentVariable );
                throw new MissingRoleEnvironmentVariableException( msg );
            }
            // Empty entries from ",," or a trailing comma are dropped.
            List<String> tokens = new List<String>( roles.Split( new Char[] { ',' } ,
                                                    StringSplitOptions.RemoveEmptyEntries ) );
            tokens.ForEach(
                delegate( String role ) {
                    addRole( role );
                }
            );
        }

    }
}
