namespace JalroLia.Core.Install;

/// <summary>
/// Whether the safety point a job asked for was created.
/// </summary>
public enum RestorePointOutcome
{
	/// <summary>No restore point was asked for.</summary>
	NotRequested,

	/// <summary>A restore point was created.</summary>
	Created,

	/// <summary>
	/// Windows already holds a restore point made within the last day and therefore
	/// declined to start another. A safety point exists — older than this job, but it
	/// exists — so this is not a failure.
	/// </summary>
	RecentOneExists,

	/// <summary>A restore point was asked for and could not be made.</summary>
	Failed,
}
