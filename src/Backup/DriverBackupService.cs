using System.Diagnostics;
using System.Linq;
using System.Text.Json;

namespace JalroLia.Core.Backup;

/// <summary>
/// Smart Driver Backup: <em>what</em> a driver is plus a copy of the installed files.
///
/// A backup is a folder named by date and time. Inside: one subfolder per driver
/// package holding <c>pnputil /export-driver</c>'s output, plus a
/// <see cref="BackupManifest"/> <c>manifest.json</c> naming each installed device with
/// its version and date.
/// </summary>
public static class DriverBackupService
{
	/// <summary>Marks a backup folder as a JalroLia backup.</summary>
	public const string ManifestName = "manifest.json";

	private static readonly JsonSerializerOptions Json = new()
	{
		WriteIndented = true,
	};

	/// <summary>
	/// Only <c>oemNN.inf</c> packages are backed up — they are the ones added to this
	/// machine.
	/// </summary>
	public static bool CanBackUp(Models.InstalledDriver d) =>
		d.InfName.StartsWith("oem", StringComparison.OrdinalIgnoreCase)
		&& d.InfName.EndsWith(".inf", StringComparison.OrdinalIgnoreCase);

	/// <summary>
	/// Exports every OEM driver package into a new dated folder under
	/// <paramref name="root"/> and writes the manifest. Returns the folder's info.
	/// </summary>
	public static async Task<BackupInfo> CreateAsync(
		string root, IReadOnlyList<Models.InstalledDriver> drivers,
		IProgress<BackupProgress>? progress = null, CancellationToken ct = default)
	{
		// The folder name has second resolution, so two backups started within the same second
		// share one folder and the second overwrites the first's manifest.
		var folder = Path.Combine(root, DateTime.Now.ToString("yyyy-MM-dd_HHmmss"));
		Directory.CreateDirectory(folder);

		// One copy per package, not per device — two printers that share a driver
		// must not store it twice.
		var packages = drivers.Where(CanBackUp)
			.GroupBy(d => d.InfName, StringComparer.OrdinalIgnoreCase).ToList();

		// Local time, matching the folder name; List sorts on this value, not on the folder name.
		var manifest = new BackupManifest { Created = DateTime.Now, Computer = Environment.MachineName };
		int done = 0;

		foreach (var pkg in packages)
		{
			// Checked between packages only, so a cancelled backup leaves the folder with the
			// packages already exported and no manifest, which List then skips.
			ct.ThrowIfCancellationRequested();
			var first = pkg.First();
			// Reported before the export, so Done counts finished packages; the first report is
			// always 0 of Total.
			progress?.Report(new BackupProgress(done, packages.Count, first.DeviceName));

			// "oem12.inf" becomes subfolder "oem12"; published names are unique, so subfolders
			// never collide.
			var sub = Path.GetFileNameWithoutExtension(pkg.Key);
			var target = Path.Combine(folder, sub);
			Directory.CreateDirectory(target);

			var (ok, output) = await RunAsync("pnputil.exe",
				$"/export-driver \"{pkg.Key}\" \"{target}\"", ct);

			// One package failing to export must not lose the rest of the backup.
			if (ok)
			{
				foreach (var d in pkg)
				{
					manifest.Entries.Add(new BackupEntry
					{
						DeviceId = d.DeviceId,
						DeviceName = d.DeviceName,
						DeviceClass = d.DeviceClass,
						Version = d.Version,
						Date = d.Date,
						Provider = d.Provider,
						InfName = d.InfName,
						Folder = sub,
						// Store a few, not all of a device's IDs.
						HardwareIds = d.HardwareIds.Take(4).ToList(),
					});
				}
			}
			else
			{
				// A failed export leaves no folder behind, so every subfolder on disk has manifest
				// entries pointing at it.
				Directory.Delete(target, recursive: true);
				Trace.WriteLine($"Export of {pkg.Key} failed: {output}");
			}
			done++;
		}

		// Final report has Done equal to Total and an empty device name; with no OEM packages it
		// is 0 of 0 and the manifest has no entries.
		progress?.Report(new BackupProgress(done, packages.Count, ""));

		await File.WriteAllTextAsync(Path.Combine(folder, ManifestName),
			JsonSerializer.Serialize(manifest, Json), ct);

		// Size is measured after the manifest is written, so it includes it.
		return new BackupInfo(folder, manifest, FolderSize(folder));
	}

	/// <summary>Loads every backup under the root, newest first.</summary>
	public static IReadOnlyList<BackupInfo> List(string root)
	{
		var list = new List<BackupInfo>();
		if (!Directory.Exists(root)) return list;

		foreach (var dir in Directory.GetDirectories(root))
		{
			var manifestPath = Path.Combine(dir, ManifestName);
			// Folders without a manifest are not backups and are ignored, including half-finished
			// or cancelled ones.
			if (!File.Exists(manifestPath)) continue;

			try
			{
				var manifest = JsonSerializer.Deserialize<BackupManifest>(File.ReadAllText(manifestPath));
				if (manifest is not null)
					list.Add(new BackupInfo(dir, manifest, FolderSize(dir)));
			}
			catch (JsonException)
			{
				// A damaged manifest must not hide the other backups.
			}
		}
		return list.OrderByDescending(b => b.Manifest.Created).ToList();
	}

	/// <summary>Reloads one backup's manifest from disk; throws if it is missing or damaged.</summary>
	public static BackupManifest ReadManifest(string backupPath)
	{
		var manifestPath = Path.Combine(backupPath, ManifestName);
		return JsonSerializer.Deserialize<BackupManifest>(File.ReadAllText(manifestPath))
			?? throw new InvalidDataException("The backup's list of drivers is empty or damaged.");
	}

	/// <summary>Removes a backup by deleting its folder — its manifest goes with it.</summary>
	public static void Delete(string backupPath)
	{
		// Only a folder with a manifest is deleted, so a wrong path cannot remove an arbitrary
		// directory.
		if (File.Exists(Path.Combine(backupPath, ManifestName)))
			Directory.Delete(backupPath, recursive: true);
	}

	private static long FolderSize(string dir) =>
		new DirectoryInfo(dir).EnumerateFiles("*", SearchOption.AllDirectories).Sum(f => f.Length);

	/// <summary>
	/// Runs an external program and waits, capturing what it printed.
	/// </summary>
	internal static async Task<(bool ok, string output)> RunAsync(
		string exe, string args, CancellationToken ct = default)
	{
		using var p = Process.Start(new ProcessStartInfo(exe, args)
		{
			UseShellExecute = false,
			CreateNoWindow = true,
			RedirectStandardOutput = true,
			RedirectStandardError = true,
		})!;

		// Stdout is read to the end before stderr; a program filling the stderr pipe first would
		// block both sides.
		var output = await p.StandardOutput.ReadToEndAsync(ct) + await p.StandardError.ReadToEndAsync(ct);
		await p.WaitForExitAsync(ct);
		// Exit code 0 is the only success signal; the text is kept for the trace log.
		return (p.ExitCode == 0, output);
	}
}
