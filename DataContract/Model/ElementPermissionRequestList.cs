/*
 * Holds element permission requests as a collection that serializes under the given contract name.
 * Its copy constructor and Clone fill the new list with each request's Clone result, in
 * enumeration order.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Autodesk.RevitServer.Enterprise.Common.ClientServer.DataContract.Model
{
    [CollectionDataContract(Name = "ElementPermissionRequestList", Namespace = "http://Autodesk.RevitServer.Enterprise.DataContract.Model")]
    public class ElementPermissionRequestList : List<ElementPermissionRequest>, ICloneable
    {
        public ElementPermissionRequestList() : base()
        { }

        /// <summary>
        /// Adds the Clone result of each incoming request instead of the incoming object itself.
        /// </summary>
        public ElementPermissionRequestList(IEnumerable<ElementPermissionRequest> requests) : base()
        {
            foreach (ElementPermissionRequest request in requests)
            {
                Add(request.Clone() as ElementPermissionRequest);
            }
        }

        /// <summary>
        /// Builds a new list of this type holding each element's Clone result, in the same order as
        /// this list.
        /// </summary>
        public object Clone()
        {
            ElementPermissionRequestList requestList = new ElementPermissionRequestList();
            foreach (ElementPermissionRequest request in this)
            {
                requestList.Add(request.Clone() as ElementPermissionRequest);
            }

            return requestList;
        }
    }
}
