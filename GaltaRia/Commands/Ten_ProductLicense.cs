/*
 * Implements a Rhino command that shows each product's license state and lets the user act on it
 * from the command line. ExecuteCommand prints a boxed summary table, then hands off to a single
 * option prompt whose choice dispatches to one handler. That handler's Result ends the command.
 * Product lists come from ProductRegistry.Instance.AllProducts, and every status, day count and
 * expiry is read back from the plug-in instance, so after a server call the screens show whatever
 * the plug-in then reports. The activate, trial, refresh, export and import actions first pass an
 * internet check, then block on the plug-in's async calls through Task.Run.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using System.Threading.Tasks;
using Rhino;
using Rhino.Commands;
using Rhino.Input;
using Rhino.Input.Custom;
using LicenceManager;

namespace GaltaRia.Commands
{
    /// <summary>Product-specific license management command.</summary>
    public sealed class Ten_ProductLicenseCommand : GaltaRia.Commands.UnlicensedCommand
    {
        /// <summary>
        /// Name the user types at the Rhino command line to run this command.
        /// </summary>
        public override string EnglishName => "Ten_ProductLicense";

        /// <summary>
        /// Entry point. Without a loaded plug-in instance there is nothing to query, so it fails
        /// before printing anything. Otherwise the summary is printed before the menu, so the user
        /// sees the current state when choosing an action.
        /// </summary>
        protected override Result ExecuteCommand(RhinoDoc doc, RunMode mode)
        {
            var plugin = GaltaRiaPlugIn.InstanceOrNull;
            if (plugin == null)
            {
                RhinoApp.WriteLine("GaltaRia plugin not loaded.");
                return Result.Failure;
            }

            ShowProductStatus(plugin);
            return ShowMainMenu(plugin);
        }

        /// <summary>
        /// Builds one option prompt and maps the picked option back to a handler. AddOption returns
        /// the index that Rhino later reports through OptionIndex, so each index is captured when
        /// the option is registered and compared after Get. The chosen handler's Result becomes the
        /// command's result.
        /// </summary>
        private static Result ShowMainMenu(GaltaRiaPlugIn plugin)
        {
            using (var go = new GetOption())
            {
                go.SetCommandPrompt("Select license action (Status/Activate/StartTrial/Refresh/Export/Import/Purchase/CopyMachineID)");
                // With AcceptNothing enabled, pressing Enter returns GetResult.Nothing, which the
                // check below treats like Escape and ends the command as cancelled.
                go.AcceptNothing(true);

                int statusIndex      = go.AddOption("Status");
                int activateIndex    = go.AddOption("Activate");
                int startTrialIndex  = go.AddOption("StartTrial");
                int refreshIndex     = go.AddOption("Refresh");
                int exportIndex      = go.AddOption("Export");
                int importIndex      = go.AddOption("Import");
                int purchaseIndex    = go.AddOption("Purchase");
                int copyMachineIndex = go.AddOption("CopyMachineID");

                var res = go.Get();

                if (res == GetResult.Cancel || res == GetResult.Nothing)
                    return Result.Cancel;

                if (res == GetResult.Option)
                {
                    int selectedIndex = go.OptionIndex();

                    if (selectedIndex == statusIndex) return ShowDetailedStatus(plugin);
                    if (selectedIndex == activateIndex) return HandleActivate(plugin);
                    if (selectedIndex == startTrialIndex) return HandleStartTrial(plugin);
                    if (selectedIndex == refreshIndex) return HandleRefresh(plugin);
                    if (selectedIndex == exportIndex) return HandleExport(plugin);
                    if (selectedIndex == importIndex) return HandleImport(plugin);
                    if (selectedIndex == purchaseIndex) return HandlePurchase(plugin);
                    if (selectedIndex == copyMachineIndex) return HandleCopyMachineId(plugin);
                }
            }

            // Reached only when Get returns something other than Cancel, Nothing or Option, or an
            // option index that matches none of the captured ones.
            return Result.Nothing;
        }

        /// <summary>
        /// Prints the boxed summary with one row per product. It is also reused by the
        /// detailed-status "All" choice and after a refresh. Each row queries the plug-in for
        /// status and day count at the moment it is printed.
        /// </summary>
        private static void ShowProductStatus(GaltaRiaPlugIn plugin)
        {
            var products = LicenceManager.ProductRegistry.Instance.AllProducts;

            RhinoApp.WriteLine("+--------------------------------------------------+");
            RhinoApp.WriteLine("|       GaltaRia Product Licenses           |");
            RhinoApp.WriteLine("+--------------------------------------------------+");

            // hub products first
            foreach (var product in products.OrderByDescending(p => p.IsHubProduct))
            {
                // OrderByDescending on a bool puts true before false. LINQ ordering is stable, so
                // the registry's own order is kept within the hub and non-hub groups.
                var status = plugin.GetProductLicenseStatus(product.ProductId);
                string statusIcon = GetStatusIcon(status);
                string daysInfo = GetDaysInfo(plugin, product.ProductId, status);
                string subIcon = product.IsHubProduct ? " [HUB]" : "";

                // Negative alignment values left-justify and pad, so a ProductId of "AB" becomes
                // "AB  " in the four-character field. Values longer than their field are not cut,
                // so a long name pushes that row's right border out of line.
                RhinoApp.WriteLine($"|  {statusIcon} {product.ProductId,-4} {product.ProductName,-18} {GetStatusText(status),-10}{daysInfo}{subIcon,-6} |");
            }

            RhinoApp.WriteLine("+--------------------------------------------------+");

            // The machine ID is printed in the footer so the user can read it without choosing
            // CopyMachineID.
            string mid = plugin.MachineId;
            RhinoApp.WriteLine($"|  Machine ID: {mid,-35} |");

            RhinoApp.WriteLine("+--------------------------------------------------+");
        }

        /// <summary>
        /// Second-level prompt offering "All" plus one option per product. productIndices[i] holds
        /// the option index registered for products[i], so the loop maps the chosen option back to
        /// its product by position. A choice that matches nothing falls through to Success with no
        /// output.
        /// </summary>
        private static Result ShowDetailedStatus(GaltaRiaPlugIn plugin)
        {
            // Materialised to a list so options can be registered from it and products[i] can be
            // looked up by the same position later.
            var products = LicenceManager.ProductRegistry.Instance.AllProducts.ToList();

            RhinoApp.WriteLine("");
            RhinoApp.WriteLine("Select product for detailed status:");

            using (var go = new GetOption())
            {
                go.SetCommandPrompt("Select product to view detailed status");
                go.AcceptNothing(true);

                int allIndex = go.AddOption("All");
                // ToList forces the Select lambda to run now, registering every product option
                // before Get is called. A deferred query would leave the prompt without its
                // product options.
                var productIndices = products.Select(p => go.AddOption(p.ProductId)).ToList();

                var res = go.Get();

                if (res == GetResult.Cancel || res == GetResult.Nothing)
                    return Result.Cancel;

                if (res == GetResult.Option)
                {
                    int selectedIndex = go.OptionIndex();

                    // "All" reprints the same summary table the command opened with, rather than a
                    // detailed box for each product.
                    if (selectedIndex == allIndex)
                    {
                        ShowProductStatus(plugin);
                        return Result.Success;
                    }

                    for (int i = 0; i < productIndices.Count; i++)
                    {
                        if (productIndices[i] == selectedIndex)
                        {
                            ShowProductDetail(plugin, products[i]);
                            return Result.Success;
                        }
                    }
                }
            }

            return Result.Success;
        }

        /// <summary>
        /// Prints one product's full box. Status, remaining days and expiry are three separate
        /// plug-in queries, so each can be missing on its own. Each line below is printed only when
        /// its value is meaningful.
        /// </summary>
        private static void ShowProductDetail(GaltaRiaPlugIn plugin, ProductInfo product)
        {
            var status = plugin.GetProductLicenseStatus(product.ProductId);
            var days = plugin.GetProductDaysRemaining(product.ProductId);
            var expiry = plugin.GetProductExpiryDate(product.ProductId);

            RhinoApp.WriteLine("+--------------------------------------------------+");
            RhinoApp.WriteLine($"|  {product.ProductName,-46} |");
            RhinoApp.WriteLine("+--------------------------------------------------+");
            RhinoApp.WriteLine($"|  Product ID:   {product.ProductId,-33} |");
            RhinoApp.WriteLine($"|  Status:       {GetStatusIcon(status)} {GetStatusText(status),-30} |");

            // Missing values and day counts of zero or less are left out rather than printed as a
            // number.
            if (days.HasValue && days.Value > 0)
            {
                RhinoApp.WriteLine($"|  Days Left:    {days.Value,-33} |");
            }

            if (expiry.HasValue)
            {
                // The expiry is compared against DateTime.UtcNow, so it is treated as a UTC time.
                // A date already past is labelled "Expired"; a future one is shown plain. Both use
                // the yyyy-MM-dd format.
                string expiryStr = expiry.Value < DateTime.UtcNow 
                    ? $"Expired {expiry.Value:yyyy-MM-dd}"
                    : $"{expiry.Value:yyyy-MM-dd}";
                RhinoApp.WriteLine($"|  Expires:      {expiryStr,-33} |");
            }
            else if (status == LicenceStatus.Licensed)
            {
                // A licensed product with no expiry date is shown as permanent. Any other status
                // with no expiry prints no Expires line at all.
                RhinoApp.WriteLine($"|  Expires:      {"Permanent",-33} |");
            }

            RhinoApp.WriteLine("+--------------------------------------------------+");
            RhinoApp.WriteLine($"|  {product.Description,-46} |");

            // The purchase URL is only printed here; opening it in a browser happens in
            // HandlePurchase.
            if (!string.IsNullOrEmpty(product.PurchaseUrl))
            {
                RhinoApp.WriteLine($"|  Purchase: {product.PurchaseUrl,-37} |");
            }

            RhinoApp.WriteLine("+--------------------------------------------------+");
        }

        /// <summary>
        /// Short marker shown before the status text. Expired, Revoked and NotRegistered share "X",
        /// Failed and Tampered share "!", and any value not listed gets "-".
        /// </summary>
        private static string GetStatusIcon(LicenceStatus status)
        {
            switch (status)
            {
                case LicenceStatus.Licensed:   return "OK";
                case LicenceStatus.Trial:      return "T";
                case LicenceStatus.Expired:    return "X";
                case LicenceStatus.Revoked:    return "X";
                case LicenceStatus.NotRegistered: return "X";
                case LicenceStatus.Failed:     return "!";
                case LicenceStatus.Tampered:   return "!";
                default:                       return "-";
            }
        }

        /// <summary>
        /// Word shown in the Status column, padded to ten characters in the summary. Some statuses
        /// are shown under other labels: NotRegistered appears as "Expired" and Failed as
        /// "Mismatch". Unlisted values fall to "NotReg".
        /// </summary>
        private static string GetStatusText(LicenceStatus status)
        {
            switch (status)
            {
                case LicenceStatus.Licensed:   return "Licensed";
                case LicenceStatus.Trial:      return "Trial";
                case LicenceStatus.Expired:    return "Expired";
                case LicenceStatus.NotRegistered: return "Expired";
                case LicenceStatus.Revoked:    return "Revoked";
                case LicenceStatus.Failed:     return "Mismatch";
                case LicenceStatus.Tampered:   return "Tampered";
                default:                       return "NotReg";
            }
        }

        /// <summary>
        /// Builds the optional day suffix of a summary row, considering only Trial and Licensed.
        /// Twelve remaining days give " (12d)", and a Licensed product with no day count gives "
        /// (perm)". Everything else gives an empty string so the column closes up, including a
        /// Trial with no count or a count of 0.
        /// </summary>
        private static string GetDaysInfo(GaltaRiaPlugIn plugin, string productId, LicenceStatus status)
        {
            if (status == LicenceStatus.Trial || status == LicenceStatus.Licensed)
            {
                var days = plugin.GetProductDaysRemaining(productId);
                if (days.HasValue && days.Value > 0)
                {
                    return $" ({days.Value}d)";
                }
                else if (!days.HasValue && status == LicenceStatus.Licensed)
                {
                    return " (perm)";
                }
            }
            return "";
        }

        /// <summary>
        /// Checks connectivity before showing the product prompt, so the user is not asked to
        /// choose a product for an activation that cannot reach the server. The selection uses the
        /// same position-based index mapping as the detailed-status prompt.
        /// </summary>
        private static Result HandleActivate(GaltaRiaPlugIn plugin)
        {
            if (!CheckInternetConnection("License activation"))
                return Result.Failure;

            var products = LicenceManager.ProductRegistry.Instance.AllProducts.ToList();

            RhinoApp.WriteLine("");
            RhinoApp.WriteLine("Select product to activate:");

            using (var go = new GetOption())
            {
                go.SetCommandPrompt("Select product to activate");
                go.AcceptNothing(true);
                // ToList registers the options immediately, keeping productIndices[i] aligned with
                // products[i].
                var productIndices = products.Select(p => go.AddOption(p.ProductId)).ToList();

                var res = go.Get();

                if (res == GetResult.Cancel || res == GetResult.Nothing)
                    return Result.Cancel;

                if (res == GetResult.Option)
                {
                    int selectedIndex = go.OptionIndex();
                    for (int i = 0; i < productIndices.Count; i++)
                    {
                        if (productIndices[i] == selectedIndex)
                        {
                            return ActivateProductLicense(plugin, products[i]);
                        }
                    }
                }
            }

            return Result.Success;
        }

        /// <summary>
        /// Reads a key, normalises it and checks its prefix locally against the product's accepted
        /// prefixes before calling the plug-in's activation. A local prefix mismatch returns
        /// Failure without contacting the server; any check of the rest of the key is left to the
        /// activation call.
        /// </summary>
        private static Result ActivateProductLicense(GaltaRiaPlugIn plugin, ProductInfo product)
        {
            // With accepted prefixes "P1-" and "P2-" this yields "P1- or P2-", and the format hint
            // below prints "P1- or P2-XXXX-XXXX-XXXX-XXXX".
            string prefixList = string.Join(" or ", product.AcceptedKeyPrefixes);

            RhinoApp.WriteLine($"Enter license key for {product.ProductName}");
            RhinoApp.WriteLine($"Format: {prefixList}XXXX-XXXX-XXXX-XXXX");

            using (var gs = new GetString())
            {
                gs.SetCommandPrompt($"Enter license key ({prefixList}XXXX-XXXX-XXXX-XXXX)");
                // Enter alone is not accepted as an answer, but a whitespace-only string can still
                // arrive, hence the empty check after trimming.
                gs.AcceptNothing(false);

                var res = gs.Get();
                if (res == GetResult.Cancel)
                    return Result.Cancel;

                // Surrounding spaces are trimmed and letters upper-cased, so " p1-abcd " becomes
                // "P1-ABCD" before it is checked and sent. The null-conditional keeps a null
                // StringResult null, which the next check treats as empty.
                string key = gs.StringResult()?.Trim().ToUpperInvariant();

                if (string.IsNullOrWhiteSpace(key))
                {
                    RhinoApp.WriteLine("No license key entered.");
                    return Result.Nothing;
                }

                // The comparison ignores case, so a prefix stored in lower case still matches the
                // upper-cased key. Any one matching prefix is enough.
                bool validPrefix = product.AcceptedKeyPrefixes.Any(p => key.StartsWith(p, StringComparison.OrdinalIgnoreCase));
                if (!validPrefix)
                {
                    RhinoApp.WriteLine($"Invalid license key prefix for {product.ProductName}.");
                    RhinoApp.WriteLine($"Expected prefix: {prefixList}");
                    return Result.Failure;
                }

                RhinoApp.WriteLine($"Activating {product.ProductName} license...");
                RhinoApp.WriteLine("  Please wait while connecting to license server...");

                try
                {
                    // Task.Run runs the async call on a thread-pool thread with no synchronization
                    // context, and GetAwaiter().GetResult() blocks this command until it finishes.
                    // As a result, continuations inside the call do not need the blocked command
                    // thread. A thrown exception also arrives here unwrapped rather than as an
                    // AggregateException, so the catch below prints its own message. The call
                    // returns a success flag plus a message that is shown on failure.
                    var (success, message) = Task.Run(() => plugin.ActivateProductLicenseAsync(product.ProductId, key))
                        .GetAwaiter().GetResult();

                    if (success)
                    {
                        RhinoApp.WriteLine("+--------------------------------------------------+");
                        // The text is padded to a fixed width before the closing bar so the right
                        // edge lines up with the border. A long product name makes the line longer
                        // and shifts the bar.
                        RhinoApp.WriteLine($"|  OK {product.ProductName.ToUpperInvariant()} LICENSE ACTIVATED!".PadRight(49) + "|");
                        RhinoApp.WriteLine("+--------------------------------------------------+");
                        return Result.Success;
                    }
                    else
                    {
                        RhinoApp.WriteLine($"Activation failed: {message}");
                        return Result.Failure;
                    }
                }
                catch (Exception ex)
                {
                    RhinoApp.WriteLine($"Activation error: {ex.Message}");
                    return Result.Failure;
                }
            }
        }

        /// <summary>
        /// Same flow as HandleActivate, but for trials: a connectivity check, then a product prompt
        /// whose chosen option is mapped back by position to its product.
        /// </summary>
        private static Result HandleStartTrial(GaltaRiaPlugIn plugin)
        {
            if (!CheckInternetConnection("Starting a trial"))
                return Result.Failure;

            var products = LicenceManager.ProductRegistry.Instance.AllProducts.ToList();

            RhinoApp.WriteLine("");
            RhinoApp.WriteLine("Select product to start trial:");

            using (var go = new GetOption())
            {
                go.SetCommandPrompt("Select product to start trial");
                go.AcceptNothing(true);
                var productIndices = products.Select(p => go.AddOption(p.ProductId)).ToList();

                var res = go.Get();

                if (res == GetResult.Cancel || res == GetResult.Nothing)
                    return Result.Cancel;

                if (res == GetResult.Option)
                {
                    int selectedIndex = go.OptionIndex();
                    for (int i = 0; i < productIndices.Count; i++)
                    {
                        if (productIndices[i] == selectedIndex)
                        {
                            return StartProductTrial(plugin, products[i]);
                        }
                    }
                }
            }

            return Result.Success;
        }

        /// <summary>
        /// Checks the local status first, so an already licensed product or a running trial returns
        /// Success without any server call. Every other status, including Expired, Revoked and
        /// NotRegistered, goes on to request a trial, and StartProductTrialAsync decides whether
        /// one is granted.
        /// </summary>
        private static Result StartProductTrial(GaltaRiaPlugIn plugin, ProductInfo product)
        {
            var status = plugin.GetProductLicenseStatus(product.ProductId);
            
            if (status == LicenceStatus.Licensed)
            {
                RhinoApp.WriteLine($"{product.ProductName} is already fully licensed.");
                return Result.Success;
            }

            if (status == LicenceStatus.Trial)
            {
                var days = plugin.GetProductDaysRemaining(product.ProductId);
                // If the day count is null, string interpolation prints nothing in its place,
                // giving "( days remaining)".
                RhinoApp.WriteLine($"{product.ProductName} trial is already active ({days} days remaining).");
                return Result.Success;
            }

            // TrialDays comes from the product's registry entry, not from the server, both here
            // and in the success box.
            RhinoApp.WriteLine($"Starting {product.TrialDays}-day trial for {product.ProductName}...");
            RhinoApp.WriteLine("  Please wait while registering trial...");

            try
            {
                // Same blocking pattern as activation: the call runs on the thread pool, this
                // thread waits for the tuple, failures are reported with the returned message and
                // exceptions are caught below.
                var (success, message) = Task.Run(() => plugin.StartProductTrialAsync(product.ProductId))
                    .GetAwaiter().GetResult();

                if (success)
                {
                    RhinoApp.WriteLine("+--------------------------------------------------+");
                    RhinoApp.WriteLine($"|  OK {product.ProductName.ToUpperInvariant()} TRIAL STARTED!".PadRight(49) + "|");
                    RhinoApp.WriteLine($"|  You have {product.TrialDays} days to evaluate this product.".PadRight(49) + "|");
                    RhinoApp.WriteLine("+--------------------------------------------------+");
                    return Result.Success;
                }
                else
                {
                    RhinoApp.WriteLine($"Trial start failed: {message}");
                    return Result.Failure;
                }
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine($"Trial start error: {ex.Message}");
                return Result.Failure;
            }
        }

        /// <summary>
        /// Asks the plug-in to refresh every product's state from the server, then reprints the
        /// summary so the user sees the refreshed values. RefreshLicenseStatusAsync returns no
        /// result, so success here means only that it finished without throwing.
        /// </summary>
        private static Result HandleRefresh(GaltaRiaPlugIn plugin)
        {
            if (!CheckInternetConnection("Refreshing license status"))
                return Result.Failure;

            RhinoApp.WriteLine("Refreshing license status for all products...");
            RhinoApp.WriteLine("  Please wait while contacting license server...");

            try
            {
                Task.Run(() => plugin.RefreshLicenseStatusAsync())
                    .GetAwaiter().GetResult();

                RhinoApp.WriteLine("License status refreshed successfully.");
                ShowProductStatus(plugin);
                return Result.Success;
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine($"Refresh error: {ex.Message}");
                return Result.Failure;
            }
        }

        /// <summary>
        /// Export moves the license off this machine in a fixed order. The steps are: connectivity,
        /// manager present, Licensed status, user confirmation, passphrase entered twice, a fresh
        /// server check, building the file, saving it, and only then releasing the license on the
        /// server. Every step before the save returns early without changing anything, so
        /// cancelling at any prompt leaves the license active here.
        /// </summary>
        private static Result HandleExport(GaltaRiaPlugIn plugin)
        {
            if (!CheckInternetConnection("License export"))
                return Result.Failure;

            if (plugin.LicenceManager == null)
            {
                RhinoApp.WriteLine("License manager not available.");
                return Result.Failure;
            }

            // This gate uses the plug-in's overall LicenseStatus, not a per-product status, and
            // prints LicenseMessage to explain the current state.
            if (plugin.LicenseStatus != LicenceStatus.Licensed)
            {
                RhinoApp.WriteLine("LICENSE EXPORT NOT AVAILABLE");
                RhinoApp.WriteLine("You can only export a fully licensed product.");
                RhinoApp.WriteLine($"Current status: {plugin.LicenseMessage}");
                RhinoApp.WriteLine("Trial licenses cannot be transferred.");
                return Result.Nothing;
            }

            RhinoApp.WriteLine("License Export for Transfer");
            RhinoApp.WriteLine("This exports your license to transfer to another computer.");
            RhinoApp.WriteLine("WARNING: License will be deactivated on this machine after export.");

            using (var go = new GetOption())
            {
                go.SetCommandPrompt("Proceed with export?");
                int yesIndex = go.AddOption("Yes");
                int noIndex = go.AddOption("No");

                var res = go.Get();
                // Anything other than picking Yes cancels, including Escape and No. The No option
                // is registered only so it appears as a choice.
                if (res != GetResult.Option || go.OptionIndex() != yesIndex)
                {
                    RhinoApp.WriteLine("Export cancelled.");
                    return Result.Cancel;
                }
            }

            RhinoApp.WriteLine("Enter a passphrase to protect the transfer file (min 8 chars):");
            string passphrase;
            using (var gs = new GetString())
            {
                gs.SetCommandPrompt("Enter passphrase (minimum 8 characters)");
                var res = gs.Get();
                if (res != GetResult.String)
                    return Result.Cancel;
                
                passphrase = gs.StringResult();
                // The passphrase must be at least eight characters and not all whitespace.
                // "abc12345" passes, "abc1234" fails on length, and eight spaces fail the
                // whitespace test. The text is kept exactly as typed, without trimming.
                if (string.IsNullOrWhiteSpace(passphrase) || passphrase.Length < 8)
                {
                    RhinoApp.WriteLine("Passphrase must be at least 8 characters.");
                    return Result.Failure;
                }
            }

            using (var gs = new GetString())
            {
                gs.SetCommandPrompt("Re-enter passphrase to confirm");
                var res = gs.Get();
                if (res != GetResult.String)
                    return Result.Cancel;
                
                // This is ordinal string equality, so the second entry must match character for
                // character, including case and surrounding spaces.
                if (gs.StringResult() != passphrase)
                {
                    RhinoApp.WriteLine("Passphrases do not match.");
                    return Result.Failure;
                }
            }

            RhinoApp.WriteLine("Verifying license status...");
            try
            {
                // Re-queries the server just before exporting, so the Licensed gate is checked
                // against current server state and not only the cached status. A status that
                // changed in the meantime stops the export here.
                Task.Run(() => plugin.RefreshLicenseStatusAsync()).GetAwaiter().GetResult();

                if (plugin.LicenseStatus != LicenceStatus.Licensed)
                {
                    RhinoApp.WriteLine("License verification failed.");
                    return Result.Failure;
                }
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine($"Verification failed: {ex.Message}");
                return Result.Failure;
            }

            RhinoApp.WriteLine("Creating transfer file...");

            (bool Success, string FileContent, string Message) exportResult = plugin.LicenceManager.ExportLicense(passphrase);
            
            // ExportLicense is synchronous and returns the file text. A reported success with
            // empty content is still treated as a failure, because there would be nothing to save.
            if (!exportResult.Success || string.IsNullOrEmpty(exportResult.FileContent))
            {
                RhinoApp.WriteLine($"Export failed: {exportResult.Message}");
                return Result.Failure;
            }

            // The manager supplies the suggested file name. The dialog adds the .tenlicense
            // extension when the user types a name without one.
            string fileName = plugin.LicenceManager.GetLicenseExportFileName();
            
            using (var sfd = new SaveFileDialog())
            {
                sfd.Title = "Save License Transfer File";
                sfd.Filter = "GaltaRia License|*.tenlicense|All Files|*.*";
                sfd.DefaultExt = "tenlicense";
                sfd.FileName = fileName;

                if (sfd.ShowDialog() != DialogResult.OK)
                {
                    RhinoApp.WriteLine("Export cancelled.");
                    return Result.Cancel;
                }

                try
                {
                    // WriteAllText replaces any existing file at the chosen path. The license is
                    // still active on this machine at this point, so a failed write returns
                    // Failure without releasing it.
                    System.IO.File.WriteAllText(sfd.FileName, exportResult.FileContent);
                    RhinoApp.WriteLine($"Saved to: {sfd.FileName}");
                }
                catch (Exception ex)
                {
                    RhinoApp.WriteLine($"Failed to save: {ex.Message}");
                    return Result.Failure;
                }
            }

            RhinoApp.WriteLine("Deactivating license on this machine...");
            RhinoApp.WriteLine("  Please wait while releasing license from server...");

            try
            {
                // The release runs only after the transfer file exists on disk.
                Task.Run(() => plugin.LicenceManager.ReleaseLicenseAfterExportAsync()).GetAwaiter().GetResult();
                
                RhinoApp.WriteLine("+--------------------------------------------------+");
                RhinoApp.WriteLine("|  OK LICENSE EXPORTED SUCCESSFULLY               |");
                RhinoApp.WriteLine("+--------------------------------------------------+");
                RhinoApp.WriteLine($"To import on new machine:");
                RhinoApp.WriteLine($"1. Copy .tenlicense file to new computer");
                RhinoApp.WriteLine($"2. Run Ten_ProductLicense > Import");
                RhinoApp.WriteLine($"3. Enter the same passphrase");

                return Result.Success;
            }
            catch (Exception ex)
            {
                // The transfer file is already saved, so even if the server release throws, the
                // command reports Success and only prints a warning.
                RhinoApp.WriteLine($"Warning: Export done but release failed: {ex.Message}");
                return Result.Success;
            }
        }

        /// <summary>
        /// Import loads a transfer file and a passphrase and passes both to the manager's
        /// ImportLicenseAsync. On success it refreshes the plug-in's status and offers to delete
        /// the file. A machine that is already Licensed must confirm the replacement first, and the
        /// file's size is checked before its contents are read.
        /// </summary>
        private static Result HandleImport(GaltaRiaPlugIn plugin)
        {
            // One mebibyte, 1024 × 1024 = 1,048,576 bytes. Larger files are rejected before their
            // contents are read.
            const long MaxLicenseFileSizeBytes = 1024 * 1024;

            if (!CheckInternetConnection("License import"))
                return Result.Failure;

            if (plugin.LicenceManager == null)
            {
                RhinoApp.WriteLine("License manager not available.");
                return Result.Failure;
            }

            // Only the plug-in's overall status is checked here. Answering Yes continues with the
            // import; any other answer cancels.
            if (plugin.LicenseStatus == LicenceStatus.Licensed)
            {
                RhinoApp.WriteLine("This machine already has an active license.");
                RhinoApp.WriteLine("Export it first before importing a new one.");

                using (var go = new GetOption())
                {
                    go.SetCommandPrompt("Replace current license?");
                    int yesIndex = go.AddOption("Yes");
                    int noIndex = go.AddOption("No");

                    var res = go.Get();
                    if (res != GetResult.Option || go.OptionIndex() != yesIndex)
                        return Result.Cancel;
                }
            }

            RhinoApp.WriteLine("Select the .tenlicense transfer file:");
            string fileContent;
            string filePath;

            using (var ofd = new OpenFileDialog())
            {
                ofd.Title = "Select License Transfer File";
                ofd.Filter = "GaltaRia License|*.tenlicense|All Files|*.*";

                if (ofd.ShowDialog() != DialogResult.OK)
                {
                    RhinoApp.WriteLine("Import cancelled.");
                    return Result.Cancel;
                }

                filePath = ofd.FileName;

                try
                {
                    // FileInfo.Length reads the size from the file system without opening the
                    // file, so an oversized file is never loaded into memory.
                    var fileInfo = new System.IO.FileInfo(filePath);
                    if (fileInfo.Length > MaxLicenseFileSizeBytes)
                    {
                        // Sizes are shown in whole KB using integer division, so a 1,500,000-byte
                        // file reports 1464 KB against a maximum of 1024 KB.
                        RhinoApp.WriteLine($"License file is too large ({fileInfo.Length / 1024} KB). Maximum allowed: {MaxLicenseFileSizeBytes / 1024} KB.");
                        return Result.Failure;
                    }

                    // Empty or whitespace-only content is rejected here. Any other validation of
                    // the content is left to ImportLicenseAsync.
                    fileContent = System.IO.File.ReadAllText(filePath);
                    if (string.IsNullOrWhiteSpace(fileContent))
                    {
                        RhinoApp.WriteLine("Transfer file is empty.");
                        return Result.Failure;
                    }
                }
                catch (Exception ex)
                {
                    RhinoApp.WriteLine($"Failed to read file: {ex.Message}");
                    return Result.Failure;
                }
            }

            RhinoApp.WriteLine($"Selected: {System.IO.Path.GetFileName(filePath)}");
            RhinoApp.WriteLine("Enter the passphrase used during export:");

            string passphrase;
            using (var gs = new GetString())
            {
                gs.SetCommandPrompt("Enter passphrase from export");
                var res = gs.Get();
                if (res != GetResult.String)
                    return Result.Cancel;
                
                passphrase = gs.StringResult();
                // Unlike export, no minimum length is enforced here; only an empty or
                // whitespace-only passphrase is refused.
                if (string.IsNullOrWhiteSpace(passphrase))
                {
                    RhinoApp.WriteLine("Passphrase is required.");
                    return Result.Failure;
                }
            }

            RhinoApp.WriteLine("Importing license...");
            RhinoApp.WriteLine("  Please wait while validating and registering license...");

            try
            {
                // Same blocking Task.Run pattern as activation. The returned message is printed on
                // success as well as on failure.
                var (success, message) = Task.Run(() => plugin.LicenceManager.ImportLicenseAsync(fileContent, passphrase))
                    .GetAwaiter().GetResult();

                if (success)
                {
                    // Brings the plug-in's reported status up to date after the import, before the
                    // success box is shown.
                    Task.Run(() => plugin.RefreshLicenseStatusAsync()).GetAwaiter().GetResult();

                    RhinoApp.WriteLine("+--------------------------------------------------+");
                    RhinoApp.WriteLine("|  OK LICENSE IMPORTED SUCCESSFULLY               |");
                    RhinoApp.WriteLine("+--------------------------------------------------+");
                    RhinoApp.WriteLine(message);
                    RhinoApp.WriteLine($"Delete the transfer file for security.");

                    using (var go = new GetOption())
                    {
                        go.SetCommandPrompt("Delete transfer file?");
                        int yesIndex = go.AddOption("Yes");
                        int noIndex = go.AddOption("No");
                        var res = go.Get();
                        // The file is deleted only on an explicit Yes. A failed delete is
                        // reported, but the import still returns Success.
                        if (res == GetResult.Option && go.OptionIndex() == yesIndex)
                        {
                            try
                            {
                                System.IO.File.Delete(filePath);
                                RhinoApp.WriteLine("Transfer file deleted.");
                            }
                            catch
                            {
                                RhinoApp.WriteLine("Could not delete file. Please delete manually.");
                            }
                        }
                    }

                    return Result.Success;
                }
                else
                {
                    RhinoApp.WriteLine($"Import failed: {message}");
                    return Result.Failure;
                }
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine($"Import error: {ex.Message}");
                return Result.Failure;
            }
        }

        /// <summary>
        /// Offers only products that have a purchase URL. indices[i] is the option index for
        /// productsWithUrl[i], so the choice is mapped by position in that filtered list, not in
        /// the full product list. If no product has a URL, the prompt has no options and only Enter
        /// or Escape can end it.
        /// </summary>
        private static Result HandlePurchase(GaltaRiaPlugIn plugin)
        {
            var products = LicenceManager.ProductRegistry.Instance.AllProducts.ToList();

            RhinoApp.WriteLine("");
            RhinoApp.WriteLine("Select product to purchase:");

            using (var go = new GetOption())
            {
                go.SetCommandPrompt("Select product to purchase");
                go.AcceptNothing(true);

                var productsWithUrl = products.Where(p => !string.IsNullOrEmpty(p.PurchaseUrl)).ToList();
                var indices = productsWithUrl.Select(p => go.AddOption(p.ProductId)).ToList();

                var res = go.Get();

                if (res == GetResult.Cancel || res == GetResult.Nothing)
                    return Result.Cancel;

                if (res == GetResult.Option)
                {
                    int selectedIndex = go.OptionIndex();
                    for (int i = 0; i < indices.Count; i++)
                    {
                        if (indices[i] == selectedIndex && i < productsWithUrl.Count)
                        {
                            var product = productsWithUrl[i];
                            RhinoApp.WriteLine("+--------------------------------------------------+");
                            RhinoApp.WriteLine($"|  Purchase {product.ProductName,-38} |");
                            RhinoApp.WriteLine("+--------------------------------------------------+");
                            RhinoApp.WriteLine($"  {product.Description}");
                            RhinoApp.WriteLine($"  URL: {product.PurchaseUrl}");
                            RhinoApp.WriteLine("+--------------------------------------------------+");

                            try
                            {
                                // UseShellExecute lets the operating system open the URL with its
                                // default handler. A failure to launch is ignored because the URL
                                // has already been printed above for the user to open by hand.
                                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                                {
                                    FileName = product.PurchaseUrl,
                                    UseShellExecute = true
                                });
                            }
                            catch { }

                            return Result.Success;
                        }
                    }
                }
            }

            return Result.Success;
        }

        /// <summary>
        /// Tries to place the machine ID on the Windows clipboard. Clipboard.SetText throws when
        /// given a null or empty string or when the clipboard cannot be accessed. In that case the
        /// ID is printed instead and the command returns Nothing rather than Failure.
        /// </summary>
        private static Result HandleCopyMachineId(GaltaRiaPlugIn plugin)
        {
            string mid = plugin.MachineId;
            try
            {
                System.Windows.Forms.Clipboard.SetText(mid);
                RhinoApp.WriteLine($"Machine ID copied to clipboard: {mid}");
                return Result.Success;
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine($"Failed to copy: {ex.Message}");
                RhinoApp.WriteLine($"Machine ID: {mid}");
                return Result.Nothing;
            }
        }

        /// <summary>
        /// Shared guard for the network handlers. It prints a boxed notice naming the operation,
        /// such as "License activation requires internet.", and returns false so the caller ends
        /// with Failure.
        /// </summary>
        private static bool CheckInternetConnection(string operation)
        {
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
        /// Public and static, so other code can call it without running the command. Returns true
        /// as soon as one host answers a ping. Returns false when the system reports no network,
        /// when no host replies, or when anything throws.
        /// </summary>
        public static bool IsInternetAvailable()
        {
            try
            {
                // Cheap local check first: if no network interface is available, no pings are
                // sent.
                if (!System.Net.NetworkInformation.NetworkInterface.GetIsNetworkAvailable())
                    return false;

                using (var ping = new System.Net.NetworkInformation.Ping())
                {
                    // The three literal addresses are handed to LicenceSettings.PingHosts, and the
                    // array it returns is the list actually tried, in order.
                    string[] hostsToTry = LicenceSettings.PingHosts("8.8.8.8", "1.1.1.1", "208.67.222.222");

                    foreach (var host in hostsToTry)
                    {
                        try
                        {
                            // Each attempt waits up to 2000 ms, so if three hosts are tried and
                            // all time out, the check blocks for about six seconds. A per-host
                            // exception is swallowed so the next host is still tried, and the
                            // null-conditional treats a missing reply as a miss.
                            var reply = ping.Send(host, 2000);
                            if (reply?.Status == System.Net.NetworkInformation.IPStatus.Success)
                                return true;
                        }
                        catch { }
                    }
                }

                // Reached only when every host failed to answer or timed out.
                return false;
            }
            catch
            {
                return false;
            }
        }
    }
}
