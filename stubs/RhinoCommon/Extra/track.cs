// Part of the stand-in for Rhino's RhinoCommon API, written from this project's callers (see README).
// Rhino's document events, which document tracking follows. The host-side OpenDocument and CreateDocument
// do what Rhino does on File > Open and File > New: close the active document, then open or create one;
// Close closes a document.
using System;
using System.Threading;

namespace Rhino
{
    public class DocumentEventArgs : EventArgs
    {
        internal DocumentEventArgs(RhinoDoc document) => Document = document;

        public RhinoDoc Document { get; }
    }

    public class DocumentOpenEventArgs : DocumentEventArgs
    {
        internal DocumentOpenEventArgs(RhinoDoc document, string fileName) : base(document) => FileName = fileName;

        public string FileName { get; }

        // True when the file was imported into an open document; the stand-in only opens files.
        public bool Merge => false;
    }

    public partial class RhinoDoc
    {
        static int _serialNumbers;

        public uint RuntimeSerialNumber { get; } = (uint)Interlocked.Increment(ref _serialNumbers);

        // The document's file, empty for a document never opened from a file.
        public string Path { get; private set; } = string.Empty;

        public static event EventHandler<DocumentEventArgs> NewDocument;
        public static event EventHandler<DocumentOpenEventArgs> EndOpenDocument;
        public static event EventHandler<DocumentEventArgs> CloseDocument;

        // Host side: closes the active document and opens the file (see Open) as the active document,
        // its plan view zoomed to the extents of its objects.
        public static RhinoDoc OpenDocument(string path)
        {
            ActiveDoc?.Close();
            var doc = Open(path);
            doc.Path = System.IO.Path.GetFullPath(path);
            var extents = Geometry.BoundingBox.Empty;
            foreach (var obj in doc.Objects) extents.Union(obj.Geometry.GetBoundingBox(true));
            doc.Views.ActiveView.ActiveViewport.ZoomBoundingBox(extents);
            // Only EndOpenDocument is raised here; Rhino also raises BeginOpenDocument before
            // reading the file.
            EndOpenDocument?.Invoke(null, new DocumentOpenEventArgs(doc, doc.Path));
            return doc;
        }

        // Host side: closes the active document and makes a new empty one active.
        public static RhinoDoc CreateDocument()
        {
            ActiveDoc?.Close();
            var doc = New();
            NewDocument?.Invoke(null, new DocumentEventArgs(doc));
            return doc;
        }

        // Host side: closes the document; the active document stays set (the stand-in always has one).
        public void Close() => CloseDocument?.Invoke(null, new DocumentEventArgs(this));
    }
}
