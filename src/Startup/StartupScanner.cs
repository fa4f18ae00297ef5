/*
 * Collects autostart entries into StartupItem records from three places: the Run registry keys
 * (current user, 64-bit machine and 32-bit machine), the user and common Startup folders, and
 * logon-triggered scheduled tasks. For registry and folder entries, the enabled state lives in
 * binary values under StartupApproved: IsApproved reads them and Apply writes them through
 * ApprovedValue. Scheduled tasks carry their own Enabled flag and are changed through Task
 * Scheduler COM instead. ResolveProgram turns command text into an executable path, and Inspect
 * uses that path to fill in signature and version details, optionally in parallel. Apply expects
 * an item built by List, because it finds the value, file or task through the item's Source and
 * EntryName.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Diagnostics;

namespace JalroLia.Core.Startup;

/// <summary>Enumerates autorun entries and toggles them with Windows' own encoding.</summary>
public static class StartupScanner
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    /// <summary>
    /// Read through the 64-bit machine view, this path holds the values that 32-bit programs
    /// register under Run.
    /// </summary>
    private const string Run32Key = @"Software\WOW6432Node\Microsoft\Windows\CurrentVersion\Run";
    /// <summary>
    /// The trailing backslash lets a group name such as "Run", "Run32" or "StartupFolder" be
    /// appended directly.
    /// </summary>
    private const string ApprovedKey = @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\";
    /// <summary>
    /// Task Scheduler COM enumeration values, compared against results of dynamic calls, which
    /// carry no typed enums.
    /// </summary>
    private const int TASK_ENUM_HIDDEN = 1;
    private const int TASK_TRIGGER_LOGON = 9;
    private const int TASK_ACTION_EXEC = 0;

    /// <summary>Every enumerated autoruns entry.</summary>
    public static List<StartupItem> List(bool checkSignatures = true)
    {
        var items = new List<StartupItem>();

        // Sources are added in this order, so the returned list is grouped as registry, folders,
        // then tasks.
        AddRegistry(items, Registry.CurrentUser, RunKey, StartupSource.RegistryUser);
        AddRegistry(items, Hklm, RunKey, StartupSource.RegistryMachine);
        AddRegistry(items, Hklm, Run32Key, StartupSource.RegistryMachine32);

        AddFolder(items, Environment.GetFolderPath(Environment.SpecialFolder.Startup),
            StartupSource.FolderUser);
        AddFolder(items, Environment.GetFolderPath(Environment.SpecialFolder.CommonStartup),
            StartupSource.FolderCommon);

        // Task Scheduler COM can throw on hardened images; the listing stays usable.
        try { AddTasks(items); }
        catch (Exception exc) when (exc is COMException or UnauthorizedAccessException) { }

        // Inspect writes only to the item it is given and never changes the list, so items can be
        // processed concurrently.
        if (checkSignatures)
            Parallel.ForEach(items, Inspect);

        return items;
    }

    /// <summary>
    /// Forces the 64-bit view so a 32-bit process still reads the native Run key rather than the
    /// redirected one.
    /// </summary>
    private static RegistryKey Hklm => RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);

    /// <summary>Writes a state into the same approved-blob the Task Manager reads.</summary>
    public static void Apply(StartupItem item, StartupAction action)
    {
        // A registry SecurityException is rethrown as UnauthorizedAccessException, so callers
        // handle one exception type for denied access.
        try
        {
            // Tasks have no StartupApproved record; they are handled entirely by ApplyTask, which
            // also keeps Approved from throwing for this source.
            if (item.Source == StartupSource.ScheduledTask)
            {
                ApplyTask(item, action);
                return;
            }

            var (hive, group) = Approved(item.Source);
            if (action == StartupAction.Delete)
            {
                // Folder entries are files: EntryName is the file name with its extension, so
                // combining it with the folder path gives the file to send to the recycle bin.
                if (item.Source is StartupSource.FolderUser or StartupSource.FolderCommon)
                {
                    // Gone from folder, gone from grid - and recoverable.
                    RecycleBin.Send(Path.Combine(FolderOf(item.Source), item.EntryName));
                }
                else
                {
                    // Run32 items live under the WOW6432Node path; every other registry source
                    // uses RunKey in the hive that Approved chose.
                    using var key = hive.OpenSubKey(item.Source == StartupSource.RegistryMachine32
                        ? Run32Key : RunKey, writable: true);
                    key?.DeleteValue(item.EntryName, throwOnMissingValue: false);
                }
                // The approved record is removed too, so a later entry with the same name does not
                // read the old disabled state through IsApproved.
                using var recs = hive.OpenSubKey(ApprovedKey + group, writable: true);
                recs?.DeleteValue(item.EntryName, throwOnMissingValue: false);
                return;
            }

            var enabled = action == StartupAction.Enable;
            // CreateSubKey makes the group key when it does not exist yet, whereas the delete path
            // tolerates a missing key.
            using var approved = hive.CreateSubKey(ApprovedKey + group, writable: true);
            approved.SetValue(item.EntryName, ApprovedValue(enabled), RegistryValueKind.Binary);
            // The item is updated only after the registry write has succeeded.
            item.Enabled = enabled;
        }
        catch (SecurityException exc) { throw new UnauthorizedAccessException(exc.Message, exc); }
    }

    /// <summary>
    /// Maps a source to the hive and StartupApproved group holding its records; for example,
    /// RegistryMachine32 maps to HKLM and "Run32". ScheduledTask falls to the throwing arm.
    /// </summary>
    private static (RegistryKey Hive, string Group) Approved(StartupSource source) => source switch
    {
        StartupSource.RegistryUser => (Registry.CurrentUser, "Run"),
        StartupSource.RegistryMachine => (Hklm, "Run"),
        StartupSource.RegistryMachine32 => (Hklm, "Run32"),
        StartupSource.FolderUser => (Registry.CurrentUser, "StartupFolder"),
        StartupSource.FolderCommon => (Hklm, "StartupFolder"),
        _ => throw new ArgumentOutOfRangeException(nameof(source))
    };

    /// <summary>
    /// Any source other than FolderUser maps to the common folder; it is only called for the two
    /// folder sources.
    /// </summary>
    private static string FolderOf(StartupSource source) => Environment.GetFolderPath(
        source == StartupSource.FolderUser
            ? Environment.SpecialFolder.Startup
            : Environment.SpecialFolder.CommonStartup);

    /// <summary>
    /// Enabled yields 0x02 followed by eleven zero bytes. Disabled yields 0x03 and the current time
    /// as a FILETIME in bytes 4 to 11. IsApproved tests only bit 0: 0x02 reads as enabled and 0x03
    /// as disabled.
    /// </summary>
    private static byte[] ApprovedValue(bool enabled)
    {
        // Twelve bytes: state, three pads, then a FILETIME for the toggle.
        var blob = new byte[12];
        blob[0] = (byte)(enabled ? 0x02 : 0x03);
        if (!enabled)
            BitConverter.GetBytes(DateTime.Now.ToFileTime()).CopyTo(blob, 4);
        return blob;
    }

    /// <summary>
    /// A set low bit in the first byte marks the entry disabled; a missing or empty value counts as enabled.
    /// </summary>
    private static bool IsApproved(StartupSource source, string entryName)
    {
        // Example: raw[0] = 0x03 gives 3 & 1 = 1, so the entry is disabled; a missing group key
        // makes key null, so the entry counts as enabled.
        var (hive, group) = Approved(source);
        using var key = hive.OpenSubKey(ApprovedKey + group);
        if (key?.GetValue(entryName) is not byte[] raw || raw.Length == 0)
            return true;
        return (raw[0] & 1) == 0;
    }

    private static void AddRegistry(List<StartupItem> items, RegistryKey hive, string path,
                                    StartupSource source)
    {
        using var key = hive.OpenSubKey(path);
        if (key is null)
            return;

        foreach (var name in key.GetValueNames())
        {
            // Skips the unnamed default value, values that are not strings, such as DWORD or
            // binary, and blank commands.
            if (name.Length == 0 || key.GetValue(name) is not string command || string.IsNullOrWhiteSpace(command))
                continue;

            items.Add(new StartupItem
            {
                Source = source,
                EntryName = name,
                Name = name,
                Command = command,
                FilePath = ResolveProgram(command),
                Enabled = IsApproved(source, name)
            });
        }
    }

    /// <summary>
    /// Only files with these extensions count as startup entries; anything else in the folder is
    /// ignored.
    /// </summary>
    private static readonly string[] FolderTypes = [".lnk", ".exe", ".bat", ".cmd", ".vbs", ".url"];

    private static void AddFolder(List<StartupItem> items, string folder, StartupSource source)
    {
        if (!Directory.Exists(folder))
            return;

        foreach (var path in Directory.EnumerateFiles(folder))
        {
            if (!FolderTypes.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase))
                continue;

            var command = path;
            var target = path;
            // When the shortcut cannot be read or has a blank target, the .lnk path itself stays
            // as both command and file path.
            if (path.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase)
                && Shortcut(path) is (var to, var args))
            {
                target = to;
                // Example: target C:\App\a.exe with arguments -min gives "C:\App\a.exe" -min, with
                // the target in quotes.
                command = string.IsNullOrWhiteSpace(args) ? $"\"{to}\"" : $"\"{to}\" {args}";
            }

            // EntryName keeps the extension because IsApproved and Apply key records and files by
            // the full file name; Name drops it for display.
            var name = Path.GetFileName(path);
            items.Add(new StartupItem
            {
                Source = source,
                EntryName = name,
                Name = Path.GetFileNameWithoutExtension(path),
                Command = command,
                FilePath = target,
                Enabled = IsApproved(source, name)
            });
        }
    }

    /// <summary>A .lnk is what actually starts - or it points at nothing at all.</summary>
    private static (string Target, string Arguments)? Shortcut(string path)
    {
        try
        {
            // A new WScript.Shell is created per shortcut. Only COMException is caught, so other
            // failures propagate to List.
            dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell")!)!;
            dynamic link = shell.CreateShortcut(path);
            string target = link.TargetPath;
            return string.IsNullOrWhiteSpace(target) ? null : (target, (string)link.Arguments);
        }
        catch (COMException) { return null; }
    }

    /// <summary>Logon-triggered tasks; time and event triggers are not autostart.</summary>
    private static void AddTasks(List<StartupItem> items)
    {
        // Connect with no arguments targets the local scheduler; the walk starts at the root
        // folder.
        dynamic scheduler = Activator.CreateInstance(Type.GetTypeFromProgID("Schedule.Service")!)!;
        scheduler.Connect();
        AddTaskFolder(items, scheduler.GetFolder("\\"));
    }

    private static void AddTaskFolder(List<StartupItem> items, dynamic folder)
    {
        // Returning here also skips every subfolder of \Microsoft, because recursion happens only
        // further down.
        if (((string)folder.Path).Equals("\\Microsoft", StringComparison.OrdinalIgnoreCase))
            return;

        // Hidden tasks are included. Task Scheduler collections are indexed from 1, hence the
        // 1-based loops.
        var tasks = folder.GetTasks(TASK_ENUM_HIDDEN);
        for (var i = 1; i <= tasks.Count; i++)
        {
            // Each task has its own try, so one unreadable task does not end the folder or the
            // recursion.
            try
            {
                var task = tasks[i];
                var definition = task.Definition;

                var logon = false;
                var triggers = definition.Triggers;
                // The loop stops at the first logon trigger; tasks without one are not treated as
                // autostart.
                for (var t = 1; !logon && t <= triggers.Count; t++)
                    logon = (int)triggers[t].Type == TASK_TRIGGER_LOGON;
                if (!logon)
                    continue;

                // Non-exec actions are COM objects and message boxes; they are not enumerable here.
                string? to = null, args = null;
                var actions = definition.Actions;
                // The first exec action wins. Its path is trimmed of spaces and quotes before
                // environment variables are expanded.
                for (var a = 1; to is null && a <= actions.Count; a++)
                {
                    if ((int)actions[a].Type != TASK_ACTION_EXEC)
                        continue;
                    to = Environment.ExpandEnvironmentVariables(((string)actions[a].Path).Trim().Trim('"'));
                    args = (string?)actions[a].Arguments ?? "";
                }
                // Tasks whose actions are all non-exec leave the path null and are skipped.
                if (string.IsNullOrWhiteSpace(to))
                    continue;

                items.Add(new StartupItem
                {
                    Source = StartupSource.ScheduledTask,
                    EntryName = (string)task.Path,
                    Name = (string)task.Name,
                    Command = string.IsNullOrWhiteSpace(args) ? $"\"{to}\"" : $"\"{to}\" {args}",
                    FilePath = ResolveProgram($"\"{to}\""),
                    Enabled = (bool)task.Enabled
                });
            }
            catch (Exception exc) when (exc is COMException or UnauthorizedAccessException) { }
        }

        var folders = folder.GetFolders(0);
        for (var i = 1; i <= folders.Count; i++)
            AddTaskFolder(items, folders[i]);
    }

    /// <summary>
    /// Delete removes the task from its parent folder; enable and disable set the registered task's
    /// own flag and mirror it on the item.
    /// </summary>
    private static void ApplyTask(StartupItem item, StartupAction action)
    {
        dynamic scheduler = Activator.CreateInstance(Type.GetTypeFromProgID("Schedule.Service")!)!;
        scheduler.Connect();
        var task = scheduler.GetFolder("\\").GetTask(item.EntryName);

        if (action == StartupAction.Delete)
        {
            // The parent folder comes from the full path: \Vendor\Updater has its last backslash
            // at index 7, giving \Vendor. A task in the root, such as \Updater, gives index 0 and
            // falls back to the root.
            var at = item.EntryName.LastIndexOf('\\');
            scheduler.GetFolder(at > 0 ? item.EntryName.Substring(0, at) : "\\")
                .DeleteTask((string)task.Name, 0);
            return;
        }

        task.Enabled = action == StartupAction.Enable;
        item.Enabled = action == StartupAction.Enable;
    }

    private static void Inspect(StartupItem item)
    {
        // The checks run in order: no path leads to Unknown, a missing file to FileMissing, and a
        // WindowsApps path to StoreApp without any signature check.
        if (item.FilePath is null)
        {
            item.Signature = SignatureState.Unknown;
            return;
        }

        if (!File.Exists(item.FilePath))
        {
            item.Signature = SignatureState.FileMissing;
            return;
        }

        if (item.FilePath.Contains(@"\Microsoft\WindowsApps\",
            StringComparison.OrdinalIgnoreCase))
        {
            item.Signature = SignatureState.StoreApp;
            return;
        }

        try
        {
            // Any I/O, access or crypto failure from the signature or version read leaves the item
            // marked Unknown.
            var (trusted, signer) = Authenticode.Check(item.FilePath);
            item.Signature = trusted ? SignatureState.Signed : SignatureState.NotSigned;
            item.Signer = signer;

            var v = FileVersionInfo.GetVersionInfo(item.FilePath);
            item.Company = v.CompanyName?.Trim();
            item.Description = v.FileDescription?.Trim();
        }
        catch (Exception exc) when (exc is IOException or UnauthorizedAccessException or CryptographicException)
        {
            item.Signature = SignatureState.Unknown;
        }
    }

    /// <summary>
    /// The executable inside boot/logon command text. Quoted and unquoted spellings, with
    /// the environment expanded; null when nothing exists and the path is not rooted.
    /// </summary>
    public static string? ResolveProgram(string command)
    {
        // Example: "C:\Program Files\A\a.exe" /s, with the path quoted, yields C:\Program
        // Files\A\a.exe. A quote that is never closed takes the rest of the text.
        var text = Environment.ExpandEnvironmentVariables(command).Trim();
        if (text.Length == 0)
            return null;

        if (text[0] == '"')
        {
            var end = text.IndexOf('"', 1);
            var quoted = end > 0 ? text.Substring(1, end - 1) : text.Substring(1);
            // A rooted path is returned even when the file is missing, so Inspect can report
            // FileMissing; an unrooted path that is not found gives null.
            return Existing(quoted) ?? (Path.IsPathRooted(quoted) ? quoted : null);
        }

        // Unquoted: the executable may itself contain spaces; the first prefix that exists wins.
        var parts = text.Split(' ');
        for (var take = 1; take <= parts.Length; take++)
        {
            var hit = Existing(string.Join(' ', parts.Take(take)));
            if (hit is not null)
                return hit;
        }

        // When no prefix exists, the first space-separated part is returned only if it is rooted.
        return Path.IsPathRooted(parts[0]) ? parts[0] : null;
    }

    private static string? Existing(string path)
    {
        // An empty string or one with invalid path characters gives null before any file access.
        if (path.Length == 0 || path.IndexOfAny(Path.GetInvalidPathChars()) >= 0)
            return null;

        // A name without an extension is also tried with .exe; relative names search the
        // system folders and PATH.
        foreach (var candidate in (Path.HasExtension(path) ? new[] { path } : new[] { path, path + ".exe" }))
        {
            // Rooted candidates are checked directly and never searched for in other folders.
            if (Path.IsPathRooted(candidate))
            {
                if (File.Exists(candidate))
                    return candidate;
                continue;
            }

            // The search order is the system directory, the Windows directory, then each PATH
            // entry; the first existing file wins, and entries that Path.Combine rejects are
            // skipped.
            foreach (var dir in new[] { Environment.SystemDirectory,
                                        Environment.GetFolderPath(Environment.SpecialFolder.Windows) }
                .Concat((Environment.GetEnvironmentVariable("PATH") ?? "")
                    .Split(';', StringSplitOptions.RemoveEmptyEntries)))
            {
                try
                {
                    var hit = Path.Combine(dir.Trim(), candidate);
                    if (File.Exists(hit))
                        return hit;
                }
                catch (ArgumentException)
                {
                }
            }
        }
        return null;
    }
}
