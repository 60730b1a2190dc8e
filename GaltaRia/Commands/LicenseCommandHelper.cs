using System;
using Rhino;

namespace GaltaRia.Commands
{
    /// <summary>
    /// Helper for license/product-management commands that require internet.
    /// Provides a standardized "OFFLINE" banner and ping-based connectivity check.
    /// </summary>
    public static class LicenseCommandHelper
    {
        /// <summary>
        /// Returns true if the user has internet. Prints the offline banner & returns false otherwise.
        /// </summary>
        public static bool CheckInternetConnection(string operation)
        {
            // The banner is printed here, so callers only need to check the result.
            if (!IsInternetAvailable())
            {
                RhinoApp.WriteLine("+--------------------------------------------------+");
                RhinoApp.WriteLine("|  NO INTERNET CONNECTION                         |");
                RhinoApp.WriteLine("+--------------------------------------------------+");
                RhinoApp.WriteLine($"  {operation} requires internet.");
                RhinoApp.WriteLine("  Please check your connection and try again.");
                RhinoApp.WriteLine("+--------------------------------------------------+");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Quick ping test against Cloudflare, Google, and OpenDNS.
        /// </summary>
        public static bool IsInternetAvailable()
        {
            try
            {
                // With no network interface up, this returns before any ping is sent.
                if (!System.Net.NetworkInformation.NetworkInterface.GetIsNetworkAvailable())
                    return false;

                using var ping = new System.Net.NetworkInformation.Ping();
                // Hosts are tried in order, and the first successful reply ends the check.
                var hosts = global::LicenceManager.LicenceSettings.PingHosts("8.8.8.8", "1.1.1.1", "208.67.222.222");
                foreach (var host in hosts)
                {
                    try
                    {
                        // Each host may wait up to 2000 ms, so a fully offline check waits about
                        // that long per host.
                        var reply = ping.Send(host, 2000);
                        if (reply?.Status == System.Net.NetworkInformation.IPStatus.Success)
                            return true;
                    }
                    catch { }
                }
                return false;
            }
            catch
            {
                // Any failure here counts as offline rather than being passed to the caller.
                return false;
            }
        }

        /// <summary>
        /// Shows the standardized "OK" banner.
        /// </summary>
        public static void ShowSuccess(string title, string? message = null)
        {
            RhinoApp.WriteLine("+--------------------------------------------------+");
            // Padding to 49 puts the closing bar at column 50. Titles over 43 characters push it
            // further right.
            RhinoApp.WriteLine($"|  OK {title.ToUpperInvariant()}".PadRight(49) + "|");
            RhinoApp.WriteLine("+--------------------------------------------------+");
            if (!string.IsNullOrEmpty(message)) RhinoApp.WriteLine(message);
        }

        /// <summary>
        /// Show an error after a failed operation.
        /// </summary>
        public static void ShowError(string operation, string error)
        {
            RhinoApp.WriteLine($"{operation} failed: {error}");
        }
    }
}
