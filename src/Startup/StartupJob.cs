using JalroLia.Core.Install;

namespace JalroLia.Core.Startup;

/// <summary>
/// Runs a disable/restore job from the elevated <c>--install</c> path. Rescans and matches by ID rather than
/// trusting offsets off the original request, since nothing stops the list changing in between.
/// </summary>
public static class StartupJob
{
    public static void Run(InstallRequest request, InstallStatus status, Action save)
    {
        status.Phase = InstallPhase.Installing;
        status.Message = "Changing startup apps";
        save();

        // The list is scanned again here so each change is matched against what exists now, not
        // what the requesting process saw.
        var items = StartupScanner.List(checkSignatures: false);

        foreach (var change in request.StartupChanges)
        {
            var result = new DriverInstallResult { UpdateId = change.ItemId };
            // A result is added for every requested change, even missing entries, so the caller
            // gets one outcome per request.
            status.Results.Add(result);

            var item = items.FirstOrDefault(i => i.Id == change.ItemId);
            if (item is null)
            {
                result.Outcome = DriverInstallOutcome.NotFound;
                result.Message = "This startup entry isn't there any more.";
            }
            else
            {
                try
                {
                    // Failures are caught per item so one bad entry doesn't stop the rest of the
                    // job.
                    StartupScanner.Apply(item, change.Action);
                    result.Outcome = DriverInstallOutcome.Installed;
                }
                catch (Exception ex)
                {
                    result.Outcome = DriverInstallOutcome.Failed;
                    result.Message = RestorePointService.Describe(ex);
                }
            }

            // Status is saved after each item, so a watcher sees progress and partial results
            // survive if the job stops midway.
            save();
        }
    }
}
