using System.Diagnostics;
using System.Text.Json;
using JalroLia.Core.Install;

namespace JalroLia.Core.Tests;

/// <summary>
/// A new folder that is the current folder, and so the stand-ins' Windows folder, while a test
/// runs. The tests that use it share one collection, so they never run side by side.
/// </summary>
[CollectionDefinition(nameof(WindowsFolder))]
public sealed class WindowsFolder : IDisposable
{
    private readonly string _previous = Environment.CurrentDirectory;

    public string Root { get; } = Directory.CreateTempSubdirectory("jalrolia-").FullName;

    public WindowsFolder() => Environment.CurrentDirectory = Root;

    public void Dispose()
    {
        Environment.CurrentDirectory = _previous;
        Directory.Delete(Root, recursive: true);
    }

    /// <summary>Writes a driver package (its INF and a driver file) into a folder of its own.</summary>
    public string Package(string folder, string infName, string infText)
    {
        var dir = Directory.CreateDirectory(Path.Combine(Root, folder)).FullName;
        File.WriteAllText(Path.Combine(dir, "driver.sys"), "driver " + infName);
        var inf = Path.Combine(dir, infName);
        File.WriteAllText(inf, infText);
        return inf;
    }

    /// <summary>Adds a package to the driver store and returns its published name.</summary>
    public string Publish(string infName, string infText)
    {
        var inf = Package("source-" + infName, infName, infText);
        using var pnputil = Process.Start(new ProcessStartInfo("pnputil.exe", $"/add-driver \"{inf}\"")
        {
            RedirectStandardOutput = true,
        })!;
        var output = pnputil.StandardOutput.ReadToEnd();
        pnputil.WaitForExit();
        return output.Split(':')[1].Trim();
    }

    /// <summary>Runs a job as the Helper does and reads back its final status.</summary>
    public InstallStatus RunJob(InstallRequest request)
    {
        var requestPath = Path.Combine(Root, "request.json");
        var statusPath = Path.Combine(Root, "status.json");
        File.WriteAllText(requestPath, JsonSerializer.Serialize(request));
        InstallJobHost.Run(requestPath, statusPath);
        return JsonSerializer.Deserialize<InstallStatus>(File.ReadAllText(statusPath))!;
    }
}
