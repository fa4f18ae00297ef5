namespace JalroLia.Core.Backup;

/// <summary>A backup folder, its manifest and its size on disk.</summary>
public sealed record BackupInfo(string Path, BackupManifest Manifest, long SizeBytes);

/// <summary>How far a backup has come and which device is being exported.</summary>
public sealed record BackupProgress(int Done, int Total, string Current);
