namespace JalroLia.Core.Install;

/// <summary>How the install of one driver in the install list ended.</summary>
public enum DriverInstallOutcome
{
	/// <summary>
	/// Not yet attempted.
	/// </summary>
	Pending,
	Installed,
	Failed,
	/// <summary>
	/// Distinct from Failed: nothing to install was found.
	/// </summary>
	NotFound,
}
