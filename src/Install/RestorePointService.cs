using System.Management;
using JalroLia.Core.Backup;

namespace JalroLia.Core.Install;

/// <summary>
/// Restore points the whole app can lean on: list them (for backups), turn System Protection
/// on when it's off (a backup is pointless if Windows won't keep a restore point), and make
/// one before a driver goes in. No new package — the managed WMI classes do all of it.
/// </summary>
public static class RestorePointService
{
    /// <summary>The event type that marks the start of a system change.</summary>
    private const int BeginSystemChange = 100;

    /// <summary>The driver-install category a driver update belongs to.</summary>
    private const int DeviceDriverInstall = 10;

    /// <summary>The drive Windows keeps restore points for — the system drive.</summary>
    public static string SystemDrive =>
        (Environment.GetEnvironmentVariable("SystemDrive") ?? "C:") + "\\";

    /// <summary>
    /// Whether System Protection is on for this PC. With no policy saying otherwise,
    /// Windows turns it on; only the policy can switch it off.
    /// </summary>
    public static bool IsSystemProtectionOn()
    {
        try
        {
            using var policy = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
                @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\SystemRestore");
            // Any value other than a stored 0, including a missing key or a missing value, counts
            // as on, so only an explicit 0 reports protection as off.
            return policy?.GetValue("RPSessionInterval") is not 0;
        }
        catch (Exception)
        {
            // If the registry can't be read, protection is assumed to be on and the creation
            // attempt itself decides.
            return true;
        }
    }

    /// <summary>The restore points Windows has saved, newest first.</summary>
    public static IReadOnlyList<RestorePointInfo> List()
    {
        // Any failure leaves whatever was read before it, so a partial list can come back instead
        // of an empty one.
        var points = new List<RestorePointInfo>();
        try
        {
            // ROOT\DEFAULT holds the SystemRestore class — read it, don't add to it.
            using var searcher = new ManagementObjectSearcher(
                @"root\default", "SELECT * FROM SystemRestore");
            foreach (var item in searcher.Get())
            {
                // Each WMI object is disposed as soon as its fields are copied, so COM handles
                // don't pile up over a long list.
                using (item)
                    points.Add(new RestorePointInfo(
                        Convert.ToInt32(item["SequenceNumber"]),
                        item["Description"] as string ?? "",
                        ManagementDateTimeConverter.ToDateTime(item["CreationTime"] as string ?? "")));
            }
        }
        catch (Exception)
        {
            // Restore points can't be read — there are none to show.
        }
        // The sort happens after the catch, so even a partial read comes back newest first.
        return points.OrderByDescending(r => r.Created).ToList();
    }

    /// <summary>Turns System Protection on for the system drive.</summary>
    public static (bool Success, string Note) EnableSystemProtection()
    {
        try
        {
            using var classObject = new ManagementClass(@"\\.\root\default", "SystemRestore", null);
            using var method = classObject.GetMethodParameters("Enable");
            method["Drive"] = SystemDrive;
            using var result = classObject.InvokeMethod("Enable", method, null);
            // WMI returns ReturnValue boxed; converting it keeps a zero check working however the
            // provider types it.
            var code = Convert.ToUInt32(result["ReturnValue"]);
            return code == 0
                ? (true, "System Protection turned on for " + SystemDrive.TrimEnd('\\') + ".")
                : (false, $"Windows couldn't turn on System Protection (code {code}).");
        }
        catch (Exception ex)
        {
            // Describe keeps the note readable even when the exception carries no message of its
            // own.
            return (false, "Windows couldn't turn on System Protection (" + Describe(ex) + ").");
        }
    }

    /// <summary>
    /// Makes a restore point. Windows also makes its own the moment a driver goes in,
    /// but only one per day — so when this one is refused (or didn't add anything),
    /// the recent one Windows has is what the driver's backup points at.
    /// </summary>
    public static (RestorePointOutcome Outcome, string Note) Create(string description)
    {
        // Checking first gives a clear reason without a WMI round trip when the policy already
        // rules it out.
        if (!IsSystemProtectionOn())
            return (RestorePointOutcome.Failed,
                "System Protection is turned off on this PC, so Windows can't make restore points.");

        // The count from before the call is compared with the count afterwards; it is the only
        // sign of whether a new point was actually added.
        var before = List().Count;
        try
        {
            using var classObject = new ManagementClass(@"\\.\root\default", "SystemRestore", null);
            using var method = classObject.GetMethodParameters("CreateRestorePoint");
            method["Description"] = description;
            method["RestorePointType"] = DeviceDriverInstall;
            method["EventType"] = BeginSystemChange;
            using var result = classObject.InvokeMethod("CreateRestorePoint", method, null);
            var code = Convert.ToUInt32(result["ReturnValue"]);

            // 1058 is ERROR_SERVICE_DISABLED — the same answer as the check above.
            if (code != 0)
                return (RestorePointOutcome.Failed, code == 1058
                    ? "System Protection is turned off on this PC, so Windows can't make restore points."
                    : $"Windows couldn't create a restore point (code {code}).");

            // No error — but a second one within a day quietly adds nothing.
            // Count rather than trust the answer alone.
            return List().Count > before
                ? (RestorePointOutcome.Created, "Restore point created.")
                : (RestorePointOutcome.RecentOneExists,
                   "Using the restore point Windows made in the last 24 hours.");
        }
        catch (ManagementException ex) when (ex.ErrorCode == ManagementStatus.AccessDenied)
        {
            // Access denied from WMI and from the runtime mean the same thing here, so both give
            // one admin-permission note.
            return (RestorePointOutcome.Failed, "Administrator permission is needed to create a restore point.");
        }
        catch (UnauthorizedAccessException)
        {
            return (RestorePointOutcome.Failed, "Administrator permission is needed to create a restore point.");
        }
        catch (Exception ex)
        {
            return (RestorePointOutcome.Failed, "Windows couldn't create a restore point (" + Describe(ex) + ").");
        }
    }

    /// <summary>
    /// Some failures arrive with no message of their own (a COM HRESULT wrapped
    /// in a WMI one comes out empty), so "failed: " teaches nothing. Name what happened.
    /// </summary>
    public static string Describe(Exception ex) =>
        string.IsNullOrWhiteSpace(ex.Message)
            ? $"{ex.GetType().Name}, code 0x{ex.HResult:X8}"
            : $"{ex.Message.Trim()} (0x{ex.HResult:X8})";
}
