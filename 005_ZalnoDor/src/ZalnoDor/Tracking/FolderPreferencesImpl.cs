using ZalnoDor.Core.IO;

namespace ZalnoDor.Contracts
{
    public interface IFolderPreferences
    {
        string GetFolder(FolderSlot slot);
        void ClearFolder(FolderSlot slot);
        bool TryPersistFolder(FolderSlot slot, string path, out string normalized, out string error, bool deferValidation);
    }
}

namespace ZalnoDor.Tracking
{
    using ZalnoDor.Contracts;

    /// <summary>
    /// The service face of the static <see cref="FolderPreferences"/>.
    /// </summary>
    public sealed class FolderPreferencesImpl : IFolderPreferences
    {
        public static FolderPreferencesImpl Instance { get; } = new FolderPreferencesImpl();

        private FolderPreferencesImpl()
        {
        }

        public string GetFolder(FolderSlot slot) => FolderPreferences.GetFolder(slot);
        public void ClearFolder(FolderSlot slot) => FolderPreferences.ClearFolder(slot);
        public bool TryPersistFolder(FolderSlot slot, string path, out string normalized, out string error, bool deferValidation)
            => FolderPreferences.TryPersistFolder(slot, path, out normalized, out error, deferValidation);
    }
}
