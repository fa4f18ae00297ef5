namespace JalroLia.Core.Network;

/// <summary>How (or whether) JalroLia talks through a proxy.</summary>
public enum ProxyMode
{
	/// <summary>The system's proxy settings are used.</summary>
	Automatic,

	/// <summary>One address applied to every request.</summary>
	Manual,
}
