/*
 * Formats a DateTime as locale-independent text without milliseconds or time-zone information.
 */
using System;
using System.Globalization;

namespace ZalnoDor.Core.IO
{
    public static class ParsingHelper
    {
        public static string FormatDateTime(DateTime value)
        {
            return value.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
        }
    }
}
