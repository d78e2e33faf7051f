/*
 * Declares a disposable contract for model data stream files: set up through Initialize, then
 * asked for the latest stream files, split into string-keyed non-element files and int-keyed
 * element files.
 */
using System;
using System.Collections.Generic;

using Autodesk.RevitServer.Enterprise.Common.ClientServer.Helper.ModelStorage;
using Autodesk.RevitServer.Enterprise.Common.ClientServer.Helper.Utils;

namespace Autodesk.RevitServer.Enterprise.Common.ClientServer.Helper.VersionManager
{
    public interface IModelDataVersionManager : IDisposable
    {
        IModelPathUtils ModelPathUtils { set; get; }
        ModelDataStreamType LastModelDataStreamType { get; }

        bool Initialize(bool checkSanity);

        List<string> DeleteOldStreamFiles();

        /// <summary>
        /// Both dictionaries are passed by ref, so an implementation may fill them or replace them
        /// with new instances.
        /// </summary>
        bool GetLatestStreamFiles(ref IDictionary<string, string> nonElemStreamFiles, ref IDictionary<int, string> elemStreamFiles);
        bool GetLatestStreamFiles(ref IDictionary<string, string> nonElemStreamFiles,
            ref IDictionary<int, string> elemStreamFiles, bool checkSanity);
    }
}
