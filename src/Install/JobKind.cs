namespace JalroLia.Core.Install;

/// <summary>What a job was started to do.</summary>
public enum JobKind
{
	/// <summary>
	/// Restore point handling applies to each kind via RestorePointOutcome.
	/// </summary>
	InstallUpdates,
	RestoreBackup,
	CreateRestorePointOnly,
	ChangeStartup,
}
