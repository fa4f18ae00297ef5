namespace JalroLia.Core.Startup;

/// <summary>Where an entry was found, which decides how it is changed.</summary>
public enum StartupSource
{
	/// <summary>Registry "Run" key for the current user — the main place software registers at logon.</summary>
	RegistryUser,

	/// <summary>Registry "Run" key for every user on this PC — needs administrator.</summary>
	RegistryMachine,

	/// <summary>"Run" key redirected to 32-bit software on 64-bit Windows — needs administrator.</summary>
	RegistryMachine32,

	/// <summary>A shortcut in this account's Startup folder.</summary>
	FolderUser,

	/// <summary>A shortcut in the all-users Startup folder — needs administrator.</summary>
	FolderCommon,

	/// <summary>A Task Scheduler task that runs at logon.</summary>
	ScheduledTask,
}
