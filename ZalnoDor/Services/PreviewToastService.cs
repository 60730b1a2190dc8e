using System.Drawing;
using ZalnoDor.Contracts;

namespace ZalnoDor.Services
{
    /// <summary>
    /// Toast message info for drawing in preview.
    /// </summary>
    public sealed class ToastInfoImpl : IToastInfo
    {
        public string Message { get; }
        public Color Color { get; }

        /// <summary>
        /// Message and color are fixed at construction.
        /// </summary>
        public ToastInfoImpl(string message, Color color)
        {
            Message = message;
            Color = color;
        }
    }

    /// <summary>
    /// Manages a shared toast overlay system for preview dialogs.
    /// Shows toast messages in the top-left corner with color that can be changed dynamically.
    /// </summary>
    public static class PreviewToastService
    {
        // Use the shared toast service instance
        public static IToastService Service => PreviewToastServiceImpl.Instance;


        /// <summary>
        /// Shows a toast message that displays in the top-left corner of the Rhino viewport.
        /// </summary>
        /// <param name="message">Message text to display</param>
        /// <param name="seconds">How long to show the message (default 4.5s)</param>
        /// <param name="color">Optional color override (Red for errors)</param>
        public static void Show(string message, double seconds = 4.5, Color? color = null)
        {
            // Forwards to the shared instance, so every caller feeds the same overlay.
            PreviewToastServiceImpl.Instance.Show(message, seconds, color);
        }


        /// <summary>
        /// Gets display info for preview editing. Returns the message and color to display.
        /// </summary>
        public static ToastInfo GetMessageIfActive()
        {
            // Returns null when no toast is active. Otherwise the message and color are copied
            // into this class's own ToastInfo type.
            var info = PreviewToastServiceImpl.Instance.GetMessageIfActive();
            if (info == null)
                return null;
            
            return new ToastInfo(info.Message, info.Color);
        }

        /// <summary>
        /// Current toast message and color.
        /// </summary>
        public sealed class ToastInfo
        {
            /// <summary>
            /// The setters are private, so callers cannot change a returned ToastInfo. It holds the
            /// toast as it was when read.
            /// </summary>
            public string Message { get; private set; }
            public Color Color { get; private set; }

            public ToastInfo(string message, Color color)
            {
                Message = message;
                Color = color;
            }
        }
    }
}
