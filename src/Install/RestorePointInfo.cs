/*
 * Immutable record of a restore point's sequence number, description and creation time.
 */
namespace JalroLia.Core.Install;

public sealed record RestorePointInfo(int Sequence, string Description, DateTime Created);
