namespace JalroLia.Core.Models;

public sealed class ScanResult
{
    public required IReadOnlyList<InstalledDriver> Devices { get; init; }
    public required IReadOnlyList<DriverUpdate> Updates { get; init; }
    /// <summary>Windows Update offered these, but they didn't map to anything installed (or weren't newer).</summary>
    public required IReadOnlyList<AvailableDriver> Unmatched { get; init; }
    /// <summary>
    /// Pairs that did map to a device but whose offered driver wasn't newer than the installed one.
    /// </summary>
    public required IReadOnlyList<DriverUpdate> NotNewer { get; init; }
    /// <summary>
    /// Local time, stamped when the result object is built.
    /// </summary>
    public DateTime CompletedAt { get; init; } = DateTime.Now;
}
