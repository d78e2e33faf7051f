using System;
using System.Collections;
using System.IO;
using Autodesk.RevitServer.Enterprise.Common.ClientServer.Helper.Logging;
using Autodesk.RevitServer.Enterprise.Common.ClientServer.Helper.Utils;

namespace Autodesk.RevitServer.Enterprise.Common.ClientServer.Helper
{
    ///  This class knows a fixed set of locations in which it will search for its ini file.
    public class NodeInfoIniFileHandler : INodeInfoIniFileHandler, IDisposable {
        /// <summary>
        /// The file name is joined to either the fixed config folder or the secondary folder; it is
        /// never searched for elsewhere.
        /// </summary>
        private const string iniFileName = "RSN.ini";
        private string iniFileFullPath ;

        ///  Constructor for primary launch case. Will only consider %ProgramData%\Autodesk\Revit Server 2015\Config\RSN.ini.
        public NodeInfoIniFileHandler()
        {
            locateIniFile( null );
        }

        ///  Constructor for secondary launch. Prefer %ProgramData%\Autodesk\Revit Server 2015\Config\RSN.ini
        ///  if it exists. Fall back on the RSN.ini file in the secondary folder.
        public NodeInfoIniFileHandler(string secondaryFolder) {
            locateIniFile( secondaryFolder );
        }

        ///  Gets the expected file name and path of the ini file based
        ///  on the context in which the process was launched.
        private void locateIniFile( string secondaryFolder ) {
            string rootPath = Environment.GetFolderPath( Environment.SpecialFolder.CommonApplicationData );
            string path = string.Format( @"Autodesk\Revit Server {0}\Config", SharedConstants.REVITSERVER_VERSION );
            iniFileFullPath = Path.Combine( rootPath , path , iniFileName );
            // The secondary folder is used only when the primary file is missing and a folder is
            // given. If neither file exists, the primary path is kept, so Nodes() reports that
            // path as missing.
            if (!File.Exists(iniFileFullPath) && !string.IsNullOrEmpty(secondaryFolder))
            {
                string fallbackIniFileFullPath = Path.Combine(secondaryFolder, iniFileName);
                if (File.Exists(fallbackIniFileFullPath))
                {
                    iniFileFullPath = fallbackIniFileFullPath;
                }
            }
        }

        ///  Returns a list of host server names from the hosts ini file.
        public ArrayList Nodes() {
            ArrayList names = new ArrayList();
            if( File.Exists( iniFileFullPath ) ) {
                int lineNumber = 0;
                string[] lines = File.ReadAllLines( iniFileFullPath );
                foreach( string line in lines ) {
                    // Counts every line, including comments and blanks, so logged line numbers
                    // match the file's own 1-based numbering.
                    lineNumber++;
                    // Don't process comments
                    if( line.Trim().StartsWith( ";" ) || line.Trim().StartsWith( "//" ) == true ) {
                        continue;
                    }

                    if( false == string.IsNullOrWhiteSpace(line) ) {
                        string tmp = line.Trim();
                        // Duplicates are matched on the trimmed text with ordinal, case-sensitive
                        // equality. An invalid entry is never added, so repeating it logs it as
                        // invalid again rather than as a duplicate.
                        if( false == names.Contains( tmp ) ) {
                            if( SharedUtils.isWellFormedServerName( tmp ) ) {
                                names.Add( tmp );
                            } else {
                                LogUtils.LogMessage( string.Format( "Entry \"{0}\" found on line {1} in node info " +
                                                                    "file \"{2}\" is not a valid server name.", 
                                                                     tmp , lineNumber , iniFileFullPath ) );
                            }
                        } else {
                            LogUtils.LogMessage( string.Format( "Duplicate entry \"{0}\" found on line {1} in node " +
                                                                "info file \"{2}\".",
                                                                tmp , lineNumber , iniFileFullPath ) );
                        }
                    }
                }
            } else {
                LogUtils.LogMessage( string.Format( "Failed to find node info file \"{0}\".", iniFileFullPath ) );
            }
            // Returns an empty list, not null, when the file is missing or has no valid entries.
            return names;
        }

        ///  Just satisfies the interface requirement.
		public void Dispose() {
            GC.SuppressFinalize(this);
        }

    }
}
