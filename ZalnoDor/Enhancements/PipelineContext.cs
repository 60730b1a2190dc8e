/*
 * Per-run state for a pipeline over an input of type T: the immutable input, a string-keyed data
 * map, accumulated error messages and a cancellation flag. Cancellation and errors are
 * independent, so adding an error does not cancel the run and cancelling adds no error.
 */
using System.Collections.Generic;

namespace ZalnoDor.Enhancements
{
    /// <summary>
    /// Context object passed through pipeline stages.
    /// </summary>
    public sealed class PipelineContext<T>
    {
        public T Input { get; }
        public Dictionary<string, object> Data { get; }
        public List<string> Errors { get; }
        public bool IsCancelled { get; private set; }
        public bool HasErrors => Errors.Count > 0;

        public PipelineContext(T input)
        {
            Input = input;
            Data = new Dictionary<string, object>();
            Errors = new List<string>();
        }

        public void Cancel()
        {
            IsCancelled = true;
        }

        public void AddError(string error)
        {
            Errors.Add(error);
        }

        public void Set(string key, object value)
        {
            // Overwrites any earlier value stored under the key.
            Data[key] = value;
        }

        public TValue Get<TValue>(string key, TValue defaultValue = default(TValue))
        {
            // Falls back to defaultValue when the key is missing, the stored value is null, or its
            // runtime type does not match. For example, a boxed int 5 read with Get<long> returns
            // the default, not 5.
            if (Data.TryGetValue(key, out var value) && value is TValue typed)
                return typed;
            return defaultValue;
        }
    }
}
