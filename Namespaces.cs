// Namespaces that files of this library import with a using directive but take no type from.
// They are declared here so that those directives compile; they hold nothing.

namespace Autodesk.RevitServer.Enterprise.Common.ClientServer.DataContract.Session
{
}

namespace Autodesk.RevitServer.Enterprise.Common.ClientServer.DataContract.Service
{
}

namespace Autodesk.RevitServer.Enterprise.Common.ClientServer.Helper.Util.TypeExtension
{
}

namespace Autodesk.RevitServer.Enterprise.Common.ClientServer.Exceptions
{
}

namespace Autodesk.RevitServer.Enterprise.Common.ClientServer.PermissionSource.Helper
{
}
