using ZalnoDor.Contracts;

namespace ZalnoDor.Tracking
{
    /// <summary>
    /// The service face of the static <see cref="FolderPreferences"/>, as registered with the service container.
    /// </summary>
    public sealed class FolderPreferencesImpl : IFolderPreferences
    {
        /// <summary>
        /// Holds no fields of its own; the private constructor keeps Instance the only one.
        /// </summary>
        public static FolderPreferencesImpl Instance { get; } = new FolderPreferencesImpl();

        private FolderPreferencesImpl()
        {
        }
    }
}
