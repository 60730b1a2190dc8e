/*
 * Stores display attributes and string payloads on Rhino block instances and on the member objects
 * of block definitions. A lazily created singleton implements IBlockAttributeService explicitly,
 * and a parallel set of public static methods exists; both routes forward to the same private Core
 * methods, so they behave the same. Every write follows one pattern: find the object, duplicate
 * its attributes, edit the copy, then commit it with ModifyAttributes. Write failures are logged
 * through LibraryLog.BestEffort and not rethrown, and reads return null or false instead.
 * SavePlacementOptions and TryGetPlacementOptions share a pipe-delimited format under one
 * user-string key, so a change to one needs a matching change to the other.
 */
using System;
using System.Drawing;
using System.Globalization;
using ZalnoDor.Core.Logging;
using ZalnoDor.Contracts;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace ZalnoDor.Services
{
    public sealed class BlockAttributeService : IBlockAttributeService
    {
        /// <summary>
        /// Lazy defers construction until Instance is first read, and its default mode lets only
        /// one thread build the instance.
        /// </summary>
        private static readonly Lazy<BlockAttributeService> s_instance = new Lazy<BlockAttributeService>(() => new BlockAttributeService());
        public static BlockAttributeService Instance => s_instance.Value;

        /// <summary>
        /// User-string key for the block data payload. The instance writer, the definition writer
        /// and the instance reader all use it, so renaming it orphans data already stored in
        /// documents.
        /// </summary>
        private const string BlockDataKey = "_bb_data";
        /// <summary>
        /// User-string key for placement options. SavePlacementOptions writes the value and
        /// TryGetPlacementOptions parses it.
        /// </summary>
        private const string PlacementOptionsKey = "_ten_placement_options";

        /// <summary>
        /// The constructor is private, so s_instance is the only place an instance is created.
        /// </summary>
        private BlockAttributeService() { }

        /// <summary>
        /// The explicit interface members below only forward to the Core methods, so interface
        /// callers get exactly the behaviour of the static methods.
        /// </summary>
        void IBlockAttributeService.ApplyPlacementAttributes(RhinoDoc doc, Guid instanceId)
        {
            ApplyPlacementAttributesCore(doc, instanceId);
        }

        void IBlockAttributeService.ApplyDefinitionMemberAttributes(RhinoDoc doc, InstanceDefinition definition)
        {
            ApplyDefinitionMemberAttributesCore(doc, definition);
        }

        void IBlockAttributeService.UnhighlightSelectedBrep(RhinoDoc doc, RhinoObject brepObject)
        {
            UnhighlightSelectedBrepCore(doc, brepObject);
        }

        void IBlockAttributeService.ApplyBlockDataToInstance(RhinoDoc doc, Guid instanceId, string data)
        {
            ApplyBlockDataToInstanceCore(doc, instanceId, data);
        }

        void IBlockAttributeService.ApplyBlockDataToDefinition(RhinoDoc doc, InstanceDefinition definition, string data)
        {
            ApplyBlockDataToDefinitionCore(doc, definition, data);
        }

        string IBlockAttributeService.GetBlockDataFromInstance(RhinoDoc doc, Guid instanceId)
        {
            return GetBlockDataFromInstanceCore(doc, instanceId);
        }

        /// <summary>
        /// These static entry points mirror the interface members for callers that do not hold the
        /// service instance.
        /// </summary>
        public static void ApplyPlacementAttributes(RhinoDoc doc, Guid instanceId)
        {
            ApplyPlacementAttributesCore(doc, instanceId);
        }

        public static void ApplyDefinitionMemberAttributes(RhinoDoc doc, InstanceDefinition definition)
        {
            ApplyDefinitionMemberAttributesCore(doc, definition);
        }

        public static void UnhighlightSelectedBrep(RhinoDoc doc, RhinoObject brepObject)
        {
            UnhighlightSelectedBrepCore(doc, brepObject);
        }

        public static void ApplyBlockDataToInstance(RhinoDoc doc, Guid instanceId, string data)
        {
            ApplyBlockDataToInstanceCore(doc, instanceId, data);
        }

        public static void ApplyBlockDataToDefinition(RhinoDoc doc, InstanceDefinition definition, string data)
        {
            ApplyBlockDataToDefinitionCore(doc, definition, data);
        }

        public static string GetBlockDataFromInstance(RhinoDoc doc, Guid instanceId)
        {
            return GetBlockDataFromInstanceCore(doc, instanceId);
        }

        /// <summary>
        /// 将旋转和标高信息保存到实例的用户数据中
        /// </summary>
        public static void SavePlacementOptions(RhinoDoc doc, Guid instanceId,
            double scaleX, double scaleY, double scaleZ,
            double rotation, double elevation, bool flipNormal)
        {
            // Null documents, empty ids and missing objects return silently, and nothing is
            // written.
            if (doc == null || instanceId == Guid.Empty) return;

            RhinoObject instObj = doc.Objects.Find(instanceId);
            if (instObj == null) return;

            try
            {
                // Fixed six-decimal, invariant-culture text keeps the parser culture-independent.
                // For example, scales 1,1,1, rotation 90, elevation 0.5 and flip on give
                // "1.000000|1.000000|1.000000|90.000000|0.500000|1". Values round-trip only to six
                // decimals.
                string data = string.Format(CultureInfo.InvariantCulture, "{0:F6}|{1:F6}|{2:F6}|{3:F6}|{4:F6}|{5}",
                    scaleX, scaleY, scaleZ, rotation, elevation, flipNormal ? "1" : "0");

                // The copy is edited, and changes reach the document only through the
                // ModifyAttributes call that follows.
                ObjectAttributes attrs = instObj.Attributes.Duplicate();
                // SetUserString replaces any earlier value under this key, so saving twice keeps
                // only the latest options.
                attrs.SetUserString(PlacementOptionsKey, data);
                doc.Objects.ModifyAttributes(instanceId, attrs, true);
            }
            catch (Exception ex)
            {
                // The caller gets no signal that the save failed; only the log records it.
                LibraryLog.BestEffort("Save placement options failed", ex);
            }
        }

        /// <summary>
        /// 从实例的用户数据中读取旋转和标高信息
        /// </summary>
        public static bool TryGetPlacementOptions(RhinoDoc doc, Guid instanceId,
            out double scaleX, out double scaleY, out double scaleZ,
            out double rotation, out double elevation, out bool flipNormal)
        {
            // Defaults are assigned before any early return, so on failure the out values describe
            // an identity placement: scale 1, rotation 0, elevation 0, no flip.
            scaleX = scaleY = scaleZ = 1.0;
            rotation = elevation = 0.0;
            flipNormal = false;

            if (doc == null || instanceId == Guid.Empty) return false;

            RhinoObject instObj = doc.Objects.Find(instanceId);
            if (instObj == null) return false;

            try
            {
                string data = instObj.Attributes.GetUserString(PlacementOptionsKey);
                if (string.IsNullOrWhiteSpace(data)) return false;

                string[] parts = data.Split('|');
                // Fewer than six fields fails the read. Extra fields beyond the sixth are ignored.
                if (parts.Length < 6) return false;

                // A malformed field throws, and the catch below returns false. Outputs already
                // parsed keep their values, though: if only the rotation field is bad, the scales
                // hold the stored numbers while rotation stays 0.
                scaleX = double.Parse(parts[0], CultureInfo.InvariantCulture);
                scaleY = double.Parse(parts[1], CultureInfo.InvariantCulture);
                scaleZ = double.Parse(parts[2], CultureInfo.InvariantCulture);
                rotation = double.Parse(parts[3], CultureInfo.InvariantCulture);
                elevation = double.Parse(parts[4], CultureInfo.InvariantCulture);
                // Any text other than "1" reads as no flip.
                flipNormal = parts[5] == "1";

                return true;
            }
            catch
            {
                return false;
            }
        }

        private static void ApplyPlacementAttributesCore(RhinoDoc doc, Guid instanceId)
        {
            if (doc == null || instanceId == Guid.Empty) return;

            RhinoObject instObj = doc.Objects.Find(instanceId);
            if (instObj == null) return;

            try
            {
                ObjectAttributes attrs = instObj.Attributes.Duplicate();
                // 实例按对象颜色显示
                attrs.ColorSource = ObjectColorSource.ColorFromObject;
                // The preview colour is read from LibrarySettings when this runs and stored as a
                // value. Later settings changes do not recolour instances that were already
                // placed.
                attrs.ObjectColor = LibrarySettings.Instance.PreviewColor;
                // 不显示线框
                attrs.WireDensity = -1;
                // The instance is committed under its own id, so the object stays the same one in
                // the document.
                doc.Objects.ModifyAttributes(instanceId, attrs, true);
            }
            catch (Exception ex)
            {
                LibraryLog.BestEffort("Apply placement attributes failed", ex);
            }
        }

        private static void ApplyDefinitionMemberAttributesCore(RhinoDoc doc, InstanceDefinition definition)
        {
            if (doc == null || definition == null) return;

            // GetObjects runs inside its own try. Any exception there counts as having no members,
            // so the method ends without logging.
            RhinoObject[] members = null;
            try
            {
                members = definition.GetObjects();
            }
            catch
            {
                members = null;
            }

            if (members == null || members.Length == 0) return;

            // The colour is read once, so all members in one call receive the same value.
            Color color = LibrarySettings.Instance.PreviewColor;
            foreach (RhinoObject obj in members)
            {
                if (obj == null) continue;
                // Each member has its own try, so one failing member is logged and the rest are
                // still updated.
                try
                {
                    ObjectAttributes attrs = obj.Attributes.Duplicate();
                    // 实例定义成员颜色随父级（实例）显示
                    attrs.ColorSource = ObjectColorSource.ColorFromParent;
                    attrs.ObjectColor = color;
                    attrs.PlotColorSource = ObjectPlotColorSource.PlotColorFromParent;
                    attrs.WireDensity = -1;
                    doc.Objects.ModifyAttributes(obj.Id, attrs, true);
                }
                catch (Exception ex)
                {
                    LibraryLog.BestEffort("Apply definition member attributes failed", ex);
                }
            }
        }

        private static void UnhighlightSelectedBrepCore(RhinoDoc doc, RhinoObject brepObject)
        {
            if (doc == null || brepObject == null) return;
            try
            {
                // IsSelected returns a selection state where any value above 0 means selected. The
                // view is redrawn only when a deselection actually happened.
                if (brepObject.IsSelected(false) > 0)
                {
                    brepObject.Select(false);
                    doc.Views.Redraw();
                }
            }
            catch (Exception ex)
            {
                LibraryLog.BestEffort("Unhighlight selected Brep failed", ex);
            }
        }

        private static void ApplyBlockDataToInstanceCore(RhinoDoc doc, Guid instanceId, string data)
        {
            if (doc == null || instanceId == Guid.Empty) return;
            // Blank data returns early, so this method cannot be used to clear a stored payload.
            if (string.IsNullOrWhiteSpace(data)) return;

            RhinoObject instObj = doc.Objects.Find(instanceId);
            if (instObj == null) return;

            try
            {
                ObjectAttributes attrs = instObj.Attributes.Duplicate();
                attrs.SetUserString(BlockDataKey, data);
                // instObj.Id is the id that was looked up, so this is the same object as
                // instanceId.
                doc.Objects.ModifyAttributes(instObj.Id, attrs, true);
            }
            catch (Exception ex)
            {
                LibraryLog.BestEffort("Apply block data to instance failed", ex);
            }
        }

        private static void ApplyBlockDataToDefinitionCore(RhinoDoc doc, InstanceDefinition definition, string data)
        {
            if (doc == null || definition == null) return;
            // Blank data is ignored here too, which keeps the definition members' payloads
            // unchanged.
            if (string.IsNullOrWhiteSpace(data)) return;

            RhinoObject[] members = null;
            try
            {
                members = definition.GetObjects();
            }
            catch
            {
                members = null;
            }

            if (members == null || members.Length == 0) return;

            // A single try wraps the whole loop. An exception stops the remaining members, and
            // members already updated keep the new data.
            try
            {
                foreach (RhinoObject obj in members)
                {
                    if (obj == null) continue;
                    ObjectAttributes attrs = obj.Attributes.Duplicate();
                    attrs.SetUserString(BlockDataKey, data);
                    doc.Objects.ModifyAttributes(obj.Id, attrs, true);
                }
            }
            catch (Exception ex)
            {
                LibraryLog.BestEffort("Apply block data to definition failed", ex);
            }
        }

        private static string GetBlockDataFromInstanceCore(RhinoDoc doc, Guid instanceId)
        {
            if (doc == null || instanceId == Guid.Empty) return null;

            RhinoObject instObj = doc.Objects.Find(instanceId);
            if (instObj == null) return null;

            try
            {
                // Failures are not logged here; any exception simply becomes a null result.
                return instObj.Attributes.GetUserString(BlockDataKey);
            }
            catch
            {
                return null;
            }
        }
    }
}
