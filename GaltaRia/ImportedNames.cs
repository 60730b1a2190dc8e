// The command files alias ZalnoDor.Enhancements.AppSettings and import ZalnoDor.Licensing, but use nothing
// from either; no part declares them, so they are declared here, empty, for those lines to resolve.
namespace ZalnoDor.Enhancements
{
    /// <summary>
    /// Holds no members; it only makes the aliased name exist.
    /// </summary>
    internal static class AppSettings { }
}

namespace ZalnoDor.Licensing
{
    /// <summary>
    /// Holds no members; it only makes the imported namespace exist.
    /// </summary>
    internal static class LicensingNamespace { }
}
