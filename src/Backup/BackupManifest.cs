namespace JalroLia.Core.Backup;

/// <summary>One backed-up device and the driver package it was installed with.</summary>
public sealed class BackupEntry
{
	/// <summary>
	/// Null when the driver has no date.
	/// </summary>
	public DateTime? Date { get; set; }
	public string DeviceId { get; set; } = "";
	public string DeviceName { get; set; } = "";
	public string DeviceClass { get; set; } = "";
	public string Version { get; set; } = "";
	public string Provider { get; set; } = "";
	public string InfName { get; set; } = "";
	/// <summary>
	/// Subfolder inside the backup holding this entry's package; shared by all devices of that
	/// package.
	/// </summary>
	public string Folder { get; set; } = "";
	/// <summary>
	/// At most four IDs, as written by CreateAsync.
	/// </summary>
	public List<string> HardwareIds { get; set; } = new List<string>();
}

/// <summary>The contents of a backup's <c>manifest.json</c>.</summary>
public sealed class BackupManifest
{
	public DateTime Created { get; set; }
	public string Computer { get; set; } = "";
	public List<BackupEntry> Entries { get; set; } = new List<BackupEntry>();
}
