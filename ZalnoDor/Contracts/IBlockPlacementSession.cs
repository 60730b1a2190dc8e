/*
 * Declares a placement session that starts with a document and definition, tracks placed instance
 * ids, supports undo and hotkeys, and ends.
 */
using System;
using System.Windows.Forms;
using ZalnoDor.Core;
using Rhino;
using Rhino.DocObjects;

namespace ZalnoDor.Contracts
{
    /// <summary>
    /// Interface for block placement session management.
    /// </summary>
    public interface IBlockPlacementSession
    {
        /// <summary>
        /// Reports whether Start has begun a session that End has not yet closed.
        /// </summary>
        bool IsActive { get; }
        InstanceDefinition CurrentDefinition { get; }
        IBlockPlacementConfig Config { get; }
        System.Collections.Generic.IReadOnlyList<Guid> PlacedInstances { get; }

        bool Start(RhinoDoc doc, InstanceDefinition definition);
        void End();
        /// <summary>
        /// The bool reports whether anything was undone.
        /// </summary>
        bool Undo();
        void HandleHotkey(Keys key);
    }
}
