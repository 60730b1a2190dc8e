using System.Collections.Generic;
using ZalnoDor.Tracking;

namespace ZalnoDor.Contracts
{
    /// <summary>
    /// The service face of the static <see cref="ProcessFileTracker"/>.
    /// </summary>
    public interface IProcessFileTracker
    {
        bool IsInitialized { get; }
        int CurrentProcessId { get; }
        void RegisterFileOpen(string filePath);
        void UnregisterFileClose(string filePath);
        ProcessFileTracker.FileLockInfo GetFileLockInfo(string filePath);
        bool IsFileOpenByAnotherProcess(string filePath, out int otherPid);
        List<ProcessFileTracker.FileLockInfo> GetAllOpenFiles();
        List<ProcessFileTracker.RhinoProcessInfo> GetAllRhinoProcesses();
        bool GoToProcess(int processId);
    }
}

namespace ZalnoDor.Tracking
{
    using ZalnoDor.Contracts;

    public sealed class ProcessFileTrackerAdapter : IProcessFileTracker
    {
        public static ProcessFileTrackerAdapter Instance { get; } = new ProcessFileTrackerAdapter();

        private ProcessFileTrackerAdapter()
        {
        }

        public bool IsInitialized => ProcessFileTracker.IsInitialized;
        public int CurrentProcessId => ProcessFileTracker.CurrentProcessId;
        public void RegisterFileOpen(string filePath) => ProcessFileTracker.RegisterFileOpen(filePath);
        public void UnregisterFileClose(string filePath) => ProcessFileTracker.UnregisterFileClose(filePath);
        public ProcessFileTracker.FileLockInfo GetFileLockInfo(string filePath) => ProcessFileTracker.GetFileLockInfo(filePath);
        public bool IsFileOpenByAnotherProcess(string filePath, out int otherPid) => ProcessFileTracker.IsFileOpenByAnotherProcess(filePath, out otherPid);
        public List<ProcessFileTracker.FileLockInfo> GetAllOpenFiles() => ProcessFileTracker.GetAllOpenFiles();
        public List<ProcessFileTracker.RhinoProcessInfo> GetAllRhinoProcesses() => ProcessFileTracker.GetAllRhinoProcesses();
        public bool GoToProcess(int processId) => ProcessFileTracker.GoToProcess(processId);
    }
}
