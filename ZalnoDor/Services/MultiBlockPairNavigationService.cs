/*
 * Steps through a fixed, non-empty list of block-pair targets and keeps a zero-based current
 * index. The N and P hotkeys registered by Start, and the NextPair/PreviousPair methods, move that
 * index with wrap-around through AdvancePair, while SetCurrentIndex jumps directly to an index.
 * Every index change, and Initialize for the starting pair, ends in NotifyToastAndAnimate. That
 * method shows a toast, asks MultiBlockPairAnimationService to frame the pair's mid-point using a
 * normal averaged from both blocks, and then raises PairIndexChanged. The hotkeys only work after
 * Start, and Dispose unregisters them.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using ZalnoDor.Contracts;
using ZalnoDor.Core.Logging;
using ZalnoDor.Enhancements;
using Rhino.Geometry;

namespace ZalnoDor.Services
{
    /// <summary>
    /// Immutable navigation target describing one block pair and its associated geometry metadata.
    /// </summary>
    public sealed class PairNavigationTarget
    {
        /// <summary>
        /// Placement points of the two blocks; the camera is aimed at their mid-point.
        /// </summary>
        public Point3d FirstPoint { get; private set; }
        public Point3d SecondPoint { get; private set; }
        public Vector3d PairSize { get; private set; }
        public string SizeToken { get; private set; }
        public BlockPair BlockPair { get; private set; }
        /// <summary>
        /// Optional per-block surface normals; the default zero vector counts as absent because
        /// AnimateToTarget skips tiny vectors.
        /// </summary>
        public Vector3d FirstNormal { get; private set; }
        public Vector3d SecondNormal { get; private set; }

        public PairNavigationTarget(
            Point3d firstPoint,
            Point3d secondPoint,
            Vector3d pairSize,
            string sizeToken,
            BlockPair blockPair,
            Vector3d firstNormal = default(Vector3d),
            Vector3d secondNormal = default(Vector3d))
        {
            FirstPoint = firstPoint;
            SecondPoint = secondPoint;
            PairSize = pairSize;
            // A null token becomes empty, so the toast text and PairNavigationChangedEvent never
            // receive null.
            SizeToken = sizeToken ?? string.Empty;
            BlockPair = blockPair;
            FirstNormal = firstNormal;
            SecondNormal = secondNormal;
        }
    }

    /// <summary>
    /// Navigation state machine service for multi-block pairs.
    /// Manages pair index, wrap-around, hotkeys, and camera coordination.
    /// </summary>
    public sealed class MultiBlockPairNavigationService : IMultiBlockPairNavigationService, IDisposable
    {
        private readonly Rhino.RhinoDoc _doc;
        /// <summary>
        /// May be null; when no combined normal is available either, the animation service falls
        /// back to the Z axis.
        /// </summary>
        private readonly Brep _brep;
        /// <summary>
        /// Checked non-empty in the constructor; AdvancePair and SetCurrentIndex keep _currentIndex
        /// within 0..Count-1.
        /// </summary>
        private readonly IReadOnlyList<PairNavigationTarget> _targets;
        /// <summary>
        /// Starts at 0, so Initialize shows the first pair.
        /// </summary>
        private int _currentIndex;
        /// <summary>
        /// Prevents registering the N/P bindings twice and tells Dispose whether there is anything
        /// to unregister.
        /// </summary>
        private bool _bindingsRegistered;
        private bool _disposed;
        private const string NextPairBindingName = "MultiBlockPair.NextPair";
        private const string PreviousPairBindingName = "MultiBlockPair.PreviousPair";

        public event Action<int> PairIndexChanged;

        /// <summary>Current zero-based pair index.</summary>
        public int CurrentPairIndex => _currentIndex;

        /// <summary>The navigation target for the current pair.</summary>
        public PairNavigationTarget CurrentTarget => _targets[_currentIndex];

        /// <summary>Total number of navigation targets.</summary>
        public int TotalPairs => _targets.Count;

        public MultiBlockPairNavigationService(
            Rhino.RhinoDoc doc,
            Brep brep,
            IReadOnlyList<PairNavigationTarget> targets)
        {
            _doc = doc ?? throw new ArgumentNullException(nameof(doc));
            _brep = brep;
            _targets = targets ?? throw new ArgumentNullException(nameof(targets));

            // Rejecting an empty list here keeps CurrentTarget from indexing into nothing and
            // keeps the modulo in AdvancePair from dividing by zero.
            if (_targets.Count == 0)
                throw new ArgumentException("At least one navigation target is required.", nameof(targets));
        }

        /// <summary>
        /// Registers hotkey bindings with the centralized HotkeyRegistry.
        /// N = next pair, P = previous pair.
        /// </summary>
        public void Start()
        {
            RegisterBindings();
        }

        /// <summary>
        /// Initialize navigation state: shows the toast for the current pair
        /// and animates the camera to it.
        /// </summary>
        public void Initialize()
        {
            // forcedToast makes this first toast use the forward tint.
            NotifyToastAndAnimate(isReverse: false, forcedToast: true);
        }

        private void RegisterBindings()
        {
            if (_bindingsRegistered) return;

            var registry = HotkeyRegistry.Instance;

            registry.Register(new HotkeyBinding(
                System.Windows.Forms.Keys.N,
                NextPairBindingName,
                "Switch to next pair",
                () =>
                {
                    LibraryLog.Info($"MultiBlockPairNavigationService: N key action invoked, targets.Count={_targets.Count}");
                    // With a single target there is nowhere to move, but the action still returns
                    // true.
                    if (_targets.Count <= 1)
                    {
                        LibraryLog.Info("MultiBlockPairNavigationService: Only one target, skipping advance");
                        return true;
                    }
                    AdvancePair(1, isReverse: false);
                    return true;
                },
                HotkeyCategory.Navigation,
                priority: 5));

            registry.Register(new HotkeyBinding(
                System.Windows.Forms.Keys.P,
                PreviousPairBindingName,
                "Switch to previous pair",
                () =>
                {
                    if (_targets.Count <= 1) return true;
                    AdvancePair(-1, isReverse: true);
                    return true;
                },
                HotkeyCategory.Navigation,
                priority: 5));

            _bindingsRegistered = true;
        }

        private void AdvancePair(int delta, bool isReverse)
        {
            LibraryLog.Info($"MultiBlockPairNavigationService.AdvancePair: delta={delta}, currentIndex={_currentIndex}, totalTargets={_targets.Count}");
            // C# % keeps the sign of the dividend, so a negative result is shifted back into
            // range. With 3 targets at index 0 and delta -1, (0 - 1) % 3 = -1, and adding 3 gives
            // 2. At index 2 with delta +1, 3 % 3 = 0.
            int newIndex = (_currentIndex + delta) % _targets.Count;
            if (newIndex < 0) newIndex += _targets.Count;
            // This is only reached with one target; returning here skips the event, the metric,
            // the toast and the animation.
            if (newIndex == _currentIndex) return;

            int oldIndex = _currentIndex;
            _currentIndex = newIndex;

            // Publish PairNavigationChangedEvent
            EventHub.Instance.Publish(new PairNavigationChangedEvent(
                oldIndex, _currentIndex, _targets.Count, CurrentTarget.SizeToken));

            MetricsCollector.Instance.IncrementCounter("navigation.pair_changed", 1);

            // Only show toast and animate on actual pair change
            NotifyToastAndAnimate(isReverse, forcedToast: false);
        }

        private void NotifyToastAndAnimate(bool isReverse, bool forcedToast)
        {
            var target = CurrentTarget;
            // Backward moves get a different tint from forward moves, both at alpha 230.
            var toastColor = isReverse ? Color.FromArgb(230, 200, 200, 255) : Color.FromArgb(230, 200, 255, 200);
            if (forcedToast)
            {
                toastColor = Color.FromArgb(230, 200, 255, 200);
            }

            // The displayed position is one-based, so index 0 of 3 reads "Pair 1/3: " followed by
            // the size token, shown for three seconds.
            PreviewToastService.Show(
                $"Pair {_currentIndex + 1}/{_targets.Count}: {target.SizeToken}",
                seconds: 3.0,
                color: toastColor);

            AnimateToTarget(target);

            // Raised after the animation request on every call, including Initialize.
            PairIndexChanged?.Invoke(_currentIndex);
        }

        private void AnimateToTarget(PairNavigationTarget target)
        {
            try
            {
                // Combine both blocks' normals to get a single combined normal for viewing the pair.
                // This ensures both blocks are captured in one animation, not separate animations.
                Vector3d? combinedNormal = null;

                // Start with F1's normal
                if (target.FirstNormal.IsValid && !target.FirstNormal.IsTiny())
                {
                    // Vector3d is a struct, so unitizing this local copy leaves the target's
                    // stored normal untouched.
                    var n1 = target.FirstNormal;
                    n1.Unitize();
                    combinedNormal = n1;
                }

                // Add F2's normal, averaging them together
                if (target.SecondNormal.IsValid && !target.SecondNormal.IsTiny())
                {
                    var n2 = target.SecondNormal;
                    n2.Unitize();
                    if (combinedNormal.HasValue)
                    {
                        // Average both normals to get a combined viewing direction
                        var avgNormal = new Vector3d(
                            (combinedNormal.Value.X + n2.X) / 2.0,
                            (combinedNormal.Value.Y + n2.Y) / 2.0,
                            (combinedNormal.Value.Z + n2.Z) / 2.0
                        );
                        // Opposite normals cancel: (0,0,1) and (0,0,-1) average to zero, which
                        // stays un-unitized and is then replaced by the Z axis in the animation
                        // service. (0,0,1) and (1,0,0) give (0.5,0,0.5), unitized to about
                        // (0.707,0,0.707).
                        if (avgNormal.IsValid && !avgNormal.IsTiny())
                        {
                            avgNormal.Unitize();
                        }
                        combinedNormal = avgNormal;
                    }
                    else
                    {
                        combinedNormal = n2;
                    }
                }

                // Animate to the mid-point between the two block placement points
                // Use the combined normal (from both blocks) for optimal viewing of the pair
                MultiBlockPairAnimationService.AnimateToPairMidPoint(
                    _doc, 
                    target.FirstPoint, 
                    target.SecondPoint, 
                    target.PairSize, 
                    _brep, 
                    combinedNormal);
            }
            catch (Exception ex)
            {
                // Failures are logged and swallowed, so the index and toast have already changed
                // even when the camera does not move.
                LibraryLog.BestEffort("Pair animation failed", ex);
            }
        }

        /// <summary>Set the current pair index directly (e.g. from properties card click).</summary>
        public void SetCurrentIndex(int index)
        {
            // Out-of-range indices and the current index are ignored without any notification.
            if (index < 0 || index >= _targets.Count) return;
            if (index == _currentIndex) return;

            // Direction only affects the toast tint here; unlike AdvancePair, this path publishes
            // no PairNavigationChangedEvent and increments no counter.
            bool isReverse = index < _currentIndex;
            _currentIndex = index;
            NotifyToastAndAnimate(isReverse, forcedToast: false);
        }

        /// <summary>Advance to next pair programmatically.</summary>
        public void NextPair()
        {
            // Same single-target guard as the hotkey actions, so programmatic and key navigation
            // behave alike.
            if (_targets.Count <= 1) return;
            AdvancePair(1, isReverse: false);
        }

        /// <summary>Advance to previous pair programmatically.</summary>
        public void PreviousPair()
        {
            if (_targets.Count <= 1) return;
            AdvancePair(-1, isReverse: true);
        }

        public void Dispose()
        {
            // Calls after the first do nothing.
            if (_disposed) return;

            try
            {
                if (_bindingsRegistered)
                {
                    var registry = HotkeyRegistry.Instance;
                    registry.Unregister(NextPairBindingName);
                    registry.Unregister(PreviousPairBindingName);
                    _bindingsRegistered = false;
                }
            }
            catch (Exception ex)
            {
                LibraryLog.BestEffort("Failed to dispose navigation service", ex);
            }

            // Set whether or not unregistering succeeded.
            _disposed = true;
        }
    }
}
