using System.Text.RegularExpressions;

namespace JalroLia.Core.Backup;

/// <summary>
/// How much disk a driver package occupies in the Driver Store.
/// </summary>
public static class DriverStoreInfo
{
	/// <summary>
	/// Maps each OEM package to the size of its file-store folder. A package's size
	/// is shared by every printer installed with it, so this is per package, not per
	/// device.
	///
	/// <c>FileRepository</c> names folders <c>wsdprint.inf_amd64_abc123</c> — the INF
	/// then an underscore and a hash. Deriving the link from the INF name in
	/// <c>/enum-drivers</c> beats parsing display names, which are localized.
	/// </summary>
	public static async Task<Dictionary<string, long>> GetPackageSizesAsync(CancellationToken ct = default)
	{
		var sizes = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);

		var (ok, output) = await DriverBackupService.RunAsync("pnputil.exe", "/enum-drivers", ct);
		// If pnputil fails the page simply shows no sizes.
		if (!ok) return sizes;

		var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows),
			"System32", "DriverStore", "FileRepository");

		// Blocks are separated by blank lines; each names Published (OEMnn.inf) and
		// Original (stock file) Name. The original is the link into the store.
		foreach (var block in Regex.Split(output, @"\r?\n\s*\r?\n"))
		{
			// Empty when the block has no published OEM name, such as the header text.
			var oem = Regex.Match(block, @"(oem\d+\.inf)", RegexOptions.IgnoreCase).Groups[1].Value;
			// Matches every line ending in an INF name; the second match is taken as the original
			// name, so blocks with fewer than two are skipped.
			var names = Regex.Matches(block, @":\s+(\S+\.inf)\s*$", RegexOptions.IgnoreCase | RegexOptions.Multiline);
			if (oem.Length == 0 || names.Count < 2) continue;

			var original = names[1].Groups[1].Value;
			try
			{
				// Several versions of a package can coexist; take the newest.
				var dir = new DirectoryInfo(root).EnumerateDirectories(original + "_*")
					.OrderByDescending(d => d.LastWriteTimeUtc).FirstOrDefault();
				if (dir is not null)
					sizes[oem] = dir.EnumerateFiles("*", SearchOption.AllDirectories).Sum(f => f.Length);
			}
			catch (Exception ex) when (ex is UnauthorizedAccessException or IOException)
			{
				// The size is decoration; never let it break the page.
			}
		}
		return sizes;
	}
}
