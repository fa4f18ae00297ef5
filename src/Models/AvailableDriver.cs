namespace JalroLia.Core.Models;

/// <summary>
/// A driver that Windows Update offers, matched (or not) to a device we found on the machine.
/// </summary>
public sealed class AvailableDriver
{
    /// <summary>
    /// Ties an offered update back to the scan result when an install is requested.
    /// </summary>
    public required string UpdateId { get; init; }
    public required string Title { get; init; }
    public DateTime? Date { get; init; }
    public long SizeBytes { get; init; }

    /// <summary>
    /// The update object from the scan, kept for a later install.
    /// Only meaningful in the session that did the scan.
    /// </summary>
    public object? Handle { get; init; }

    /// <summary>Hardware ID this update applies to. Empty when we couldn't tell.</summary>
    public string HardwareId { get; init; } = "";
    /// <summary>
    /// These descriptive fields default to "" rather than null, so matching and display code can
    /// compare them without null checks.
    /// </summary>
    public string Model { get; init; } = "";
    public string Provider { get; init; } = "";
    public string Manufacturer { get; init; } = "";
    /// <summary>Device class this update targets ("Net", "MEDIA", "USB", "HIDClass"…).</summary>
    public string DriverClass { get; init; } = "";
    public string Source { get; init; } = "Windows Update";
}

/// <summary>
/// A device paired with the available driver offered for it.
/// </summary>
public sealed class DriverUpdate
{
    /// <summary>
    /// Both sides are required, so a DriverUpdate always holds a device and an offer.
    /// </summary>
    public required InstalledDriver Installed { get; init; }
    public required AvailableDriver Available { get; init; }
}
