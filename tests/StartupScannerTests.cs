/*
 * Checks how StartupScanner.ResolveProgram picks the program path out of a startup command line,
 * quoted or not, and when it returns null instead.
 */
using JalroLia.Core.Startup;

namespace JalroLia.Core.Tests;

public class StartupScannerTests
{
    [Fact]
    public void ResolveProgramFindsTheProgramInACommand()
    {
        var root = Directory.CreateTempSubdirectory("jalrolia-").FullName;
        var app = Path.Combine(root, "Program Files", "App", "app.exe");
        Directory.CreateDirectory(Path.GetDirectoryName(app)!);
        File.WriteAllText(app, "");

        // A closing quote followed by arguments, an unclosed quote, and an unquoted path
        // containing spaces all resolve to the same file.
        Assert.Equal(app, StartupScanner.ResolveProgram($"\"{app}\" --tray"));
        Assert.Equal(app, StartupScanner.ResolveProgram($"\"{app}"));
        Assert.Equal(app, StartupScanner.ResolveProgram($"{app} --tray"));
        // The first prefix that exists wins, and a name without an extension is also tried with .exe.
        File.WriteAllText(Path.Combine(root, "Program.exe"), "");
        Assert.Equal(Path.Combine(root, "Program.exe"), StartupScanner.ResolveProgram($"{app} --tray"));
        Directory.Delete(root, recursive: true);
    }

    [Fact]
    public void ResolveProgramKeepsAMissingRootedPathOnly()
    {
        // A missing rooted path is kept up to the first space, or in full when quoted, while a
        // missing bare name gives null.
        Assert.Equal("/nowhere/tool.exe", StartupScanner.ResolveProgram("/nowhere/tool.exe /quiet"));
        Assert.Equal("/nowhere/My Tool.exe", StartupScanner.ResolveProgram("\"/nowhere/My Tool.exe\" /quiet"));
        Assert.Null(StartupScanner.ResolveProgram("no-such-tool-here --quiet"));
    }
}
