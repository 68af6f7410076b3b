/*
 * Moves files and folders to the Recycle Bin with one shell delete call that allows undo and
 * suppresses prompts, error dialogs and progress. Each entry point drops paths that don't exist,
 * makes the rest absolute and joins them into a null-separated list. The shell's return code is
 * ignored, and success is judged by which paths are gone afterwards.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace CyteVan;

internal static class RecycleBin
{
    /// <summary>
    /// Mirrors SHFILEOPSTRUCTW: Flags must stay 16-bit and Aborted a 4-byte BOOL, or the layout no
    /// longer matches.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct ShellFileOperation
    {
        public nint Window;
        public uint Function;
        public string From;
        public string To;
        public ushort Flags;
        [MarshalAs(UnmanagedType.Bool)]
        public bool Aborted;
        public nint Mappings;
        public string Title;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHFileOperation(ref ShellFileOperation operation);

    internal static int SendFolders(IReadOnlyList<string> folders)
    {
        if (folders.Count == 0)
        {
            return 0;
        }

        int removed = 0;
        // Works in slices of 200 entries: 450 folders give calls at offsets 0, 200 and 400, the
        // last with 50.
        for (int offset = 0; offset < folders.Count; offset += 200)
        {
            List<string> batch = folders
                .Skip(offset)
                .Take(200)
                .Where(Directory.Exists)
                .Select(Path.GetFullPath)
                .ToList();
            if (batch.Count == 0)
            {
                continue;
            }

            // The joined nulls separate the paths, and the appended one plus the marshaller's
            // terminator ends the list with the double null the shell requires.
            ShellFileOperation operation = new()
            {
                Function = 0x0003,
                From = string.Join('\0', batch) + '\0',
                Flags = 0x0040 | 0x0400 | 0x0010 | 0x0004
            };
            SHFileOperation(ref operation);
            // Counts only folders now missing, so a partly failed batch still reports an accurate
            // total.
            removed += batch.Count(folder => !Directory.Exists(folder));
        }
        return removed;
    }

    internal static bool SendFiles(IReadOnlyList<string> files)
    {
        List<string> batch = files
            .Where(File.Exists)
            .Select(Path.GetFullPath)
            .ToList();
        if (batch.Count == 0)
        {
            return true;
        }

        ShellFileOperation operation = new()
        {
            Function = 0x0003,
            From = string.Join('\0', batch) + '\0',
            Flags = 0x0040 | 0x0400 | 0x0010 | 0x0004
        };
        SHFileOperation(ref operation);
        return batch.All(file => !File.Exists(file));
    }

    internal static bool SendFolder(string folder)
    {
        if (!Directory.Exists(folder))
        {
            return true;
        }

        ShellFileOperation operation = new()
        {
            Function = 0x0003,
            From = Path.GetFullPath(folder) + '\0',
            Flags = 0x0040 | 0x0400 | 0x0010 | 0x0004
        };
        SHFileOperation(ref operation);
        return !Directory.Exists(folder);
    }
}
