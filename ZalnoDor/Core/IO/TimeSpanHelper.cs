using System;

namespace ZalnoDor.Core.IO
{
    public static class TimeSpanHelper
    {
        /// <summary>
        /// Hours (not wrapped at 24), minutes and seconds: "27:04:09".
        /// </summary>
        public static string FormatDuration(TimeSpan duration)
        {
            // Hours are truncated, not rounded: 27.07 h prints 27. From 100 hours on, the hours
            // field has three digits.
            return $"{(int)duration.TotalHours:00}:{duration:mm\\:ss}";
        }
    }
}
