using System.IO;
using System.Linq;
using App.Text;
using DXRenderer;

namespace App;

/// <summary>The first call in Main: makes the string table and the log folder ready.</summary>
internal static class Startup
{
    public static void Initialize()
    {
        // The table's bytes are not part of this program, so every accessor reads an empty string.
        StringTable.Utf8Bytes = Array.Empty<byte>();
        StringTable.CachedStrings = Enumerable.Repeat(string.Empty, StringTable.AccessorCount).ToArray();
        PrepareLogDirectory();
    }

    // Kept apart so that the folder's types are loaded only once the table is filled.
    private static void PrepareLogDirectory() => Directory.CreateDirectory(DebugLogger.LogDirectory);
}
