/*
 * Runs install jobs through WindowsFolder.RunJob and checks the returned InstallStatus for backup
 * restores. Each requested device gets a result, a failing required restore point stops the job
 * before any change, and an unreadable request still leaves a finished status file with an error.
 * Devices the job can see are listed one hardware ID per line in devices.txt, and each applied ID
 * shows up as a line in installed.txt. Both files sit in the current folder, which is why these
 * tests share a collection.
 */
using System.Text.Json;
using JalroLia.Core.Backup;
using JalroLia.Core.Install;

namespace JalroLia.Core.Tests;

[Collection(nameof(WindowsFolder))]
public class InstallJobHostTests
{
    /// <summary>
    /// Every entry records version 4.2, which is why restored results read "Restored version 4.2."
    /// </summary>
    private static BackupEntry Entry(string deviceId, string folder, params string[] hardwareIds) =>
        new() { DeviceId = deviceId, DeviceName = deviceId, Version = "4.2", Folder = folder, HardwareIds = [.. hardwareIds] };

    /// <summary>Writes a backup whose manifest holds the entries; the package folders are the caller's.</summary>
    private static string Backup(WindowsFolder win, params BackupEntry[] entries)
    {
        // File.WriteAllText does not create folders, so the backup folder must already exist; each
        // test places a package under it before calling this.
        File.WriteAllText(Path.Combine(win.Root, "backup", DriverBackupService.ManifestName),
            JsonSerializer.Serialize(new BackupManifest { Entries = [.. entries] }));
        return Path.Combine(win.Root, "backup");
    }

    [Fact]
    public void RestoreInstallsABackedUpPackageOnItsDevice()
    {
        using var win = new WindowsFolder();
        win.Package("backup/oem4", "pad.inf", "HID\\VID_5&PID_6");
        File.WriteAllText("devices.txt", "HID\\VID_5&PID_6\n");
        // The package sits in backup folder oem4, but the test expects it to land in the INF
        // folder as oem1.inf.
        var backup = Backup(win, Entry("PAD\\1", "oem4", "HID\\VID_5&PID_6"));

        var status = win.RunJob(new InstallRequest { Kind = JobKind.RestoreBackup, CreateRestorePoint = false, BackupPath = backup });

        var result = Assert.Single(status.Results);
        Assert.Equal((DriverInstallOutcome.Installed, "Restored version 4.2."), (result.Outcome, result.Message));
        Assert.Equal(InstallPhase.Finished, status.Phase);
        // The line in installed.txt starts with the hardware ID, a tab, and the path of the backup
        // the package came from.
        Assert.StartsWith("HID\\VID_5&PID_6\t" + backup, File.ReadAllText("installed.txt"));
        Assert.Equal(["oem1.inf"], Directory.GetFiles("INF").Select(Path.GetFileName));
    }

    [Fact]
    public void RestoreReportsEachDeviceAndAppliesASharedIdOnce()
    {
        using var win = new WindowsFolder();
        win.Package("backup/oem1", "hub.inf", "[Models]\nUSB\\HUB\nUSB\\SHARED\n[Hub]\nReboot\n");
        File.WriteAllText("devices.txt", "usb\\hub\nUSB\\SHARED\nUSB\\OTHER\n");
        // HUB matches through USB\HUB even though devices.txt lists it as usb\hub and its first
        // ID, PCI\GONE, is absent. ABSENT has no connected ID, and OTHER is connected but not
        // listed in the INF. PART1 and PART2 share USB\SHARED, LOST points at oem9, which holds no
        // package, and LEFT OUT is not requested and gets no result.
        var backup = Backup(win,
            Entry("HUB", "oem1", "PCI\\GONE", "USB\\HUB"),
            Entry("ABSENT", "oem1", "PCI\\ABSENT"),
            Entry("OTHER", "oem1", "USB\\OTHER"),
            Entry("PART1", "oem1", "USB\\SHARED"),
            Entry("PART2", "oem1", "USB\\SHARED"),
            Entry("LOST", "oem9", "USB\\HUB"),
            Entry("LEFT OUT", "oem1", "USB\\HUB"));

        var status = win.RunJob(new InstallRequest
        {
            Kind = JobKind.RestoreBackup,
            CreateRestorePoint = false,
            BackupPath = backup,
            DeviceIds = ["HUB", "ABSENT", "OTHER", "PART1", "PART2", "LOST"],
        });

        // Results follow the order of DeviceIds, and both devices sharing USB\SHARED are reported
        // as installed.
        Assert.Equal(
        [
            "HUB Installed Restored version 4.2.",
            "ABSENT Failed This device isn't connected right now.",
            "OTHER Failed This driver doesn't fit the device any more.",
            "PART1 Installed Restored version 4.2.",
            "PART2 Installed Restored version 4.2.",
            "LOST Failed This driver is missing from the backup folder.",
        ], status.Results.Select(r => $"{r.UpdateId} {r.Outcome} {r.Message}"));
        // Only USB\HUB and USB\SHARED are applied, so the shared ID is written once even though
        // two devices asked for it.
        Assert.Equal(2, File.ReadAllLines("installed.txt").Length);
        // The test expects the Reboot line in the package's INF to turn on RebootRequired.
        Assert.True(status.RebootRequired);
        Assert.Equal(InstallPhase.Finished, status.Phase);
    }

    [Fact]
    public void ARequiredRestorePointThatFailsStopsTheJobBeforeAnyChange()
    {
        using var win = new WindowsFolder();
        win.Package("backup/oem1", "pad.inf", "HID\\PAD");
        File.WriteAllText("devices.txt", "HID\\PAD\n");

        // Both restore point settings default to on. WMI can't make one on this machine.
        var status = win.RunJob(new InstallRequest
        {
            Kind = JobKind.RestoreBackup,
            BackupPath = Backup(win, Entry("PAD", "oem1", "HID\\PAD")),
        });

        // Stopping for the restore point leaves no results and no installed.txt, yet the phase
        // still ends as Finished.
        Assert.Equal(RestorePointOutcome.Failed, status.RestorePoint);
        Assert.True(status.StoppedForRestorePoint);
        Assert.Empty(status.Results);
        Assert.False(File.Exists("installed.txt"));
        Assert.Equal(InstallPhase.Finished, status.Phase);
    }

    [Fact]
    public void ARequestThatCannotBeReadEndsFinishedWithAnError()
    {
        using var win = new WindowsFolder();
        var statusPath = Path.Combine(win.Root, "status.json");

        // The request file does not exist, and Run still writes a status file with the prefixed
        // error text and the phase set to Finished.
        InstallJobHost.Run(Path.Combine(win.Root, "missing.json"), statusPath);

        var status = JsonSerializer.Deserialize<InstallStatus>(File.ReadAllText(statusPath))!;
        Assert.StartsWith("Something went wrong while installing: ", status.Error);
        Assert.Equal(InstallPhase.Finished, status.Phase);
    }
}
