/*
 * Checks that a RequestsPack is well formed before it is used. It returns false at the first
 * problem found: a null pack or request list, a null request, a null element id inside a request,
 * a RequestId used by more than one request, or a null key or value in the readable element info
 * map when that map is present. Otherwise it returns true.
 */
using System;
using System.Collections.Concurrent;

using Autodesk.RevitServer.Enterprise.Common.ClientServer.DataContract;
using Autodesk.RevitServer.Enterprise.Common.ClientServer.PermissionSource.Exceptions;
using Autodesk.RevitServer.Enterprise.Common.ClientServer.DataContract.Model;
using Autodesk.RevitServer.Enterprise.Common.ClientServer.DataContract.Session;
using Autodesk.RevitServer.Enterprise.Common.ClientServer.PermissionSource.FileSource;
using System.IO.Compression;
using Autodesk.RevitServer.Enterprise.Common.ClientServer.DataContract.Service;
using Autodesk.RevitServer.Enterprise.Common.ClientServer.PermissionSource.Helper;
using Autodesk.RevitServer.Enterprise.Common.ClientServer.Helper.Logging;
using Autodesk.RevitServer.Enterprise.Common.ClientServer.Helper;

namespace Autodesk.RevitServer.Enterprise.Common.ClientServer.PermissionSource
{
    internal class RequestPermissionSourceUtility
    {
        /// <summary>
        /// check whether the request pack is legal or not.
        /// return false if the pack is illegal
        /// return true if the request pack is valid.
        /// </summary>
        /// <param name="reqestsPack">the request pack</param>
        /// <returns>return whether the request valid or not</returns>
        public static bool checkRequestsPack(RequestsPack reqestsPack)
        {
            /// we don't accept any null objects in requests
            if (null == reqestsPack || null == reqestsPack.Requests)
            {
                return false;
            }

            foreach (var elemPermReq in reqestsPack.Requests)
            {
                if (null == elemPermReq)
                {
                    return false;
                }
                foreach (var permId in elemPermReq.ElementIdSet)
                {
                    if (null == permId) 
                    {
                        return false;
                    }
                }
                // Counts the requests with this RequestId, this one included, so a unique id stops
                // at 1. For example, with ids A, B, A, checking the first A reaches 2 at the third
                // entry and fails. Null entries are skipped here, and the outer loop rejects them
                // when it reaches them.
                int num = 0;
                foreach (var request in reqestsPack.Requests)
                {
                    if (null != request && elemPermReq.RequestId.Equals(request.RequestId))
                    {
                        num++;
                    }
                    if (num > 1)
                    {
                        return false;
                    }
                }
            }

            // The map is optional, so a null map passes.
            if (null != reqestsPack.ReadableElementInfoMap)
            {
                foreach (var kvp in reqestsPack.ReadableElementInfoMap)
                {
                    if (null == kvp.Key)
                    {
                        return false;
                    }
                    if (null == kvp.Value)
                    {
                        return false;
                    }
                }
            }
            return true;
        }
    }
}
