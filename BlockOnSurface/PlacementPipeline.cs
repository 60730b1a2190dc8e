/**
 * BlockOnSurface - Pipeline Framework for Placement Operations
 * 
 * This module provides a fluent/pipeline pattern for orchestrating
 * block placement operations in a testable, maintainable way.
 */

using System;
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.Geometry;
using ZalnoDor.Enhancements;
using ZalnoDor.Services;
using ZalnoDor.Core;

namespace BlockOnSurface
{
    /// <summary>
    /// Interface for a pipeline stage that processes placement context.
    /// </summary>
    public interface IPlacementPipelineStage
    {
        /// <summary>
        /// Gets the name of this stage for logging/debugging.
        /// </summary>
        string Name { get; }

        /// <summary>
        /// Executes this pipeline stage.
        /// </summary>
        void Execute(PlacementPipelineContext context);

        /// <summary>
        /// Checks if this stage can execute based on current context.
        /// </summary>
        bool CanExecute(PlacementPipelineContext context);
    }

    /// <summary>
    /// Base class for pipeline stages.
    /// </summary>
    public abstract class PlacementPipelineStageBase : IPlacementPipelineStage
    {
        /// <summary>
        /// Gets the name of this stage.
        /// </summary>
        public abstract string Name { get; }

        /// <summary>
        /// Executes this stage.
        /// </summary>
        public abstract void Execute(PlacementPipelineContext context);

        /// <summary>
        /// Checks if this stage can execute.
        /// </summary>
        public virtual bool CanExecute(PlacementPipelineContext context)
        {
            // A stage that returns false here is skipped, not failed. A set error or a cancel
            // therefore makes later stages skip themselves.
            return context != null && !context.IsCancelled && !context.HasError;
        }
    }

    /// <summary>
    /// A pipeline that executes a sequence of placement stages.
    /// </summary>
    public sealed class PlacementPipeline
    {
        private readonly List<IPlacementPipelineStage> _stages;
        private readonly string _name;

        /// <summary>
        /// Gets the name of this pipeline.
        /// </summary>
        public string Name => _name;

        /// <summary>
        /// Gets the stages in this pipeline.
        /// </summary>
        public IReadOnlyList<IPlacementPipelineStage> Stages => _stages.AsReadOnly();

        /// <summary>
        /// Creates a new pipeline with the given name.
        /// </summary>
        public PlacementPipeline(string name)
        {
            _name = name ?? "PlacementPipeline";
            _stages = new List<IPlacementPipelineStage>();
        }

        /// <summary>
        /// Adds a stage to this pipeline (fluent API).
        /// </summary>
        public PlacementPipeline AddStage(IPlacementPipelineStage stage)
        {
            if (stage != null)
            {
                _stages.Add(stage);
            }
            return this;
        }

        /// <summary>
        /// Adds an action stage to this pipeline.
        /// </summary>
        public PlacementPipeline AddStage(string name, Action<PlacementPipelineContext> action)
        {
            return AddStage(new ActionPlacementStage(name, action));
        }

        /// <summary>
        /// Executes the pipeline and returns the result.
        /// </summary>
        public PlacementPipelineResult Execute(PlacementPipelineContext context)
        {
            if (context == null)
            {
                return PlacementPipelineResult.Fail("Context is null", null);
            }

            var executedStages = new List<string>();

            try
            {
                foreach (var stage in _stages)
                {
                    // Cancel and error are checked before each stage, so a stage that sets an
                    // error stops all later stages.
                    if (context.IsCancelled)
                    {
                        return PlacementPipelineResult.Cancelled(executedStages);
                    }

                    if (context.HasError)
                    {
                        return PlacementPipelineResult.Fail(context.Error, executedStages);
                    }

                    // Skipped stages are not added to ExecutedStages.
                    if (stage.CanExecute(context))
                    {
                        stage.Execute(context);
                        // The name is recorded only after Execute returns, so a stage that throws
                        // is not listed.
                        executedStages.Add(stage.Name);
                    }
                }

                // This catches an error set by the last stage, which the in-loop check never sees.
                if (context.HasError)
                {
                    return PlacementPipelineResult.Fail(context.Error, executedStages);
                }

                return PlacementPipelineResult.Ok(context, executedStages);
            }
            catch (Exception ex)
            {
                // Exceptions become a Fail result. As with every non-Ok result, Context is null.
                return PlacementPipelineResult.Fail($"Pipeline error: {ex.Message}", executedStages);
            }
        }
    }

    /// <summary>
    /// Result of pipeline execution.
    /// </summary>
    public sealed class PlacementPipelineResult
    {
        /// <summary>
        /// Gets whether the pipeline succeeded.
        /// </summary>
        public bool Success { get; private set; }

        /// <summary>
        /// Gets whether the pipeline was cancelled.
        /// </summary>
        public bool WasCancelled { get; private set; }

        /// <summary>
        /// Gets the final context.
        /// </summary>
        public PlacementPipelineContext Context { get; private set; }

        /// <summary>
        /// Gets the error message if failed.
        /// </summary>
        public string Error { get; private set; }

        /// <summary>
        /// Gets the stages that executed.
        /// </summary>
        public IReadOnlyList<string> ExecutedStages { get; private set; }

        private PlacementPipelineResult() { }

        /// <summary>
        /// Creates a successful result.
        /// </summary>
        public static PlacementPipelineResult Ok(PlacementPipelineContext context, IEnumerable<string> stages)
        {
            return new PlacementPipelineResult
            {
                Success = true,
                Context = context,
                ExecutedStages = stages != null ? stages.ToList() : new List<string>()
            };
        }

        /// <summary>
        /// Creates a failed result.
        /// </summary>
        public static PlacementPipelineResult Fail(string error, IEnumerable<string> stages = null)
        {
            return new PlacementPipelineResult
            {
                Success = false,
                Error = error ?? "Unknown error",
                ExecutedStages = stages != null ? stages.ToList() : new List<string>()
            };
        }

        /// <summary>
        /// Creates a cancelled result.
        /// </summary>
        public static PlacementPipelineResult Cancelled(IEnumerable<string> stages = null)
        {
            return new PlacementPipelineResult
            {
                Success = false,
                WasCancelled = true,
                Error = "Cancelled",
                ExecutedStages = stages != null ? stages.ToList() : new List<string>()
            };
        }
    }

    /// <summary>
    /// A pipeline stage based on an action.
    /// </summary>
    public sealed class ActionPlacementStage : PlacementPipelineStageBase
    {
        private readonly string _name;
        private readonly Action<PlacementPipelineContext> _action;

        /// <summary>
        /// Gets the name of this stage.
        /// </summary>
        public override string Name => _name;

        /// <summary>
        /// Creates a new action stage.
        /// </summary>
        public ActionPlacementStage(string name, Action<PlacementPipelineContext> action)
        {
            _name = name ?? "Action";
            // A null action is allowed. The stage then does nothing but is still recorded as
            // executed.
            _action = action;
        }

        /// <summary>
        /// Executes the action.
        /// </summary>
        public override void Execute(PlacementPipelineContext context)
        {
            _action?.Invoke(context);
        }
    }

    /// <summary>
    /// A pipeline stage that validates document.
    /// </summary>
    public sealed class ValidateDocumentStage : PlacementPipelineStageBase
    {
        /// <summary>
        /// Gets the name of this stage.
        /// </summary>
        public override string Name => "ValidateDocument";

        /// <summary>
        /// Executes validation.
        /// </summary>
        public override void Execute(PlacementPipelineContext context)
        {
            var result = BlockOnSurfaceValidationPipelines.CreateDocumentPipeline().Validate(context.Document);
            if (!result.IsValid)
            {
                context.SetError(result.GetErrorMessage());
            }
        }
    }

    /// <summary>
    /// A pipeline stage that validates library.
    /// </summary>
    public sealed class ValidateLibraryStage : PlacementPipelineStageBase
    {
        /// <summary>
        /// Gets the name of this stage.
        /// </summary>
        public override string Name => "ValidateLibrary";

        /// <summary>
        /// Executes validation.
        /// </summary>
        public override void Execute(PlacementPipelineContext context)
        {
            var result = BlockOnSurfaceValidationPipelines.CreateLibrarySettingsPipeline().Validate(LibrarySettings.Instance);
            if (!result.IsValid)
            {
                context.SetError(result.GetErrorMessage());
            }
        }
    }

    /// <summary>
    /// A pipeline stage that validates block selection.
    /// </summary>
    public sealed class ValidateBlockSelectionStage : PlacementPipelineStageBase
    {
        /// <summary>
        /// Gets the name of this stage.
        /// </summary>
        public override string Name => "ValidateBlockSelection";

        /// <summary>
        /// Executes validation.
        /// </summary>
        public override void Execute(PlacementPipelineContext context)
        {
            if (context.SelectedBlocks == null || context.SelectedBlocks.Count == 0)
            {
                context.SetError("No blocks selected");
                return;
            }

            // Mode must be set before this stage runs. After DetermineModeStage, any non-empty
            // selection meets the minimum; for example, 2 blocks give Pair with a minimum of 2.
            var minCount = GetMinCountForMode(context.Mode);
            if (context.SelectedBlocks.Count < minCount)
            {
                context.SetError($"Mode '{context.Mode}' requires at least {minCount} block(s), got {context.SelectedBlocks.Count}");
            }
        }

        private static int GetMinCountForMode(PlacementMode mode)
        {
            switch (mode)
            {
                case PlacementMode.Single: return 1;
                case PlacementMode.Pair: return 2;
                case PlacementMode.Multi: return 3;
                // Modes not listed here need only one block.
                default: return 1;
            }
        }
    }

    /// <summary>
    /// A pipeline stage that validates surface.
    /// </summary>
    public sealed class ValidateSurfaceStage : PlacementPipelineStageBase
    {
        /// <summary>
        /// Gets the name of this stage.
        /// </summary>
        public override string Name => "ValidateSurface";

        /// <summary>
        /// Executes validation.
        /// </summary>
        public override void Execute(PlacementPipelineContext context)
        {
            var result = BlockOnSurfaceValidationPipelines.CreateSurfacePipeline(false, false).Validate(context.TargetSurface);
            if (!result.IsValid)
            {
                context.SetError(result.GetErrorMessage());
            }
        }
    }

    /// <summary>
    /// A pipeline stage that determines mode based on selection.
    /// </summary>
    public sealed class DetermineModeStage : PlacementPipelineStageBase
    {
        /// <summary>
        /// Gets the name of this stage.
        /// </summary>
        public override string Name => "DetermineMode";

        /// <summary>
        /// Executes the mode determination.
        /// </summary>
        public override void Execute(PlacementPipelineContext context)
        {
            // A null selection counts as zero and gives Single.
            var count = context.SelectedBlocks?.Count ?? 0;

            if (count >= 3)
            {
                context.Mode = PlacementMode.Multi;
            }
            else if (count == 2)
            {
                context.Mode = PlacementMode.Pair;
            }
            else
            {
                context.Mode = PlacementMode.Single;
            }
        }
    }

    /// <summary>
    /// A pipeline stage that builds pair or single definitions.
    /// </summary>
    public sealed class BuildPairDefinitionsStage : PlacementPipelineStageBase
    {
        private readonly IBlockPairingService _pairingService;

        /// <summary>
        /// Gets the name of this stage.
        /// </summary>
        public override string Name => "BuildPairDefinitions";

        /// <summary>
        /// Creates a new BuildPairDefinitionsStage with default pairing service.
        /// </summary>
        public BuildPairDefinitionsStage() : this(BlockPairingService.Instance)
        {
        }

        /// <summary>
        /// Creates a new BuildPairDefinitionsStage with a custom pairing service.
        /// </summary>
        public BuildPairDefinitionsStage(IBlockPairingService pairingService)
        {
            _pairingService = pairingService ?? BlockPairingService.Instance;
        }

        /// <summary>
        /// Executes the definition building.
        /// </summary>
        public override void Execute(PlacementPipelineContext context)
        {
            var definitions = _pairingService.BuildPairDefinitions(
                context.Document,
                context.SelectedBlocks,
                context.Mode,
                context.SizeOption);

            // A null or empty result fails the stage. The definitions are not stored in that case.
            if (definitions == null || definitions.Count == 0)
            {
                context.SetError("Failed to build pair definitions");
                return;
            }

            context.PairDefinitions = definitions;

            // The first definition seeds the current block, size token and helper axis for the
            // session.
            var first = definitions[0];
            context.CurrentDefinition = first.First;
            context.CurrentSizeToken = first.SizeToken;
            context.HelperAxis = first.HelperAxis;
        }
    }

    /// <summary>
    /// A pipeline stage that computes mirror plane.
    /// </summary>
    public sealed class ComputeMirrorPlaneStage : PlacementPipelineStageBase
    {
        private readonly IBlockPairingService _pairingService;

        /// <summary>
        /// Gets the name of this stage.
        /// </summary>
        public override string Name => "ComputeMirrorPlane";

        /// <summary>
        /// Creates a new ComputeMirrorPlaneStage with default pairing service.
        /// </summary>
        public ComputeMirrorPlaneStage() : this(BlockPairingService.Instance)
        {
        }

        /// <summary>
        /// Creates a new ComputeMirrorPlaneStage with a custom pairing service.
        /// </summary>
        public ComputeMirrorPlaneStage(IBlockPairingService pairingService)
        {
            _pairingService = pairingService ?? BlockPairingService.Instance;
        }

        /// <summary>
        /// Checks if this stage should run.
        /// </summary>
        public override bool CanExecute(PlacementPipelineContext context)
        {
            // The stage runs only in Pair or Multi mode and after definitions exist, so it must
            // follow BuildPairDefinitionsStage. In Single mode MirrorPlane is left as it was.
            return base.CanExecute(context) &&
                   context.Mode != PlacementMode.Single &&
                   context.PairDefinitions != null &&
                   context.PairDefinitions.Count > 0;
        }

        /// <summary>
        /// Executes the mirror plane computation.
        /// </summary>
        public override void Execute(PlacementPipelineContext context)
        {
            // The mirror plane comes from the first pair's positions only, even when several pairs
            // exist.
            var firstDef = context.PairDefinitions[0];
            context.MirrorPlane = _pairingService.ComputeMirrorPlane(
                context.TargetSurface,
                firstDef.FirstPosition,
                firstDef.SecondPosition);
        }
    }
}
