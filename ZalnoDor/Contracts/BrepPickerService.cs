/*
 * Exposes the static BrepPicker through one lazily created shared object that implements
 * IBrepPickerService and forwards each call unchanged.
 */
using System;
using System.Threading;
using Rhino;
using Rhino.DocObjects;
using ZalnoDor.Core;
using ZalnoDor.Services;

namespace ZalnoDor.Contracts
{
    /// <summary>
    /// Singleton implementation of IBrepPickerService that wraps the static BrepPicker class.
    /// </summary>
    public sealed class BrepPickerServiceImpl : IBrepPickerService
    {
        private static readonly Lazy<BrepPickerServiceImpl> _instance =
            new Lazy<BrepPickerServiceImpl>(() => new BrepPickerServiceImpl(), System.Threading.LazyThreadSafetyMode.ExecutionAndPublication);

        public static BrepPickerServiceImpl Instance => _instance.Value;

        private BrepPickerServiceImpl()
        {
        }

        /// <summary>
        /// When callers omit the token, the default is CancellationToken.None, which never requests
        /// cancellation.
        /// </summary>
        public Result<ObjRef> GetBrep(RhinoDoc doc, string prompt, CancellationToken cancellationToken = default)
        {
            return ZalnoDor.Services.BrepPicker.GetBrep(doc, prompt, cancellationToken);
        }
    }
}
