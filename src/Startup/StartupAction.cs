namespace JalroLia.Core.Startup;

/// <summary>What can be done to a startup entry.</summary>
public enum StartupAction { Enable, Disable, Delete }
