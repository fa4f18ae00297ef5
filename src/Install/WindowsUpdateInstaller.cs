using JalroLia.Core.Network;

namespace JalroLia.Core.Install;

/// <summary>
/// Installs drivers through Windows Update's COM API, then reports the result back into the
/// install's status.
/// </summary>
public static class WindowsUpdateInstaller
{
    /// <summary>ssWindowsUpdate=2 in ServerSelection.</summary>
    private const int ServerSelectionWindowsUpdate = 2;

    /// <summary>OrcSucceeded=2 in ResultCode.</summary>
    private const int OrcSucceeded = 2;

    /// <summary>OrcSucceededWithErrors=3 in ResultCode.</summary>
    private const int OrcSucceededWithErrors = 3;

    /// <summary>
    /// Runs search, download and install for every driver on request, one at a time, reporting
    /// back as it goes. The dynamically-typed members are the COM ones.
    /// </summary>
    public static void Run(InstallRequest request, InstallStatus status, Action save)
    {
        dynamic session = Activator.CreateInstance(
            Type.GetTypeFromProgID("Microsoft.Update.Session")
            ?? throw new InvalidOperationException("Windows Update Agent is not available on this PC."))!;
        session.ClientApplicationID = "JalroLia Driver Updater";
        // Network settings are applied before any searcher or downloader is created from this
        // session.
        request.Network?.ApplyTo(session);

        // At most 5 retries, so 6 download attempts; a missing network setting or a negative value
        // means a single attempt.
        int retries = Math.Clamp(request.Network?.DownloadRetries ?? 0, 0, 5);

        // List every driver up front as pending, so the window shows the lot from the first
        // moment instead of drivers appearing one by one as they finish.
        foreach (string updateId in request.UpdateIds)
        {
            // Entries are added in request order, so a duplicate id gets its own entry and is
            // processed twice.
            status.Results.Add(new DriverInstallResult { UpdateId = updateId, Outcome = DriverInstallOutcome.Pending });
        }

        // Iterates the entries added above, so every requested id gets exactly one outcome; any
        // results already in the list are walked again too.
        foreach (DriverInstallResult entry in status.Results)
        {
            string updateId = entry.UpdateId;
            status.Phase = InstallPhase.Searching;
            status.Message = "Finding the driver on Windows Update";
            save();

            // Search Windows Update itself, online.
            dynamic searcher = session.CreateUpdateSearcher();
            searcher.ServerSelection = ServerSelectionWindowsUpdate;
            searcher.Online = true;

            // The id is placed straight into the search criteria between single quotes.
            dynamic found = searcher.Search($"UpdateID='{updateId}'");
            // An id with no match is recorded as not found and the loop moves on to the next
            // driver rather than stopping.
            if ((int)found.Updates.Count == 0)
            {
                entry.Outcome = DriverInstallOutcome.NotFound;
                entry.Message = "Windows Update no longer offers this driver.";
                save();
                continue;
            }

            // Only the first match is used.
            dynamic update = found.Updates.Item(0);
            if (!(bool)update.EulaAccepted)
            {
                // Unattended: there's nobody to see a license prompt.
                update.AcceptEula();
            }

            // One update per download and install call.
            dynamic single = Activator.CreateInstance(Type.GetTypeFromProgID("Microsoft.Update.UpdateColl"))!;
            single.Add(update);

            status.Phase = InstallPhase.Downloading;
            status.Message = $"Downloading {(string)update.Title}";
            save();

            dynamic downloader = session.CreateUpdateDownloader();
            downloader.Updates = single;

            string? downloadError = null;
            for (int attempt = 0; attempt <= retries; attempt++)
            {
                if (attempt > 0)
                {
                    status.Message = $"Download failed, trying again ({attempt} of {retries})";
                    save();
                    // Back-off grows linearly: 5s before the second attempt, 10s before the third,
                    // up to 25s before the sixth.
                    Thread.Sleep(TimeSpan.FromSeconds(5 * attempt));
                }

                try
                {
                    dynamic downloadResult = downloader.Download();
                    // "Succeeded with errors" counts as success, here and after installing.
                    if ((int)downloadResult.ResultCode is OrcSucceeded or OrcSucceededWithErrors)
                    {
                        // Clears the error a previous failed attempt left behind, so only the last
                        // attempt decides the outcome.
                        downloadError = null;
                        break;
                    }

                    downloadError = $"The download didn't finish (Windows Update code {(int)downloadResult.HResult:X8}).";
                }
                catch (System.Runtime.InteropServices.COMException comException)
                {
                    // Usually there's no internet, or the firewall's in the way.
                    downloadError = $"The download didn't finish: check your internet connection (code {comException.HResult:X8}).";
                }
            }

            if (downloadError is not null)
            {
                entry.Outcome = DriverInstallOutcome.Failed;
                // With retries = 2 this reads "... Tried 3 times."; with no retries the error
                // stands alone.
                entry.Message = retries > 0 ? $"{downloadError} Tried {retries + 1} times." : downloadError;
                save();
                continue;
            }

            status.Phase = InstallPhase.Installing;
            status.Message = $"Installing {(string)update.Title}";
            save();

            dynamic installer = session.CreateUpdateInstaller();
            installer.Updates = single;
            dynamic installResult = installer.Install();

            // Install failures come back as a result code here, so unlike downloads they are not
            // retried.
            if ((int)installResult.ResultCode is OrcSucceeded or OrcSucceededWithErrors)
            {
                entry.Outcome = DriverInstallOutcome.Installed;
                entry.Message = "Installed.";
                if ((bool)installResult.RebootRequired)
                {
                    // Only ever set, never cleared, so one driver needing a restart marks the
                    // whole install as needing one.
                    status.RebootRequired = true;
                }
            }
            else
            {
                entry.Outcome = DriverInstallOutcome.Failed;
                entry.Message = $"Windows couldn't install this driver (code {(int)installResult.HResult:X8}).";
            }

            save();
        }
    }
}
