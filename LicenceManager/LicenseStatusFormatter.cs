/*
 * Turns licence statuses, remaining days and expiry dates into short labels and bordered text
 * lines for a text display. Each operation lives in one private Core method, and both the public
 * static members and the explicit ILicenseStatusFormatter members forward to it. Callers can
 * therefore use the class statically or through the interface via the single Instance.
 */
using System;

namespace LicenceManager
{
    public sealed class LicenseStatusFormatter : ILicenseStatusFormatter
    {
        /// <summary>
        /// Lazy delays construction until Instance is first read, and in its default mode it builds
        /// only one instance even when threads race. The private constructor means no other
        /// instance can be made.
        /// </summary>
        private static readonly Lazy<LicenseStatusFormatter> s_instance = new Lazy<LicenseStatusFormatter>(() => new LicenseStatusFormatter());

        public static LicenseStatusFormatter Instance => s_instance.Value;

        private LicenseStatusFormatter()
        {
        }

        /// <summary>
        /// Explicit implementations keep the interface members off the class surface, so the static
        /// methods below can use the same names.
        /// </summary>
        string ILicenseStatusFormatter.GetStatusIcon(LicenceStatus status) => GetStatusIconCore(status);
        string ILicenseStatusFormatter.GetStatusText(LicenceStatus status) => GetStatusTextCore(status);
        string ILicenseStatusFormatter.GetDaysInfo(string productId, LicenceStatus status, Func<string, int?> getDaysRemaining) => GetDaysInfoCore(productId, status, getDaysRemaining);
        string ILicenseStatusFormatter.FormatExpiryDate(DateTime? expiry) => FormatExpiryDateCore(expiry);
        string ILicenseStatusFormatter.Separator => SeparatorCore;
        string ILicenseStatusFormatter.FormatLine(string content, int width) => FormatLineCore(content, width);

        public static string GetStatusIcon(LicenceStatus status) => GetStatusIconCore(status);
        public static string GetStatusText(LicenceStatus status) => GetStatusTextCore(status);
        public static string GetDaysInfo(string productId, LicenceStatus status, Func<string, int?> getDaysRemaining) => GetDaysInfoCore(productId, status, getDaysRemaining);
        public static string FormatExpiryDate(DateTime? expiry) => FormatExpiryDateCore(expiry);
        public static string Separator => SeparatorCore;
        public static string FormatLine(string content, int width = 46) => FormatLineCore(content, width);

        private static string GetStatusIconCore(LicenceStatus status)
        {
            // Expired and revoked states share "[X]" and the integrity failures share "[!]"; any
            // other value, including NotRegistered, falls through to "[-]".
            return status switch
            {
                LicenceStatus.Licensed => "[OK]",
                LicenceStatus.Trial => "[T]",
                LicenceStatus.TrialExpired or LicenceStatus.LicenceExpired or LicenceStatus.Revoked => "[X]",
                LicenceStatus.ClockTampered or LicenceStatus.MachineIdMismatch => "[!]",
                _ => "[-]"
            };
        }

        private static string GetStatusTextCore(LicenceStatus status)
        {
            return status switch
            {
                LicenceStatus.Licensed => "Licensed",
                LicenceStatus.Trial => "Trial",
                LicenceStatus.TrialExpired => "Trial Expired",
                LicenceStatus.LicenceExpired => "Expired",
                LicenceStatus.Revoked => "Revoked",
                LicenceStatus.MachineIdMismatch => "ID Mismatch",
                LicenceStatus.ClockTampered => "Tampered",
                _ => "Not Registered"
            };
        }

        private static string GetDaysInfoCore(string productId, LicenceStatus status, Func<string, int?> getDaysRemaining)
        {
            // The delegate is only called for Trial or Licensed. For example, Trial with 12 gives
            // " (12d)", Licensed with null gives " (perm)", and Trial with null or any status with
            // 0 gives an empty string. The leading space lets the result be appended directly to
            // the status text.
            if (status == LicenceStatus.Trial || status == LicenceStatus.Licensed)
            {
                int? days = getDaysRemaining(productId);
                if (days.HasValue && days.Value > 0)
                {
                    return $" ({days.Value}d)";
                }
                else if (!days.HasValue && status == LicenceStatus.Licensed)
                {
                    return " (perm)";
                }
            }
            return string.Empty;
        }

        private static string FormatExpiryDateCore(DateTime? expiry)
        {
            if (!expiry.HasValue) return "Permanent";
            // Compares against UtcNow, so a past expiry gets an "Expired " prefix before its
            // yyyy-MM-dd date, and a future one shows the date alone.
            return expiry.Value < DateTime.UtcNow
                ? $"Expired {expiry.Value:yyyy-MM-dd}"
                : $"{expiry.Value:yyyy-MM-dd}";
        }

        private static string SeparatorCore => "+--------------------------------------------------+";

        private static string FormatLineCore(string content, int width = 46)
        {
            // PadRight only pads, so content longer than width stays whole and the line grows past
            // the usual width.
            return $"|  {content.PadRight(width)} |";
        }
    }
}
