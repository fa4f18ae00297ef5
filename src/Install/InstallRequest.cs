namespace JalroLia.Core.Install;

public sealed class StartupChange
{
    public Startup.StartupAction Action { get; set; }
    public string ItemId { get; set; } = "";
}

public sealed class InstallRequest
{
    public JobKind Kind { get; set; }
    public List<string> UpdateIds { get; set; } = new();
    public List<string> DeviceIds { get; set; } = new();
    public string? BackupPath { get; set; }
    /// <summary>Items to change in Task Manager → Startup apps.</summary>
    public List<StartupChange> StartupChanges { get; set; } = new();
    /// <summary>
    /// Both default to true, so a request missing these fields still makes a restore point and
    /// stops if it fails.
    /// </summary>
    public bool CreateRestorePoint { get; set; } = true;
    public bool RequireRestorePoint { get; set; } = true;
    /// <summary>
    /// Null when the JSON omits it, so the session keeps the system's proxy and a download is
    /// tried once.
    /// </summary>
    public Network.NetworkOptions? Network { get; set; }
    /// <summary>
    /// Turning System Protection on is opt-in, and it is only tried when a restore point is being
    /// created.
    /// </summary>
    public bool EnableSystemProtection { get; set; }
}

public sealed class DriverInstallResult
{
    public string UpdateId { get; set; } = "";
    public DriverInstallOutcome Outcome { get; set; }
    public string Message { get; set; } = "";
}

public sealed class InstallStatus
{
    public InstallPhase Phase { get; set; }
    public string Message { get; set; } = "";
    public List<DriverInstallResult> Results { get; set; } = new();
    public RestorePointOutcome RestorePoint { get; set; }
    public string RestorePointMessage { get; set; } = "";
    /// <summary>
    /// Set when a required restore point failed and nothing was installed.
    /// </summary>
    public bool StoppedForRestorePoint { get; set; }
    public bool RebootRequired { get; set; }
    public string? Error { get; set; }
    /// <summary>Extra detail (stack trace) for the log.</summary>
    public string? ErrorDetail { get; set; }
    /// <summary>Set when the restore point failed and System Protection is off.</summary>
    public bool SystemProtectionOff { get; set; }
}
