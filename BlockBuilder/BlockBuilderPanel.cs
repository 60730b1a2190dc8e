/*
 * Keeps a working list of point, curve and surface entries for a docked Rhino panel, shows them in
 * a checkbox tree, and stores on each entry the type, points and parent data needed to rebuild its
 * geometry. Menus, buttons and the public Invoke methods share handlers that prompt the user, add
 * geometry to the active document and list it through Add helpers, which also push undo records.
 * Save, Load, Attach and UnAttach move these records into and out of blocks and the "_bb_data"
 * user string. All of this shares the entry list, tree nodes tagged with the same entries, name
 * counters, the undo stack and two check-event flags.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using ZalnoDor.Core.Logging;
using ZalnoDor.Enhancements;
using Rhino;
using Rhino.Commands;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.UI;
using Font = System.Drawing.Font;
using Point = Rhino.Geometry.Point;

namespace BlockBuilder
{
    /// <summary>
    /// Panel that hosts the Block Builder tools.
    /// Currently supports:
    /// - Points, curves, and surfaces list management
    /// - Geometry creation (circle, rectangle, line, polyline)
    /// - Geometry transformations (mirror, array)
    /// - Clear All / Delete Selected functionality
    /// </summary>
    [Guid("B1C2D3E4-F5A6-4789-B012-C3D4E5F6A7B8")]
    public sealed class BlockBuilderPanel : UserControl
    {
        /// <summary>
        /// The authoritative list of entries. Each node under the three category nodes holds the
        /// same BuilderEntry object in its Tag, so checking or renaming a node edits the entry here
        /// directly. RefreshTreeView can rebuild every node from this list alone.
        /// </summary>
        private readonly List<BuilderEntry> _entries = new List<BuilderEntry>();
        private readonly MenuStrip _menuStrip;
        private readonly TreeView _treeView;
        private readonly Label _statusLabel;
        private readonly ImageList _treeImageList;
        private readonly Panel _contentContainer;
        private readonly TreeNode _pointsNode;
        private readonly TreeNode _curvesNode;
        private readonly TreeNode _surfacesNode;
        /// <summary>
        /// True while code sets Checked on many nodes at once (select all, batch delete, clear,
        /// refresh). OnTreeViewAfterCheck then returns immediately, so it neither overwrites the
        /// entry flags that code already set nor writes per-node status text.
        /// </summary>
        private bool _suppressTreeCheckEvents;
        /// <summary>
        /// True only while a category checkbox is copying its state to its children. Each resulting
        /// AfterCheck call copies the node state to its entry and returns, with no status message
        /// and no further cascade.
        /// </summary>
        private bool _isBulkUpdatingCheckState;
        private readonly ContextMenuStrip _entryContextMenu;
        /// <summary>
        /// Per-type counters appended to generated names, so the third point added becomes "Point
        /// 3". They only grow until ClearAllEntries resets them to zero; deleting or undoing an
        /// entry does not lower them. Entries loaded from records also advance them but keep the
        /// record's own name.
        /// </summary>
        private int _pointCounter;
        private int _curveCounter;
        private int _surfaceCounter;
        /// <summary>
        /// Undo history of GeometryRecord snapshots taken with ToRecord. The add helpers push Add,
        /// deletion pushes one Delete per entry, and Clear All pushes a single ClearAll holding
        /// every record. Restoring or loading from records pushes nothing, and ClearAllEntries
        /// leaves this stack as it is.
        /// </summary>
        private readonly Stack<UndoAction> _undoStack = new Stack<UndoAction>();

        /// <summary>
        /// Read from the Guid attribute on the class, so the panel id sent in the opened and closed
        /// events always matches that attribute.
        /// </summary>
        public static Guid PanelId => typeof(BlockBuilderPanel).GUID;

        /// <summary>
        /// Builds the whole layout: image list, menu, title, tree with three fixed category nodes,
        /// context menu, status bar and button row. It then announces the panel and registers
        /// hotkeys and commands. Every control exists before any handler can run, since the
        /// handlers read _treeView, the category nodes and _statusLabel.
        /// </summary>
        public BlockBuilderPanel()
        {
            Dock = DockStyle.Fill;
            BackColor = Color.White;

            _treeImageList = new ImageList
            {
                ImageSize = new Size(16, 16),
                ColorDepth = ColorDepth.Depth32Bit
            };
            // Must run before any node is created. The category nodes and all entry nodes refer to
            // images by index, and the add order point, curve, surface yields indices 0, 1 and 2
            // (red, green and blue dots).
            AddTreeImages();

            _menuStrip = CreateMenuStrip();

            var titleLabel = new Label
            {
                Text = "Block Builder Panel (GaltaRia)",
                Font = new Font(this.Font, FontStyle.Bold),
                Dock = DockStyle.Top,
                Height = 30,
                TextAlign = ContentAlignment.MiddleLeft,
                Padding = new Padding(6, 8, 6, 0),
                BackColor = SystemColors.Control
            };

            // Checkboxes drive multi-entry operations and LabelEdit allows renaming. HideSelection
            // false keeps the selected node highlighted while Rhino has focus; this matters
            // because the selected node is the fallback target when nothing is checked.
            _treeView = new TreeView
            {
                Dock = DockStyle.Fill,
                ImageList = _treeImageList,
                ShowLines = true,
                ShowPlusMinus = true,
                ShowRootLines = true,
                HideSelection = false,
                FullRowSelect = true,
                CheckBoxes = true,
                BackColor = SystemColors.Window,
                ForeColor = SystemColors.WindowText,
                BorderStyle = BorderStyle.FixedSingle,
                LabelEdit = true
            };
            _treeView.NodeMouseDoubleClick += OnTreeNodeDoubleClick;
            _treeView.AfterCheck += OnTreeViewAfterCheck;
            _treeView.KeyDown += OnTreeViewKeyDown;
            _treeView.NodeMouseClick += OnTreeNodeMouseClick;
            _treeView.AfterLabelEdit += OnTreeAfterLabelEdit;

            // The three category nodes never carry a Tag. Handlers rely on this to tell them from
            // entry nodes, whose Tag is always a BuilderEntry, for example to refuse renaming a
            // category or to cascade its checkbox to its children.
            _pointsNode = new TreeNode("Points", 0, 0);
            _curvesNode = new TreeNode("Curves", 1, 1);
            _surfacesNode = new TreeNode("Surfaces", 2, 2);
            _treeView.Nodes.Add(_pointsNode);
            _treeView.Nodes.Add(_curvesNode);
            _treeView.Nodes.Add(_surfacesNode);

            _entryContextMenu = CreateEntryContextMenu();

            _statusLabel = new Label
            {
                Text = "Ready. Use menus to add geometry.",
                Dock = DockStyle.Bottom,
                Height = 24,
                TextAlign = ContentAlignment.MiddleLeft,
                Padding = new Padding(6, 0, 6, 0),
                BorderStyle = BorderStyle.FixedSingle,
                BackColor = SystemColors.Control
            };

            var buttonPanel = CreateButtonPanel();

            _contentContainer = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = SystemColors.Control,
                Padding = new Padding(6)
            };
            // Docking is resolved from the last added control back to the first. The title label
            // therefore docks to the top first, the button panel docks below it, and the tree
            // fills what is left; changing this add order changes the layout.
            _contentContainer.Controls.Add(_treeView);
            _contentContainer.Controls.Add(buttonPanel);
            _contentContainer.Controls.Add(titleLabel);

            // The same rule applies at the outer level: the menu strip, added last, takes the top
            // edge first, the status label takes the bottom, and the content container fills the
            // middle.
            Controls.Add(_contentContainer);
            Controls.Add(_statusLabel);
            Controls.Add(_menuStrip);

            _pointsNode.Expand();
            _curvesNode.Expand();
            _surfacesNode.Expand();
            // Replaces the Ready text set on the label above with the item count line, which reads
            // zero for all three categories at this point.
            UpdateStatus();

            // Publish panel opened event
            EventHub.Instance.Publish(new BlockBuilderPanelStateChangedEvent(
                PanelId.ToString(),
                "Block Builder",
                true));
            MetricsCollector.Instance.IncrementCounter("blockbuilder.panel.opened");
            LibraryLog.Info("BlockBuilder panel initialized with 10 enhancement services");

            // Called last, so the hotkey, service and command registrations receive a fully built
            // panel whose handlers can run at once.
            RegisterHotkeys();
        }

        /// <summary>
        /// Registers one 16-pixel dot per category under a string key; elsewhere only the numeric
        /// index is used.
        /// </summary>
        private void AddTreeImages()
        {
            _treeImageList.Images.Add("point", CreateColorIcon(Color.Red));
            _treeImageList.Images.Add("curve", CreateColorIcon(Color.Green));
            _treeImageList.Images.Add("surface", CreateColorIcon(Color.Blue));
        }

        /// <summary>
        /// Draws an antialiased 11-pixel filled circle at offset 2 on a transparent 16 by 16 ARGB
        /// bitmap and outlines it in half-transparent black (alpha 128). The bitmap is returned to
        /// the caller, which hands it to the image list.
        /// </summary>
        private static Bitmap CreateColorIcon(Color color)
        {
            var bitmap = new Bitmap(16, 16, PixelFormat.Format32bppArgb);
            using (var graphics = Graphics.FromImage(bitmap))
            {
                graphics.SmoothingMode = SmoothingMode.AntiAlias;
                graphics.Clear(Color.Transparent);
                using (var brush = new SolidBrush(color))
                {
                    graphics.FillEllipse(brush, 2, 2, 11, 11);
                }
                using (var pen = new Pen(Color.FromArgb(128, Color.Black), 1f))
                {
                    graphics.DrawEllipse(pen, 2, 2, 11, 11);
                }
            }
            return bitmap;
        }

        /// <summary>
        /// Builds six top menus whose items call the same handlers as the buttons and the public
        /// Invoke methods. Where a shortcut is given, CreateMenuItem also shows it next to the item
        /// text.
        /// </summary>
        private MenuStrip CreateMenuStrip()
        {
            var menuStrip = new MenuStrip();

            var pointsMenu = new ToolStripMenuItem("Points");
            pointsMenu.DropDownItems.Add(CreateMenuItem("Add Point", OnAddPointClicked, Keys.None));
            pointsMenu.DropDownItems.Add(CreateMenuItem("Add Point at Origin", OnAddPointAtOriginClicked, Keys.None));
            menuStrip.Items.Add(pointsMenu);

            var curvesMenu = new ToolStripMenuItem("Curves");
            curvesMenu.DropDownItems.Add(CreateMenuItem("Add Curve", OnAddCurveClicked, Keys.Control | Keys.Shift | Keys.U));
            curvesMenu.DropDownItems.Add(CreateMenuItem("Add Circle", OnAddCircleClicked, Keys.Control | Keys.Shift | Keys.C));
            curvesMenu.DropDownItems.Add(CreateMenuItem("Add Rectangle", OnAddRectangleClicked, Keys.Control | Keys.Shift | Keys.R));
            curvesMenu.DropDownItems.Add(CreateMenuItem("Add Line", OnAddLineClicked, Keys.Control | Keys.Shift | Keys.L));
            curvesMenu.DropDownItems.Add(CreateMenuItem("Add Polyline", OnAddPolylineClicked, Keys.Control | Keys.Shift | Keys.P));
            menuStrip.Items.Add(curvesMenu);

            var surfacesMenu = new ToolStripMenuItem("Surfaces");
            surfacesMenu.DropDownItems.Add(CreateMenuItem("Planar from Curve", OnPlanarFromCurveClicked, Keys.Alt | Keys.P));
            surfacesMenu.DropDownItems.Add(CreateMenuItem("Revolve around Z", OnRevolveAroundZClicked, Keys.Alt | Keys.R));
            surfacesMenu.DropDownItems.Add(CreateMenuItem("Cap Openings", OnCapOpeningsClicked, Keys.Alt | Keys.C));
            menuStrip.Items.Add(surfacesMenu);

            var transformMenu = new ToolStripMenuItem("Transform");
            // The YZ plane has the X axis as its normal, so this item reflects across it and
            // negates X; that is why it is wired to OnMirrorXClicked. The ZX item likewise negates
            // Y.
            transformMenu.DropDownItems.Add(CreateMenuItem("Mirror YZ", OnMirrorXClicked, Keys.Control | Keys.Y));
            transformMenu.DropDownItems.Add(CreateMenuItem("Mirror ZX", OnMirrorYClicked, Keys.Control | Keys.X));
            transformMenu.DropDownItems.Add(CreateMenuItem("Array Polar", OnArrayPolarClicked, Keys.Control | Keys.A));
            menuStrip.Items.Add(transformMenu);

            var editMenu = new ToolStripMenuItem("Edit");
            editMenu.DropDownItems.Add(CreateMenuItem("Undo", OnUndoClicked, Keys.Control | Keys.Z));
            editMenu.DropDownItems.Add(new ToolStripSeparator());
            editMenu.DropDownItems.Add(CreateMenuItem("Delete", OnDeleteSelectedClicked, Keys.Delete));
            editMenu.DropDownItems.Add(CreateMenuItem("Clear All", OnClearAllClicked, Keys.Control | Keys.Shift | Keys.Delete));
            editMenu.DropDownItems.Add(new ToolStripSeparator());
            editMenu.DropDownItems.Add(CreateMenuItem("Select All", OnSelectAllClicked, Keys.Control | Keys.Shift | Keys.A));
            editMenu.DropDownItems.Add(CreateMenuItem("Deselect All", OnDeselectAllClicked, Keys.Control | Keys.Shift | Keys.D));
            menuStrip.Items.Add(editMenu);

            var blockMenu = new ToolStripMenuItem("Block");
            // Build Block and Save run the same code, because OnBuildBlockClicked only forwards to
            // OnSaveClicked.
            blockMenu.DropDownItems.Add(CreateMenuItem("Build Block", OnBuildBlockClicked, Keys.Control | Keys.B));
            blockMenu.DropDownItems.Add(new ToolStripSeparator());
            blockMenu.DropDownItems.Add(CreateMenuItem("Save...", OnSaveClicked, Keys.Control | Keys.S));
            blockMenu.DropDownItems.Add(CreateMenuItem("Load...", OnLoadClicked, Keys.Control | Keys.O));
            blockMenu.DropDownItems.Add(new ToolStripSeparator());
            blockMenu.DropDownItems.Add(CreateMenuItem("Attach", OnAttachClicked, Keys.None));
            blockMenu.DropDownItems.Add(CreateMenuItem("UnAttach", OnUnAttachClicked, Keys.None));
            menuStrip.Items.Add(blockMenu);

            return menuStrip;
        }

        /// <summary>
        /// Keys.None means no shortcut. ShortcutKeys and ShowShortcutKeys are then left at their
        /// defaults, and the item shows its text only.
        /// </summary>
        private ToolStripMenuItem CreateMenuItem(string text, EventHandler handler, Keys shortcutKeys = Keys.None)
        {
            var item = new ToolStripMenuItem(text);
            item.Click += handler;
            if (shortcutKeys != Keys.None)
            {
                item.ShortcutKeys = shortcutKeys;
                item.ShowShortcutKeys = true;
            }
            return item;
        }

        /// <summary>
        /// A fixed 68-pixel row that wraps the eight buttons onto a second line when the panel is
        /// narrow. Each button reuses a menu handler, so a button and its menu item behave the
        /// same.
        /// </summary>
        private FlowLayoutPanel CreateButtonPanel()
        {
            var panel = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                Height = 68,
                AutoSize = false,
                FlowDirection = FlowDirection.LeftToRight,
                Padding = new Padding(4, 4, 4, 4),
                BackColor = SystemColors.Control,
                WrapContents = true
            };

            // One tooltip component serves every button. ShowAlways lets the tips appear even when
            // the hosting window is not the active one.
            var toolTip = new ToolTip
            {
                AutoPopDelay = 5000,
                InitialDelay = 500,
                ReshowDelay = 200,
                ShowAlways = true
            };

            var clearAllButton = new Button { Text = "Clear All", AutoSize = true, Margin = new Padding(2), BackColor = SystemColors.Control };
            clearAllButton.Click += OnClearAllClicked;
            toolTip.SetToolTip(clearAllButton, "Remove all geometry entries from the builder (Ctrl+Shift+C)");

            var deleteButton = new Button { Text = "Delete Selected", AutoSize = true, Margin = new Padding(2), BackColor = SystemColors.Control };
            deleteButton.Click += OnDeleteSelectedClicked;
            toolTip.SetToolTip(deleteButton, "Delete the currently selected entry (Delete)");

            var refreshButton = new Button { Text = "Refresh", AutoSize = true, Margin = new Padding(2), BackColor = SystemColors.Control };
            refreshButton.Click += OnRefreshClicked;
            toolTip.SetToolTip(refreshButton, "Refresh the tree view display (F5)");

            var saveButton = new Button { Text = "Save", AutoSize = true, Margin = new Padding(2), BackColor = SystemColors.Control };
            saveButton.Click += OnSaveClicked;
            toolTip.SetToolTip(saveButton, "Save the current block definition to file (Ctrl+S)");

            var loadButton = new Button { Text = "Load", AutoSize = true, Margin = new Padding(2), BackColor = SystemColors.Control };
            loadButton.Click += OnLoadClicked;
            toolTip.SetToolTip(loadButton, "Load a block definition from file (Ctrl+O)");

            var undoButton = new Button { Text = "Undo", AutoSize = true, Margin = new Padding(2), BackColor = SystemColors.Control };
            undoButton.Click += OnUndoClicked;
            toolTip.SetToolTip(undoButton, "Undo the last action (Ctrl+Z)");

            var attachButton = new Button { Text = "Attach", AutoSize = true, Margin = new Padding(2), BackColor = SystemColors.Control };
            attachButton.Click += OnAttachClicked;
            toolTip.SetToolTip(attachButton, "Attach selected Rhino geometry to the block");

            var unAttachButton = new Button { Text = "UnAttach", AutoSize = true, Margin = new Padding(2), BackColor = SystemColors.Control };
            unAttachButton.Click += OnUnAttachClicked;
            toolTip.SetToolTip(unAttachButton, "Detach selected entry from the block");

            // Buttons flow left to right in the order they are added here.
            panel.Controls.Add(clearAllButton);
            panel.Controls.Add(deleteButton);
            panel.Controls.Add(refreshButton);
            panel.Controls.Add(saveButton);
            panel.Controls.Add(loadButton);
            panel.Controls.Add(undoButton);
            panel.Controls.Add(attachButton);
            panel.Controls.Add(unAttachButton);

            return panel;
        }

        //  Surface Entry Helpers 

        private void AddSurfaceEntryWithPlanarData(string name, string sourceName, Guid objectId, BuilderEntry sourceEntry)
        {
            // Records a planar surface made from a curve entry, under a name such as "Planar 4".
            // The source curve's own stored type, points and params become the new entry's parent
            // data, which RestoreEntryFromRecord uses to rebuild the curve and run
            // CreatePlanarBreps again. With a null source, the entry keeps only its name, object
            // id and the Planar type, and it gets no operation chain.
            _surfaceCounter++;
            var entryName = $"{name} {_surfaceCounter}";
            var entry = new BuilderEntry(
                BuilderEntryType.Surface,
                entryName,
                sourceName,
                Point3d.Unset,
                objectId);
            // Set before the mirror check below, which may replace it.
            entry.StoredType = "Planar";

            if (sourceEntry != null)
            {
                entry.ParentType = sourceEntry.StoredType ?? string.Empty;
                entry.ParentPoints = sourceEntry.StoredPoints ?? Array.Empty<double>();
                entry.ParentParams = sourceEntry.StoredParams ?? Array.Empty<double>();

                // For a mirrored curve (StoredType "Mirror" with a stored plane), that curve's own
                // original becomes the parent and the plane travels in the SecondParent fields.
                // Rebuilding then makes the planar surface from the original and reflects it; the
                // type "Planar_Mirror" selects that path.
                if (sourceEntry.StoredType == "Mirror" && sourceEntry.SecondParentPoints.Length > 0)
                {
                    entry.ParentType = sourceEntry.ParentType;
                    entry.ParentPoints = sourceEntry.ParentPoints;
                    entry.ParentParams = sourceEntry.ParentParams;
                    entry.SecondParentType = sourceEntry.SecondParentType;
                    entry.SecondParentPoints = sourceEntry.SecondParentPoints;
                    entry.SecondParentParams = sourceEntry.SecondParentParams;
                    entry.SecondParentName = sourceEntry.SecondParentName;
                    entry.StoredType = "Planar_Mirror";
                }

                // Build operation chain for Planar from curve
                entry.OperationChain = BuildOperationChainFromCurve(sourceEntry, OperationStep.Planar());
            }

            // The entry is added to the list before AddSurfaceNode runs, because that helper takes
            // the undo snapshot and reports _entries.Count as the entry gauge.
            _entries.Add(entry);
            AddSurfaceNode(entry);
        }

        /// <summary>
        /// Follows the same pattern as the planar helper for a surface of revolution: the name is
        /// "Revolve n", the parent data comes from the source curve, and the type becomes
        /// "Revolve_Mirror" when the source is a mirrored curve. The axis is passed in so it can be
        /// recorded both in the chain step and on the entry.
        /// </summary>
        private void AddSurfaceEntryWithRevolveData(string name, string sourceName, Guid objectId, BuilderEntry sourceEntry, Line axis)
        {
            _surfaceCounter++;
            var entryName = $"{name} {_surfaceCounter}";
            var entry = new BuilderEntry(
                BuilderEntryType.Surface,
                entryName,
                sourceName,
                Point3d.Unset,
                objectId);
            entry.StoredType = "Revolve";

            if (sourceEntry != null)
            {
                entry.ParentType = sourceEntry.StoredType ?? string.Empty;
                entry.ParentPoints = sourceEntry.StoredPoints ?? Array.Empty<double>();
                entry.ParentParams = sourceEntry.StoredParams ?? Array.Empty<double>();

                if (sourceEntry.StoredType == "Mirror" && sourceEntry.SecondParentPoints.Length > 0)
                {
                    entry.ParentType = sourceEntry.ParentType;
                    entry.ParentPoints = sourceEntry.ParentPoints;
                    entry.ParentParams = sourceEntry.ParentParams;
                    entry.SecondParentType = sourceEntry.SecondParentType;
                    entry.SecondParentPoints = sourceEntry.SecondParentPoints;
                    entry.SecondParentParams = sourceEntry.SecondParentParams;
                    entry.SecondParentName = sourceEntry.SecondParentName;
                    entry.StoredType = "Revolve_Mirror";
                }

                // Build operation chain for Revolve from curve
                var axisParams = new[] { axis.From.X, axis.From.Y, axis.From.Z, axis.To.X, axis.To.Y, axis.To.Z };
                // The Revolve step carries the axis as six numbers, start then end. The world Z
                // axis used by OnRevolveAroundZClicked gives {0, 0, 0, 0, 0, 1}.
                entry.OperationChain = BuildOperationChainFromCurve(sourceEntry, OperationStep.Revolve(axisParams));
            }
            // The axis is written to the entry's own points whether or not a source entry was
            // given, and after the chain is built, so it never becomes part of the parent data.
            entry.StoredPoints = new[] { axis.From.X, axis.From.Y, axis.From.Z, axis.To.X, axis.To.Y, axis.To.Z };

            _entries.Add(entry);
            AddSurfaceNode(entry);
        }

        /// <summary>
        /// Records a capped copy of a surface entry. Unlike the planar and revolve helpers, the
        /// source here is a surface. The parent fields are therefore copied from the source's own
        /// parent (its base curve) rather than from its stored geometry, and the chain grows from
        /// the source's chain when it has one.
        /// </summary>
        private void AddSurfaceEntryWithCapData(string name, string sourceName, Guid objectId, BuilderEntry sourceEntry)
        {
            _surfaceCounter++;
            var entryName = $"{name} {_surfaceCounter}";
            var entry = new BuilderEntry(
                BuilderEntryType.Surface,
                entryName,
                sourceName,
                Point3d.Unset,
                objectId);
            entry.StoredType = "Cap";

            if (sourceEntry != null)
            {
                entry.ParentType = sourceEntry.ParentType ?? string.Empty;
                entry.ParentPoints = sourceEntry.ParentPoints ?? Array.Empty<double>();
                entry.ParentParams = sourceEntry.ParentParams ?? Array.Empty<double>();

                // Only a source of type "Revolve_Mirror" passes its mirror plane on, and the
                // result is then marked "Cap_Mirror". Any other source yields a plain "Cap" entry.
                if (sourceEntry.StoredType == "Revolve_Mirror" && sourceEntry.SecondParentPoints.Length > 0)
                {
                    entry.SecondParentType = sourceEntry.SecondParentType;
                    entry.SecondParentPoints = sourceEntry.SecondParentPoints;
                    entry.SecondParentParams = sourceEntry.SecondParentParams;
                    entry.SecondParentName = sourceEntry.SecondParentName;
                    entry.StoredType = "Cap_Mirror";
                }

                // Extend operation chain with Cap
                if (sourceEntry.OperationChain != null && sourceEntry.OperationChain.Operations.Count > 0)
                {
                    // With an existing chain, the Cap step is added through Extend. Otherwise
                    // BuildOperationChainFromCurve starts a chain from the source entry's stored
                    // data and ends it with Cap.
                    entry.OperationChain = sourceEntry.OperationChain.Extend(OperationStep.Cap());
                }
                else
                {
                    entry.OperationChain = BuildOperationChainFromCurve(sourceEntry, OperationStep.Cap());
                }
            }

            _entries.Add(entry);
            AddSurfaceNode(entry);
        }

        /// <summary>
        /// Records the mirror of a surface entry, either as "Mirror" or, when the source is itself
        /// a mirrored surface, as "Mirror_Mirror". When a source is given, both forms keep the base
        /// curve in the parent fields and a surface-type code in StoredParams.
        /// ReconstructMirrorSurface reads these back to choose planar, revolve or cap before it
        /// applies the stored plane or planes.
        /// </summary>
        private void AddSurfaceEntryWithMirrorData(string name, string sourceName, Guid objectId, BuilderEntry sourceEntry, Plane mirrorPlane, string planeName)
        {
            _surfaceCounter++;
            var entryName = $"{name} {_surfaceCounter}";
            var entry = new BuilderEntry(
                BuilderEntryType.Surface,
                entryName,
                sourceName,
                Point3d.Unset,
                objectId);

            // Handle Mirror of Mirror case
            if (sourceEntry != null && sourceEntry.StoredType == "Mirror")
            {
                // This is Mirror of Mirror
                entry.StoredType = "Mirror_Mirror";

                // Store the surface type from the original (e.g., "Planar", "Revolve", "Cap")
                entry.StoredParams = sourceEntry.StoredParams ?? Array.Empty<double>();

                // Copy the base curve info from the first mirror entry
                entry.ParentType = sourceEntry.ParentType ?? string.Empty;
                entry.ParentPoints = sourceEntry.ParentPoints ?? Array.Empty<double>();
                entry.ParentParams = sourceEntry.ParentParams ?? Array.Empty<double>();

                // First mirror plane (from original entry)
                entry.ThirdParentType = sourceEntry.SecondParentType ?? string.Empty;
                // The earlier plane moves into the Third slot, which leaves the Second slot for
                // this mirror's plane. ReconstructMirrorSurface applies the Third plane first and
                // the Second plane after it.
                entry.ThirdParentPoints = sourceEntry.SecondParentPoints ?? Array.Empty<double>();
                entry.ThirdParentParams = sourceEntry.SecondParentParams ?? Array.Empty<double>();
                entry.ThirdParentName = sourceEntry.SecondParentName ?? string.Empty;

                // Second mirror plane will be added by GeometryStorage.StoreMirrorPlane
            }
            else
            {
                entry.StoredType = "Mirror";

                // Store the surface type in StoredParams (not StoredType which is "Mirror")
                // 1=Planar, 2=Revolve, 3=Cap
                double surfaceTypeCode = 0;
                // The code follows the source's type: a source of type "Revolve" gives {2}. Any
                // other type outside Planar, Revolve and Cap gives {0}, which
                // ReconstructMirrorSurface treats as planar unless the source name starts with Cap
                // or Revolve. With no source, StoredParams is not assigned.
                if (sourceEntry != null)
                {
                    if (sourceEntry.StoredType == "Planar") surfaceTypeCode = 1;
                    else if (sourceEntry.StoredType == "Revolve") surfaceTypeCode = 2;
                    else if (sourceEntry.StoredType == "Cap") surfaceTypeCode = 3;
                    entry.StoredParams = new double[] { surfaceTypeCode };
                }

                // Also store the base data
                if (sourceEntry != null)
                {
                    entry.ParentType = sourceEntry.ParentType ?? string.Empty;
                    entry.ParentPoints = sourceEntry.ParentPoints ?? Array.Empty<double>();
                    entry.ParentParams = sourceEntry.ParentParams ?? Array.Empty<double>();
                }
            }

            // Runs in both branches. Reconstruction later reads this mirror's plane back by
            // passing SecondParentPoints to TryPointsToPlane.
            GeometryStorage.StoreMirrorPlane(entry, mirrorPlane, planeName);

            // Build operation chain for mirror
            entry.OperationChain = BuildOperationChain(sourceEntry, OperationStep.Mirror(GeometryStorage.PlaneToPoints(mirrorPlane)));

            _entries.Add(entry);
            AddSurfaceNode(entry);
        }

        /// <summary>
        /// Records one rotated copy of a surface made by the polar array. The StoredType tells
        /// reconstruction what to rebuild: "ArrayPolar_ArrayPolar" when the source is itself an
        /// array copy, otherwise "ArrayPolar". StoredParams always ends up holding this copy's
        /// rotation, so any earlier rotation must first be moved into the SecondParent fields.
        /// </summary>
        private void AddSurfaceEntryWithArrayData(string name, string sourceName, Guid objectId, BuilderEntry sourceEntry, double[] rotationParams)
        {
            _surfaceCounter++;
            var entryName = $"{name} {_surfaceCounter}";
            var entry = new BuilderEntry(
                BuilderEntryType.Surface,
                entryName,
                sourceName,
                Point3d.Unset,
                objectId);

            // Handle ArrayPolar of ArrayPolar case
            if (sourceEntry != null && sourceEntry.StoredType == "ArrayPolar")
            {
                // An array of an array keeps the base curve and moves the earlier rotation into
                // SecondParentParams. ReconstructArrayPolarSurface applies that rotation first and
                // this entry's own rotation second.
                entry.StoredType = "ArrayPolar_ArrayPolar";

                // Copy the base parent curve info from the first array entry
                entry.ParentType = sourceEntry.ParentType ?? string.Empty;
                entry.ParentPoints = sourceEntry.ParentPoints ?? Array.Empty<double>();
                entry.ParentParams = sourceEntry.ParentParams ?? Array.Empty<double>();

                // Store the first array rotation params (from the source entry)
                entry.SecondParentType = "ArrayPolar";
                entry.SecondParentParams = sourceEntry.StoredParams ?? Array.Empty<double>();

                // Handle Mirror case - if second parent had a mirror, store it as Third Parent
                if (sourceEntry.SecondParentType == "Mirror" || sourceEntry.ParentType == "Mirror")
                {
                    // Mirror planes found on the earlier array copy go into the Third slot,
                    // because the Second slot now holds the first rotation.
                    entry.ThirdParentType = sourceEntry.SecondParentType ?? string.Empty;
                    entry.ThirdParentPoints = sourceEntry.SecondParentPoints ?? Array.Empty<double>();
                    entry.ThirdParentParams = sourceEntry.SecondParentParams ?? Array.Empty<double>();
                    entry.ThirdParentName = sourceEntry.SecondParentName ?? string.Empty;
                }
                else if (!string.IsNullOrEmpty(sourceEntry.ThirdParentType))
                {
                    // Preserve third parent if it exists
                    entry.ThirdParentType = sourceEntry.ThirdParentType;
                }
            }
            else if (sourceEntry != null)
            {
                // For a first-level array, the parent type is the source's StoredType (for example
                // "Planar"), which names the surface operation. The parent points remain the
                // source's base curve.
                entry.StoredType = "ArrayPolar";

                // Store the base parent curve info
                entry.ParentType = sourceEntry.StoredType ?? string.Empty;
                entry.ParentPoints = sourceEntry.ParentPoints ?? Array.Empty<double>();
                entry.ParentParams = sourceEntry.ParentParams ?? Array.Empty<double>();

                // Handle Mirror case - if source has a mirror, store the mirror planes
                if (sourceEntry.StoredType == "Mirror")
                {
                    // A mirrored source passes its plane along. ReconstructArrayPolarSurface uses
                    // it when the parent type is "Mirror".
                    entry.SecondParentType = sourceEntry.SecondParentType ?? string.Empty;
                    entry.SecondParentPoints = sourceEntry.SecondParentPoints ?? Array.Empty<double>();
                    entry.SecondParentParams = sourceEntry.SecondParentParams ?? Array.Empty<double>();
                    entry.SecondParentName = sourceEntry.SecondParentName ?? string.Empty;
                }
                else if (sourceEntry.StoredType == "Mirror_Mirror")
                {
                    // Copy both mirror planes from mirror-of-mirror
                    entry.SecondParentType = sourceEntry.SecondParentType ?? string.Empty;
                    // Both planes are copied. For a Mirror_Mirror source, the earlier plane sits
                    // in Third and the later one in Second.
                    entry.SecondParentPoints = sourceEntry.SecondParentPoints ?? Array.Empty<double>();
                    entry.SecondParentParams = sourceEntry.SecondParentParams ?? Array.Empty<double>();
                    entry.SecondParentName = sourceEntry.SecondParentName ?? string.Empty;
                    entry.ThirdParentType = sourceEntry.ThirdParentType ?? string.Empty;
                    entry.ThirdParentPoints = sourceEntry.ThirdParentPoints ?? Array.Empty<double>();
                    entry.ThirdParentParams = sourceEntry.ThirdParentParams ?? Array.Empty<double>();
                    entry.ThirdParentName = sourceEntry.ThirdParentName ?? string.Empty;
                }
                else if (sourceEntry.StoredType == "Planar" || sourceEntry.StoredType == "Revolve" || sourceEntry.StoredType == "Cap")
                {
                    // For surfaces from curves, the ParentType should be preserved for reconstruction
                    entry.ThirdParentType = sourceEntry.ParentType ?? string.Empty;
                }
            }
            else
            {
                // Without a source, only the type and the rotation below are recorded; no parent
                // data is kept.
                entry.StoredType = "ArrayPolar";
            }

            // Store the rotation angle
            entry.StoredParams = rotationParams;

            // Build operation chain for ArrayPolar
            entry.OperationChain = BuildOperationChain(sourceEntry, OperationStep.ArrayPolar(rotationParams));

            // The entry is listed before AddSurfaceNode so that the undo snapshot and the count
            // gauge include it.
            _entries.Add(entry);
            AddSurfaceNode(entry);
        }

        //  Curve Entry Helpers 

        private void AddCurveEntryWithMirrorData(string name, Guid objectId, BuilderEntry sourceEntry, Plane mirrorPlane, string planeName)
        {
            // Records a mirrored curve as "Mirror n". Its parent fields hold the source curve's
            // own stored geometry, so rebuilding reconstructs the source and reflects it by the
            // plane stored below. SourceName is set to the source entry's name, but the curve's
            // tree node shows only its own name.
            _curveCounter++;
            var entryName = $"{name} {_curveCounter}";
            var entry = new BuilderEntry(
                BuilderEntryType.Curve,
                entryName,
                Point3d.Unset,
                objectId);
            entry.StoredType = "Mirror"; // Generic mirror type
            entry.SourceName = sourceEntry.Name;

            // Store the base curve info (what it was mirrored FROM)
            if (sourceEntry != null)
            {
                entry.ParentType = sourceEntry.StoredType ?? string.Empty;
                entry.ParentPoints = sourceEntry.StoredPoints ?? Array.Empty<double>();
                entry.ParentParams = sourceEntry.StoredParams ?? Array.Empty<double>();
            }

            // Store plane and geometry for reconstruction
            GeometryStorage.StoreMirrorPlane(entry, mirrorPlane, planeName);
            // The id of the new mirrored document object is passed, so curve data for that object
            // is recorded on the entry next to the parent and plane.
            GeometryStorage.StoreCurveGeometry(entry, objectId);

            _entries.Add(entry);
            AddCurveNode(entry);
        }

        /// <summary>
        /// Records one rotated copy of a curve. The caller passes a base name such as
        /// "ArrayPolar_2" and the counter is appended, giving names like "ArrayPolar_2 5". The
        /// source's own stored geometry becomes the parent. StoredParams holds {angle in radians,
        /// axis start xyz, axis end xyz}, seven values that RestoreEntryFromRecord requires before
        /// it rotates the rebuilt parent.
        /// </summary>
        private void AddCurveEntryWithArrayData(string name, Guid objectId, BuilderEntry sourceEntry, double[] rotationParams)
        {
            _curveCounter++;
            var entryName = $"{name} {_curveCounter}";
            var entry = new BuilderEntry(
                BuilderEntryType.Curve,
                entryName,
                Point3d.Unset,
                objectId);
            entry.StoredType = "ArrayPolar";
            entry.SourceName = sourceEntry.Name;

            // Store the base curve info (what it was arrayed FROM)
            if (sourceEntry != null)
            {
                entry.ParentType = sourceEntry.StoredType ?? string.Empty;
                entry.ParentPoints = sourceEntry.StoredPoints ?? Array.Empty<double>();
                entry.ParentParams = sourceEntry.StoredParams ?? Array.Empty<double>();
            }

            // Store the rotation angle
            entry.StoredParams = rotationParams;

            // Store geometry data for reconstruction
            GeometryStorage.StoreCurveGeometry(entry, objectId);

            _entries.Add(entry);
            AddCurveNode(entry);
        }

        //  Point Entry Helpers 

        private void AddPointEntryWithMirrorData(Point3d point, BuilderEntry sourceEntry, Plane mirrorPlane, string planeName)
        {
            // Records a mirrored point entry named "Mirror Point n". Its location is the reflected
            // point, and the source's stored points become the parent, with the parent type
            // defaulting to "Point". The plane is stored the same way as for curves and surfaces.
            _pointCounter++;
            var entryName = $"Mirror Point {_pointCounter}";
            var entry = new BuilderEntry(
                BuilderEntryType.Point,
                entryName,
                point,
                Guid.Empty);
            entry.StoredType = "Mirror";
            entry.SourceName = sourceEntry.Name;
            GeometryStorage.StorePointGeometry(entry, point);

            // Store the base point info (what it was mirrored FROM)
            if (sourceEntry != null)
            {
                entry.ParentType = sourceEntry.StoredType ?? "Point";
                entry.ParentPoints = sourceEntry.StoredPoints ?? Array.Empty<double>();
                entry.ParentParams = Array.Empty<double>();
            }

            GeometryStorage.StoreMirrorPlane(entry, mirrorPlane, planeName);

            _entries.Add(entry);
            AddPointNode(entry);
        }

        /// <summary>
        /// Records one polar-array copy of a point as "ArrayPolar Point n". It keeps the source's
        /// stored points as parent and the seven rotation values in StoredParams; no ParentParams
        /// are set here.
        /// </summary>
        private void AddPointEntryWithArrayData(Point3d point, BuilderEntry sourceEntry, double[] rotationParams, int index)
        {
            _pointCounter++;
            var entryName = $"ArrayPolar Point {_pointCounter}";
            var entry = new BuilderEntry(
                BuilderEntryType.Point,
                entryName,
                point,
                Guid.Empty);
            entry.StoredType = "ArrayPolar";
            entry.SourceName = sourceEntry.Name;
            GeometryStorage.StorePointGeometry(entry, point);

            // Store the base point info (what it was arrayed FROM)
            if (sourceEntry != null)
            {
                entry.ParentType = sourceEntry.StoredType ?? "Point";
                entry.ParentPoints = sourceEntry.StoredPoints ?? Array.Empty<double>();
            }

            // Store the rotation angle
            entry.StoredParams = rotationParams;

            _entries.Add(entry);
            AddPointNode(entry);
        }

        //  Add Node Helpers 

        private void AddSurfaceNode(BuilderEntry entry)
        {
            // Shared tail of the surface helpers. It snapshots the already listed entry onto the
            // undo stack, adds a blue node labelled like "Planar 4 <- Curve 2", selects it and
            // refreshes the counts. Selecting the new node matters because later operations fall
            // back to the selected node when nothing is checked.
            _undoStack.Push(new UndoAction(UndoActionType.Add, entry.ToRecord()));
            var displayText = string.IsNullOrEmpty(entry.SourceName)
                ? entry.Name
                : $"{entry.Name} <- {entry.SourceName}";
            var node = new TreeNode(displayText)
            {
                Tag = entry,
                ImageIndex = 2,
                SelectedImageIndex = 2,
                Checked = entry.IsChecked
            };
            _surfacesNode.Nodes.Add(node);
            _surfacesNode.Expand();
            _treeView.SelectedNode = node;
            UpdateStatus();

            // Publish event for surface entry
            EventHub.Instance.Publish(new BlockBuilderEntryAddedEvent(entry.Name, "Surface"));
            MetricsCollector.Instance.IncrementCounter("blockbuilder.entries.surfaces");
            MetricsCollector.Instance.SetGauge("blockbuilder.entries.count", _entries.Count);
        }

        /// <summary>
        /// Curve counterpart of AddSurfaceNode. The node text is the entry name only, even when the
        /// entry has a source name.
        /// </summary>
        private void AddCurveNode(BuilderEntry entry)
        {
            _undoStack.Push(new UndoAction(UndoActionType.Add, entry.ToRecord()));
            var node = new TreeNode(entry.Name)
            {
                Tag = entry,
                ImageIndex = 1,
                SelectedImageIndex = 1,
                Checked = entry.IsChecked
            };
            _curvesNode.Nodes.Add(node);
            _curvesNode.Expand();
            _treeView.SelectedNode = node;
            UpdateStatus();

            // Publish event for curve entry
            EventHub.Instance.Publish(new BlockBuilderEntryAddedEvent(entry.Name, "Curve"));
            MetricsCollector.Instance.IncrementCounter("blockbuilder.entries.curves");
            MetricsCollector.Instance.SetGauge("blockbuilder.entries.count", _entries.Count);
        }

        /// <summary>
        /// Point counterpart. The node text includes the location, e.g. "Mirror Point 3 (-1.000,
        /// 2.000, 0.000)".
        /// </summary>
        private void AddPointNode(BuilderEntry entry)
        {
            _undoStack.Push(new UndoAction(UndoActionType.Add, entry.ToRecord()));
            var node = new TreeNode(FormatPointNode(entry))
            {
                Tag = entry,
                ImageIndex = 0,
                SelectedImageIndex = 0,
                Checked = entry.IsChecked
            };
            _pointsNode.Nodes.Add(node);
            _pointsNode.Expand();
            _treeView.SelectedNode = node;
            UpdateStatus();

            // Publish event for point entry
            EventHub.Instance.Publish(new BlockBuilderEntryAddedEvent(entry.Name, "Point"));
            MetricsCollector.Instance.IncrementCounter("blockbuilder.entries.points");
            MetricsCollector.Instance.SetGauge("blockbuilder.entries.count", _entries.Count);
        }

        //  Operation Chain Builders 

        private GeometryChain BuildOperationChain(BuilderEntry sourceEntry, OperationStep newOperation)
        {
            // Returns null when there is no source. If the source already has steps, they are
            // copied into a new list before the new step is added, so the source's own list is
            // left as it was. Otherwise a chain is rebuilt from the source's parent curve data and
            // stored type, and the new step is appended to it.
            if (sourceEntry == null)
                return null;

            GeometryChain chain;

            if (sourceEntry.OperationChain != null && sourceEntry.OperationChain.Operations.Count > 0)
            {
                // Use existing chain and extend
                chain = new GeometryChain
                {
                    BaseCurveType = sourceEntry.OperationChain.BaseCurveType,
                    BaseCurvePoints = sourceEntry.OperationChain.BaseCurvePoints,
                    BaseCurveParams = sourceEntry.OperationChain.BaseCurveParams,
                    Operations = new List<OperationStep>(sourceEntry.OperationChain.Operations)
                };
            }
            else
            {
                // Build new chain from geometry
                chain = new GeometryChain
                {
                    BaseCurveType = sourceEntry.ParentType ?? string.Empty,
                    BaseCurvePoints = sourceEntry.ParentPoints ?? Array.Empty<double>(),
                    BaseCurveParams = sourceEntry.ParentParams ?? Array.Empty<double>(),
                    Operations = new List<OperationStep>()
                };

                // Infers the earlier steps from the stored type. A "Planar" source without a chain
                // that is now mirrored yields [Planar, Mirror]. A "Mirror" source yields Planar,
                // then a Mirror step with its stored plane. Types not listed add nothing before
                // the new step.
                var surfaceType = sourceEntry.StoredType ?? string.Empty;
                if (surfaceType == "Planar") chain.Operations.Add(OperationStep.Planar());
                else if (surfaceType == "Revolve") chain.Operations.Add(OperationStep.Revolve(sourceEntry.StoredParams));
                else if (surfaceType == "Cap") chain.Operations.Add(OperationStep.Cap());
                else if (surfaceType == "Mirror")
                {
                    chain.Operations.Add(OperationStep.Planar());
                    chain.Operations.Add(OperationStep.Mirror(sourceEntry.SecondParentPoints));
                }
                else if (surfaceType == "ArrayPolar") chain.Operations.Add(OperationStep.ArrayPolar(sourceEntry.StoredParams));
            }

            // The new operation is always last.
            chain.Operations.Add(newOperation);
            return chain;
        }

        private GeometryChain BuildOperationChainFromCurve(BuilderEntry curveEntry, OperationStep surfaceOperation)
        {
            // Returns null for a null entry. A curve with an existing chain is extended with the
            // surface step. Otherwise the chain starts from the curve's stored type and data. For
            // a mirrored curve with a stored plane, it starts instead from the parent curve and
            // adds the Mirror step, so a planar surface of a mirrored circle records Circle, then
            // Mirror, then Planar.
            if (curveEntry == null)
                return null;

            // If curve already has an operation chain, use it
            if (curveEntry.OperationChain != null && curveEntry.OperationChain.Operations.Count > 0)
            {
                return curveEntry.OperationChain.Extend(surfaceOperation);
            }

            // Build chain from curve geometry
            var chain = GeometryChain.FromCurve(curveEntry.StoredType ?? string.Empty, curveEntry.StoredPoints ?? Array.Empty<double>(), curveEntry.StoredParams);

            // If curve was mirrored, include the mirror in the chain
            if (curveEntry.StoredType == "Mirror" && curveEntry.SecondParentPoints != null && curveEntry.SecondParentPoints.Length > 0)
            {
                // Rebuild chain with parent geometry and mirror
                chain = GeometryChain.FromCurve(curveEntry.ParentType ?? string.Empty, curveEntry.ParentPoints ?? Array.Empty<double>(), curveEntry.ParentParams);
                chain.Then(OperationStep.Mirror(curveEntry.SecondParentPoints));
            }

            // Add surface operation
            chain.Then(surfaceOperation);

            return chain;
        }

        //  Public methods for hotkey/command execution 

        public void InvokeCreateCircle() => OnAddCircleClicked(this, EventArgs.Empty);
        /// <summary>
        /// Parameterless entry points for hotkeys and registered commands. Each calls the same
        /// handler as the matching menu item, passing the panel as sender and EventArgs.Empty, so
        /// an action behaves the same however it is started.
        /// </summary>
        public void InvokeCreateRectangle() => OnAddRectangleClicked(this, EventArgs.Empty);
        public void InvokeCreateLine() => OnAddLineClicked(this, EventArgs.Empty);
        public void InvokeCreatePolyline() => OnAddPolylineClicked(this, EventArgs.Empty);
        public void InvokePlanarFromCurve() => OnPlanarFromCurveClicked(this, EventArgs.Empty);
        public void InvokeRevolveAroundZ() => OnRevolveAroundZClicked(this, EventArgs.Empty);
        public void InvokeCapOpenings() => OnCapOpeningsClicked(this, EventArgs.Empty);
        public void InvokeMirrorYZ() => OnMirrorXClicked(this, EventArgs.Empty); // YZ mirror uses X plane
        public void InvokeMirrorZX() => OnMirrorYClicked(this, EventArgs.Empty); // ZX mirror uses Y plane
        public void InvokeArrayPolar() => OnArrayPolarClicked(this, EventArgs.Empty);
        public void InvokeBuildBlock() => OnSaveClicked(this, EventArgs.Empty); // Build Block = Save
        public void InvokeClearAll() => OnClearAllClicked(this, EventArgs.Empty);
        public void InvokeDeleteSelected() => DeleteSelectedEntry();
        /// <summary>
        /// Starts in-place editing of the selected node. The new name is checked and applied in
        /// OnTreeAfterLabelEdit; on a category node, the edit starts here but is cancelled there.
        /// </summary>
        public void InvokeRenameSelected()
        {
            if (_treeView.SelectedNode != null)
            {
                _treeView.SelectedNode.BeginEdit();
            }
        }
        public void InvokeUndo() => OnUndoClicked(this, EventArgs.Empty);
        public void InvokeSelectAll() => SetAllEntriesChecked(true);
        public void InvokeDeselectAll() => SetAllEntriesChecked(false);

        /// <summary>
        /// Checks or unchecks every entry. Entry flags are set first and node checkboxes second,
        /// with AfterCheck muted, so OnTreeViewAfterCheck cannot react node by node. Only the two
        /// levels, category then entry, are walked; the category nodes' own checkboxes keep their
        /// state.
        /// </summary>
        private void SetAllEntriesChecked(bool isChecked)
        {
            // Suppress events during bulk update to avoid double-processing
            _suppressTreeCheckEvents = true;
            try
            {
                // Update all entries' IsChecked flags directly
                foreach (var entry in _entries)
                {
                    entry.IsChecked = isChecked;
                }

                // Update all tree nodes' checked state directly
                foreach (TreeNode categoryNode in _treeView.Nodes)
                {
                    foreach (TreeNode itemNode in categoryNode.Nodes)
                    {
                        itemNode.Checked = isChecked;
                    }
                }

                // UpdateStatus refreshes the count line, and SetStatus then replaces it with the
                // select or deselect message.
                UpdateStatus();
                SetStatus(isChecked ? "All entries selected." : "All entries deselected.");
            }
            finally
            {
                // Cleared in finally, so an exception while setting nodes cannot leave check
                // events muted for the rest of the session.
                _suppressTreeCheckEvents = false;
            }
        }
        //  Hotkey and Command Registration 

        public void RegisterHotkeys()
        {
            // Register legacy hotkeys (Win32 RegisterHotKey)
            BlockBuilderHotkeys.RegisterAll(this);

            // Register Rhino 8 service for commands
            BlockBuilderServiceLocator.Initialize();
            // Runs after the service locator is initialized and before the commands are
            // registered. The same panel instance goes to the hotkeys, the service registration
            // and the commands.
            BlockBuilderServiceRegistration.RegisterPanel(this);

            // Register actual Rhino commands for script execution
            BlockBuilderCommands.RegisterAll(this);
        }

        /// <summary>
        /// Releases the hotkeys and commands that RegisterHotkeys set up.
        /// </summary>
        public void UnregisterHotkeys()
        {
            BlockBuilderHotkeys.UnregisterAll();
            BlockBuilderCommands.UnregisterAll();
        }

        //  Points Menu Handlers 

        private void OnAddPointClicked(object sender, EventArgs e)
        {
            // Prompts for a location and adds a point entry there. Point entries live only in the
            // panel: AddPointEntry does not add a document object. Cancelling sets a status
            // message and returns before the timing is recorded, so the duration metric counts
            // completed picks only.
            if (RhinoDoc.ActiveDoc == null) { SetStatus("No active Rhino document."); return; }
            using (new ServiceAccessScope("AddPoint", "BlockBuilder"))
            {
            var sw = Stopwatch.StartNew();
            var point = new Point3d();
            var result = RhinoGet.GetPoint("Pick point location", false, out point);
            if (result != Result.Success) { SetStatus("Point selection cancelled."); return; }
            AddPointEntry(point);
                sw.Stop();
                MetricsCollector.Instance.RecordTiming("blockbuilder.addpoint.duration", sw.ElapsedMilliseconds);
            }
        }

        /// <summary>
        /// Adds a point at world origin, with no prompt and no active-document check, since no
        /// document object is created.
        /// </summary>
        private void OnAddPointAtOriginClicked(object sender, EventArgs e)
        {
            AddPointEntry(Point3d.Origin);
        }

        //  Curves Menu Handlers 

        private void OnAddCurveClicked(object sender, EventArgs e)
        {
            // Lets the user pick an existing planar curve, adds a duplicate of it to the document
            // and records the duplicate as "Curve n"; the picked object stays where it is. The
            // stored type is taken from the duplicate: anything that passes TryGetCircle is
            // "Circle", a PolylineCurve is "PolyLine", and every other curve is "Curve".
            var doc = RhinoDoc.ActiveDoc;
            if (doc == null) { SetStatus("No active Rhino document."); return; }
            using (new ServiceAccessScope("AddCurve", "BlockBuilder"))
            {
                var sw = Stopwatch.StartNew();

                // Get curve selection
                var gc = new GetObject();
                gc.SetCommandPrompt("Select a planar curve");
                gc.GeometryFilter = ObjectType.Curve;
                gc.SubObjectSelect = false;
                // Keeps whatever the user had already selected instead of clearing it before the
                // pick.
                gc.DeselectAllBeforePostSelect = false;
                
                // Any result other than an object, such as a cancel, ends the command here.
                if (gc.Get() != GetResult.Object) { SetStatus("Curve selection cancelled."); return; }
                
                var objRef = gc.Object(0);
                var srcCurve = objRef.Curve();
                if (srcCurve == null) { SetStatus("Could not retrieve the selected curve."); return; }
                
                // Check if curve is planar
                if (!srcCurve.IsPlanar())
                {
                    SetStatus("Selected curve must be planar.");
                    RhinoApp.WriteLine("[BlockBuilder] Selected curve is not planar. Please select a planar curve.");
                    return;
                }
                
                // Duplicate the curve and add to document
                var curveDup = srcCurve.DuplicateCurve();
                if (curveDup == null) { SetStatus("Failed to duplicate curve."); return; }
                
                var newId = doc.Objects.AddCurve(curveDup);
                if (newId != Guid.Empty)
                {
                    var storedType = "Curve";
                    // The circle test runs first, so a NURBS circle is stored as "Circle" rather
                    // than "Curve". "PolyLine" with a capital L is one of the two spellings
                    // RestoreEntryFromRecord accepts.
                    if (curveDup.TryGetCircle(out _)) storedType = "Circle";
                    else if (curveDup is PolylineCurve) storedType = "PolyLine";
                    else if (curveDup is NurbsCurve) storedType = "Curve";

                    // The entry name is the literal "Curve" plus the counter, whatever stored type
                    // was chosen.
                    AddCurveEntry("Curve", newId, storedType);
                    doc.Views.Redraw();
                    // The control point count is used only in the message; a curve that cannot be
                    // converted reports 0.
                    var nc = curveDup.ToNurbsCurve();
                    var ptCount = nc != null ? nc.Points.Count : 0;
                    SetStatus($"Planar curve added ({ptCount} control points)");
                    RhinoApp.WriteLine($"[BlockBuilder] Added planar curve with {ptCount} control points.");
                }
                else
                {
                    SetStatus("Failed to add curve to document.");
                }
                sw.Stop();
                MetricsCollector.Instance.RecordTiming("blockbuilder.addcurve.duration", sw.ElapsedMilliseconds);
            }
        }

        /// <summary>
        /// Prompts for a center and a radius and adds a circle. Cancelling either prompt stops
        /// before anything is added. If AddCurve returns Guid.Empty, no entry is made and the
        /// status text is left unchanged.
        /// </summary>
        private void OnAddCircleClicked(object sender, EventArgs e)
        {
            var doc = RhinoDoc.ActiveDoc;
            if (doc == null) { SetStatus("No active Rhino document."); return; }
            using (new ServiceAccessScope("AddCircle", "BlockBuilder"))
            {
                var sw = Stopwatch.StartNew();

                var center = new Point3d();
                var result = RhinoGet.GetPoint("Pick circle center", false, out center);
                if (result != Result.Success) { SetStatus("Circle creation cancelled."); return; }

                var radius = 1.0;
                // The prompt starts at 1.0 and refuses values below 0.001; double.MaxValue is the
                // only upper limit.
                result = RhinoGet.GetNumber("Enter radius", false, ref radius, 0.001, double.MaxValue);
                if (result != Result.Success) { SetStatus("Circle creation cancelled."); return; }

                // The plane's normal is world Z, so the circle always lies flat at the height of
                // the picked center.
                var circle = new Circle(new Plane(center, Vector3d.ZAxis), radius);
                var nc = circle.ToNurbsCurve();
                var id = doc.Objects.AddCurve(nc);
                if (id != Guid.Empty)
                {
                    AddCurveEntry("Circle", id, "Circle");
                    doc.Views.Redraw();
                    SetStatus($"Circle added with radius {radius:0.000}");
                }
                sw.Stop();
                MetricsCollector.Instance.RecordTiming("blockbuilder.addcircle.duration", sw.ElapsedMilliseconds);
            }
        }

        /// <summary>
        /// Builds an axis-aligned rectangle from two picked corners. The origin takes the smaller
        /// X, Y and Z of the two picks, and the size uses only the X and Y differences. Corners (5,
        /// 1, 0) and (2, 4, 0) give origin (2, 1, 0) and a 3 by 3 rectangle; picks at different
        /// heights give a flat rectangle at the lower Z. Cancelling returns without a status
        /// message.
        /// </summary>
        private void OnAddRectangleClicked(object sender, EventArgs e)
        {
            var doc = RhinoDoc.ActiveDoc;
            if (doc == null) { SetStatus("No active Rhino document."); return; }
            using (new ServiceAccessScope("AddRectangle", "BlockBuilder"))
            {
                Point3d corner1;
                var result = RhinoGet.GetPoint("Pick first corner", false, out corner1);
                if (result != Result.Success) return;

                Point3d corner2;
                result = RhinoGet.GetPoint("Pick opposite corner", false, out corner2);
                if (result != Result.Success) return;

                var plane = Plane.WorldXY;
                plane.Origin = new Point3d(
                    Math.Min(corner1.X, corner2.X),
                    Math.Min(corner1.Y, corner2.Y),
                    Math.Min(corner1.Z, corner2.Z));

                var width = Math.Abs(corner2.X - corner1.X);
                var height = Math.Abs(corner2.Y - corner1.Y);

                var rectangle = new Rectangle3d(plane, width, height);
                var nc = rectangle.ToNurbsCurve();
                var id = doc.Objects.AddCurve(nc);
                if (id != Guid.Empty)
                {
                    AddCurveEntry("Rectangle", id, "Rectangle");
                    doc.Views.Redraw();
                    SetStatus($"Rectangle added ({width:0.00} x {height:0.00})");
                }
            }
        }

        /// <summary>
        /// Adds a straight line between two picks, stored with type "Line", and reports its length
        /// to three decimals.
        /// </summary>
        private void OnAddLineClicked(object sender, EventArgs e)
        {
            var doc = RhinoDoc.ActiveDoc;
            if (doc == null) { SetStatus("No active Rhino document."); return; }
            using (new ServiceAccessScope("AddLine", "BlockBuilder"))
            {
                Point3d start;
                var result = RhinoGet.GetPoint("Pick line start", false, out start);
                if (result != Result.Success) return;

                Point3d end;
                result = RhinoGet.GetPoint("Pick line end", false, out end);
                if (result != Result.Success) return;

                var line = new Line(start, end);
                var lineCurve = new LineCurve(line);
                var id = doc.Objects.AddCurve(lineCurve);
                if (id != Guid.Empty)
                {
                    AddCurveEntry("Line", id, "Line");
                    doc.Views.Redraw();
                    SetStatus($"Line added (length: {line.Length:0.000})");
                }
            }
        }

        /// <summary>
        /// Collects points until the user presses Enter, then adds an open polyline through them.
        /// The prompt accepts an empty answer, which returns Result.Nothing; with at least two
        /// points, that ends the loop normally. Any other non-success result, including Enter with
        /// fewer than two points, also ends the loop. Fewer than two points then means nothing is
        /// created.
        /// </summary>
        private void OnAddPolylineClicked(object sender, EventArgs e)
        {
            var doc = RhinoDoc.ActiveDoc;
            if (doc == null) { SetStatus("No active Rhino document."); return; }
            using (new ServiceAccessScope("AddPolyline", "BlockBuilder"))
            {
            // Points are kept in pick order, which becomes the vertex order of the polyline.
            var points = new List<Point3d>();
            RhinoApp.WriteLine("Pick polyline points (Enter to finish)");

            while (true)
            {
                Point3d pt;
                var result = RhinoGet.GetPoint($"Pick point {points.Count + 1} (Enter to finish)", true, out pt);
                if (result == Result.Nothing && points.Count >= 2) break;
                if (result != Result.Success) break;
                points.Add(pt);
            }

            if (points.Count >= 2)
            {
                var polyline = new Polyline(points);
                var nc = polyline.ToNurbsCurve();
                var id = doc.Objects.AddCurve(nc);
                if (id != Guid.Empty)
                {
                    // Stored as "Polyline" with a lowercase l, the other spelling
                    // RestoreEntryFromRecord accepts.
                    AddCurveEntry("Polyline", id, "Polyline");
                    doc.Views.Redraw();
                    SetStatus($"Polyline added with {points.Count} points");
                }
            }
            }
        }

        //  Surfaces Menu Handlers 

        private void OnPlanarFromCurveClicked(object sender, EventArgs e)
        {
            // Makes a planar surface from each checked curve entry, or from the selected curve
            // entry when none is checked. Each curve comes from its document object when that
            // still exists, otherwise from stored data. It must pass the planar-surface
            // validation, and only the first brep from CreatePlanarBreps is kept. The message
            // compares successes with candidates, e.g. "Created 2 planar surface(s) from 3
            // curve(s) (1 skipped)"; an AddBrep that returns Guid.Empty counts in neither tally.
            var doc = RhinoDoc.ActiveDoc;
            if (doc == null) { SetStatus("No active Rhino document."); return; }

            // Checked curve entries take priority. Checked entries of other types are filtered out
            // before the fallback to the selected node is considered.
            var entries = GetSelectedOrCheckedEntries(BuilderEntryType.Curve);
            if (entries.Count == 0)
            {
                SetStatus("Select one or more curve entries first.");
                return;
            }

            using (new ServiceAccessScope("PlanarFromCurve", "BlockBuilder"))
            {

            int successCount = 0;
            int skippedCount = 0;
            var validator = CurveValidationPipelines.ForPlanarSurface();

            foreach (var entry in entries)
            {
                Curve srcCurve = null;

                // Try to get curve from document first
                if (entry.ObjectId != Guid.Empty)
                {
                    var rhObj = doc.Objects.Find(entry.ObjectId);
                    // The document curve is used directly; the planar surface is new geometry,
                    // added as its own object.
                    if (rhObj != null && rhObj.Geometry is Curve c)
                    {
                        srcCurve = c;
                    }
                }

                // Fallback: reconstruct curve from stored data
                if (srcCurve == null)
                {
                    // Reached when the entry has no object id or its object is no longer in the
                    // document.
                    srcCurve = GetCurveFromEntry(entry);
                    if (srcCurve == null)
                    {
                        RhinoApp.WriteLine($"[BlockBuilder] Skipping {entry.Name}: cannot reconstruct curve.");
                        skippedCount++;
                        continue;
                    }
                    RhinoApp.WriteLine($"[BlockBuilder] Reconstructed curve from stored data for {entry.Name}.");
                }

                // Validate curve
                var context = new CurveValidationContext(srcCurve, entry.Name, "Planar Surface");
                // Each validation error is written to the command line and the entry is skipped,
                // so one bad curve does not stop the rest.
                var validationResult = validator.Validate(context);
                if (!validationResult.IsValid)
                {
                    foreach (var error in validationResult.Errors)
                    {
                        RhinoApp.WriteLine($"[BlockBuilder] {entry.Name}: {error.Message}");
                    }
                    skippedCount++;
                    continue;
                }

                // Create planar breps
                var planarBreps = Brep.CreatePlanarBreps(srcCurve);
                if (planarBreps != null && planarBreps.Length > 0)
                {
                    var brepId = doc.Objects.AddBrep(planarBreps[0]);
                    if (brepId != Guid.Empty)
                    {
                        // The source curve's name becomes the surface's source name, so the node
                        // reads like "Planar 3 <- Circle 1".
                        AddSurfaceEntryWithPlanarData("Planar", entry.Name, brepId, entry);
                        successCount++;
                    }
                }
                else
                {
                    RhinoApp.WriteLine($"[BlockBuilder] Could not create planar from {entry.Name} - unexpected geometry issue.");
                    skippedCount++;
                }
            }

            doc.Views.Redraw();
            var msg = $"Created {successCount} planar surface(s) from {entries.Count} curve(s)";
            if (skippedCount > 0) msg += $" ({skippedCount} skipped)";
            SetStatus(msg);
            }
        }

        /// <summary>
        /// Revolves each target curve a full turn (0 to 2π) about the world Z axis through the
        /// origin and records a "Revolve n" entry that holds that axis. Curves are found, rebuilt
        /// and validated as for planar surfaces. A revolve that succeeds but cannot become a brep,
        /// or whose brep is not added, counts as neither created nor skipped.
        /// </summary>
        private void OnRevolveAroundZClicked(object sender, EventArgs e)
        {
            var doc = RhinoDoc.ActiveDoc;
            if (doc == null) { SetStatus("No active Rhino document."); return; }

            var entries = GetSelectedOrCheckedEntries(BuilderEntryType.Curve);
            if (entries.Count == 0)
            {
                SetStatus("Select one or more curve entries first.");
                return;
            }

            using (new ServiceAccessScope("RevolveAroundZ", "BlockBuilder"))
            {

            // Z-axis line at origin
            var axis = new Line(new Point3d(0, 0, 0), new Point3d(0, 0, 1));

            int revolveCount = 0;
            int revolveSkipped = 0;
            // The validator receives the same axis the surfaces are revolved about.
            var validator = CurveValidationPipelines.ForRevolveSurface(axis);
            foreach (var entry in entries)
            {
                Curve srcCurve = null;

                // Try to get curve from document first
                if (entry.ObjectId != Guid.Empty)
                {
                    var rhObj = doc.Objects.Find(entry.ObjectId);
                    if (rhObj != null && rhObj.Geometry is Curve c)
                    {
                        srcCurve = c;
                    }
                }

                // Fallback: reconstruct curve from stored data
                if (srcCurve == null)
                {
                    srcCurve = GetCurveFromEntry(entry);
                    if (srcCurve == null)
                    {
                        RhinoApp.WriteLine($"[BlockBuilder] Skipping {entry.Name}: cannot reconstruct curve.");
                        revolveSkipped++;
                        continue;
                    }
                    RhinoApp.WriteLine($"[BlockBuilder] Reconstructed curve from stored data for {entry.Name}.");
                }

                // Validate curve
                var context = new CurveValidationContext(srcCurve, entry.Name, "Revolve Surface");
                var validationResult = validator.Validate(context);
                if (!validationResult.IsValid)
                {
                    foreach (var error in validationResult.Errors)
                    {
                        RhinoApp.WriteLine($"[BlockBuilder] {entry.Name}: {error.Message}");
                    }
                    revolveSkipped++;
                    continue;
                }

                // Create revolved surface
                var revSurface = RevSurface.Create(
                    srcCurve,
                    axis,
                    0.0,
                    2.0 * Math.PI);

                if (revSurface != null)
                {
                    var brep = revSurface.ToBrep();
                    if (brep != null)
                    {
                        var brepId = doc.Objects.AddBrep(brep);
                        if (brepId != Guid.Empty)
                        {
                            AddSurfaceEntryWithRevolveData("Revolve", entry.Name, brepId, entry, axis);
                            revolveCount++;
                        }
                    }
                }
                else
                {
                    RhinoApp.WriteLine($"[BlockBuilder] Could not revolve {entry.Name}.");
                    revolveSkipped++;
                }
            }

            doc.Views.Redraw();
            var msg = $"Created {revolveCount} revolved surface(s) from {entries.Count} curve(s)";
            if (revolveSkipped > 0) msg += $" ({revolveSkipped} skipped)";
            SetStatus(msg);
            }
        }

        /// <summary>
        /// Closes planar holes in each target surface entry at the document's absolute tolerance
        /// and records the result as a new "Cap n" entry; the source surface stays. Failures are
        /// written to the command line, but unlike the planar and revolve handlers, the status
        /// message gives no skipped count.
        /// </summary>
        private void OnCapOpeningsClicked(object sender, EventArgs e)
        {
            var doc = RhinoDoc.ActiveDoc;
            if (doc == null) { SetStatus("No active Rhino document."); return; }

            var entries = GetSelectedOrCheckedEntries(BuilderEntryType.Surface);
            if (entries.Count == 0)
            {
                SetStatus("Select one or more surface entries first.");
                return;
            }

            using (new ServiceAccessScope("CapOpenings", "BlockBuilder"))
            {
            int successCount = 0;

            foreach (var entry in entries)
            {
                // Try to get brep from document first
                Brep srcBrep = null;
                if (entry.ObjectId != Guid.Empty)
                {
                    var rhObj = doc.Objects.Find(entry.ObjectId);
                    if (rhObj != null && rhObj.Geometry is Brep b)
                    {
                        srcBrep = b;
                    }
                }

                // Fallback: reconstruct brep from stored data
                if (srcBrep == null)
                {
                    srcBrep = GetBrepFromEntry(entry);
                    if (srcBrep == null)
                    {
                        RhinoApp.WriteLine($"[BlockBuilder] Skipping {entry.Name}: cannot reconstruct surface.");
                        continue;
                    }
                    RhinoApp.WriteLine($"[BlockBuilder] Reconstructed surface from stored data for {entry.Name}.");
                }

                // Try to cap planar holes
                var cappedBrep = srcBrep.CapPlanarHoles(doc.ModelAbsoluteTolerance);
                // CapPlanarHoles returns null when it cannot cap; the message then assumes the
                // surface was already closed.
                if (cappedBrep != null)
                {
                    var brepId = doc.Objects.AddBrep(cappedBrep);
                    if (brepId != Guid.Empty)
                    {
                        AddSurfaceEntryWithCapData("Cap", entry.Name, brepId, entry);
                        successCount++;
                    }
                }
                else
                {
                    RhinoApp.WriteLine($"[BlockBuilder] Could not cap {entry.Name} - surface may already be closed.");
                }
            }

            doc.Views.Redraw();
            SetStatus($"Created {successCount} capped surface(s) from {entries.Count} source(s)");
            }
        }

        //  Transform Menu Handlers 

        private void OnMirrorXClicked(object sender, EventArgs e)
        {
            // Mirrors across world YZ, which negates X: (3, 2, 1) becomes (-3, 2, 1).
            MirrorSelected(Plane.WorldYZ, "YZ");
        }

        /// <summary>
        /// Mirrors across world ZX, which negates Y: (3, 2, 1) becomes (3, -2, 1).
        /// </summary>
        private void OnMirrorYClicked(object sender, EventArgs e)
        {
            MirrorSelected(Plane.WorldZX, "ZX");
        }

        /// <summary>
        /// Mirrors every checked entry of any type, or the selected entry, across the given plane.
        /// For each one it gets a copy of the geometry, from the document object first and stored
        /// data second. It validates curves only, applies Transform.Mirror, adds the result to the
        /// document and records a new entry through the type-specific helper. The plane and its
        /// name are passed along so the reflection can be rebuilt later.
        /// </summary>
        private void MirrorSelected(Plane mirrorPlane, string planeName)
        {
            var doc = RhinoDoc.ActiveDoc;
            if (doc == null) { SetStatus("No active Rhino document."); return; }

            var entries = GetSelectedOrCheckedEntries();
            if (entries.Count == 0)
            {
                SetStatus("Select one or more entries first.");
                return;
            }

            using (new ServiceAccessScope("Mirror", "BlockBuilder"))
            {

            // Built once, since the same reflection applies to every entry.
            var transform = Transform.Mirror(mirrorPlane);
            int mirrorCount = 0;
            int mirrorSkipped = 0;
            var validator = CurveValidationPipelines.ForMirror();

            foreach (var entry in entries)
            {
                GeometryBase srcGeo = null;

                // Try to get geometry from document first
                if (entry.ObjectId != Guid.Empty)
                {
                    var rhObj = doc.Objects.Find(entry.ObjectId);
                    if (rhObj != null)
                    {
                        // Duplicated so that the transform below changes only the new copy, never
                        // the geometry of the existing document object.
                        srcGeo = rhObj.Geometry.Duplicate();
                    }
                }

                // Fallback: reconstruct geometry from stored data
                if (srcGeo == null)
                {
                    if (entry.Type == BuilderEntryType.Curve)
                    {
                        var curve = GetCurveFromEntry(entry);
                        if (curve != null) srcGeo = curve.DuplicateCurve();
                    }
                    else if (entry.Type == BuilderEntryType.Surface)
                    {
                        var brep = GetBrepFromEntry(entry);
                        if (brep != null) srcGeo = brep.DuplicateBrep();
                    }
                    else if (entry.Type == BuilderEntryType.Point)
                    {
                        // Points can be reconstructed from stored Points
                        if (entry.StoredPoints != null && entry.StoredPoints.Length >= 3)
                        {
                            // Point entries keep their location in the first three stored values.
                            // Fewer than three leaves srcGeo null, and the entry is skipped.
                            srcGeo = new Point(new Point3d(entry.StoredPoints[0], entry.StoredPoints[1], entry.StoredPoints[2]));
                        }
                    }

                    if (srcGeo == null)
                    {
                        RhinoApp.WriteLine($"[BlockBuilder] Skipping {entry.Name}: cannot reconstruct geometry.");
                        mirrorSkipped++;
                        continue;
                    }
                    RhinoApp.WriteLine($"[BlockBuilder] Reconstructed geometry from stored data for {entry.Name}.");
                }

                // Validate curve geometry for mirror operation
                var srcCurve = srcGeo as Curve;
                // Only curves are validated; surfaces and points go straight to the transform.
                if (srcCurve != null)
                {
                    var context = new CurveValidationContext(srcCurve, entry.Name, "Mirror");
                    var validationResult = validator.Validate(context);
                    if (!validationResult.IsValid)
                    {
                        foreach (var error in validationResult.Errors)
                        {
                            RhinoApp.WriteLine($"[BlockBuilder] {entry.Name}: {error.Message}");
                        }
                        mirrorSkipped++;
                        continue;
                    }
                }

                // Apply mirror transformation
                srcGeo.Transform(transform);

                // Add to document
                Guid newId = Guid.Empty;
                // Each geometry kind has its own add call. Any other kind leaves newId empty, and
                // no entry is created.
                if (srcGeo is Curve crv)
                {
                    newId = doc.Objects.AddCurve(crv);
                }
                else if (srcGeo is Brep bp)
                {
                    newId = doc.Objects.AddBrep(bp);
                }
                else if (srcGeo is Point pt)
                {
                    newId = doc.Objects.AddPoint(pt.Location);
                }

                if (newId != Guid.Empty)
                {
                    // The helper is chosen by the entry's type, not by the geometry's type. A
                    // point entry always reaches the else branch, where its geometry is a Point.
                    if (entry.Type == BuilderEntryType.Curve)
                        AddCurveEntryWithMirrorData("Mirror", newId, entry, mirrorPlane, planeName);
                    else if (entry.Type == BuilderEntryType.Surface)
                        AddSurfaceEntryWithMirrorData("Mirror", entry.Name, newId, entry, mirrorPlane, planeName);
                    else
                    {
                        var mirroredPoint = ((Point)srcGeo).Location;
                        AddPointEntryWithMirrorData(mirroredPoint, entry, mirrorPlane, planeName);
                    }

                    mirrorCount++;
                }
            }

            doc.Views.Redraw();
            var msg = $"Created {mirrorCount} mirror(s) from {entries.Count} source(s)";
            if (mirrorSkipped > 0) msg += $" ({mirrorSkipped} skipped)";
            SetStatus(msg);
            }
        }

        /// <summary>
        /// Creates a polar array about the world Z axis for each target entry. The original counts
        /// as the first item, and count − 1 rotated copies are added at multiples of 360 / count
        /// degrees; for 4 these are 90°, 180° and 270°. Each copy becomes its own entry that
        /// carries its rotation.
        /// </summary>
        private void OnArrayPolarClicked(object sender, EventArgs e)
        {
            var doc = RhinoDoc.ActiveDoc;
            if (doc == null) { SetStatus("No active Rhino document."); return; }

            var entries = GetSelectedOrCheckedEntries();
            if (entries.Count == 0)
            {
                SetStatus("Select one or more entries first.");
                return;
            }

            using (new ServiceAccessScope("ArrayPolar", "BlockBuilder"))
            {

            var count = 4.0;
            // The default is 4, and the prompt refuses values outside 2 to 360. The value is then
            // cut to an integer, so 4.7 means 4.
            var result = RhinoGet.GetNumber("Number of copies", false, ref count, 2, 360);
            if (result != Result.Success) return;

            // For 5 items the step is 72°, so the copies sit at 72°, 144°, 216° and 288°.
            var angleStep = 360.0 / (int)count;
            var axis = new Line(new Point3d(0, 0, 0), new Point3d(0, 0, 1)); // Z-axis line

            int arrayCount = 0;
            int arraySkipped = 0;
            var validator = CurveValidationPipelines.ForArrayPolar();

            foreach (var entry in entries)
            {
                GeometryBase srcGeo = null;

                // Try to get geometry from document first
                if (entry.ObjectId != Guid.Empty)
                {
                    var rhObj = doc.Objects.Find(entry.ObjectId);
                    if (rhObj != null)
                    {
                        // The document geometry is used directly here. It is never transformed
                        // itself, because every copy below is duplicated first.
                        srcGeo = rhObj.Geometry;
                    }
                }

                // Fallback: reconstruct geometry from stored data
                if (srcGeo == null)
                {
                    if (entry.Type == BuilderEntryType.Curve)
                    {
                        srcGeo = GetCurveFromEntry(entry);
                    }
                    else if (entry.Type == BuilderEntryType.Surface)
                    {
                        srcGeo = GetBrepFromEntry(entry);
                    }
                    else if (entry.Type == BuilderEntryType.Point)
                    {
                        if (entry.StoredPoints != null && entry.StoredPoints.Length >= 3)
                        {
                            srcGeo = new Point(new Point3d(entry.StoredPoints[0], entry.StoredPoints[1], entry.StoredPoints[2]));
                        }
                    }

                    if (srcGeo == null)
                    {
                        RhinoApp.WriteLine($"[BlockBuilder] Skipping {entry.Name}: cannot reconstruct geometry.");
                        arraySkipped++;
                        continue;
                    }
                    RhinoApp.WriteLine($"[BlockBuilder] Reconstructed geometry from stored data for {entry.Name}.");
                }

                // Validate curve geometry for array polar operation
                var srcCurve = srcGeo as Curve;
                if (srcCurve != null)
                {
                    var context = new CurveValidationContext(srcCurve, entry.Name, "Array Polar");
                    var validationResult = validator.Validate(context);
                    if (!validationResult.IsValid)
                    {
                        foreach (var error in validationResult.Errors)
                        {
                            RhinoApp.WriteLine($"[BlockBuilder] {entry.Name}: {error.Message}");
                        }
                        arraySkipped++;
                        continue;
                    }
                }

                // Starts at 1 because index 0 would be the unrotated original, which already
                // exists.
                for (var i = 1; i < (int)count; i++)
                {
                    // Degrees are converted to radians for Transform.Rotation, and the angle is
                    // stored in radians too: copy 1 of 4 records 1.5708.
                    var angle = RhinoMath.ToRadians(angleStep * i);
                    var transform = Transform.Rotation(angle, axis.Direction, axis.From);

                    var geo = srcGeo.Duplicate();
                    geo.Transform(transform);

                    Guid newId = Guid.Empty;
                    if (geo is Curve crv)
                    {
                        newId = doc.Objects.AddCurve(crv);
                    }
                    else if (geo is Brep bp)
                    {
                        newId = doc.Objects.AddBrep(bp);
                    }
                    else if (geo is Point pt)
                    {
                        newId = doc.Objects.AddPoint(pt.Location);
                    }

                    if (newId != Guid.Empty)
                    {
                        // Base name per copy index; the curve and surface helpers append their own
                        // counter, giving names such as "ArrayPolar_1 7". Point copies ignore it
                        // and are named "ArrayPolar Point n".
                        var entryName = $"ArrayPolar_{i}";
                        // Seven values in the layout the restore code expects: angle, then axis
                        // start x, y, z, then axis end x, y, z. For the Z axis used here, copy 1
                        // of 4 gives {1.5708, 0, 0, 0, 0, 0, 1}.
                        var rotationParams = new[] { angle, axis.From.X, axis.From.Y, axis.From.Z, axis.To.X, axis.To.Y, axis.To.Z };

                        if (entry.Type == BuilderEntryType.Curve)
                            AddCurveEntryWithArrayData(entryName, newId, entry, rotationParams);
                        else if (entry.Type == BuilderEntryType.Surface)
                            AddSurfaceEntryWithArrayData(entryName, entry.Name, newId, entry, rotationParams);
                        else if (entry.Type == BuilderEntryType.Point)
                        {
                            var newPoint = ((Point)geo).Location;
                            AddPointEntryWithArrayData(newPoint, entry, rotationParams, i);
                        }

                        arrayCount++;
                    }
                }
            }

            doc.Views.Redraw();
            var msg = $"Created {arrayCount} polar array copies from {entries.Count} source(s)";
            if (arraySkipped > 0) msg += $" ({arraySkipped} skipped)";
            SetStatus(msg);
            }
        }

        //  Edit Handlers 

        private void OnClearAllClicked(object sender, EventArgs e)
        {
            // Snapshots every entry as one ClearAll undo action, deletes their document objects,
            // then empties the panel. ClearAllEntries runs even when there are no entries, so the
            // counters are reset and the cleared message shows in that case too.
            if (_entries.Count > 0)
            {
                // Records are taken before deletion, so undo can rebuild every entry from them.
                var records = _entries.Select(entry => entry.ToRecord()).ToList();
                _undoStack.Push(new UndoAction(UndoActionType.ClearAll, records));
                foreach (var entry in _entries)
                {
                    // Point entries have no object id and are skipped here. Without an active
                    // document no object is deleted, but the panel is still cleared.
                    if (entry.ObjectId != Guid.Empty) RhinoDoc.ActiveDoc?.Objects.Delete(entry.ObjectId, true);
                }
                RhinoDoc.ActiveDoc?.Views.Redraw();
            }
            ClearAllEntries();
        }

        private void OnDeleteSelectedClicked(object sender, EventArgs e)
        {
            DeleteSelectedEntry();
        }

        private void OnRefreshClicked(object sender, EventArgs e)
        {
            RefreshTreeView();
            SetStatus("Tree view refreshed.");
        }

        /// <summary>
        /// Pops the most recent action and reverses it. An Add is undone by finding the last entry
        /// with the recorded name, deleting its document object and removing the entry. Delete and
        /// ClearAll are undone by rebuilding each record through RestoreEntryFromRecord, which adds
        /// new document objects and appends entries at the end of the list. Restoring pushes no new
        /// undo action.
        /// </summary>
        private void OnUndoClicked(object sender, EventArgs e)
        {
            if (_undoStack.Count == 0)
            {
                SetStatus("Nothing to undo.");
                return;
            }

            var doc = RhinoDoc.ActiveDoc;
            if (doc == null) { SetStatus("No active Rhino document."); return; }

            // The action is popped before it is checked. If the added entry has since been renamed
            // or deleted, no entry matches the recorded name, and the action is dropped with the
            // status unchanged.
            var action = _undoStack.Pop();
            switch (action.Type)
            {
                case UndoActionType.Add:
                    if (action.Entry != null)
                    {
                        // LastOrDefault picks the newest entry when several share the name.
                        var addedEntry = _entries.LastOrDefault(entry => entry.Name == action.Entry.Name);
                        if (addedEntry != null)
                        {
                            if (addedEntry.ObjectId != Guid.Empty)
                            {
                                doc.Objects.Delete(addedEntry.ObjectId, true);
                            }
                            _entries.Remove(addedEntry);
                            // The tree is rebuilt from the list instead of removing one node,
                            // because the node for this entry is never looked up.
                            RefreshTreeView();
                            doc.Views.Redraw();
                            SetStatus("Undone: " + action.Entry.Name);
                        }
                    }
                    break;

                case UndoActionType.Delete:
                    if (action.Entry != null)
                    {
                        // RestoreEntryFromRecord adds nodes itself; the refresh that follows
                        // rebuilds all nodes in list order.
                        RestoreEntryFromRecord(doc, action.Entry);
                        RefreshTreeView();
                        doc.Views.Redraw();
                        SetStatus("Restored: " + action.Entry.Name);
                    }
                    break;

                case UndoActionType.ClearAll:
                    if (action.Entries != null && action.Entries.Count > 0)
                    {
                        // Records are restored in the order they were listed when Clear All ran. A
                        // record that cannot be rebuilt is dropped, yet the message still reports
                        // the full record count.
                        foreach (var rec in action.Entries)
                        {
                            RestoreEntryFromRecord(doc, rec);
                        }
                        RefreshTreeView();
                        doc.Views.Redraw();
                        SetStatus($"Restored {action.Entries.Count} entries.");
                    }
                    break;
            }

            // Counted on every pop, including pops that restored nothing.
            MetricsCollector.Instance.IncrementCounter("blockbuilder.undo.executed");
        }

        //  Save/Load Handlers 

        /// <summary>
        /// Attach checked entries to the selected block instance and its definition
        /// </summary>
        private void OnAttachClicked(object sender, EventArgs e)
        {
            // Writes the checked entries, or the selected entry when none is checked, into the
            // serialized "_bb_data" store of the first block instance in the document selection
            // and of its definition. Records already stored there are kept and merged with the new
            // ones by name, so attaching adds or replaces items instead of overwriting the whole
            // store.
            var doc = RhinoDoc.ActiveDoc;
            if (doc == null)
            {
                SetStatus("No active Rhino document.");
                return;
            }

            if (_entries.Count == 0)
            {
                SetStatus("No entries to attach.");
                return;
            }

            // First, check if a block instance is selected in Rhino
            var rhinoSelected = doc.Objects.GetSelectedObjects(false, false);
            // Only the first InstanceObject in the selection is used; other selected objects are
            // ignored.
            InstanceObject selectedInstance = null;

            foreach (var obj in rhinoSelected)
            {
                if (obj is InstanceObject instance)
                {
                    selectedInstance = instance;
                    break;
                }
            }

            if (selectedInstance == null)
            {
                SetStatus("Select a block instance in the document first.");
                RhinoApp.WriteLine("[BlockBuilder] No block instance selected. Please select a block instance.");
                return;
            }

            // Get all checked entries
            var checkedEntries = _entries.FindAll(en => en.IsChecked);
            // When nothing is checked, the selected entry node, if any, is attached instead.
            if (checkedEntries.Count == 0)
            {
                // If none checked, use the selected entry in the tree
                var selectedNode = _treeView.SelectedNode;
                if (selectedNode?.Tag is BuilderEntry selectedEntry)
                {
                    checkedEntries.Add(selectedEntry);
                }
            }

            if (checkedEntries.Count == 0)
            {
                SetStatus("No items checked for attach. Check the items you want to attach.");
                return;
            }

            // Get all checked records
            var checkedRecords = new List<GeometryRecord>();
            foreach (var entry in checkedEntries)
            {
                checkedRecords.Add(entry.ToRecord());
            }

            if (checkedRecords.Count == 0)
            {
                SetStatus("No valid records to attach.");
                return;
            }

            // Load definition from selected instance
            var definition = selectedInstance.InstanceDefinition;
            if (definition == null)
            {
                SetStatus("Selected block definition not found.");
                return;
            }

            // Load existing records from the instance/definition first
            var allRecords = new List<GeometryRecord>();
            // Existing records are read from the instance first, and from the definition only when
            // the instance yields null.
            var existingRecords = BlockSerializer.LoadFromInstance(doc, selectedInstance, out var loadMessage);
            if (existingRecords == null)
            {
                // Try from definition
                existingRecords = BlockSerializer.LoadFromDefinition(doc, definition, out loadMessage);
            }

            // Merge: combine existing records with new records (checked entries from tree view)
            if (existingRecords != null && existingRecords.Count > 0)
            {
                // Use a dictionary to merge by name (existing records get updated, new ones added)
                var mergedDict = new Dictionary<string, GeometryRecord>(StringComparer.OrdinalIgnoreCase);

                // First add existing records
                foreach (var rec in existingRecords)
                {
                    mergedDict[rec.Name] = rec;
                }

                // Then update/add with new checked records
                foreach (var rec in checkedRecords)
                {
                    mergedDict[rec.Name] = rec;
                }

                allRecords.AddRange(mergedDict.Values);
            }
            else
            {
                // No existing records, just use checked records
                allRecords.AddRange(checkedRecords);
            }

            // Try to attach to the selected instance
            var attachedToInstance = AttachRecordsToInstance(doc, selectedInstance, allRecords);
            // The instance and the definition are both written with the full merged list. Failure
            // of either reports the whole attach as failed.
            var attachedToDefinition = AttachRecordsToDefinition(doc, definition, allRecords);

            if (!attachedToInstance || !attachedToDefinition)
            {
                SetStatus("Attach failed. Check that items are selected and block is valid.");
                RhinoApp.WriteLine("[BlockBuilder] Attach failed. Ensure:");
                RhinoApp.WriteLine("  - Items are checked in the tree view");
                RhinoApp.WriteLine("  - A block instance is selected in Rhino");
                RhinoApp.WriteLine("  - The block definition is not locked");
                MetricsCollector.Instance.IncrementCounter("blockbuilder.attach.failed");
            }
            else
            {
                // The count reported is the number of newly attached items, not the merged total.
                SetStatus($"Attached {checkedRecords.Count} item(s) to instance and definition '{definition.Name}'.");
                RhinoApp.WriteLine($"[BlockBuilder] Attached {checkedRecords.Count} item(s) to instance and definition '{definition.Name}'.");
                MetricsCollector.Instance.IncrementCounter("blockbuilder.attach.success");
            }
        }

        /// <summary>
        /// UnAttach BlockBuilder data from selected block
        /// </summary>
        private void OnUnAttachClicked(object sender, EventArgs e)
        {
            // Removes entries from the "_bb_data" store of the selected block instance and its
            // definition. With no checked or selected entry, it asks to remove everything.
            // Otherwise it matches stored records to the entries' names without case and rewrites
            // the store with the rest, or removes the store when nothing remains. Stored {A, B, C}
            // with entry "b" checked leaves {A, C} and reports 1 item.
            var doc = RhinoDoc.ActiveDoc;
            if (doc == null)
            {
                SetStatus("No active Rhino document.");
                return;
            }

            // First, check if a block instance is selected in Rhino
            var rhinoSelected = doc.Objects.GetSelectedObjects(false, false);
            InstanceObject selectedInstance = null;

            foreach (var obj in rhinoSelected)
            {
                if (obj is InstanceObject instance)
                {
                    selectedInstance = instance;
                    break;
                }
            }

            if (selectedInstance == null)
            {
                SetStatus("Select a block instance in the document first.");
                RhinoApp.WriteLine("[BlockBuilder] No block instance selected. Please select a block instance.");
                return;
            }

            var definition = selectedInstance.InstanceDefinition;
            if (definition == null)
            {
                SetStatus("Selected block definition not found.");
                return;
            }

            // Get all checked entries (these are the ones to remove)
            var checkedEntries = _entries.FindAll(en => en.IsChecked);
            if (checkedEntries.Count == 0)
            {
                // If no items checked, check if a tree node is selected
                var selectedNode = _treeView.SelectedNode;
                if (selectedNode?.Tag is BuilderEntry selectedEntry)
                {
                    checkedEntries.Add(selectedEntry);
                }
            }

            // Reached only when there is neither a checked entry nor a selected entry node. A No
            // answer leaves both stores untouched.
            if (checkedEntries.Count == 0)
            {
                // Remove all if nothing is checked
                if (MessageBox.Show($"Remove all BlockBuilder data from '{definition.Name}'?", "UnAttach All",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                {
                    SetStatus("UnAttach cancelled.");
                    return;
                }

                var removedFromInstance = RemoveRecordsFromInstance(doc, selectedInstance);
                var removedFromDefinition = RemoveRecordsFromDefinition(doc, definition);

                if (!removedFromInstance || !removedFromDefinition)
                {
                    SetStatus("UnAttach failed. The block may be locked or in use.");
                    RhinoApp.WriteLine("[BlockBuilder] UnAttach failed. The block definition may be:");
                    RhinoApp.WriteLine("  - Locked or read-only");
                    RhinoApp.WriteLine("  - Referenced by other objects");
                    RhinoApp.WriteLine("  - Already modified externally");
                    MetricsCollector.Instance.IncrementCounter("blockbuilder.unattach.failed");
                }
                else
                {
                    SetStatus($"Removed all BlockBuilder data from '{definition.Name}'.");
                    RhinoApp.WriteLine($"[BlockBuilder] Removed all BlockBuilder data from '{definition.Name}'.");
                    MetricsCollector.Instance.IncrementCounter("blockbuilder.unattach.success");
                }
                return;
            }

            // Remove specific records - load existing, remove matching ones
            var entryNamesToRemove = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Only names are compared, so an entry renamed in the panel no longer matches the
            // record stored under its old name.
            foreach (var entry in checkedEntries)
            {
                entryNamesToRemove.Add(entry.Name);
            }

            // Load existing records
            var existingBBData = BlockSerializer.LoadFromInstance(doc, selectedInstance, out _);
            if (existingBBData == null)
            {
                existingBBData = BlockSerializer.LoadFromDefinition(doc, definition, out _);
            }

            // A null result from both sources, or an empty list, leaves nothing to filter.
            if (existingBBData == null || existingBBData.Count == 0)
            {
                SetStatus("No existing BlockBuilder data in block.");
                return;
            }

            // Filter out records that should be removed
            var remainingRecords = new List<GeometryRecord>();
            int removedCount = 0;

            foreach (var rec in existingBBData)
            {
                if (!entryNamesToRemove.Contains(rec.Name))
                {
                    remainingRecords.Add(rec);
                }
                else
                {
                    removedCount++;
                }
            }

            // No stored record carries any of the names, so nothing is rewritten.
            if (removedCount == 0)
            {
                SetStatus("No matching records found to remove.");
                return;
            }

            // Re-attach only the remaining records
            bool succeeded;
            // Rewriting replaces the whole store with the remaining records, using the same attach
            // helpers as OnAttachClicked.
            if (remainingRecords.Count > 0)
            {
                var attachedToInstance = AttachRecordsToInstance(doc, selectedInstance, remainingRecords);
                var attachedToDefinition = AttachRecordsToDefinition(doc, definition, remainingRecords);
                succeeded = attachedToInstance && attachedToDefinition;
            }
            else
            {
                // No records remain, remove all
                var removedFromInstance = RemoveRecordsFromInstance(doc, selectedInstance);
                var removedFromDefinition = RemoveRecordsFromDefinition(doc, definition);
                succeeded = removedFromInstance && removedFromDefinition;
            }

            if (!succeeded)
            {
                SetStatus("UnAttach failed.");
                MetricsCollector.Instance.IncrementCounter("blockbuilder.unattach.failed");
            }
            else
            {
                SetStatus($"UnAttached {removedCount} item(s) from '{definition.Name}'.");
                RhinoApp.WriteLine($"[BlockBuilder] UnAttached {removedCount} item(s) from '{definition.Name}'.");
                MetricsCollector.Instance.IncrementCounter("blockbuilder.unattach.success");
            }
        }

        //  Selection Methods 

        private void OnSelectAllClicked(object sender, EventArgs e)
        {
            InvokeSelectAll();
        }

        private void OnDeselectAllClicked(object sender, EventArgs e)
        {
            InvokeDeselectAll();
        }

        //  Block Menu Handlers 

        private void OnBuildBlockClicked(object sender, EventArgs e)
        {
            // Build Block function
            OnSaveClicked(sender, e);
        }

        /// <summary>
        /// Attach geometry records to a block instance's user data
        /// </summary>
        private bool AttachRecordsToInstance(RhinoDoc doc, InstanceObject instance, List<GeometryRecord> records)
        {
            // Serializes all records into one string and stores it under the "_bb_data" key of a
            // copy of the instance's attributes. It then commits that copy with ModifyAttributes
            // and returns that call's result. Null arguments give false; any exception is written
            // to the command line and also gives false.
            if (doc == null || instance == null || records == null)
                return false;

            try
            {
                // Serialize all records to a single string
                var combinedData = BlockSerializer.SerializeRecordsForAttach(records);

                // Store in instance user string
                var attr = instance.Attributes.Duplicate();
                // Writing the key again replaces the previous store completely, which is why
                // callers pass the full list.
                attr.SetUserString("_bb_data", combinedData);
                return doc.Objects.ModifyAttributes(instance, attr, true);
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine($"[BlockBuilder] AttachRecordsToInstance error: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Attach geometry records to block definition's first object
        /// </summary>
        private bool AttachRecordsToDefinition(RhinoDoc doc, InstanceDefinition blockDef, List<GeometryRecord> records)
        {
            // Stores the same serialized string on the first object returned by the definition's
            // GetObjects and commits it. The loop body returns on its first pass, so only one
            // object is written. A definition with no objects gives false.
            if (doc == null || blockDef == null || records == null)
                return false;

            try
            {
                // Serialize all records to a single string
                var combinedData = BlockSerializer.SerializeRecordsForAttach(records);

                var geometry = blockDef.GetObjects();
                foreach (var firstObj in geometry)
                {
                    firstObj.Attributes.SetUserString("_bb_data", combinedData);
                    firstObj.CommitChanges();
                    return true;
                }
                return false;
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine($"[BlockBuilder] AttachRecordsToDefinition error: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Remove geometry records from a block instance's user data
        /// </summary>
        private bool RemoveRecordsFromInstance(RhinoDoc doc, InstanceObject instance)
        {
            // Deletes the "_bb_data" key from a copy of the instance attributes and commits the
            // copy with ModifyAttributes. Exceptions are logged and turned into false.
            if (doc == null || instance == null)
                return false;

            try
            {
                var attr = instance.Attributes.Duplicate();
                attr.SetUserString("_bb_data", null); // Remove the key
                return doc.Objects.ModifyAttributes(instance, attr, true);
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine($"[BlockBuilder] RemoveRecordsFromInstance error: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Remove geometry records from block definition's first object
        /// </summary>
        private bool RemoveRecordsFromDefinition(RhinoDoc doc, InstanceDefinition blockDef)
        {
            // Deletes the key only from the definition's first object, the same object
            // AttachRecordsToDefinition writes. An empty definition gives false.
            if (doc == null || blockDef == null)
                return false;

            try
            {
                var geometry = blockDef.GetObjects();
                foreach (var firstObj in geometry)
                {
                    firstObj.Attributes.SetUserString("_bb_data", null); // Remove the key
                    firstObj.CommitChanges();
                    return true;
                }
                return false;
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine($"[BlockBuilder] RemoveRecordsFromDefinition error: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Comprehensive restoration of Surfaces, Curves, or Points from stored data
        /// </summary>
        private void RestoreEntryFromRecord(RhinoDoc doc, GeometryRecord rec)
        {
            // Correctly identify logic Types from Record Data
            bool isArraySurface = (rec.Type == "ArrayPolar" || rec.Type == "ArrayPolar_ArrayPolar") &&
                                  rec.EntryType == "Surface";
            // Rebuilds one record's geometry, adds it to the document and lists it as an entry,
            // with no undo push. ArrayPolar and Mirror types are shared by curves and surfaces, so
            // EntryType decides, and an empty EntryType counts as a curve. Points come from the
            // first three stored values. Curves come from the record itself or from the parent
            // curve rotated or mirrored. Surfaces come from reconstruction helpers or from the
            // parent curve. Failed records are dropped, with no message from this method.
            bool isArrayCurve = rec.Type == "ArrayPolar" &&
                                (rec.EntryType == "Curve" || string.IsNullOrEmpty(rec.EntryType));

            bool isMirrorSurface = (rec.Type == "Mirror" || rec.Type == "Mirror_Mirror") &&
                                   rec.EntryType == "Surface";
            bool isMirrorCurve = rec.Type == "Mirror" &&
                                 (rec.EntryType == "Curve" || string.IsNullOrEmpty(rec.EntryType));

            if (rec.Type == "Point") // Keep generic "Point" check
            {
                // Fewer than three values drops the point record.
                if (rec.Points != null && rec.Points.Length >= 3)
                {
                    var pt = new Point3d(rec.Points[0], rec.Points[1], rec.Points[2]);
                    AddPointEntryFromRecord(rec, pt);
                }
                return;
            }
            // Explicitly ignore Point_ArrayPolar

            if (rec.Type == "Circle" || rec.Type == "Line" || rec.Type == "Rectangle" ||
                rec.Type == "PolyLine" || rec.Type == "Polyline" || rec.Type == "Curve" ||
                isArrayCurve || isMirrorCurve)
            {
                Curve crv = null;

                // An array curve needs all seven rotation values; with fewer, crv stays null and
                // the record is dropped.
                if (isArrayCurve && rec.Params != null && rec.Params.Length >= 7)
                {
                    // Reconstruct ArrayPolar curve
                    var parentCurve = GeometryReconstructor.ReconstructCurve(rec.ParentType, rec.ParentPoints, rec.ParentParams);
                    if (parentCurve != null)
                    {
                        // Params {1.5708, 0, 0, 0, 0, 0, 1} rotate the rebuilt parent by 90° about
                        // the Z axis through the origin. The axis direction is the end point minus
                        // the start point.
                        double angle = rec.Params[0];
                        Point3d axisFrom = new Point3d(rec.Params[1], rec.Params[2], rec.Params[3]);
                        Point3d axisTo = new Point3d(rec.Params[4], rec.Params[5], rec.Params[6]);
                        Vector3d axisDir = axisTo - axisFrom;

                        var xform = Transform.Rotation(angle, axisDir, axisFrom);
                        // Duplicated so the transform acts on a copy.
                        crv = parentCurve.DuplicateCurve();
                        crv.Transform(xform);
                    }
                }
                else if (isMirrorCurve)
                {
                    var parentCurve = GeometryReconstructor.ReconstructCurve(rec.ParentType, rec.ParentPoints, rec.ParentParams);
                    // The plane is rebuilt from the stored plane points; if that fails, no curve
                    // is created.
                    if (parentCurve != null && GeometryStorage.TryPointsToPlane(rec.SecondParentPoints, out var plane))
                    {
                        crv = parentCurve.DuplicateCurve();
                        crv.Transform(Transform.Mirror(plane));
                    }
                }
                else
                {
                    // Plain curves are rebuilt from their own type, points and params, for example
                    // "Circle", "Line", "Rectangle" or either polyline spelling.
                    crv = GeometryReconstructor.ReconstructCurve(rec.Type, rec.Points, rec.Params);
                }

                if (crv != null)
                {
                    var id = doc.Objects.AddCurve(crv);
                    if (id != Guid.Empty)
                    {
                        AddCurveEntryFromRecord(rec, id);
                    }
                }
                return;
            }

            // Handle Surfaces
            if (rec.Type == "Planar" || rec.Type == "Planar_Mirror" || rec.Type == "Revolve" || rec.Type == "Revolve_Mirror" ||
                rec.Type == "Cap" || rec.Type == "Cap_Mirror" || rec.Type == "Surface" ||
                isArraySurface || isMirrorSurface)
            {
                Brep brep = null;

                // Array surfaces also need the seven rotation values. With fewer, the branches
                // below leave brep null, because the type is not Planar, Revolve or Cap.
                if (isArraySurface && rec.Params != null && rec.Params.Length >= 7)
                {
                    brep = ReconstructArrayPolarSurface(doc, rec);
                }
                else if (isMirrorSurface)
                {
                    brep = ReconstructMirrorSurface(doc, rec);
                }
                else if (rec.ParentPoints != null && rec.ParentPoints.Length > 0)
                {
                    // Reconstruct base curve from Parent geometry
                    var baseCurve = GeometryReconstructor.ReconstructCurve(rec.ParentType, rec.ParentPoints, rec.ParentParams);
                    if (baseCurve != null)
                    {
                        // Apply surface operation
                        if (rec.Type == "Planar" || rec.Type == "Planar_Mirror")
                        {
                            // Only the first planar brep is used; a Planar_Mirror surface is then
                            // reflected by the plane in SecondParentPoints.
                            var planar = Brep.CreatePlanarBreps(baseCurve);
                            if (planar != null && planar.Length > 0) brep = planar[0];
                            if (brep != null && rec.Type == "Planar_Mirror" && GeometryStorage.TryPointsToPlane(rec.SecondParentPoints, out var planarMirror))
                                brep.Transform(Transform.Mirror(planarMirror));
                        }
                        else if (rec.Type == "Revolve" || rec.Type == "Revolve_Mirror")
                        {
                            // Revolve and Cap are rebuilt about the fixed world Z axis through the
                            // origin, the axis the revolve handler always uses.
                            var axis = new Line(Point3d.Origin, new Point3d(0, 0, 1));
                            var surface = RevSurface.Create(baseCurve, axis, 0, 2 * Math.PI);
                            if (surface != null) brep = surface.ToBrep();
                        }
                        else if (rec.Type == "Cap" || rec.Type == "Cap_Mirror")
                        {
                            var axis = new Line(Point3d.Origin, new Point3d(0, 0, 1));
                            var surface = RevSurface.Create(baseCurve, axis, 0, 2 * Math.PI);
                            if (surface != null)
                            {
                                var temp = surface.ToBrep();
                                // Cap is rebuilt as a full revolve whose planar holes are then
                                // capped at the document tolerance.
                                if (temp != null) brep = temp.CapPlanarHoles(doc.ModelAbsoluteTolerance);
                            }
                        }
                    }
                }

                if (brep != null)
                {
                    var id = doc.Objects.AddBrep(brep);
                    if (id != Guid.Empty)
                    {
                        // The rebuilt brep gets a new object id, while the entry keeps the
                        // record's name and construction data.
                        AddSurfaceEntryFromRecord(rec, id);
                    }
                }
            }
        }

        //  Reconstruction Helpers 

        private Brep ReconstructArrayPolarSurface(RhinoDoc doc, GeometryRecord rec)
        {
            // Rebuilds one polar-array surface copy in three stages: recreate the base curve, make
            // the surface the array was taken from, then apply the stored rotations. It returns
            // null whenever a needed piece is missing and writes its progress to the command line.
            if (rec.ParentPoints == null || rec.ParentPoints.Length == 0)
            {
                RhinoApp.WriteLine($"[BlockBuilder] ReconstructArrayPolarSurface: No ParentPoints");
                return null;
            }

            // For ArrayPolar_ArrayPolar, the parent curve IS the base curve from the first array
            // For regular ArrayPolar, the parent curve is the base curve from Planar/Revolve/Cap
            var curveType = !string.IsNullOrEmpty(rec.ThirdParentType) ? rec.ThirdParentType : rec.ParentType;
            RhinoApp.WriteLine($"[BlockBuilder] ReconstructArrayPolarSurface: Type={rec.Type}, ParentType={rec.ParentType}, ThirdParentType={rec.ThirdParentType ?? "(empty)"}, curveType={curveType}");

            // The curve type comes from ThirdParentType when present. For a first-level array of a
            // Planar, Revolve or Cap surface, ParentType holds the surface operation and
            // ThirdParentType holds the curve type; otherwise ParentType is used.
            var parentCurve = GeometryReconstructor.ReconstructCurve(curveType, rec.ParentPoints, rec.ParentParams);
            if (parentCurve == null)
            {
                RhinoApp.WriteLine($"[BlockBuilder] ReconstructArrayPolarSurface: Failed to reconstruct parent curve");
                return null;
            }
            RhinoApp.WriteLine($"[BlockBuilder] ReconstructArrayPolarSurface: Reconstructed parent curve, IsClosed={parentCurve.IsClosed}");

            Brep baseBrep = null;
            // A missing source name becomes empty, so the StartsWith and Contains checks below
            // always have a string to test.
            var sourceName = rec.SourceName ?? "";

            // Check if this is ArrayPolar_ArrayPolar first
            if (rec.Type == "ArrayPolar_ArrayPolar")
            {
                // This is an array of an array - ALWAYS use CreatePlanarBreps + transforms
                // NEVER use Cap/Revolve/Planar operations that would rebuild from scratch
                RhinoApp.WriteLine($"[BlockBuilder] ReconstructArrayPolarSurface: Processing ArrayPolar_ArrayPolar");

                // Create base surface using helper
                baseBrep = CreateBaseSurfaceForArrayPolar(doc, parentCurve, rec.ParentType, sourceName);
                if (baseBrep == null)
                {
                    RhinoApp.WriteLine($"[BlockBuilder] ReconstructArrayPolarSurface: Failed to create base surface");
                    return null;
                }
                RhinoApp.WriteLine($"[BlockBuilder] ReconstructArrayPolarSurface: Created base surface");

                // Step 1: Apply first array rotation (SecondParentParams)
                if (rec.SecondParentParams != null && rec.SecondParentParams.Length >= 7)
                {
                    // Rotations are applied first array first, then second. A first angle of π/2
                    // followed by π leaves the copy at 3π/2 about Z when both axes are world Z.
                    double angle1 = rec.SecondParentParams[0];
                    Point3d axisFrom1 = new Point3d(rec.SecondParentParams[1], rec.SecondParentParams[2], rec.SecondParentParams[3]);
                    Point3d axisTo1 = new Point3d(rec.SecondParentParams[4], rec.SecondParentParams[5], rec.SecondParentParams[6]);
                    Vector3d axisDir1 = axisTo1 - axisFrom1;
                    var xform1 = Transform.Rotation(angle1, axisDir1, axisFrom1);
                    baseBrep.Transform(xform1);
                    RhinoApp.WriteLine($"[BlockBuilder] ReconstructArrayPolarSurface: Applied first rotation angle={angle1}");
                }
                else
                {
                    RhinoApp.WriteLine($"[BlockBuilder] ReconstructArrayPolarSurface: No SecondParentParams for first rotation");
                }

                // Step 2: Apply second array rotation (Params) - this creates final position
                if (rec.Params != null && rec.Params.Length >= 7)
                {
                    double angle2 = rec.Params[0];
                    Point3d axisFrom2 = new Point3d(rec.Params[1], rec.Params[2], rec.Params[3]);
                    Point3d axisTo2 = new Point3d(rec.Params[4], rec.Params[5], rec.Params[6]);
                    Vector3d axisDir2 = axisTo2 - axisFrom2;
                    var xform2 = Transform.Rotation(angle2, axisDir2, axisFrom2);
                    baseBrep.Transform(xform2);
                    RhinoApp.WriteLine($"[BlockBuilder] Reconstructed ArrayPolar_ArrayPolar surface from stored data.");
                    // Returns the transformed base directly; only this branch skips the duplicate
                    // made at the end of the method.
                    return baseBrep;
                }

                // Without the second rotation, the array-of-array copy cannot be placed, so
                // nothing is returned.
                return null;
            }

            // Handle Mirror of Mirror cases
            else if ((sourceName.StartsWith("Mirror") && rec.ParentType == "Mirror_Mirror") || rec.ParentType == "Mirror_Mirror")
            {
                // The condition above holds exactly when ParentType is "Mirror_Mirror", whatever
                // the source name. The planar base is reflected by the earlier plane in
                // ThirdParentPoints, then by the later one in SecondParentPoints. The second
                // reflection is skipped if its plane cannot be rebuilt.
                Brep initialBrep = null;
                var planar = Brep.CreatePlanarBreps(parentCurve);
                if (planar != null && planar.Length > 0) initialBrep = planar[0];

                if (initialBrep != null &&
                    rec.ThirdParentPoints != null && rec.ThirdParentPoints.Length > 0 &&
                    rec.SecondParentPoints != null && rec.SecondParentPoints.Length > 0 &&
                    GeometryStorage.TryPointsToPlane(rec.ThirdParentPoints, out var firstMirrorPlane))
                {
                    baseBrep = initialBrep.DuplicateBrep();
                    baseBrep.Transform(Transform.Mirror(firstMirrorPlane));

                    if (GeometryStorage.TryPointsToPlane(rec.SecondParentPoints, out var secondMirrorPlane))
                    {
                        baseBrep.Transform(Transform.Mirror(secondMirrorPlane));
                    }
                }
            }
            // Handle Mirror cases
            else if (sourceName.StartsWith("Mirror") || rec.ParentType == "Mirror")
            {
                // Tested after the Mirror_Mirror branch, because a "Mirror_Mirror" parent type
                // with a source name starting "Mirror" would also pass this test. Here the planar
                // base gets a single reflection.
                Brep initialBrep = null;
                var planar = Brep.CreatePlanarBreps(parentCurve);
                if (planar != null && planar.Length > 0) initialBrep = planar[0];

                if (initialBrep != null &&
                    rec.SecondParentPoints != null && rec.SecondParentPoints.Length > 0 &&
                    GeometryStorage.TryPointsToPlane(rec.SecondParentPoints, out var mirrorPlane))
                {
                    baseBrep = initialBrep.DuplicateBrep();
                    baseBrep.Transform(Transform.Mirror(mirrorPlane));
                }
            }
            // Handle Cap cases before Revolve
            else if (sourceName.StartsWith("Cap") || rec.ParentType == "Cap")
            {
                // Cap: create revolve surface directly, then cap the surface
                var axisCap = new Line(Point3d.Origin, new Point3d(0, 0, 1));
                // Cap is tested before Revolve because both rebuild by revolving about world Z;
                // only Cap also closes the planar holes.
                var capSurface = RevSurface.Create(parentCurve, axisCap, 0, 2 * Math.PI);
                if (capSurface != null)
                {
                    var capBrep = capSurface.ToBrep();
                    if (capBrep != null)
                    {
                        baseBrep = capBrep.CapPlanarHoles(doc.ModelAbsoluteTolerance);
                    }
                }
            }
            // Check for Revolve
            else if (sourceName.StartsWith("Revolve") || rec.ParentType == "Revolve")
            {
                // Revolve base: a full turn about world Z through the origin.
                var axis = new Line(Point3d.Origin, new Point3d(0, 0, 1));
                var surface = RevSurface.Create(parentCurve, axis, 0, 2 * Math.PI);
                if (surface != null)
                {
                    baseBrep = surface.ToBrep();
                }
            }
            // Check for Planar
            else if (sourceName.StartsWith("Planar") || rec.ParentType == "Planar")
            {
                // The planar base is the first brep from CreatePlanarBreps. A record that passes
                // none of these tests leaves baseBrep null and returns null below.
                var planar = Brep.CreatePlanarBreps(parentCurve);
                if (planar != null && planar.Length > 0) baseBrep = planar[0];
            }

            if (baseBrep == null) return null;

            // Apply ArrayPolar transformation
            if (rec.Params != null && rec.Params.Length >= 7)
            {
                // Uses the same seven-value layout as elsewhere: angle in radians, then axis start
                // and axis end.
                double angle = rec.Params[0];
                Point3d axisFrom = new Point3d(rec.Params[1], rec.Params[2], rec.Params[3]);
                Point3d axisTo = new Point3d(rec.Params[4], rec.Params[5], rec.Params[6]);
                Vector3d axisDir = axisTo - axisFrom;

                var xform = Transform.Rotation(angle, axisDir, axisFrom);
                // The rotation is applied to a duplicate of the base brep.
                var finalBrep = baseBrep.DuplicateBrep();
                finalBrep.Transform(xform);

                RhinoApp.WriteLine($"[BlockBuilder] Reconstructed ArrayPolar surface from stored data.");
                return finalBrep;
            }
            // A record with fewer than seven rotation values yields null, even when the base
            // surface was built.
            return null;
        }

        /// <summary>
        /// Creates a base surface from a curve for ArrayPolar_ArrayPolar reconstruction.
        /// Uses name matching OR exact type matching for robust reconstruction.
        /// </summary>
        private Brep CreateBaseSurfaceForArrayPolar(RhinoDoc doc, Curve parentCurve, string parentType, string sourceName)
        {
            // Chooses the base surface for an array of an array from the parent type or the source
            // name, and either test is enough. The name test uses Contains, so parent type
            // "Planar" with a source name containing "Cap" still takes the Cap branch. Anything
            // that is neither Cap nor Revolve falls back to planar.
            Brep baseBrep = null;

            // Check exact type match OR name (contains)
            if (parentType == "Cap" || sourceName.Contains("Cap"))
            {
                var axisCap = new Line(Point3d.Origin, new Point3d(0, 0, 1));
                // Cap and Revolve both revolve a full turn about world Z; Cap is tested first and
                // also caps the planar holes.
                var capSurface = RevSurface.Create(parentCurve, axisCap, 0, 2 * Math.PI);
                if (capSurface != null)
                {
                    var capBrep = capSurface.ToBrep();
                    if (capBrep != null)
                    {
                        baseBrep = capBrep.CapPlanarHoles(doc.ModelAbsoluteTolerance);
                    }
                }
            }
            // Check Revolve second - use contains for robust matching
            else if (parentType == "Revolve" || sourceName.Contains("Revolve"))
            {
                var axis = new Line(Point3d.Origin, new Point3d(0, 0, 1));
                var surface = RevSurface.Create(parentCurve, axis, 0, 2 * Math.PI);
                if (surface != null)
                {
                    baseBrep = surface.ToBrep();
                }
            }
            else
            {
                // Default to Planar
                var planar = Brep.CreatePlanarBreps(parentCurve);
                if (planar != null && planar.Length > 0) baseBrep = planar[0];
            }

            return baseBrep;
        }

        private Brep ReconstructMirrorSurface(RhinoDoc doc, GeometryRecord rec)
        {
            // Rebuilds a mirrored surface from its base curve: make the surface chosen by the type
            // code, then reflect it by the stored plane, or by two planes for "Mirror_Mirror".
            // Returns null when the base curve, the surface or a required plane cannot be rebuilt.
            if (rec.ParentPoints == null || rec.ParentPoints.Length == 0) return null;
            var parentCurve = GeometryReconstructor.ReconstructCurve(rec.ParentType, rec.ParentPoints, rec.ParentParams);
            if (parentCurve == null) return null;

            // The code is Params[0] (1 planar, 2 revolve, 3 cap), and it defaults to 1 when no
            // params were stored.
            double surfaceTypeCode = rec.Params != null && rec.Params.Length > 0 ? rec.Params[0] : 1;

            // Handle Mirror of Mirror case - need to reconstruct base then apply both mirrors
            if (rec.Type == "Mirror_Mirror")
            {
                // For Mirror_Mirror, ThirdParentPoints contains the FIRST mirror and SecondParentPoints contains the SECOND mirror
                // We need to reconstruct the base surface and then apply BOTH mirrors

                // First, create the base surface from the curve
                Brep baseBrep = CreateBaseSurface(doc, parentCurve, surfaceTypeCode);
                // Mirror_Mirror requires both planes. A missing second plane returns null even
                // though the first reflection was already applied to the local brep.
                if (baseBrep == null) return null;

                // Apply first mirror (from ThirdParent)
                if (rec.ThirdParentPoints != null && rec.ThirdParentPoints.Length > 0 &&
                    GeometryStorage.TryPointsToPlane(rec.ThirdParentPoints, out var plane3))
                {
                    // Third holds the earlier plane and is applied first; Second holds the later
                    // plane.
                    baseBrep.Transform(Transform.Mirror(plane3));

                    // Apply second mirror (from SecondParent)
                    if (rec.SecondParentPoints != null && rec.SecondParentPoints.Length > 0 &&
                        GeometryStorage.TryPointsToPlane(rec.SecondParentPoints, out var plane2))
                    {
                        baseBrep.Transform(Transform.Mirror(plane2));
                        RhinoApp.WriteLine($"[BlockBuilder] Reconstructed Mirror_Mirror surface from stored data.");
                        return baseBrep;
                    }
                }
                return null;
            }

            // Standard Mirror handling
            Brep brep = null;
            var sourceName = rec.SourceName ?? "";

            // Either the code or the source name picks the surface. Code 3 or a name starting
            // "Cap" gives a capped revolve; code 2 or a "Revolve" prefix gives a plain revolve;
            // anything else gives a planar surface.
            if (surfaceTypeCode == 3 || sourceName.StartsWith("Cap"))
            {
                var axis = new Line(Point3d.Origin, new Point3d(0, 0, 1));
                var surface = RevSurface.Create(parentCurve, axis, 0, 2 * Math.PI);
                if (surface != null)
                {
                    var temp = surface.ToBrep();
                    if (temp != null) brep = temp.CapPlanarHoles(doc.ModelAbsoluteTolerance);
                }
            }
            else if (surfaceTypeCode == 2 || sourceName.StartsWith("Revolve"))
            {
                var axis = new Line(Point3d.Origin, new Point3d(0, 0, 1));
                var surface = RevSurface.Create(parentCurve, axis, 0, 2 * Math.PI);
                if (surface != null) brep = surface.ToBrep();
            }
            else
            {
                var planar = Brep.CreatePlanarBreps(parentCurve);
                if (planar != null && planar.Length > 0) brep = planar[0];
            }

            if (brep == null) return null;

            if (GeometryStorage.TryPointsToPlane(rec.SecondParentPoints, out var plane))
            {
                // The reflection is applied to a duplicate, so brep itself is left unchanged.
                var finalBrep = brep.DuplicateBrep();
                finalBrep.Transform(Transform.Mirror(plane));
                RhinoApp.WriteLine($"[BlockBuilder] Reconstructed Mirror surface from stored data.");
                return finalBrep;
            }
            // A plane that cannot be rebuilt from SecondParentPoints gives null.
            return null;
        }

        /// <summary>
        /// Maps a surface-type code to geometry. Code 3 revolves about world Z and caps the planar
        /// holes, code 2 only revolves, and any other value, 0 and 1 included, builds a planar
        /// surface. The codes are stored as exact whole numbers, so the equality tests on doubles
        /// match them. Returns null when any step yields nothing.
        /// </summary>
        private Brep CreateBaseSurface(RhinoDoc doc, Curve parentCurve, double surfaceTypeCode)
        {
            if (surfaceTypeCode == 3) // Cap
            {
                var capAxis = new Line(Point3d.Origin, new Point3d(0, 0, 1));
                var capSurface = RevSurface.Create(parentCurve, capAxis, 0, 2 * Math.PI);
                if (capSurface != null)
                {
                    var capBrep = capSurface.ToBrep();
                    if (capBrep != null)
                    {
                        return capBrep.CapPlanarHoles(doc.ModelAbsoluteTolerance);
                    }
                }
            }
            else if (surfaceTypeCode == 2) // Revolve
            {
                var revAxis = new Line(Point3d.Origin, new Point3d(0, 0, 1));
                var revSurface = RevSurface.Create(parentCurve, revAxis, 0, 2 * Math.PI);
                if (revSurface != null)
                {
                    return revSurface.ToBrep();
                }
            }
            else // Planar or default
            {
                var planarBreps = Brep.CreatePlanarBreps(parentCurve);
                if (planarBreps != null && planarBreps.Length > 0)
                {
                    return planarBreps[0];
                }
            }
            return null;
        }

        private void OnSaveClicked(object sender, EventArgs e)
        {
            // Saves only the checked entries into a new block definition named after the first
            // checked entry. It then inserts one instance of that block so it shows in the
            // document. Unlike Attach, it does not fall back to the selected node when nothing is
            // checked.
            var doc = RhinoDoc.ActiveDoc;
            if (doc == null) { SetStatus("No active Rhino document."); return; }
            if (_entries.Count == 0) { SetStatus("No entries to save."); return; }

            var sw = Stopwatch.StartNew();

            // Get all checked entries
            var checkedEntries = _entries.FindAll(en => en.IsChecked);
            if (checkedEntries.Count == 0)
            {
                SetStatus("No items checked for saving.");
                return;
            }

            // Ensure unique name by checking if first entry name already exists
            var entryName = checkedEntries[0].Name;
            // If "Circle 1" already exists, "Circle 1_1", then "Circle 1_2" and so on are tried
            // until Find returns null.
            var blockName = entryName;
            var suffix = 1;
            while (doc.InstanceDefinitions.Find(blockName, true) != null)
            {
                blockName = $"{entryName}_{suffix++}";
            }

            // Save to block with checked entries only
            var saveSuccess = BlockSerializer.SaveToBlock(doc, blockName, checkedEntries, out var saveMessage);
            // The timing covers the search for a free name and the save, not the instance
            // insertion below.
            sw.Stop();

            if (saveSuccess)
            {
                // Also insert the block as an instance so it's visible
                var defIndex = -1;
                // The new definition is found by exact name among definitions that are not
                // deleted. If none matches, no instance is inserted, but the save is still
                // reported as successful.
                for (int i = 0; i < doc.InstanceDefinitions.Count; i++)
                {
                    var def = doc.InstanceDefinitions[i];
                    if (def != null && !def.IsDeleted && def.Name == blockName)
                    {
                        defIndex = i;
                        break;
                    }
                }
                if (defIndex >= 0)
                {
                    // Transform.Identity places the instance with no move, rotation or scale, so
                    // its base sits at the world origin.
                    doc.Objects.AddInstanceObject(defIndex, Transform.Identity);
                }

                doc.Views.Redraw();
                SetStatus($"Saved to block '{blockName}' (with history).");
                RhinoApp.WriteLine($"[BlockBuilder] Saved {checkedEntries.Count} items to block '{blockName}' with geometry history.");

                // Publish event for block saved
                EventHub.Instance.Publish(new BlockBuilderBlockSavedEvent(blockName, checkedEntries.Count, true));
                MetricsCollector.Instance.IncrementCounter("blockbuilder.blocks.saved");
                MetricsCollector.Instance.RecordTiming("blockbuilder.save.duration", sw.ElapsedMilliseconds);
            }
            else
            {
                SetStatus($"Failed to create block: {saveMessage ?? "Unknown error"}");
                MetricsCollector.Instance.IncrementCounter("blockbuilder.save.failed");
            }
        }

        private void OnLoadClicked(object sender, EventArgs e)
        {
            // Replaces the panel's entries with the contents of the first selected block instance.
            // Records in the instance's store are rebuilt with full history; when there are none,
            // the definition's objects are copied in as plain entries. Both paths add their curves
            // and surfaces to the document as new objects.
            var doc = RhinoDoc.ActiveDoc;
            if (doc == null) { SetStatus("No active Rhino document."); return; }

            var sw = Stopwatch.StartNew();

            // Find selected block instance
            var selected = doc.Objects.GetSelectedObjects(false, false);
            InstanceObject selectedInstance = null;

            foreach (var obj in selected)
            {
                if (obj is InstanceObject instance)
                {
                    selectedInstance = instance;
                    break;
                }
            }

            if (selectedInstance == null)
            {
                SetStatus("Select a block instance first.");
                return;
            }

            // Falls back to "Unknown" for the messages when the instance has no definition.
            var blockName = selectedInstance.InstanceDefinition != null
                ? selectedInstance.InstanceDefinition.Name
                : "Unknown";

            // Clear existing entries
            ClearAllEntries();

            // Load records from selected instance (with fallback to definition)
            var records = BlockSerializer.LoadFromInstance(doc, selectedInstance, out var loadMessage);
            // The panel was emptied just above, before reading, with no undo action and without
            // deleting the old entries' document objects. An empty record list also leads to the
            // definition fallback.
            if (records != null && records.Count > 0)
            {
                int loaded = LoadEntriesFromRecords(doc, records);
                sw.Stop();
                doc.Views.Redraw();
                SetStatus($"Loaded {loaded} items from '{blockName}' (with history).");
                RhinoApp.WriteLine($"[BlockBuilder] Loaded {loaded} items from block '{blockName}' with geometry history.");

                // Publish event for block loaded
                EventHub.Instance.Publish(new BlockBuilderBlockLoadedEvent(blockName, loaded, true));
                MetricsCollector.Instance.IncrementCounter("blockbuilder.blocks.loaded");
                MetricsCollector.Instance.RecordTiming("blockbuilder.load.duration", sw.ElapsedMilliseconds);
            }
            else
            {
                // Fallback: load from definition objects (legacy, won't have history)
                var definition = selectedInstance.InstanceDefinition;
                // Reached only when no records were found; the message from the instance read is
                // shown if there is one.
                if (definition == null)
                {
                    SetStatus($"Block definition not found. {loadMessage ?? ""}");
                    return;
                }

                int loaded = LoadEntriesFromBlockDefinition(doc, definition);
                sw.Stop();
                doc.Views.Redraw();
                SetStatus($"Loaded {loaded} items from '{blockName}' (legacy mode).");
                RhinoApp.WriteLine($"[BlockBuilder] Loaded {loaded} items from block '{blockName}' (legacy mode - no history).");

                // Publish event for block loaded (legacy)
                EventHub.Instance.Publish(new BlockBuilderBlockLoadedEvent(blockName, loaded, true));
                MetricsCollector.Instance.IncrementCounter("blockbuilder.blocks.loaded");
                MetricsCollector.Instance.RecordTiming("blockbuilder.load.duration", sw.ElapsedMilliseconds);
            }
        }

        /// <summary>
        /// Uses the same dispatch and reconstruction as RestoreEntryFromRecord, but counts the
        /// records that produced an entry. Points count as soon as their three coordinates are
        /// read, even though no document object is created for them. Curves and surfaces count only
        /// after AddCurve or AddBrep returns an id.
        /// </summary>
        private int LoadEntriesFromRecords(RhinoDoc doc, List<GeometryRecord> records)
        {
            int loaded = 0;
            foreach (var rec in records)
            {
                // Correctly identify logic Types from Record Data
                bool isArraySurface = (rec.Type == "ArrayPolar" || rec.Type == "ArrayPolar_ArrayPolar") &&
                                      rec.EntryType == "Surface";
                bool isArrayCurve = rec.Type == "ArrayPolar" &&
                                    (rec.EntryType == "Curve" || string.IsNullOrEmpty(rec.EntryType));

                bool isMirrorSurface = (rec.Type == "Mirror" || rec.Type == "Mirror_Mirror") &&
                                       rec.EntryType == "Surface";
                bool isMirrorCurve = rec.Type == "Mirror" &&
                                     (rec.EntryType == "Curve" || string.IsNullOrEmpty(rec.EntryType));

                if (rec.Type == "Point")
                {
                    if (rec.Points != null && rec.Points.Length >= 3)
                    {
                        var pt = new Point3d(rec.Points[0], rec.Points[1], rec.Points[2]);
                        AddPointEntryFromRecord(rec, pt);
                        loaded++;
                    }
                    continue;
                }
                // Explicitly ignore Point_ArrayPolar

                if (rec.Type == "Circle" || rec.Type == "Line" || rec.Type == "Rectangle" ||
                    rec.Type == "PolyLine" || rec.Type == "Polyline" || rec.Type == "Curve" ||
                    isArrayCurve || isMirrorCurve)
                {
                    Curve crv = null;

                    if (isArrayCurve && rec.Params != null && rec.Params.Length >= 7)
                    {
                        var parentCurve = GeometryReconstructor.ReconstructCurve(rec.ParentType, rec.ParentPoints, rec.ParentParams);
                        if (parentCurve != null)
                        {
                            double angle = rec.Params[0];
                            Point3d axisFrom = new Point3d(rec.Params[1], rec.Params[2], rec.Params[3]);
                            Point3d axisTo = new Point3d(rec.Params[4], rec.Params[5], rec.Params[6]);
                            Vector3d axisDir = axisTo - axisFrom;
                            var xform = Transform.Rotation(angle, axisDir, axisFrom);
                            crv = parentCurve.DuplicateCurve();
                            crv.Transform(xform);
                        }
                    }
                    else if (isMirrorCurve)
                    {
                        var parentCurve = GeometryReconstructor.ReconstructCurve(rec.ParentType, rec.ParentPoints, rec.ParentParams);
                        if (parentCurve != null && GeometryStorage.TryPointsToPlane(rec.SecondParentPoints, out var plane))
                        {
                            crv = parentCurve.DuplicateCurve();
                            crv.Transform(Transform.Mirror(plane));
                        }
                    }
                    else
                    {
                        crv = GeometryReconstructor.ReconstructCurve(rec.Type, rec.Points, rec.Params);
                    }

                    if (crv != null)
                    {
                        var id = doc.Objects.AddCurve(crv);
                        if (id != Guid.Empty)
                        {
                            AddCurveEntryFromRecord(rec, id);
                            loaded++;
                        }
                    }
                }
                else if (rec.Type == "Planar" || rec.Type == "Planar_Mirror" || rec.Type == "Revolve" || rec.Type == "Revolve_Mirror" ||
                         rec.Type == "Cap" || rec.Type == "Cap_Mirror" || rec.Type == "Surface" ||
                         isArraySurface || isMirrorSurface)
                {
                    Brep brep = null;

                    if (isArraySurface && rec.Params != null && rec.Params.Length >= 7)
                    {
                        brep = ReconstructArrayPolarSurface(doc, rec);
                    }
                    else if (isMirrorSurface)
                    {
                        brep = ReconstructMirrorSurface(doc, rec);
                    }
                    else if (rec.ParentPoints != null && rec.ParentPoints.Length > 0)
                    {
                        var baseCurve = GeometryReconstructor.ReconstructCurve(rec.ParentType, rec.ParentPoints, rec.ParentParams);
                        if (baseCurve != null)
                        {
                            if (rec.Type == "Planar" || rec.Type == "Planar_Mirror")
                            {
                                var planar = Brep.CreatePlanarBreps(baseCurve);
                                if (planar != null && planar.Length > 0) brep = planar[0];
                                if (brep != null && rec.Type == "Planar_Mirror" && GeometryStorage.TryPointsToPlane(rec.SecondParentPoints, out var planarMirror))
                                    brep.Transform(Transform.Mirror(planarMirror));
                            }
                            else if (rec.Type == "Revolve" || rec.Type == "Revolve_Mirror")
                            {
                                var axis = new Line(Point3d.Origin, new Point3d(0, 0, 1));
                                var surface = RevSurface.Create(baseCurve, axis, 0, 2 * Math.PI);
                                if (surface != null) brep = surface.ToBrep();
                            }
                            else if (rec.Type == "Cap" || rec.Type == "Cap_Mirror")
                            {
                                var axis = new Line(Point3d.Origin, new Point3d(0, 0, 1));
                                var surface = RevSurface.Create(baseCurve, axis, 0, 2 * Math.PI);
                                if (surface != null)
                                {
                                    var temp = surface.ToBrep();
                                    if (temp != null) brep = temp.CapPlanarHoles(doc.ModelAbsoluteTolerance);
                                }
                            }
                        }
                    }

                    if (brep != null)
                    {
                        var id = doc.Objects.AddBrep(brep);
                        if (id != Guid.Empty)
                        {
                            AddSurfaceEntryFromRecord(rec, id);
                            loaded++;
                        }
                    }
                }
            }
            return loaded;
        }

        /// <summary>
        /// Copies each definition object's geometry into the document as a separate object with a
        /// generic name: curves as "Curve n" with stored type "Curve", breps as "Surface n" with no
        /// source or parent data, and points as "Point n". Other geometry kinds are skipped. The
        /// copies keep definition coordinates, without the instance's transform. Because the normal
        /// add methods are used, curves and points push undo actions, and all three raise entry
        /// events.
        /// </summary>
        private int LoadEntriesFromBlockDefinition(RhinoDoc doc, InstanceDefinition def)
        {
            int loaded = 0;

            // Use GetObjects() to avoid hidden/helper objects
            foreach (var rhObj in def.GetObjects())
            {
                if (rhObj == null) continue;

                var src = rhObj.Geometry;
                if (src == null) continue;

                // Duplicate geometry (defensive)
                GeometryBase dup = src.Duplicate();
                // Copies are added, so the definition's own objects are left as they are.
                if (dup == null) continue;

                Guid newId = Guid.Empty;

                // Curves
                if (dup is Curve curveDup)
                {
                    newId = doc.Objects.AddCurve(curveDup);
                    if (newId != Guid.Empty)
                    {
                        AddCurveEntry("Curve", newId, "Curve");
                        loaded++;
                    }
                    continue;
                }

                // Surfaces / Breps
                if (dup is Brep brepDup)
                {
                    newId = doc.Objects.AddBrep(brepDup);
                    if (newId != Guid.Empty)
                    {
                        // The name "Surface" does not start with Revolve, Cap or Planar, so
                        // AddSurfaceEntry sets no stored type for these entries.
                        AddSurfaceEntry("Surface", "", newId);
                        loaded++;
                    }
                    continue;
                }

                // Points
                if (dup is Point ptDup)
                {
                    var pt = ptDup.Location;
                    // Point entries get a location only; no document point is added for them.
                    AddPointEntry(pt);
                    loaded++;
                    continue;
                }
            }

            return loaded;
        }

        private void AddPointEntryFromRecord(GeometryRecord rec, Point3d point)
        {
            // Lists a point from a record under the record's own name. The counter still advances,
            // so after three points are loaded, a new point is named "Point 4" whatever names were
            // loaded. All stored and parent fields are copied as they are, and no undo action,
            // event or selection change follows.
            _pointCounter++;
            var entry = new BuilderEntry(
                BuilderEntryType.Point,
                rec.Name,
                point,
                Guid.Empty);
            entry.StoredType = rec.Type;
            entry.StoredPoints = rec.Points;
            entry.StoredParams = rec.Params;

            // Copy parent info
            entry.ParentType = rec.ParentType;
            entry.ParentPoints = rec.ParentPoints;
            entry.ParentParams = rec.ParentParams;
            entry.SecondParentType = rec.SecondParentType;
            entry.SecondParentPoints = rec.SecondParentPoints;
            entry.SecondParentParams = rec.SecondParentParams;
            entry.SecondParentName = rec.SecondParentName;
            entry.ThirdParentType = rec.ThirdParentType;
            entry.ThirdParentPoints = rec.ThirdParentPoints;
            entry.ThirdParentParams = rec.ThirdParentParams;
            entry.ThirdParentName = rec.ThirdParentName;

            _entries.Add(entry);
            var node = new TreeNode(FormatPointNode(entry))
            {
                Tag = entry,
                ImageIndex = 0,
                SelectedImageIndex = 0,
                Checked = entry.IsChecked
            };
            _pointsNode.Nodes.Add(node);
            _pointsNode.Expand();
            UpdateStatus();
        }

        private void AddCurveEntryFromRecord(GeometryRecord rec, Guid objectId)
        {
            // Curve counterpart. Besides the parent fields, it also copies SourceName; the tree
            // text is the bare record name.
            _curveCounter++;
            var entry = new BuilderEntry(
                BuilderEntryType.Curve,
                rec.Name,
                Point3d.Unset,
                objectId);
            entry.StoredType = rec.Type;
            entry.StoredPoints = rec.Points;
            entry.StoredParams = rec.Params;
            entry.SourceName = rec.SourceName;

            // Copy parent info
            entry.ParentType = rec.ParentType;
            entry.ParentPoints = rec.ParentPoints;
            entry.ParentParams = rec.ParentParams;
            entry.SecondParentType = rec.SecondParentType;
            entry.SecondParentPoints = rec.SecondParentPoints;
            entry.SecondParentParams = rec.SecondParentParams;
            entry.SecondParentName = rec.SecondParentName;
            entry.ThirdParentType = rec.ThirdParentType;
            entry.ThirdParentPoints = rec.ThirdParentPoints;
            entry.ThirdParentParams = rec.ThirdParentParams;
            entry.ThirdParentName = rec.ThirdParentName;

            _entries.Add(entry);
            var node = new TreeNode(rec.Name)
            {
                Tag = entry,
                ImageIndex = 1,
                SelectedImageIndex = 1,
                Checked = entry.IsChecked
            };
            _curvesNode.Nodes.Add(node);
            _curvesNode.Expand();
            UpdateStatus();
        }

        private void AddSurfaceEntryFromRecord(GeometryRecord rec, Guid objectId)
        {
            // Surface counterpart. The source name goes to the constructor and appears as "Name <-
            // Source" in the tree.
            _surfaceCounter++;
            var entry = new BuilderEntry(
                BuilderEntryType.Surface,
                rec.Name,
                rec.SourceName,
                Point3d.Unset,
                objectId);
            entry.StoredType = rec.Type;
            entry.StoredPoints = rec.Points;
            entry.StoredParams = rec.Params;

            // Copy parent info
            entry.ParentType = rec.ParentType;
            entry.ParentPoints = rec.ParentPoints;
            entry.ParentParams = rec.ParentParams;
            entry.SecondParentType = rec.SecondParentType;
            entry.SecondParentPoints = rec.SecondParentPoints;
            entry.SecondParentParams = rec.SecondParentParams;
            entry.SecondParentName = rec.SecondParentName;
            entry.ThirdParentType = rec.ThirdParentType;
            entry.ThirdParentPoints = rec.ThirdParentPoints;
            entry.ThirdParentParams = rec.ThirdParentParams;
            entry.ThirdParentName = rec.ThirdParentName;

            _entries.Add(entry);
            var displayText = string.IsNullOrEmpty(rec.SourceName)
                ? rec.Name
                : $"{rec.Name} <- {rec.SourceName}";
            var node = new TreeNode(displayText)
            {
                Tag = entry,
                ImageIndex = 2,
                SelectedImageIndex = 2,
                Checked = entry.IsChecked
            };
            _surfacesNode.Nodes.Add(node);
            _surfacesNode.Expand();
            UpdateStatus();
        }

        //  Tree View Event Handlers 

        private void OnTreeNodeDoubleClick(object sender, TreeNodeMouseClickEventArgs e)
        {
            // Double-clicking an entry zooms the active view to it; category nodes hold no entry
            // and are ignored.
            if (e.Node == null) return;
            if (!(e.Node.Tag is BuilderEntry entry))
                return;

            ZoomToEntry(entry);
        }

        /// <summary>
        /// Keeps entry flags in step with the checkboxes. It is muted during programmatic bulk
        /// changes. During a category cascade it only copies the state; for an entry node it copies
        /// the state and reports it. For a category node it sets every child to the category's
        /// state, and each child change returns here through the cascade branch.
        /// </summary>
        private void OnTreeViewAfterCheck(object sender, TreeViewEventArgs e)
        {
            if (_suppressTreeCheckEvents || e.Node == null)
                return;

            // During bulk updates, just sync state without cascading to children
            // This prevents the recursive explosion when setting parent to Checked/Unchecked
            if (_isBulkUpdatingCheckState)
            {
                if (e.Node.Tag is BuilderEntry bulkEntry)
                {
                    bulkEntry.IsChecked = e.Node.Checked;
                }
                return;
            }

            // Handle child node (geometry entry)
            if (e.Node.Tag is BuilderEntry entry)
            {
                entry.IsChecked = e.Node.Checked;
                SetStatus(entry.IsChecked ? entry.Name + " selected." : entry.Name + " deselected.");
                return;
            }

            // Handle parent node (category node)
            _isBulkUpdatingCheckState = true;
            // BeginUpdate suspends repainting while many children change. The finally block ends
            // the update and clears the flag even if a child handler throws.
            _treeView.BeginUpdate();

            try
            {
                // User clicked parent checkbox to check/uncheck all children
                foreach (TreeNode childNode in e.Node.Nodes)
                {
                    childNode.Checked = e.Node.Checked;
                }
            }
            finally
            {
                _treeView.EndUpdate();
                _isBulkUpdatingCheckState = false;
            }

            // Uses the category node's text, e.g. "Curves selected.".
            SetStatus($"{e.Node.Text} {(e.Node.Checked ? "selected" : "deselected")}.");
        }

        /// <summary>
        /// Gives the hotkey service the first chance at every key pressed in the tree. Only keys it
        /// does not take fall through to Delete, which deletes the checked or selected entries, and
        /// F2, which renames.
        /// </summary>
        private void OnTreeViewKeyDown(object sender, KeyEventArgs e)
        {
            // Let the hotkey service handle registered hotkeys (R, Y, X, D, U, etc.)
            if (BlockBuilderHotkeys.ProcessKey(e.KeyData))
            {
                // Handled together with SuppressKeyPress stops the key from reaching the tree's
                // own handling and the KeyPress event.
                e.Handled = true;
                e.SuppressKeyPress = true; // Prevent further processing
                return;
            }

            // Handle Delete key for deleting selected entry
            if (e.KeyCode == Keys.Delete)
            {
                DeleteSelectedEntry();
                e.Handled = true;
                return;
            }

            // Handle F2 key for renaming
            if (e.KeyCode == Keys.F2)
            {
                if (_treeView.SelectedNode != null)
                {
                    _treeView.SelectedNode.BeginEdit();
                }
                e.Handled = true;
            }
        }

        /// <summary>
        /// A right-click on an entry selects it before the context menu opens, so Rename acts on
        /// the clicked node. Right-clicks on category nodes do nothing.
        /// </summary>
        private void OnTreeNodeMouseClick(object sender, TreeNodeMouseClickEventArgs e)
        {
            if (e.Button == MouseButtons.Right && e.Node != null && e.Node.Tag is BuilderEntry)
            {
                _treeView.SelectedNode = e.Node;
                _entryContextMenu.Show(_treeView, e.Location);
            }
        }

        private ContextMenuStrip CreateEntryContextMenu()
        {
            var contextMenu = new ContextMenuStrip();

            var renameMenuItem = new ToolStripMenuItem("Rename");
            renameMenuItem.Click += (s, args) =>
            {
                if (_treeView.SelectedNode != null)
                {
                    _treeView.SelectedNode.BeginEdit();
                }
            };
            contextMenu.Items.Add(renameMenuItem);

            // Delete follows the same rule as the Delete key: checked entries first, and the
            // selected node only when nothing is checked.
            var deleteMenuItem = new ToolStripMenuItem("Delete");
            deleteMenuItem.Click += (s, args) =>
            {
                DeleteSelectedEntry();
            };
            contextMenu.Items.Add(deleteMenuItem);

            return contextMenu;
        }

        /// <summary>
        /// Applies a finished rename to the entry. A null label (edit left without a change), a
        /// category node, or a name that is blank after trimming cancels the edit, so categories
        /// cannot be renamed. The entry gets the trimmed name while the node shows the label as
        /// typed; point nodes lose their coordinate suffix until RefreshTreeView rebuilds the text.
        /// </summary>
        private void OnTreeAfterLabelEdit(object sender, NodeLabelEditEventArgs e)
        {
            if (e.Label == null || e.Node == null || !(e.Node.Tag is BuilderEntry entry))
            {
                e.CancelEdit = true;
                return;
            }

            var newName = e.Label.Trim();
            if (string.IsNullOrEmpty(newName))
            {
                e.CancelEdit = true;
                return;
            }

            // Update entry name
            entry.Name = newName;

            // Undo records and stored block records keep the name the entry had when they were
            // taken.
            SetStatus($"Renamed to '{newName}'.");
        }

        //  Entry Management Methods 

        public void AddPointEntry(Point3d point)
        {
            // Public way to add a point. It names the point "Point n", records its coordinates for
            // later reconstruction, lists it, pushes an Add undo action, selects the new node and
            // logs the location. No document object is created, so the entry's object id stays
            // Guid.Empty.
            _pointCounter++;
            var entryName = $"Point {_pointCounter}";
            var entry = new BuilderEntry(
                BuilderEntryType.Point,
                entryName,
                point,
                Guid.Empty);
            GeometryStorage.StorePointGeometry(entry, point);
            _entries.Add(entry);
            // The undo snapshot is taken after the entry is listed and its coordinates stored, so
            // the record includes them.
            _undoStack.Push(new UndoAction(UndoActionType.Add, entry.ToRecord()));

            var node = new TreeNode(FormatPointNode(entry))
            {
                Tag = entry,
                ImageIndex = 0,
                SelectedImageIndex = 0,
                Checked = entry.IsChecked
            };
            _pointsNode.Nodes.Add(node);
            _pointsNode.Expand();
            _treeView.SelectedNode = node;
            UpdateStatus();

            RhinoApp.WriteLine($"[BlockBuilder] Added {entryName} at {FormatPoint(point)}");

            // Publish event for point entry
            EventHub.Instance.Publish(new BlockBuilderEntryAddedEvent(entryName, "Point"));
            MetricsCollector.Instance.IncrementCounter("blockbuilder.entries.points");
            MetricsCollector.Instance.SetGauge("blockbuilder.entries.count", _entries.Count);
        }

        /// <summary>
        /// Lists a curve that the caller has already added to the document, using the new object's
        /// id. A blank name becomes "Curve n"; any other name gets the counter appended, e.g.
        /// "Rectangle 2". The stored type steers later reconstruction, and StoreCurveGeometry
        /// records curve data for the given id.
        /// </summary>
        public void AddCurveEntry(string name, Guid objectId, string storedType)
        {
            _curveCounter++;
            var entryName = string.IsNullOrWhiteSpace(name)
                ? $"Curve {_curveCounter}"
                : $"{name} {_curveCounter}";
            var entry = new BuilderEntry(
                BuilderEntryType.Curve,
                entryName,
                Point3d.Unset,
                objectId);
            entry.StoredType = storedType ?? string.Empty; // Store the geometry type
            GeometryStorage.StoreCurveGeometry(entry, objectId); // Store geometry data for transforms
            _entries.Add(entry);
            _undoStack.Push(new UndoAction(UndoActionType.Add, entry.ToRecord()));

            var node = new TreeNode(entryName)
            {
                Tag = entry,
                ImageIndex = 1,
                SelectedImageIndex = 1,
                Checked = entry.IsChecked
            };
            _curvesNode.Nodes.Add(node);
            _curvesNode.Expand();
            _treeView.SelectedNode = node;
            UpdateStatus();

            // Publish event for curve entry
            EventHub.Instance.Publish(new BlockBuilderEntryAddedEvent(entryName, "Curve"));
            MetricsCollector.Instance.IncrementCounter("blockbuilder.entries.curves");
            MetricsCollector.Instance.SetGauge("blockbuilder.entries.count", _entries.Count);
        }

        /// <summary>
        /// Lists a surface document object as "name n", or "Surface n" when the name is blank. If
        /// an entry named exactly sourceName exists, its curve data is copied as parent data. The
        /// stored type is then inferred from the new name's prefix, so "Revolve 3" becomes Revolve
        /// and "Surface 2" gets none.
        /// </summary>
        public void AddSurfaceEntry(string name, string sourceName, Guid objectId)
        {
            _surfaceCounter++;
            var entryName = string.IsNullOrWhiteSpace(name)
                ? $"Surface {_surfaceCounter}"
                : $"{name} {_surfaceCounter}";

            var entry = new BuilderEntry(
                BuilderEntryType.Surface,
                entryName,
                sourceName,
                Point3d.Unset,
                objectId);

            // Try to find source entry to get parent info
            var sourceEntry = FindEntryByName(sourceName);
            if (sourceEntry != null)
            {
                GeometryStorage.StoreParentCurveData(entry, sourceEntry);
            }

            if (entryName.StartsWith("Revolve")) entry.StoredType = "Revolve";
            else if (entryName.StartsWith("Cap")) entry.StoredType = "Cap";
            else if (entryName.StartsWith("Planar")) entry.StoredType = "Planar";

            _entries.Add(entry);

            var displayText = string.IsNullOrEmpty(sourceName) ? entryName : $"{entryName} <- {sourceName}";
            var node = new TreeNode(displayText)
            {
                Tag = entry,
                ImageIndex = 2,
                SelectedImageIndex = 2,
                Checked = entry.IsChecked
            };
            _surfacesNode.Nodes.Add(node);
            _surfacesNode.Expand();
            _treeView.SelectedNode = node;
            UpdateStatus();

            // Publish event for surface entry
            EventHub.Instance.Publish(new BlockBuilderEntryAddedEvent(entryName, "Surface"));
            MetricsCollector.Instance.IncrementCounter("blockbuilder.entries.surfaces");
            MetricsCollector.Instance.SetGauge("blockbuilder.entries.count", _entries.Count);
        }

        /// <summary>
        /// A linear search that returns the first entry whose name matches exactly, case included;
        /// a null or empty name returns null. It is also passed as the lookup delegate to
        /// GeometryReconstructor.GetBrep.
        /// </summary>
        private BuilderEntry FindEntryByName(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            foreach (var entry in _entries)
            {
                if (entry.Name == name) return entry;
            }
            return null;
        }

        /// <summary>
        /// Rebuilds a curve from the entry's stored data through GeometryReconstructor, without
        /// consulting the document.
        /// </summary>
        private Curve GetCurveFromEntry(BuilderEntry entry)
        {
            return GeometryReconstructor.GetCurve(entry);
        }

        private Brep GetBrepFromEntry(BuilderEntry entry)
        {
            return GeometryReconstructor.GetBrep(entry, FindEntryByName);
        }

        /// <summary>
        /// Returns the selected node's entry, or null when nothing is selected or the selection is
        /// a category node.
        /// </summary>
        private BuilderEntry GetSelectedEntry()
        {
            if (_treeView.SelectedNode != null && _treeView.SelectedNode.Tag is BuilderEntry entry)
            {
                return entry;
            }
            return null;
        }

        /// <summary>
        /// Null unless the selected entry is a curve; the surface variant below follows the same
        /// rule.
        /// </summary>
        private BuilderEntry GetSelectedCurveEntry()
        {
            var entry = GetSelectedEntry();
            return entry?.Type == BuilderEntryType.Curve ? entry : null;
        }

        private BuilderEntry GetSelectedSurfaceEntry()
        {
            var entry = GetSelectedEntry();
            return entry?.Type == BuilderEntryType.Surface ? entry : null;
        }

        /// <summary>
        /// Collects checked entries from points, curves and surfaces, in that order, keeps only the
        /// requested type, and falls back to the selected entry when that leaves nothing. A checked
        /// point and a selected curve with filter Curve yield just the selected curve, because the
        /// filtered checked list is empty.
        /// </summary>
        private List<BuilderEntry> GetSelectedOrCheckedEntries(BuilderEntryType? filterType = null)
        {
            var entries = new List<BuilderEntry>();

            // First, check for checked nodes in the tree (priority)
            CollectCheckedNodes(_pointsNode, new List<TreeNode>(), entries);
            // The node lists passed here are thrown away; only the entries are kept.
            CollectCheckedNodes(_curvesNode, new List<TreeNode>(), entries);
            CollectCheckedNodes(_surfacesNode, new List<TreeNode>(), entries);

            // Filter by type if specified
            if (filterType.HasValue)
            {
                entries = entries.Where(e => e.Type == filterType.Value).ToList();
            }

            // If no checked nodes, fall back to selected node
            if (entries.Count == 0)
            {
                var selectedEntry = GetSelectedEntry();
                if (selectedEntry != null)
                {
                    if (!filterType.HasValue || selectedEntry.Type == filterType.Value)
                    {
                        entries.Add(selectedEntry);
                    }
                }
            }

            return entries;
        }

        /// <summary>
        /// Deletes every checked entry, or the selected entry when none is checked, from both the
        /// panel and the document. Each deleted entry gets its own Delete undo action, so restoring
        /// a batch of three takes three undo steps, in reverse order of pushing.
        /// </summary>
        private void DeleteSelectedEntry()
        {
            // Collect all checked nodes first (priority)
            var checkedNodes = new List<TreeNode>();
            var checkedEntries = new List<BuilderEntry>();

            CollectCheckedNodes(_pointsNode, checkedNodes, checkedEntries);
            CollectCheckedNodes(_curvesNode, checkedNodes, checkedEntries);
            CollectCheckedNodes(_surfacesNode, checkedNodes, checkedEntries);

            // If no checked nodes, use the selected node
            if (checkedEntries.Count == 0)
            {
                var selectedNode = _treeView.SelectedNode;
                if (selectedNode != null && selectedNode.Tag is BuilderEntry selectedEntry)
                {
                    // The snapshot is taken before the entry and its object are removed, so undo
                    // can rebuild the entry from the record.
                    _undoStack.Push(new UndoAction(UndoActionType.Delete, selectedEntry.ToRecord()));
                    if (selectedEntry.ObjectId != Guid.Empty) RhinoDoc.ActiveDoc?.Objects.Delete(selectedEntry.ObjectId, true);
                    RhinoDoc.ActiveDoc?.Views.Redraw();
                    _entries.Remove(selectedEntry);
                    // Only this node is removed; all other nodes stay as they are.
                    selectedNode.Remove();
                    UpdateStatus();
                    RhinoApp.WriteLine($"[BlockBuilder] Deleted {selectedEntry.Name}");
                }
                else
                {
                    SetStatus("No items checked or selected to delete.");
                }
                return;
            }

            // Delete all checked nodes
            foreach (var entry in checkedEntries)
            {
                // All snapshots are pushed before anything is removed.
                _undoStack.Push(new UndoAction(UndoActionType.Delete, entry.ToRecord()));
            }

            // Suppress events during batch delete to avoid conflicts
            _suppressTreeCheckEvents = true;
            // Check events are muted and repainting suspended while nodes are removed; the finally
            // block restores both.
            _treeView.BeginUpdate();

            try
            {
                foreach (var entry in checkedEntries)
                {
                    if (entry.ObjectId != Guid.Empty) RhinoDoc.ActiveDoc?.Objects.Delete(entry.ObjectId, true);
                    _entries.Remove(entry);
                }
                RhinoDoc.ActiveDoc?.Views.Redraw();

                foreach (var node in checkedNodes)
                {
                    node.Remove();
                }
            }
            finally
            {
                _treeView.EndUpdate();
                _suppressTreeCheckEvents = false;
            }

            UpdateStatus();
            SetStatus($"Deleted {checkedEntries.Count} checked item(s).");
            RhinoApp.WriteLine($"[BlockBuilder] Deleted {checkedEntries.Count} checked items.");
        }

        /// <summary>
        /// Adds each checked direct child that holds an entry to both lists, keeping node and entry
        /// at the same index. Deeper levels are not visited.
        /// </summary>
        private void CollectCheckedNodes(TreeNode parentNode, List<TreeNode> nodes, List<BuilderEntry> entries)
        {
            foreach (TreeNode childNode in parentNode.Nodes)
            {
                if (childNode.Checked && childNode.Tag is BuilderEntry entry)
                {
                    nodes.Add(childNode);
                    entries.Add(entry);
                }
            }
        }

        /// <summary>
        /// Empties the panel list and all three categories and resets the name counters, so the
        /// next point is "Point 1" again. Document objects and the undo stack are left alone;
        /// callers that need the objects gone delete them first.
        /// </summary>
        private void ClearAllEntries()
        {
            _suppressTreeCheckEvents = true;
            _treeView.BeginUpdate();

            try
            {
                _entries.Clear();
                _pointsNode.Nodes.Clear();
                _curvesNode.Nodes.Clear();
                _surfacesNode.Nodes.Clear();
            }
            finally
            {
                _treeView.EndUpdate();
                _suppressTreeCheckEvents = false;
            }

            _pointCounter = 0;
            _curveCounter = 0;
            _surfaceCounter = 0;
            UpdateStatus();
            SetStatus("All entries cleared.");
            RhinoApp.WriteLine("[BlockBuilder] Cleared all entries.");
            MetricsCollector.Instance.IncrementCounter("blockbuilder.entries.cleared");
            MetricsCollector.Instance.SetGauge("blockbuilder.entries.count", 0);
        }

        /// <summary>
        /// Rebuilds every entry node from _entries, in list order, under its category. Point nodes
        /// get the location suffix, while curve and surface nodes show the bare name, so a
        /// surface's "&lt;- source" part is not shown after a refresh. Check events are muted while
        /// the nodes are recreated with their entries' checked state.
        /// </summary>
        private void RefreshTreeView()
        {
            _treeView.BeginUpdate();
            _suppressTreeCheckEvents = true;

            try
            {
                _pointsNode.Nodes.Clear();
                _curvesNode.Nodes.Clear();
                _surfacesNode.Nodes.Clear();

                foreach (var entry in _entries)
                {
                    TreeNode parentNode;
                    int imageIndex;

                    switch (entry.Type)
                    {
                        case BuilderEntryType.Point:
                            parentNode = _pointsNode;
                            imageIndex = 0;
                            break;
                        case BuilderEntryType.Curve:
                            parentNode = _curvesNode;
                            imageIndex = 1;
                            break;
                        case BuilderEntryType.Surface:
                            parentNode = _surfacesNode;
                            imageIndex = 2;
                            break;
                        // Entries of any other type are not shown.
                        default:
                            continue;
                    }

                    var node = new TreeNode(entry.Type == BuilderEntryType.Point ? FormatPointNode(entry) : entry.Name)
                    {
                        Tag = entry,
                        ImageIndex = imageIndex,
                        SelectedImageIndex = imageIndex,
                        Checked = entry.IsChecked
                    };
                    parentNode.Nodes.Add(node);
                }
            }
            finally
            {
                _treeView.EndUpdate();
                _suppressTreeCheckEvents = false;
            }

            _pointsNode.Expand();
            _curvesNode.Expand();
            _surfacesNode.Expand();
        }

        /// <summary>
        /// Zooms the active view to an entry. Points use a cube reaching 10 units in each direction
        /// from the stored location; curves and surfaces use the tight bounding box of their
        /// document object. Nothing happens for missing objects or invalid boxes.
        /// </summary>
        private void ZoomToEntry(BuilderEntry entry)
        {
            var doc = RhinoDoc.ActiveDoc;
            if (doc == null) return;

            // For points, zoom to the stored location
            if (entry.Type == BuilderEntryType.Point && entry.Location.IsValid)
            {
                var margin = 10.0; // Margin around the point
                var bbox = new BoundingBox(
                    entry.Location - new Vector3d(margin, margin, margin),
                    entry.Location + new Vector3d(margin, margin, margin));

                // Without an active view, only the redraw and the status message happen.
                if (doc.Views.ActiveView != null)
                {
                    doc.Views.ActiveView.ActiveViewport.ZoomBoundingBox(bbox);
                }
                doc.Views.Redraw();
                SetStatus("Zoomed to " + entry.Name);
                return;
            }

            // For curves and surfaces, zoom to the object bounding box
            if (entry.ObjectId != Guid.Empty)
            {
                var rhObj = doc.Objects.Find(entry.ObjectId);
                if (rhObj != null && rhObj.Geometry != null)
                {
                    var bbox = rhObj.Geometry.GetBoundingBox(true);
                    if (bbox.IsValid)
                    {
                        if (doc.Views.ActiveView != null)
                        {
                            doc.Views.ActiveView.ActiveViewport.ZoomBoundingBox(bbox);
                        }
                        doc.Views.Redraw();
                        SetStatus("Zoomed to " + entry.Name);
                    }
                }
            }
        }

        /// <summary>
        /// Counts tree nodes, not list entries, and writes a line such as "Total: 5 items (Points:
        /// 2, Curves: 2, Surfaces: 1)".
        /// </summary>
        private void UpdateStatus()
        {
            var pointCount = _pointsNode.Nodes.Count;
            var curveCount = _curvesNode.Nodes.Count;
            var surfaceCount = _surfacesNode.Nodes.Count;
            var total = pointCount + curveCount + surfaceCount;

            _statusLabel.Text = $"Total: {total} items (Points: {pointCount}, Curves: {curveCount}, Surfaces: {surfaceCount})";
        }

        /// <summary>
        /// Replaces whatever the label showed, including the count line.
        /// </summary>
        private void SetStatus(string message)
        {
            _statusLabel.Text = message;
        }

        /// <summary>
        /// Produces text such as "Point 2 (1.500, 0.000, -3.250)".
        /// </summary>
        private static string FormatPointNode(BuilderEntry entry)
        {
            return string.Format("{0} ({1})", entry.Name, FormatPoint(entry.Location));
        }

        /// <summary>
        /// Three decimals per coordinate, separated by a comma and a space, formatted with the
        /// current culture's number settings.
        /// </summary>
        private static string FormatPoint(Point3d pt)
        {
            return string.Format("{0:0.000}, {1:0.000}, {2:0.000}", pt.X, pt.Y, pt.Z);
        }

        /// <summary>
        /// On explicit disposal, releases the image list and announces that the panel has closed,
        /// the counterpart of the opened event sent by the constructor. The base class then
        /// disposes the child controls.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (_treeImageList != null)
                {
                    _treeImageList.Dispose();
                }

                // Publish panel closed event
                EventHub.Instance.Publish(new BlockBuilderPanelStateChangedEvent(
                    PanelId.ToString(),
                    "Block Builder",
                    false));
            }

            base.Dispose(disposing);
        }
    }
}
