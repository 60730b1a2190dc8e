using System;
using System.Collections.Generic;
using Rhino.Geometry;
using ZalnoDor.Enhancements;

namespace BlockBuilder
{
    /// <summary>
    /// Context for geometry pipeline execution.
    /// </summary>
    public sealed class GeometryPipelineContext
    {
        /// <summary>
        /// Gets or sets the input geometry.
        /// </summary>
        public GeometryBase Input { get; set; }

        /// <summary>
        /// Gets or sets the output geometry.
        /// </summary>
        public GeometryBase Output { get; set; }

        /// <summary>
        /// Gets a dictionary for intermediate data.
        /// </summary>
        public Dictionary<string, object> Data { get; private set; }

        /// <summary>
        /// Gets the collected errors.
        /// </summary>
        public List<string> Errors { get; private set; }

        /// <summary>
        /// Gets the collected warnings.
        /// </summary>
        public List<string> Warnings { get; private set; }

        /// <summary>
        /// Gets whether the pipeline was cancelled.
        /// </summary>
        public bool IsCancelled { get; private set; }

        /// <summary>
        /// Gets whether the pipeline has errors.
        /// </summary>
        public bool HasErrors => Errors.Count > 0;

        /// <summary>
        /// Gets whether the pipeline has warnings.
        /// </summary>
        public bool HasWarnings => Warnings.Count > 0;

        /// <summary>
        /// Creates a new geometry pipeline context.
        /// </summary>
        public GeometryPipelineContext(GeometryBase input)
        {
            Input = input;
            // Output starts as the input, so a pipeline whose stages never set Output returns the
            // input object unchanged.
            Output = input;
            Data = new Dictionary<string, object>();
            Errors = new List<string>();
            Warnings = new List<string>();
        }

        /// <summary>
        /// Cancels the pipeline.
        /// </summary>
        public void Cancel() => IsCancelled = true;

        /// <summary>
        /// Adds an error.
        /// </summary>
        public void AddError(string error) => Errors.Add(error);

        /// <summary>
        /// Adds a warning.
        /// </summary>
        public void AddWarning(string warning) => Warnings.Add(warning);

        /// <summary>
        /// Sets intermediate data.
        /// </summary>
        public void Set<T>(string key, T value) => Data[key] = value;

        /// <summary>
        /// Gets intermediate data.
        /// </summary>
        public T Get<T>(string key, T defaultValue = default) =>
            Data.TryGetValue(key, out var val) && val is T t ? t : defaultValue;
    }

    /// <summary>
    /// A geometry pipeline that executes a series of operations.
    /// </summary>
    public sealed class GeometryPipeline
    {
        private readonly List<IGeometryPipelineStage> _stages;
        private readonly List<Action<GeometryPipelineContext>> _beforeHandlers;
        private readonly List<Action<GeometryPipelineContext>> _afterHandlers;

        /// <summary>
        /// Gets the pipeline name.
        /// </summary>
        public string Name { get; private set; }

        /// <summary>
        /// Creates a new geometry pipeline.
        /// </summary>
        public GeometryPipeline(string name)
        {
            Name = name;
            _stages = new List<IGeometryPipelineStage>();
            _beforeHandlers = new List<Action<GeometryPipelineContext>>();
            _afterHandlers = new List<Action<GeometryPipelineContext>>();
        }

        /// <summary>
        /// Adds a pipeline stage.
        /// </summary>
        public GeometryPipeline AddStage(IGeometryPipelineStage stage)
        {
            if (stage != null)
                _stages.Add(stage);
            return this;
        }

        /// <summary>
        /// Adds an action as a stage.
        /// </summary>
        public GeometryPipeline AddStage(string name, Action<GeometryPipelineContext> action)
        {
            return AddStage(new ActionGeometryStage(name, action));
        }

        /// <summary>
        /// Adds a before handler.
        /// </summary>
        public GeometryPipeline OnBefore(Action<GeometryPipelineContext> handler)
        {
            if (handler != null)
                _beforeHandlers.Add(handler);
            return this;
        }

        /// <summary>
        /// Adds an after handler.
        /// </summary>
        public GeometryPipeline OnAfter(Action<GeometryPipelineContext> handler)
        {
            if (handler != null)
                _afterHandlers.Add(handler);
            return this;
        }

        /// <summary>
        /// Executes the pipeline.
        /// </summary>
        public BuilderResult<GeometryBase> Execute(GeometryBase input)
        {
            var context = new GeometryPipelineContext(input);
            var stopwatch = System.Diagnostics.Stopwatch.StartNew();

            try
            {
                // Run before handlers
                foreach (var handler in _beforeHandlers)
                {
                    // A before handler that cancels stops the remaining before handlers and skips
                    // all stages.
                    handler(context);
                    if (context.IsCancelled)
                        break;
                }

                // Execute stages
                if (!context.IsCancelled)
                {
                    foreach (var stage in _stages)
                    {
                        // Checked before each stage, so a stage that cancels prevents only the
                        // stages after it.
                        if (context.IsCancelled)
                            break;

                        try
                        {
                            // An error added through AddError does not stop the loop, so later
                            // stages still run. Creation stages therefore recheck their input type
                            // themselves.
                            stage.Execute(context);
                        }
                        catch (Exception ex)
                        {
                            // Only a thrown exception stops the remaining stages. It is recorded
                            // as an error rather than rethrown.
                            context.AddError($"Stage '{stage.Name}' failed: {ex.Message}");
                            break;
                        }
                    }
                }

                // Run after handlers
                foreach (var handler in _afterHandlers)
                {
                    // After handlers run even when cancelled or when errors were added, so they
                    // see the final context.
                    handler(context);
                }

                stopwatch.Stop();
                // Timing is recorded only on this path. An exception thrown by a before or after
                // handler goes to the outer catch and records none.
                MetricsCollector.Instance.RecordTiming(
                    $"blockbuilder.pipeline.{Name}.duration",
                    stopwatch.ElapsedMilliseconds);

                if (context.HasErrors)
                {
                    // All errors are joined in stage order. For a null input to ForPlanarSurface,
                    // the message is "Input geometry is null.; Input must be a curve.; Curve must
                    // be closed.; Curve must be planar."
                    return BuilderResult<GeometryBase>.Fail(
                        string.Join("; ", context.Errors),
                        "PIPELINE_001");
                }

                return BuilderResult<GeometryBase>.Ok(context.Output);
            }
            catch (Exception ex)
            {
                // Handler exceptions share the same code as stage errors, so callers cannot tell
                // them apart by code.
                return BuilderResult<GeometryBase>.Fail(ex.Message, "PIPELINE_001");
            }
        }
    }

    /// <summary>
    /// Action-based geometry pipeline stage.
    /// </summary>
    public sealed class ActionGeometryStage : IGeometryPipelineStage
    {
        private readonly Action<GeometryPipelineContext> _action;

        /// <summary>
        /// Gets the stage name.
        /// </summary>
        public string Name { get; private set; }

        /// <summary>
        /// Creates a new action-based stage.
        /// </summary>
        public ActionGeometryStage(string name, Action<GeometryPipelineContext> action)
        {
            Name = name;
            _action = action;
        }

        /// <summary>
        /// Executes the stage.
        /// </summary>
        public void Execute(GeometryPipelineContext context)
        {
            // A null action makes the stage a no-op.
            _action?.Invoke(context);
        }
    }

    /// <summary>
    /// Factory for common geometry pipeline stages.
    /// </summary>
    public static class GeometryStages
    {
        /// <summary>
        /// Creates a validation stage.
        /// </summary>
        public static IGeometryPipelineStage ValidateNotNull()
        {
            return new ActionGeometryStage("ValidateNotNull",
                ctx =>
                {
                    if (ctx.Input == null)
                    {
                        ctx.AddError("Input geometry is null.");
                    }
                });
        }

        /// <summary>
        /// Creates a curve validation stage.
        /// </summary>
        public static IGeometryPipelineStage ValidateCurve()
        {
            return new ActionGeometryStage("ValidateCurve",
                ctx =>
                {
                    if (!(ctx.Input is Curve))
                    {
                        ctx.AddError("Input must be a curve.");
                    }
                });
        }

        /// <summary>
        /// Creates a closed curve validation stage.
        /// </summary>
        public static IGeometryPipelineStage ValidateClosedCurve()
        {
            return new ActionGeometryStage("ValidateClosedCurve",
                ctx =>
                {
                    // A non-curve input also reports "Curve must be closed.", adding to the
                    // message from ValidateCurve.
                    var curve = ctx.Input as Curve;
                    if (curve == null || !curve.IsClosed)
                    {
                        ctx.AddError("Curve must be closed.");
                    }
                });
        }

        /// <summary>
        /// Creates a planar curve validation stage.
        /// </summary>
        public static IGeometryPipelineStage ValidatePlanarCurve()
        {
            return new ActionGeometryStage("ValidatePlanarCurve",
                ctx =>
                {
                    var curve = ctx.Input as Curve;
                    if (curve == null || !curve.IsPlanar())
                    {
                        ctx.AddError("Curve must be planar.");
                    }
                });
        }

        /// <summary>
        /// Creates a planar surface from a curve.
        /// </summary>
        public static IGeometryPipelineStage CreatePlanarSurface()
        {
            return new ActionGeometryStage("CreatePlanarSurface",
                ctx =>
                {
                    // Non-curve input is skipped silently here, because the validation stages have
                    // already added the error.
                    if (ctx.Input is Curve curve)
                    {
                        var breps = Brep.CreatePlanarBreps(curve);
                        if (breps != null && breps.Length > 0)
                        {
                            // Only the first planar brep is kept. Any further breps the curve
                            // produces are discarded.
                            ctx.Output = breps[0];
                        }
                        else
                        {
                            ctx.AddError("Failed to create planar surface.");
                        }
                    }
                });
        }

        /// <summary>
        /// Creates a revolved surface.
        /// </summary>
        public static IGeometryPipelineStage CreateRevolvedSurface(Line axis)
        {
            return new ActionGeometryStage("CreateRevolvedSurface",
                ctx =>
                {
                    if (ctx.Input is Curve curve)
                    {
                        // Revolves a full turn, 0 to 2π radians.
                        var srf = RevSurface.Create(curve, axis, 0.0, Math.PI * 2.0);
                        if (srf != null)
                        {
                            ctx.Output = srf.ToBrep();
                        }
                        else
                        {
                            ctx.AddError("Failed to create revolved surface.");
                        }
                    }
                });
        }

        /// <summary>
        /// Creates a stage that caps planar holes.
        /// </summary>
        public static IGeometryPipelineStage CapPlanarHoles()
        {
            return new ActionGeometryStage("CapPlanarHoles",
                ctx =>
                {
                    // Prefers Output so that it caps the surface produced by an earlier stage,
                    // such as the revolved brep.
                    var brep = ctx.Output as Brep ?? ctx.Input as Brep;
                    if (brep != null)
                    {
                        // Uses 0.001 when no document is active, independent of the model's units.
                        var tol = Rhino.RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 0.001;
                        var capped = brep.CapPlanarHoles(tol);
                        if (capped != null)
                        {
                            ctx.Output = capped;
                        }
                        else
                        {
                            // Only a warning, so the pipeline still succeeds and returns the
                            // uncapped brep.
                            ctx.AddWarning("Could not cap all planar holes.");
                        }
                    }
                });
        }

        /// <summary>
        /// Creates a mirror transformation.
        /// </summary>
        public static IGeometryPipelineStage Mirror(Plane plane)
        {
            return new ActionGeometryStage("Mirror",
                ctx =>
                {
                    // Output begins as Input, so Input is used only when a stage has set Output to
                    // null.
                    var geo = ctx.Output ?? ctx.Input;
                    if (geo != null)
                    {
                        // Transforms a duplicate, so the caller's input geometry is never
                        // modified.
                        var mirrored = geo.Duplicate();
                        mirrored.Transform(Transform.Mirror(plane));
                        ctx.Output = mirrored;
                    }
                });
        }

        /// <summary>
        /// Creates a rotation transformation.
        /// </summary>
        public static IGeometryPipelineStage Rotate(double angle, Line axis)
        {
            return new ActionGeometryStage("Rotate",
                ctx =>
                {
                    var geo = ctx.Output ?? ctx.Input;
                    if (geo != null)
                    {
                        // The rotation axis runs From to To, so swapping the endpoints reverses
                        // the direction of rotation.
                        var dir = axis.To - axis.From;
                        var rotated = geo.Duplicate();
                        // The angle is in radians, for example Math.PI / 2 for a quarter turn.
                        rotated.Transform(Transform.Rotation(angle, dir, axis.From));
                        ctx.Output = rotated;
                    }
                });
        }

        /// <summary>
        /// Creates a translation transformation.
        /// </summary>
        public static IGeometryPipelineStage Translate(Vector3d translation)
        {
            return new ActionGeometryStage("Translate",
                ctx =>
                {
                    var geo = ctx.Output ?? ctx.Input;
                    if (geo != null)
                    {
                        var translated = geo.Duplicate();
                        translated.Transform(Transform.Translation(translation));
                        ctx.Output = translated;
                    }
                });
        }

        /// <summary>
        /// Creates a scale transformation.
        /// </summary>
        public static IGeometryPipelineStage Scale(Point3d center, double factor)
        {
            return new ActionGeometryStage("Scale",
                ctx =>
                {
                    var geo = ctx.Output ?? ctx.Input;
                    if (geo != null)
                    {
                        var scaled = geo.Duplicate();
                        scaled.Transform(Transform.Scale(center, factor));
                        ctx.Output = scaled;
                    }
                });
        }
    }

    /// <summary>
    /// Factory for common geometry pipelines.
    /// </summary>
    public static class GeometryPipelines
    {
        /// <summary>
        /// Creates a pipeline for planar surface creation.
        /// </summary>
        public static GeometryPipeline ForPlanarSurface()
        {
            return new GeometryPipeline("PlanarSurface")
                .AddStage(GeometryStages.ValidateNotNull())
                .AddStage(GeometryStages.ValidateCurve())
                .AddStage(GeometryStages.ValidateClosedCurve())
                .AddStage(GeometryStages.ValidatePlanarCurve())
                .AddStage(GeometryStages.CreatePlanarSurface());
        }

        /// <summary>
        /// Creates a pipeline for revolved surface creation.
        /// </summary>
        public static GeometryPipeline ForRevolvedSurface(Line axis)
        {
            return new GeometryPipeline("RevolvedSurface")
                .AddStage(GeometryStages.ValidateNotNull())
                .AddStage(GeometryStages.ValidateCurve())
                .AddStage(GeometryStages.CreateRevolvedSurface(axis));
        }

        /// <summary>
        /// Creates a pipeline for capped revolved surface creation.
        /// </summary>
        public static GeometryPipeline ForCappedRevolvedSurface(Line axis)
        {
            return new GeometryPipeline("CappedRevolvedSurface")
                .AddStage(GeometryStages.ValidateNotNull())
                .AddStage(GeometryStages.ValidateCurve())
                .AddStage(GeometryStages.CreateRevolvedSurface(axis))
                .AddStage(GeometryStages.CapPlanarHoles());
        }

        /// <summary>
        /// Creates a mirror pipeline.
        /// </summary>
        public static GeometryPipeline ForMirror(Plane plane)
        {
            return new GeometryPipeline("Mirror")
                .AddStage(GeometryStages.ValidateNotNull())
                .AddStage(GeometryStages.Mirror(plane));
        }

        /// <summary>
        /// Creates a pipeline for polar array.
        /// </summary>
        public static GeometryPipeline ForArrayPolar(double angle, Line axis)
        {
            // Yields one rotated copy of the input per execution.
            return new GeometryPipeline("ArrayPolar")
                .AddStage(GeometryStages.ValidateNotNull())
                .AddStage(GeometryStages.Rotate(angle, axis));
        }
    }
}
