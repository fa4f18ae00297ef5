using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using JalroLia.Core.Models;
using JalroLia.Core.Network;

namespace JalroLia.Core.Sources;

/// <summary>
/// Driver source backed by the Windows Update catalogue: asks the Windows Update Agent COM API
/// for every driver update that is not yet installed on this machine.
/// </summary>
public sealed class WindowsUpdateDriverSource
{
    private readonly NetworkOptions? _network;
    private const int ServerSelectionWindowsUpdate = 2;

    public WindowsUpdateDriverSource(NetworkOptions? network = null)
    {
        _network = network;
    }

    /// <summary>
    /// Task.Run keeps the blocking online COM search off the caller's thread; WaitAsync lets
    /// cancellation end the wait, but the search itself keeps running.
    /// </summary>
    public Task<IReadOnlyList<AvailableDriver>> SearchAsync(CancellationToken ct = default) => Task.Run(() => Search(_network), ct).WaitAsync(ct);

    private static IReadOnlyList<AvailableDriver> Search(NetworkOptions? network)
    {
        var type = Type.GetTypeFromProgID("Microsoft.Update.Session")
            ?? throw new InvalidOperationException("Windows Update Agent is not available on this PC.");
        dynamic session = Activator.CreateInstance(type)!;
        session.ClientApplicationID = "JalroLia Driver Updater";
        // Network options must be applied before the searcher is created so the search uses them.
        network?.ApplyTo(session);

        dynamic searcher = session.CreateUpdateSearcher();
        // Only ask Windows Update itself (ServerSelectionWindowsUpdate) rather than the default,
        // which may point at a managed update server configured by policy.
        searcher.ServerSelection = ServerSelectionWindowsUpdate;
        searcher.Online = true;
        // Criteria: not installed, driver type, not hidden by the user.
        const string driversOnly = "IsInstalled=0 and Type='Driver' and IsHidden=0";
        dynamic result = searcher.Search(driversOnly);
        dynamic updates = result.Updates;

        var drivers = new List<AvailableDriver>();
        // COM collections are indexed from 0 to Count - 1 via Item.
        int count = updates.Count;
        for (int i = 0; i < count; i++)
        {
            dynamic update = updates.Item(i);
            // Handle keeps the live COM update object so the driver can be installed later; it is
            // only valid while that object stays alive. Missing driver strings become empty and a
            // non-DateTime date becomes null.
            drivers.Add(new AvailableDriver
            {
                UpdateId = (string)update.Identity.UpdateID,
                Title = (string)update.Title,
                HardwareId = (string?)update.DriverHardwareID ?? "",
                Model = (string?)update.DriverModel ?? "",
                Provider = (string?)update.DriverProvider ?? "",
                Manufacturer = (string?)update.DriverManufacturer ?? "",
                DriverClass = (string?)update.DriverClass ?? "",
                Date = update.DriverVerDate is DateTime d ? d : null,
                SizeBytes = Convert.ToInt64(update.MaxDownloadSize),
                Handle = update,
            });
        }

        return drivers;
    }
}
