using System.IO;

namespace ZaldeFen.Core;
internal static class AtomicJsonFile
{
    // The move replaces the file whole, so a reader never sees half a report.
    internal static void Write(string path, string json) { var temporary = path + ".tmp"; File.WriteAllText(temporary, json); File.Move(temporary, path, true); }
}
