/*
 * Tests the driver backup service against packages published into a WindowsFolder. CreateAsync
 * copies each OEM package into its own folder and writes a manifest. List and ReadManifest read
 * the backups back, Delete removes them, and DriverStoreInfo reports per-package sizes. Each
 * Publish call places an INF whose text is its second argument and returns the name the package is
 * known by. The Driver helper passes that name as the installed driver's INF name.
 */
using System.Text.Json;
using JalroLia.Core.Backup;
using JalroLia.Core.Models;

namespace JalroLia.Core.Tests;

/// <summary>
/// Tests that share this collection name, here and in InstallJobHostTests, run one at a time
/// instead of in parallel.
/// </summary>
[Collection(nameof(WindowsFolder))]
public class BackupTests
{
    /// <summary>
    /// The device name is built from the device ID, so a progress report for a device reads "Device
    /// " followed by its ID, as the first test expects.
    /// </summary>
    private static InstalledDriver Driver(string deviceId, string infName, params string[] hardwareIds) => new()
    {
        DeviceId = deviceId,
        DeviceName = "Device " + deviceId,
        InfName = infName,
        Version = "1.0",
        HardwareIds = hardwareIds,
    };

    /// <summary>Keeps each report at once and in order, unlike Progress&lt;T&gt;.</summary>
    private sealed class Reports : List<BackupProgress>, IProgress<BackupProgress>
    {
        /// <summary>
        /// Report adds straight to the list, so every report CreateAsync made is already there by
        /// the time its awaited task completes.
        /// </summary>
        public void Report(BackupProgress value) => Add(value);
    }

    [Fact]
    public async Task CreateExportsEveryOemPackageWithAManifest()
    {
        using var win = new WindowsFolder();
        var keyboard = win.Publish("kbd.inf", "HID\\VID_1");
        var camera = win.Publish("cam.inf", "USB\\VID_2");
        var reports = new Reports();

        var backup = await DriverBackupService.CreateAsync(Path.Combine(win.Root, "backups"),
            [Driver("KBD\\1", keyboard, "HID\\VID_1"), Driver("CAM\\1", camera, "USB\\VID_2")], reports);

        Assert.Equal("HID\\VID_1", File.ReadAllText(Path.Combine(backup.Path, "oem1", "kbd.inf")));
        Assert.True(File.Exists(Path.Combine(backup.Path, "oem2", "cam.inf")));
        var manifest = DriverBackupService.ReadManifest(backup.Path);
        // Manifest entries keep the order the drivers were passed in, and each points at its own
        // package folder, oem1 and oem2.
        Assert.Equal(["KBD\\1", "CAM\\1"], manifest.Entries.Select(e => e.DeviceId));
        Assert.Equal(["oem1", "oem2"], manifest.Entries.Select(e => e.Folder));
        // Two OEM drivers give a total of 2. The first report is 0 of 2 and names the first device
        // before any copy. The last report is 2 of 2 with an empty name.
        Assert.Equal(new BackupProgress(0, 2, "Device KBD\\1"), reports[0]);
        Assert.Equal(new BackupProgress(2, 2, ""), reports[^1]);
    }

    [Fact]
    public async Task CreateSkipsStockPackagesSharesOneCopyAndGoesOnPastAFailedExport()
    {
        using var win = new WindowsFolder();
        var printer = win.Publish("print.inf", "PRN");
        var reports = new Reports();

        // Four drivers reduce to a total of 2. machine.inf is a stock package and is skipped. The
        // two printer drivers name the same package in different case, so they share one copy.
        // That leaves the printer package and oem7.inf, which was never published and fails to
        // export.
        var backup = await DriverBackupService.CreateAsync(win.Root,
            [Driver("PRN\\1", printer.ToUpperInvariant()), Driver("MACHINE\\1", "machine.inf"), Driver("GONE\\1", "oem7.inf"),
             Driver("PRN\\2", printer)], reports);

        // The single folder takes the casing of the first driver's INF name. The failed export
        // leaves no folder, yet the run still counts it and reaches 2 of 2.
        Assert.Equal(["OEM1"], Directory.GetDirectories(backup.Path).Select(Path.GetFileName));
        // Both printer devices get manifest entries even though they share the one copied package.
        Assert.Equal(["PRN\\1", "PRN\\2"], backup.Manifest.Entries.Select(e => e.DeviceId));
        Assert.Equal(new BackupProgress(2, 2, ""), reports[^1]);
    }

    [Fact]
    public async Task BackupsAreListedReloadedAndDeleted()
    {
        using var win = new WindowsFolder();
        var mouse = win.Publish("mouse.inf", "HID\\VID_3");
        var root = Path.Combine(win.Root, "backups");
        var made = await DriverBackupService.CreateAsync(root, [Driver("MOUSE\\1", mouse, "HID\\VID_3")]);

        // List finds the new backup under root and reports the same path and size that CreateAsync
        // returned, and the hardware IDs survive the round trip through the manifest file.
        var listed = Assert.Single(DriverBackupService.List(root));
        Assert.Equal(made.Path, listed.Path);
        Assert.Equal(made.SizeBytes, listed.SizeBytes);
        Assert.Equal(["HID\\VID_3"], DriverBackupService.ReadManifest(listed.Path).Entries[0].HardwareIds);

        DriverBackupService.Delete(listed.Path);
        Assert.False(Directory.Exists(made.Path));
        Assert.Empty(DriverBackupService.List(root));
    }

    [Fact]
    public void ListIsNewestFirstAndPassesOverWhatIsNotABackup()
    {
        // Backups here are built by hand in a temp folder, each holding only a manifest with a
        // different Created day.
        var root = Directory.CreateTempSubdirectory("jalrolia-").FullName;
        foreach (var (name, day) in new[] { ("a", 2), ("b", 4), ("c", 1), ("d", 3) })
        {
            Directory.CreateDirectory(Path.Combine(root, name));
            File.WriteAllText(Path.Combine(root, name, DriverBackupService.ManifestName),
                JsonSerializer.Serialize(new BackupManifest { Created = new DateTime(2026, 12, day) }));
        }
        File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(root, "damaged")).FullName,
            DriverBackupService.ManifestName), "{\"Created\":");
        var notABackup = Directory.CreateDirectory(Path.Combine(root, "photos")).FullName;

        // Created days 2, 4, 1 and 3 for a, b, c and d sort newest first to b, d, a, c. The
        // damaged folder, whose manifest JSON is cut off, and photos, which has no manifest, are
        // both left out.
        Assert.Equal(["b", "d", "a", "c"], DriverBackupService.List(root).Select(b => Path.GetFileName(b.Path)));
        // Delete leaves a folder without a manifest in place, as the next assert shows.
        DriverBackupService.Delete(notABackup);
        Assert.True(Directory.Exists(notABackup));
        Directory.Delete(root, recursive: true);
    }

    [Fact]
    public async Task StoreSizesArePerPackageFolder()
    {
        using var win = new WindowsFolder();
        var small = win.Publish("small.inf", "S");
        var large = win.Publish("large.inf", new string('L', 5000));

        // Sizes are keyed by the name Publish returned. "driver small.inf" and "driver large.inf"
        // are 16 characters each, so small comes to 1 + 16 = 17 bytes and large to 5000 + 16 =
        // 5016.
        var sizes = await DriverStoreInfo.GetPackageSizesAsync();

        // Each package holds its INF and a driver file "driver <inf name>".
        Assert.Equal(1 + "driver small.inf".Length, sizes[small]);
        Assert.Equal(5000 + "driver large.inf".Length, sizes[large]);
    }
}
