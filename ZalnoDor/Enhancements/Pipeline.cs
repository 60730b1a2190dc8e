/*
 * Runs one input through an ordered list of stages that share a single PipelineContext, with
 * before, after and error hooks added fluently. Execute calls the before handlers, then the stages
 * in the order they were added, then the after handlers. It then records the duration with
 * MetricsCollector and turns any errors on the context into a failed Result. Cancelling the
 * context stops the remaining before handlers and stages, but the after handlers still run.
 * PipelineBuilder only wraps the constructor.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace ZalnoDor.Enhancements
{
    /// <summary>
    /// Pipeline stage interface
    /// </summary>
    public interface IPipelineStage<T>
    {
        string Name { get; }
        void Execute(PipelineContext<T> context);
    }

    /// <summary>
    /// Pipeline executor with stage chaining
    /// </summary>
    public sealed class Pipeline<T>
    {
        public string Name { get; private set; }
        private readonly List<IPipelineStage<T>> _stages;
        private readonly List<Action<PipelineContext<T>>> _beforeHandlers;
        private readonly List<Action<PipelineContext<T>>> _afterHandlers;
        private readonly List<Action<PipelineContext<T>, Exception>> _errorHandlers;

        public Pipeline(string name)
        {
            Name = name;
            _stages = new List<IPipelineStage<T>>();
            _beforeHandlers = new List<Action<PipelineContext<T>>>();
            _afterHandlers = new List<Action<PipelineContext<T>>>();
            _errorHandlers = new List<Action<PipelineContext<T>, Exception>>();
        }

        public Pipeline<T> AddStage(IPipelineStage<T> stage)
        {
            // A null stage is ignored without error, and stages run in the order they were added.
            if (stage != null) _stages.Add(stage);
            return this;
        }

        public Pipeline<T> AddStage(string name, Action<PipelineContext<T>> action)
        {
            // Wraps the delegate in an ActionStage; a null action gives a stage that does nothing
            // when executed.
            return AddStage(new ActionStage<T>(name, action));
        }

        public Pipeline<T> OnBefore(Action<PipelineContext<T>> handler)
        {
            if (handler != null) _beforeHandlers.Add(handler);
            return this;
        }

        public Pipeline<T> OnAfter(Action<PipelineContext<T>> handler)
        {
            if (handler != null) _afterHandlers.Add(handler);
            return this;
        }

        public Pipeline<T> OnError(Action<PipelineContext<T>, Exception> handler)
        {
            if (handler != null) _errorHandlers.Add(handler);
            return this;
        }

        public Core.Result<PipelineContext<T>> Execute(T input)
        {
            // A new context is made for each call, so repeated Execute calls share no errors or
            // cancellation state.
            var context = new PipelineContext<T>(input);
            var sw = Stopwatch.StartNew();

            try
            {
                // Before handlers
                foreach (var handler in _beforeHandlers)
                {
                    handler(context);
                    // A before handler that cancels stops the rest of the before handlers and
                    // skips every stage.
                    if (context.IsCancelled) break;
                }

                if (!context.IsCancelled)
                {
                    // Execute stages
                    foreach (var stage in _stages)
                    {
                        // Checked before each stage, so a stage can cancel the stages that follow
                        // it.
                        if (context.IsCancelled) break;
                        try
                        {
                            stage.Execute(context);
                        }
                        catch (Exception ex)
                        {
                            context.AddError($"Stage '{stage.Name}' failed: {ex.Message}");
                            HandleError(context, ex);
                            // The pipeline stops at the first stage that throws, and later stages
                            // never run; the after handlers below still do.
                            break;
                        }
                    }
                }

                // After handlers
                foreach (var handler in _afterHandlers)
                {
                    // Runs even after a cancel or a failed stage. An exception thrown here jumps
                    // to the outer catch, which skips the timing metric and the remaining after
                    // handlers.
                    handler(context);
                }

                sw.Stop();
                // The metric key embeds the pipeline name; for example, a pipeline named Import
                // records pipeline.Import.duration. The key is recorded whether or not a stage
                // failed.
                MetricsCollector.Instance.RecordTiming($"pipeline.{Name}.duration", sw.ElapsedMilliseconds);

                // Errors that stages add themselves, not only errors from the catch above, make
                // the whole run fail. Their messages are joined with "; ".
                if (context.HasErrors)
                {
                    return Core.Result<PipelineContext<T>>.Fail(string.Join("; ", context.Errors));
                }

                return Core.Result<PipelineContext<T>>.Ok(context);
            }
            catch (Exception ex)
            {
                // Exceptions thrown by before or after handlers land here. The error handlers
                // receive the context, but the caller gets only the exception message.
                HandleError(context, ex);
                return Core.Result<PipelineContext<T>>.Fail(ex.Message);
            }
        }

        private void HandleError(PipelineContext<T> context, Exception ex)
        {
            foreach (var handler in _errorHandlers)
            {
                // Each error handler is isolated, so one that throws neither stops the others nor
                // replaces the original exception.
                try { handler(context, ex); } catch { }
            }
        }
    }

    /// <summary>
    /// Action-based stage implementation
    /// </summary>
    internal sealed class ActionStage<T> : IPipelineStage<T>
    {
        private readonly Action<PipelineContext<T>> _action;

        public string Name { get; private set; }

        public ActionStage(string name, Action<PipelineContext<T>> action)
        {
            Name = name;
            _action = action;
        }

        public void Execute(PipelineContext<T> context)
        {
            _action?.Invoke(context);
        }
    }

    /// <summary>
    /// Pre and Post processing pipeline builder
    /// </summary>
    public static class PipelineBuilder
    {
        public static Pipeline<T> Create<T>(string name)
        {
            return new Pipeline<T>(name);
        }
    }
}
