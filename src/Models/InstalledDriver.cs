namespace JalroLia.Core.Models;

/// <summary>A device and the driver Windows has attached to it.</summary>
public sealed class InstalledDriver
{
    public required string DeviceId { get; init; }
    public required string DeviceName { get; init; }
    public string DeviceClass { get; init; } = "";
    public string Manufacturer { get; init; } = "";
    public string Provider { get; init; } = "";
    /// <summary>Driver version, e.g. "3.2.1.45".</summary>
    public string Version { get; init; } = "";
    public DateTime? Date { get; init; }
    /// <summary>oemNN.inf once installed, or the original inf path from WMI if we could work it out.</summary>
    public string InfName { get; init; } = "";
    public bool IsSigned { get; init; }
    /// <summary>
    /// Empty rather than null when the device reports no IDs.
    /// </summary>
    public IReadOnlyList<string> HardwareIds { get; init; } = Array.Empty<string>();

    /// <summary>CM problem code. 28 = no driver installed (CM_PROB_FAILED_INSTALL), 18 = reinstall needed.</summary>
    public uint ProblemCode { get; init; }
    /// <summary>
    /// Only code 28 counts as needing a driver. Code 18 and any other problem code report false.
    /// </summary>
    public bool NeedsDriver => ProblemCode == 28;
}
