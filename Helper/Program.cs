using JalroLia.Core.Install;

// The elevated Helper: runs one install job and keeps its status file up to date.
if (args.Length == 3 && args[0] == "--install")
{
    InstallJobHost.Run(args[1], args[2]);
    return 0;
}

Console.Error.WriteLine("Usage: JalroLia.Helper --install <request.json> <status.json>");
return 2;
