// Part of the stand-in for Rhino's RhinoCommon API, written from this project's callers (see README).
// A plug-in is loaded and shut down by the host (RhinoApp.LoadPlugIn, RhinoApp.Shutdown).
namespace Rhino.PlugIns
{
    public enum LoadReturnCode { Success, ErrorShowDialog }

    public abstract partial class PlugIn
    {
        PersistentSettings _settings;

        public PersistentSettings Settings => _settings ?? (_settings = PersistentSettings.ForPlugIn(GetType()));

        protected virtual LoadReturnCode OnLoad(ref string errorMessage) => LoadReturnCode.Success;

        protected virtual void OnShutdown() { }

        internal LoadReturnCode Load(ref string errorMessage) => OnLoad(ref errorMessage);

        internal void Shutdown() => OnShutdown();
    }
}
