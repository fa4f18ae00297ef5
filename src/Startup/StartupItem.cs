/*
 * Holds one startup entry found by a scan, along with its enable state and signature details. Its
 * Id joins Source and EntryName with "|", so the same entry from a later scan has an equal Id.
 * DisplayName uses Description and falls back to Name when Description is null or whitespace. A
 * null Signer counts as not matching in IsMicrosoft's case-insensitive prefix test.
 */
namespace JalroLia.Core.Startup;

public sealed class StartupItem
{
    /// <summary>Stable across scans, since the UI holds onto the object and registry paths can change underneath it</summary>
    public string Id => $"{Source}|{EntryName}";

    public required StartupSource Source { get; init; }

    public string EntryName { get; init; } = "";

    public string Name { get; init; } = "";

    public string? Description { get; set; }

    public string DisplayName => string.IsNullOrWhiteSpace(Description) ? Name : Description;

    public string Command { get; init; } = "";

    public string? FilePath { get; init; }

    public bool Enabled { get; set; }

    public SignatureState Signature { get; set; }

    public string? Signer { get; set; }

    public string? Company { get; set; }

    public bool IsMicrosoft => (Signer ?? "").StartsWith("Microsoft", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Only the two machine registry sources and the common folder count as machine-wide.
    /// </summary>
    public bool IsMachineWide => Source is StartupSource.RegistryMachine
        or StartupSource.RegistryMachine32
        or StartupSource.FolderCommon;
}
