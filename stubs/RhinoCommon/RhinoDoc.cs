// Part of the stand-in for Rhino's RhinoCommon API, written from this project's callers (see README).
// The open document, held in memory (its tables: RhinoDocTables.cs).
namespace Rhino
{
    public partial class RhinoDoc
    {
        uint _undoRecords;

        public static RhinoDoc ActiveDoc { get; private set; } = new RhinoDoc();

        public double ModelAbsoluteTolerance { get; private set; } = 0.001;

        // Undo records are only counted.
        public uint BeginUndoRecord(string description) => ++_undoRecords;

        public bool EndUndoRecord(uint undoRecordSerialNumber) => undoRecordSerialNumber > 0 && undoRecordSerialNumber <= _undoRecords;

        // Host side: a new empty document, made the active one.
        public static RhinoDoc New() => ActiveDoc = new RhinoDoc();
    }
}
