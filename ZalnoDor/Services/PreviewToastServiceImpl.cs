/*
 * Holds one toast at a time, with its expiry time, behind the shared Instance. Show replaces the
 * current message, and GetMessageIfActive hands it out only until it expires. Both take the same
 * lock, so a reader never sees a message paired with another message's expiry.
 */
using System;
using System.Drawing;
using ZalnoDor.Contracts;

namespace ZalnoDor.Services
{
    /// <summary>Holds the current toast until its time runs out; the preview draws it while active.</summary>
    public sealed class PreviewToastServiceImpl : IToastService
    {
        public static PreviewToastServiceImpl Instance { get; } = new PreviewToastServiceImpl();

        private readonly object _sync = new object();
        private IToastInfo _current;
        private DateTime _expiresUtc;

        private PreviewToastServiceImpl()
        {
        }

        public void Show(string message, double seconds, Color? color)
        {
            lock (_sync)
            {
                // A null message becomes empty text and a null color becomes white.
                _current = new ToastInfoImpl(message ?? string.Empty, color ?? Color.White);
                // Zero or negative seconds give a toast that is already expired when read.
                _expiresUtc = DateTime.UtcNow.AddSeconds(seconds);
            }
        }

        public IToastInfo GetMessageIfActive()
        {
            lock (_sync)
            {
                // An expired toast is not cleared; it stays stored but returns null until the next
                // Show.
                return _current != null && DateTime.UtcNow < _expiresUtc ? _current : null;
            }
        }
    }
}
