using Microsoft.VisualBasic.FileIO;

namespace JalroLia.Core.Startup;

/// <summary>Deletes a file so that it can still be recovered from the Recycle Bin.</summary>
public static class RecycleBin
{
    public static void Send(string path) =>
        FileSystem.DeleteFile(path, UIOption.OnlyErrorDialogs, RecycleOption.SendToRecycleBin);
}
