namespace JalroLia.Core.Install;

/// <summary>Where an install job currently is.</summary>
public enum InstallPhase
{
	/// <summary>Preparing the job.</summary>
	Starting,
	/// <summary>Windows is taking a safety point first.</summary>
	CreatingRestorePoint,
	/// <summary>Looking for what is available.</summary>
	Searching,
	/// <summary>Downloading the update.</summary>
	Downloading,
	/// <summary>Installing the update.</summary>
	Installing,
	/// <summary>Finishing up.</summary>
	Finished,
}
