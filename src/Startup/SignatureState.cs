namespace JalroLia.Core.Startup;

/// <summary>Whether the program a startup entry runs is signed.</summary>
public enum SignatureState
{
	/// <summary>
	/// Not yet checked or could not be determined.
	/// </summary>
	Unknown,
	Signed,
	NotSigned,
	FileMissing,
	/// <summary>
	/// Store apps are reported separately from signed files.
	/// </summary>
	StoreApp,
}
