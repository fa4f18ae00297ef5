using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using JalroLia.Core.Backup;

namespace JalroLia.Core.Install;

/// <summary>
/// Puts a backup back: each backed-up driver package is added back with pnputil,
/// and every device that package belonged to gets switched back to it.
/// This is JalroLia's own pnputil + UpdateDriverForPlugAndPlayDevices path.
/// Only what was backed up is restored — the rest stay as they are.
/// </summary>
public static class RestoreRunner
{
    /// <summary>
    /// This flag forces the package onto the device even when Windows already rates its current
    /// driver as a better match.
    /// </summary>
    private const uint INSTALLFLAG_FORCE = 0x00000001;

    /// <summary>SetupAPI: no device on the system has this ID (nothing plugged in).</summary>
    private const int ERROR_NO_SUCH_DEVINST = unchecked((int)0xE000020B);

    /// <summary>SetupAPI: this driver package doesn't fit the device.</summary>
    private const int ERROR_NO_COMPAT_DRIVERS = unchecked((int)0xE0000228);

    [DllImport("newdev.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool UpdateDriverForPlugAndPlayDevicesW(
        IntPtr hwndParent, string hardwareId, string fullInfPath,
        uint installFlags, out bool rebootRequired);

    /// <summary>
    /// Restores one backup. Runs on a background thread; <paramref name="save"/> writes
    /// <paramref name="status"/> down so the page flow can pick it up.
    /// </summary>
    public static void Run(InstallRequest request, InstallStatus status, Action save)
    {
        var folder = request.BackupPath
            ?? throw new InvalidDataException("No backup was chosen.");
        // The manifest is read before any status entry exists, so a bad backup throws without
        // leaving half-made results.
        var manifest = DriverBackupService.ReadManifest(folder);

        // Restore everything the backup has when no list narrowed it down.
        var entries = manifest.Entries
            .Where(e => request.DeviceIds.Count == 0 || request.DeviceIds.Contains(e.DeviceId))
            .ToList();
        // Every entry starts as Pending; the page can show the full list at once, and anything
        // left Pending later counts as a failure.
        foreach (var e in entries)
            status.Results.Add(new DriverInstallResult { UpdateId = e.DeviceId, Outcome = DriverInstallOutcome.Pending });
        status.Phase = InstallPhase.Installing;

        // Several devices can share one driver package (a keyboard and its built-in mouse
        // part): add it once, then re-apply it to every device that used it.
        foreach (var group in entries.GroupBy(e => e.Folder))
        {
            // Entries store their package folder relative to the backup root, so the backup folder
            // can be moved or copied.
            var packageFolder = Path.Combine(folder, group.Key);
            // Only the first .inf in the folder is used; a folder with none, or no folder at all,
            // fails every device in the group.
            var inf = Directory.Exists(packageFolder)
                ? Directory.GetFiles(packageFolder, "*.inf").FirstOrDefault()
                : null;
            if (inf is null)
            {
                foreach (var e in group)
                    Fail(status, e, "This driver is missing from the backup folder.");
                // Saving after each group or device lets the page show progress as it happens, not
                // only at the end.
                save();
                continue;
            }

            status.Message = "Restoring " + group.First().DeviceName;
            save();

            // Add the package to the driver store; the per-device update below
            // is what tells whether it took.
            DriverBackupService.RunAsync("pnputil.exe", $"/add-driver \"{inf}\"")
                .GetAwaiter().GetResult();

            // This map lasts for one package group only. When a hardware ID is shared, it is
            // applied once and later devices reuse that result. For example, a keyboard and its
            // mouse part listing the same ID cause one API call.
            var applied = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
            foreach (var e in group)
            {
                // Device IDs are unique in results because each one was added exactly once above.
                var result = status.Results.First(r => r.UpdateId == e.DeviceId);
                string? failure = null;
                foreach (var hardwareId in e.HardwareIds)
                {
                    // A reused success counts as installed, but a reboot flag is not raised again
                    // because the first call already set it.
                    if (applied.TryGetValue(hardwareId, out var sameBefore))
                    {
                        if (!sameBefore) continue;   // this device refused the same ID
                        result.Outcome = DriverInstallOutcome.Installed;
                        result.Message = "Restored version " + e.Version + ".";
                        break;
                    }
                    var ok = UpdateDriverForPlugAndPlayDevicesW(
                        IntPtr.Zero, hardwareId, inf, INSTALLFLAG_FORCE, out var reboot);
                    // The last error must be read straight after the P/Invoke call, before any
                    // other call can overwrite it.
                    var err = ok ? 0 : Marshal.GetLastWin32Error();
                    applied[hardwareId] = ok;
                    if (ok)
                    {
                        result.Outcome = DriverInstallOutcome.Installed;
                        result.Message = "Restored version " + e.Version + ".";
                        if (reboot)
                            status.RebootRequired = true;
                        break;
                    }
                    // Try the next ID; the last failure's reason is what gets reported.
                    failure = err == ERROR_NO_SUCH_DEVINST
                        ? "This device isn't connected right now."
                        : err == ERROR_NO_COMPAT_DRIVERS
                            ? "This driver doesn't fit the device any more."
                            : $"Windows couldn't restore this driver ({new Win32Exception(err).Message.Trim()}, code 0x{err:X8}).";
                }
                // Still Pending means no hardware ID succeeded. An entry with no hardware IDs
                // falls through to the generic message.
                if (result.Outcome == DriverInstallOutcome.Pending)
                    Fail(status, e, failure ?? "Windows couldn't restore this driver.");
                save();
            }
        }
    }

    private static void Fail(InstallStatus status, BackupEntry entry, string message)
    {
        var r = status.Results.First(x => x.UpdateId == entry.DeviceId);
        r.Outcome = DriverInstallOutcome.Failed;
        r.Message = message;
    }
}
