// Part of the stand-in for Rhino's RhinoCommon API, written from this project's callers (see README).
// Namespaces the project imports without using anything in them.
namespace Rhino.UI.Gumball
{
    internal static class NamespaceMarker { }
}

namespace Rhino.Collections
{
    internal static class NamespaceMarker { }
}
