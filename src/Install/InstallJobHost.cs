/*
 * Runs one elevated job described by a JSON request file and reports progress by rewriting a JSON
 * status file after each step. When the request asks for it, a restore point is made first, with
 * System Protection switched on if requested. If that fails and the request requires it, the job
 * stops there. Otherwise the job is handed to a runner chosen by its kind, which shares the same
 * status object and Save callback. Exceptions are recorded in the status instead of escaping. Both
 * the early stop and the normal path end by setting the phase to Finished and saving.
 */
using System.Text.Json;
using JalroLia.Core.Startup;

namespace JalroLia.Core.Install;

/// <summary>
/// Entry point for the elevated Helper process. Reads an <see cref="InstallRequest"/>,
/// creates the restore point, installs, and keeps <c>status.json</c> up to date for the
/// unelevated GUI to poll.
/// </summary>
public static class InstallJobHost
{
    /// <summary>
    /// Indented output keeps the status file readable; the request is deserialized without these
    /// options, so its property names are matched case-sensitively.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    public static void Run(string requestPath, string statusPath)
    {
        var status = new InstallStatus();
        // Each call serializes the whole status object, so runners handed this callback publish
        // every change made so far.
        void Save() => WriteAtomic(statusPath, JsonSerializer.Serialize(status, Json));

        // Declared outside the try so the catch can word its message by job kind; it stays null
        // when the file could not be read or parsed.
        InstallRequest? request = null;
        try
        {
            var originalJson = File.ReadAllText(requestPath);
            // A JSON literal null deserializes to null; throwing here sends it through the same
            // catch as any other malformed request.
            request = JsonSerializer.Deserialize<InstallRequest>(originalJson)
                      ?? throw new InvalidDataException("Empty install request.");

            if (request.CreateRestorePoint)
            {
                status.Phase = InstallPhase.CreatingRestorePoint;
                status.Message = "Creating a restore point";
                // Saved before the restore point work starts so the GUI can show this phase while
                // it runs.
                Save();

                // Enabling is only tried when requested and protection is currently off; the job
                // continues whether or not it succeeds.
                if (request.EnableSystemProtection && !RestorePointService.IsSystemProtectionOn())
                {
                    var (on, msg) = RestorePointService.EnableSystemProtection();
                    if (!on) status.RestorePointMessage = msg;
                }

                // InstallUpdates and ChangeStartup both fall to the default label.
                var label = request.Kind switch
                {
                    JobKind.RestoreBackup => "JalroLia Driver Updater: before restoring drivers",
                    JobKind.CreateRestorePointOnly => "JalroLia Driver Updater: manual restore point",
                    _ => "JalroLia Driver Updater: before driver install",
                };
                var (outcome, msg2) = RestorePointService.Create(label);
                status.RestorePoint = outcome;
                status.RestorePointMessage = msg2;
                // True only when creation failed and protection is still off after any attempt to
                // enable it.
                status.SystemProtectionOff = outcome == RestorePointOutcome.Failed && !RestorePointService.IsSystemProtectionOn();

                // Any outcome other than Failed lets the job continue.
                if (outcome == RestorePointOutcome.Failed && request.RequireRestorePoint)
                {
                    status.StoppedForRestorePoint = true;
                    status.Phase = InstallPhase.Finished;
                    Save();
                    return;
                }
            }

            // CreateRestorePointOnly matches no branch, so that job ends after the restore point
            // step.
            if (request.Kind == JobKind.RestoreBackup)
                RestoreRunner.Run(request, status, Save);
            else if (request.Kind == JobKind.InstallUpdates)
                WindowsUpdateInstaller.Run(request, status, Save);
            else if (request.Kind == JobKind.ChangeStartup)
                StartupJob.Run(request, status, Save);
        }
        catch (Exception ex)
        {
            // request is still null when reading or parsing failed, which falls back to
            // "installing".
            var what = request?.Kind == JobKind.ChangeStartup ? "changing startup apps" : "installing";
            status.Error = $"Something went wrong while {what}: {RestorePointService.Describe(ex)}";
            // Error is the short text for display; the full exception string keeps the stack
            // trace.
            status.ErrorDetail = ex.ToString();
        }

        status.Phase = InstallPhase.Finished;
        // Cleared so no progress text from the last step stays next to Finished.
        status.Message = "";
        Save();
    }

    private static void WriteAtomic(string path, string content)
    {
        // The GUI reads this while we're writing it; a plain File.WriteAllText leaves a window
        // where the file exists but holds nothing, and the read fails. Write-then-rename avoids it.
        var tmp = path + ".tmp";
        File.WriteAllText(tmp, content);
        // The temp file sits beside the target so the move stays on one volume; overwrite is
        // needed because the first save already created the status file.
        File.Move(tmp, path, overwrite: true);
    }
}
