using System;
using LicenceManager;
using ZalnoDor.Enhancements;
using Rhino;
using Rhino.Commands;
using System.Reflection;
using Rhino.Display;
using Rhino.Geometry;
using Rhino.Input.Custom;
using System.Collections.Generic;
using System.Linq;
using System.Runtime;
using System.Windows.Forms;
using Rhino.Input;
using Rhino.DocObjects;

namespace GaltaRia.Commands
{
  /// <summary>
  /// Base class for commands that require license validation.
  /// Checks license before executing the command.
  /// Trial commands are allowed with warning.
  /// </summary>
  public abstract class LicensedCommand : Command
  {
    /// <summary>
    /// Product ID for the Ten product hub.
    /// </summary>
    public const string HubProductId = "TEN";

    /// <summary>
    /// Executes the command after license validation.
    /// </summary>
    protected abstract Result ExecuteCommand(RhinoDoc doc, RunMode mode);

    /// <summary>
    /// Metrics collector for performance and usage tracking.
    /// Accessible from derived commands for easy metrics integration.
    /// </summary>
    protected static MetricsCollector Metrics => MetricsCollector.Instance;

    /// <summary>
    /// Gets the product ID used for license validation.
    /// Override in derived classes for product-specific validation.
    /// Default is "TEN" (unified product license).
    /// </summary>
    protected virtual string ProductId => HubProductId;

    /// <summary>
    /// Gets whether this command requires a valid license.
    /// Override to false for free/utility commands.
    /// </summary>
    protected virtual bool RequiresLicense => true;

    /// <summary>
    /// Gets whether to show trial warning messages.
    /// </summary>
    protected virtual bool ShowTrialWarning => true;

    /// <summary>
    /// Gets the minimum license status required to run this command.
    /// Default allows trial, warns at end.
    /// </summary>
    protected virtual LicenceStatus MinimumLicenseStatus => LicenceStatus.Trial;

    /// <summary>
    /// Order matters: plugin presence first, then the license check, then the trial warning, then
    /// the command body. Any non-Success validation result is returned unchanged, so the body never
    /// runs after Cancel.
    /// </summary>
    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
      var plugin = GaltaRiaPlugIn.InstanceOrNull;
      if (plugin == null)
      {
        RhinoApp.WriteLine("GaltaRia plugin not loaded.");
        return Result.Failure;
      }

      // Check license if required
      if (RequiresLicense && ProductId != HubProductId)
      {
        // Reached only when RequiresLicense is true and ProductId is overridden. Commands that
        // keep the default "TEN" never validate and never see a trial warning.
        var licenseResult = ValidateLicense(plugin, ProductId);
        if (licenseResult != Result.Success)
          return licenseResult;

        // Show trial warning
        string productName = GetProductName(ProductId);
        // Runs only after validation passed, so expired, revoked or unregistered products never
        // get here.
        if (ShowTrialWarning && plugin.IsProductTrial(ProductId))
        {
          // A missing day count becomes 0, which falls inside the warning window and prints
          // "expires in 0 day(s)".
          int days = plugin.GetProductDaysRemaining(ProductId).GetValueOrDefault();
          // The threshold is inclusive: 7 days remaining warns, 8 does not.
          if (days <= 7) // Warn when approaching expiry
          {
            RhinoApp.WriteLine($"[{productName}] Trial expires in {days} day(s). Run Ten_ProductLicense to purchase.");
          }
        }
      }

      return ExecuteCommand(doc, mode);
    }

    /// <summary>
    /// Gets the display name for a product ID.
    /// </summary>
    private string GetProductName(string productId)
    {
      var product = LicenceManager.ProductRegistry.Instance.GetProduct(productId);
      // Falls back to the raw ID, e.g. "BOS", when the registry has no entry for it.
      return product?.ProductName ?? productId;
    }

    /// <summary>
    /// Validates license status and shows user-friendly messages.
    /// Uses per-product license validation.
    /// </summary>
    private Result ValidateLicense(GaltaRiaPlugIn plugin, string productId)
    {
      var licenseStatus = plugin.GetProductLicenseStatus(productId);
      string productName = GetProductName(productId);

      // Only FullLicense and Trial can return Success. Every other status, including values not
      // listed here via default, cancels.
      switch (licenseStatus)
      {
        case LicenceStatus.FullLicense:
          return Result.Success;

        case LicenceStatus.Trial:
          // MinimumLicenseStatus is only compared with FullLicense, so any other value lets a
          // trial through.
          if (MinimumLicenseStatus == LicenceStatus.FullLicense)
          {
            RhinoApp.WriteLine($"[{productName}] This feature requires a full license.");
            RhinoApp.WriteLine("Run Ten_ProductLicense to activate your license.");
            return Result.Cancel;
          }
          return Result.Success;

        case LicenceStatus.TrialExpired:
          RhinoApp.WriteLine($"[{productName}] Your trial has expired.");
          RhinoApp.WriteLine("Run Ten_ProductLicense to purchase and activate a license.");
          // ShowLicenseInfo is called only for the trial-expired, expired and revoked cases.
          ShowLicenseInfo(plugin, productId);
          return Result.Cancel;

        case LicenceStatus.Expired:
          RhinoApp.WriteLine($"[{productName}] Your license has expired.");
          RhinoApp.WriteLine("Please renew your license at https://vendor.example/renew");
          ShowLicenseInfo(plugin, productId);
          return Result.Cancel;

        case LicenceStatus.Revoked:
          RhinoApp.WriteLine($"[{productName}] License has been revoked.");
          RhinoApp.WriteLine("Please contact support@vendor.example for assistance.");
          ShowLicenseInfo(plugin, productId);
          return Result.Cancel;

        case LicenceStatus.WrongMachine:
          RhinoApp.WriteLine($"[{productName}] License is registered to a different machine.");
          RhinoApp.WriteLine("Run Ten_ProductLicense to view your Machine ID for transfer.");
          return Result.Cancel;

        case LicenceStatus.TrustViolated:
          RhinoApp.WriteLine($"[{productName}] System clock manipulation detected.");
          RhinoApp.WriteLine("Please synchronize your system time and try again.");
          return Result.Cancel;

        case LicenceStatus.NotRegistered:
        default:
          RhinoApp.WriteLine($"[{productName}] Product not registered.");
          RhinoApp.WriteLine("Run Ten_ProductLicense to start a trial or enter a license key.");
          return Result.Cancel;
      }
    }

    /// <summary>
    /// Shows license information to the user (simplified per-product display).
    /// </summary>
    private void ShowLicenseInfo(GaltaRiaPlugIn plugin, string productId)
    {
      RhinoApp.WriteLine("  Machine ID: " + plugin.MachineId);
      var expiryDate = plugin.GetProductExpiryDate(productId);
      // When no expiry date is stored, only the machine ID is printed. The label reads "Expired"
      // for every caller.
      if (expiryDate.HasValue)
      {
        RhinoApp.WriteLine($"  Expired: {expiryDate.Value:yyyy-MM-dd}");
      }
    }
  }

  /// <summary>
  /// Base class for commands that do not require license validation.
  /// Can be used for informational or utility commands.
  /// </summary>
  public abstract class UnlicensedCommand : Command
  {
    /// <summary>
    /// Executes the command without license check.
    /// </summary>
    protected abstract Result ExecuteCommand(RhinoDoc doc, RunMode mode);

    /// <summary>
    /// Runs no plugin or license check, so derived commands execute even when the plugin instance
    /// is null.
    /// </summary>
    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
      return ExecuteCommand(doc, mode);
    }
  }

  /// <summary>
  /// About command - displays product information.
  /// No license required - always executes.
  /// </summary>
  public sealed class Ten_AboutCommand : UnlicensedCommand
  {
    public override string EnglishName => "Ten_About";

    protected override Result ExecuteCommand(RhinoDoc doc, RunMode mode)
    {
      // Plugin may be null here. The product and version text still prints; only the license lines
      // are skipped.
      var plugin = GaltaRiaPlugIn.InstanceOrNull;
      string version = GaltaRiaPlugIn.ProductVersion;
      string buildDate = GetBuildDate();

      RhinoApp.WriteLine("");
      RhinoApp.WriteLine("GALTARIA");
      RhinoApp.WriteLine("Professional Block Building & Placement Tools");
      RhinoApp.WriteLine("for Rhinoceros 3D");
      RhinoApp.WriteLine("");
      RhinoApp.WriteLine($"Version:   {version}");
      RhinoApp.WriteLine($"Build:     {buildDate}");
      RhinoApp.WriteLine($"Platform:  {System.Environment.OSVersion.Platform} ({(System.Environment.Is64BitProcess ? "64-bit" : "32-bit")})");
      RhinoApp.WriteLine($"Rhino:     {RhinoApp.Version}");
      RhinoApp.WriteLine("");
      RhinoApp.WriteLine("Included Commands:");
      RhinoApp.WriteLine("  Block Building:");
      RhinoApp.WriteLine("    - Ten_BlockBuilder    : Block Builder panel");
      RhinoApp.WriteLine("  Block Placement:");
      RhinoApp.WriteLine("    - Ten_OrientOnSrf     : Orient blocks on surfaces");
      RhinoApp.WriteLine("    - Ten_FreeOrient      : Free block orientation (no license)");
      RhinoApp.WriteLine("    - Ten_FreeLibraryFolder : Set block library folder (free)");
      RhinoApp.WriteLine("  License Management:");
      RhinoApp.WriteLine("    - Ten_ProductLicense  : Manage licenses for BBD/BOS");
      RhinoApp.WriteLine("    - Ten_About           : This information");
      RhinoApp.WriteLine("");
      RhinoApp.WriteLine("Support & Contact:");
      RhinoApp.WriteLine("  Website: https://vendor.example");
      RhinoApp.WriteLine("  Email:   support@vendor.example");
      RhinoApp.WriteLine("  Sales:   sales@vendor.example");
      RhinoApp.WriteLine("");
      RhinoApp.WriteLine("(c) 2026 Northwind Studio. All rights reserved.");
      RhinoApp.WriteLine("");

      if (plugin != null)
      {
        string status = plugin.IsLicenseValid ? "OK" : "!!";
        RhinoApp.WriteLine($"License Status: {status} {plugin.LicenseMessage}");

        if (plugin.IsTrialMode)
        {
          // A missing day count prints as 0.
          RhinoApp.WriteLine($"Trial Days Remaining: {plugin.DaysRemaining.GetValueOrDefault()}");
        }
      }

      RhinoApp.WriteLine("");

      return Result.Success;
    }

    private static string GetBuildDate()
    {
      try
      {
        var assembly = Assembly.GetExecutingAssembly();
        var version = assembly.GetName().Version;
        if (version != null)
        {
          // Build the actual build date from version number
          // Build number is days since 1/1/2000
          // Revision is 2-second increments since midnight
          var assemblyDate = new DateTime(2000, 1, 1).AddDays(version.Build).AddSeconds(version.Revision * 2);
          // Example: Revision 1800 adds 3600 seconds, one hour. The day-only format drops the
          // time, so only Build changes the printed date.
          return assemblyDate.ToString("yyyy-MM-dd");
        }
      }
      catch
      {
        // Fall through to default
      }

      // Reached when the version is null or reading it threw. This prints the current date rather
      // than a build date.
      return DateTime.Now.ToString("yyyy-MM-dd");
    }
  }
}
